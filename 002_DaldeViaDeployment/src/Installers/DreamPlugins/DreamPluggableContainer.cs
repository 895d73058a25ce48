using System;

using DaldeVia.Extentions;
using DaldeVia.Deployment.Installers.DreamWorker.PluginsInterfaces;

namespace DaldeVia.Deployment.Installers.DreamPlugins
{
    /// <summary>
    /// Permet de gérer un object executable, permet de limiter la quantitée de code à mettre en place pour supporter le CosTum :
    /// </summary>
    public class DreamPluggableContainer<T> : DreamPluggableObject<T> where T : IDaldeVia_Plugin
    {

     
        private Guid pluginsGuid = Guid.Empty;

        /// <summary>
        /// Binds the container to the plugin GUID given here. Guid.Empty is accepted and stored as
        /// is.
        /// </summary>
        public DreamPluggableContainer(Guid pluginsGuid)
        {
            this.pluginsGuid = pluginsGuid;
        }

        public override Guid PluginsGuid
        {
            get { return pluginsGuid; }
        }
    }
}
