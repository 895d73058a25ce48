/*
 * Wraps an object database whose root key holds a "CDID" child describing one installation medium,
 * and exposes that child as an InstallationCDDescriptor. Descriptors read and write each field
 * directly on a named value of their data entry, so nothing is cached. InstallationCDCollection
 * turns each child entry into a descriptor and can look one up by its Guid.
 */
using System;
using System.Collections.Generic;

using DaldeVia.Data;
using DaldeVia.Data.Models;
using DaldeVia.Windows.Themes;

namespace DaldeVia.Deployment.Media
{
    public class InstallationCDDescriptorFile : GenericObjectDatabase
    {
        private InstallationCDDescriptor descriptor = null;

        public InstallationCDDescriptorFile(IDatabase db)
            : base(db)
        {
            // Both constructors call Init so Descriptor is set as soon as the object exists; Init
            // is virtual, so an override runs before a derived constructor's body.
            Init();
        }

        public InstallationCDDescriptorFile(string db_file, bool ReadOnly)
            : base(db_file, ReadOnly)
        {
            Init();
        }

        public virtual InstallationCDDescriptor Descriptor { get { return descriptor; } }

        protected virtual void Init()
        {
            descriptor = new InstallationCDDescriptor(Database.RootKey.Child("CDID"));
        }
    }

    public class InstallationCDCollection : GenericDbObjectCollection<InstallationCDDescriptor>
    {
        public InstallationCDCollection(IDataEntry entry) : base(entry) { }

        /// <summary>
        /// Linear scan returning the first match; Guid.Empty returns null at once, since CDGuid
        /// falls back to Guid.Empty and would otherwise match any descriptor with no stored Guid.
        /// </summary>
        public virtual InstallationCDDescriptor GetDescriptorForGuid(Guid guid)
        {
            if (guid == Guid.Empty) return null;

            foreach (InstallationCDDescriptor descr in Childs)
                if (descr.CDGuid == guid) return descr;

            return null;
        }

        /// <summary>
        /// Called for each child entry; each call wraps the entry in a new descriptor rather than
        /// reusing one.
        /// </summary>
        protected override InstallationCDDescriptor protectedGetChild(IDataEntry child)
        {
            return new InstallationCDDescriptor(child);
        }
    }

    public class InstallationCDDescriptor : DeletableCustomDbObject
    {
        public InstallationCDDescriptor(IDataEntry key)
            : base(key, null)
        {
        }

        /// <summary>
        /// Takes the first non-empty of title and name, else the Guid string; with an empty title
        /// and name "CD1" it returns "CD1".
        /// </summary>
        public virtual string DisplayedName { get
        {
            if (CDTitle != null && CDTitle != String.Empty) return CDTitle; else

            if (CDName != null && CDName != String.Empty) return CDName;

            return CDGuid.ToString();
        }}

        public virtual Guid CDGuid
        {
            // Reading falls back to Guid.Empty through SafeGetValue, whereas CDCreationDate reads
            // with getValue and no default.
            get { return Key["Guid"].SafeGetValue<Guid>(Guid.Empty); }
            set { Key["Guid"].setValue<Guid>(value); }
        }

        public virtual string CDName
        {
            get { return Key["Name"].Value; }
            set { Key["Name"].Value = value; }
        }

        public virtual string CDTitle
        {
            get { return Key["Title"].Value; }
            set { Key["Title"].Value = value; }
        }

        public virtual string CDDescription
        {
            get { return Key["Description"].Value; }
            set { Key["Description"].Value = value; }
        }

        public virtual DateTime CDCreationDate
        {
            get { return Key["CDDate"].getValue<DateTime>(); }
            set { Key["CDDate"].setValue<DateTime>(value); }
        }

        public virtual string CDApplicationName
        {
            get { return Key["CDApplicationName"].Value; }
            set { Key["CDApplicationName"].Value = value; }
        }
    }
}
