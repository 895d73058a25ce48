/*
 * Tree node holding one component GUID, a list of child nodes and a free-form Tag, shareable by
 * reference across application domains.
 */
using System;
using System.Collections.Generic;

namespace DaldeVia.Deployment.Installers.DreamWorker
{
    public class PackageComponentGuidContainer
        : MarshalByRefObject
    {
        private Guid componentGuid = Guid.Empty;
        private List<PackageComponentGuidContainer> childs = new List<PackageComponentGuidContainer>();
        private object tag = null;

        public PackageComponentGuidContainer(Guid guid)
        {
            componentGuid = guid;
        }

        public virtual Guid ComponentGuid
        {
            get { return componentGuid; }
        }

        /// <summary>
        /// The live list is returned rather than a copy, so callers build the tree by adding to it
        /// directly.
        /// </summary>
        public virtual List<PackageComponentGuidContainer> Childs
        {
            get { return childs; }
        }

        public virtual object Tag
        {
            get { return tag; }
            set { tag = value; }
        }
    }
}
