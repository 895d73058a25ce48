/*
 * A tree node of patch sections backed by a data entry. It exposes its items, stored under the
 * _items property, and builds child sections through protectedGetChild. Delete removes the entry
 * only when CanDelete is true.
 */
using DaldeVia.Data;

using DaldeVia.Data.Collections;
using DaldeVia.Data.Models;

namespace DaldeVia.Deployment.Package.Patch
{
    public class PatchSection : GenericDbObjectCollection<PatchSection>
    {
        private bool canDelete = true;

        private PatchItemList items;
        public virtual PatchItemList Items
        {
            get { return items; }
        }

        public virtual bool CanDelete
        {
            get { return canDelete; }
            protected set { canDelete = value; }
        }

        public PatchSection(IDataEntry key, bool canDelete)
            : base(key)
        {
            this.canDelete = canDelete;
            this.items = new PatchItemList(this, key.Property("_items"));
        }

        public virtual void Delete()
        {
            if (CanDelete) Key.Delete();
        }

        #region INamableObject Membres

        public virtual string Name
        {
            get { return Key.Name; }
        }

        /// <summary>
        /// Children are always created deletable, whatever the parent's flag.
        /// </summary>
        protected override PatchSection protectedGetChild(IDataEntry child)
        {
            return new PatchSection(child, true);
        }

        #endregion
    }
}
