/*
 * Describes one installation media held in a virtual file-system image, with its settings kept in
 * a database entry owned by an InstallationMediasManager. The constructor opens three locations in
 * the image: the Media/Elements directory, the SysFAT metadata of Media/FAT, and Media/System.
 * RetrieveReference registers an element of the directory in the FAT under a fresh Guid and links
 * the element's REF metadata back to that entry, so later calls return the same reference.
 * RetrieveElement and ReferenceExists go the other way, from a reference to its stored relative
 * path. The media id is the name of the database entry, and changing it clears every FAT entry.
 */
namespace DaldeVia.Deployment.Media
{
    using DaldeVia.Data;
    using DaldeVia.Deployment.Installers;
    using DaldeVia.IO.Utils.VFS;
    using DaldeVia.Luna;
    using DaldeVia.Luna.BaseTypes;
    using DaldeVia.Luna.Interfaces.Streams;
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Thrown by the MediaId setter when the parent manager already holds a media with the
    /// requested id.
    /// </summary>
    [Serializable]
    public class InstallationMediaAlreadyExistsException : DeploymentBaseException
    {
        public InstallationMediaAlreadyExistsException()
        {
        }

        public InstallationMediaAlreadyExistsException(string message)
            : base(message)
        {
        }

        public InstallationMediaAlreadyExistsException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected InstallationMediaAlreadyExistsException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Thrown by ReferenceExists, and so by RetrieveElement and UpdateMediaReferenceOptionnalSize,
    /// when a reference carries a different media id than this one.
    /// </summary>
    [Serializable]
    public class InvalidMediaException : DeploymentBaseException
    {
        public InvalidMediaException()
        {
        }

        public InvalidMediaException(string message)
            : base(message)
        {
        }

        public InvalidMediaException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected InvalidMediaException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }

    public class InstallationMedia : MarshalByRefObject
    {
        /// <summary>
        /// Root of the stored elements; every FAT path is relative to this directory.
        /// </summary>
        private IVFSDirectory mainDirectory;

        private IVFSIOImage ioImage;

        /// <summary>
        /// SysFAT metadata entry: one child per reference, named by the file Guid, whose value is
        /// the element's relative path.
        /// </summary>
        private IDataEntry fat;

        private IDataEntry installationMediaKey;

        private InstallationMediasManager parent;

        private IVFSFile system_dat;

        public virtual IVFSDirectory MainDirectory
        {
            get
            {
                return mainDirectory;
            }
        }

        public virtual IVFSIOImage IOImage
        {
            get
            {
                return ioImage;
            }
        }

        protected virtual IDataEntry InstallationMediaKey
        {
            get
            {
                return installationMediaKey;
            }
        }

        public virtual InstallationMediasManager Parent
        {
            get
            {
                return parent;
            }
        }

        protected virtual IVFSFile SystemDat
        {
            get
            {
                return system_dat;
            }
        }

        public virtual MediaCreationParams CrParams
        {
            get
            {
                return InstallationMediaKey["CrParams"].getValue<MediaCreationParams>();
            }
        }
        
        public InstallationMedia(InstallationMediasManager parent, IDataEntry installationMediaKey, IVFSIOImage ioImage)
        {
            this.ioImage = ioImage;
            this.installationMediaKey = installationMediaKey;
            this.parent = parent;
            ArgumentsHelper.CheckNullArg(ioImage, "ioImage");
            ArgumentsHelper.CheckNullArg(parent, "parent");
            ArgumentsHelper.CheckNullArg(installationMediaKey, "installationMediaKey");
            // The FAT and System files are opened read-write because RetrieveReference and MediaId
            // write to them later.
            mainDirectory = IOImage.RootDrive.GetDirectory("Media/Elements", true);
            IVFSFile fatfile = IOImage.RootDrive.GetFile("Media/FAT", FileOpenMode.OpenReadWrite);
            fat = fatfile.Meta.Child("SysFAT");
            system_dat = IOImage.RootDrive.GetFile("Media/System", FileOpenMode.OpenReadWrite);
            // Reading MediaId here makes sure the key has a valid, unique Guid name from
            // construction on, which may rename the key and write System's Id.
            Guid id = MediaId;
        }

        public virtual void Flush()
        {
            IOImage.Flush();
        }

        /// <summary>
        /// Becomes false once Unload has cleared the image.
        /// </summary>
        public virtual bool Loaded
        {
            get
            {
                return IOImage != null;
            }
        }

        public event EventHandler OnUnload;

        public event EventHandler AfterUnload;

        /// <summary>
        /// OnUnload is raised while all fields are still set, so handlers can still read the media;
        /// AfterUnload comes after the image is closed and the fields are nulled.
        /// </summary>
        public virtual void Unload()
        {
            if (OnUnload != null)
                OnUnload(this, EventArgs.Empty);
            this.fat = null;
            this.installationMediaKey = null;
            this.mainDirectory = null;
            this.IOImage.Close(false);
            this.ioImage = null;
            this.parent = null;
            if (AfterUnload != null)
                AfterUnload(this, EventArgs.Empty);
        }

        /// <summary>
        /// The key is saved in a local first, because Unload nulls the field; the database entry is
        /// deleted only after the image is closed.
        /// </summary>
        public virtual void Delete(bool clearFiles)
        {
            if (clearFiles)
                IOImage.RootDrive.Clear();
            IDataEntry key = installationMediaKey;
            Unload();
            key.Delete();
        }

        public virtual Guid MediaCDGuid
        {
            get
            {
                // Guid.Empty is the fallback value passed when CDGuid cannot be read.
                return DatabaseUtils.SafeGetValue<Guid>(InstallationMediaKey["CDGuid"], Guid.Empty);
            }
            set
            {
                InstallationMediaKey["CDGuid"].setValue(value);
            }
        }

        public virtual string MediaName
        {
            get
            {
                // Checks for the field first, so a missing Name reads as null rather than going
                // through the indexer.
                if (InstallationMediaKey.FieldExists("Name"))
                    return InstallationMediaKey["Name"].Value;
                else
                    return null;
            }
            set
            {
                InstallationMediaKey["Name"].Value = value;
            }
        }

        public virtual string MediaDescription
        {
            get
            {
                if (InstallationMediaKey.FieldExists("Description"))
                    return InstallationMediaKey["Description"].Value;
                else
                    return null;

            }
            set
            {
                InstallationMediaKey["Description"].Value = value;
            }
        }

        public virtual Guid MediaId
        {
            // The key name is parsed as a Guid, and a failed parse is treated like Guid.Empty. In
            // that case a new Guid is drawn until it is non-empty and unused in the parent, then
            // written to both the key name and System's Id.
            get
            {
                Guid id = Guid.Empty;
                try
                {
                    id = new Guid(InstallationMediaKey.Name);
                }
                catch
                {

                }
                if (id == Guid.Empty)
                {
                    while (id == Guid.Empty || parent.MediaExists(id))
                        id = Guid.NewGuid();
                    installationMediaKey.Name = id.ToString();
                    SystemDat.Meta["Id"].setValue(id);
                }
                return id;
            }
            set
            {
                if (value == Guid.Empty) throw new ArgumentNullException("value");
                // Comparing with the current MediaId first makes setting the same value a no-op,
                // so the references survive it.
                if (value != this.MediaId)
                {

                    if (parent.MediaExists(value)) throw new InstallationMediaAlreadyExistsException(value.ToString());
                    installationMediaKey.Name = value.ToString();
                    SystemDat.Meta["Id"].setValue(value);
                    // Every existing reference carries the old id and would now fail the media
                    // check in ReferenceExists, so the FAT is emptied.
                    ClearReferences();
                }
            }
        }

        public virtual IVFSElement RetrieveElement(MediaFileReference reference)
        {
            if (!ReferenceExists(reference))
            {
                throw new FileNotFoundException(string.Format(reference.ToString()));
            }
            // A FAT entry whose value is null or empty counts as missing, the same as an absent
            // entry.
            string path = fat.Child(reference.FileId.ToString()).ValueField.Value;
            if (path == null || path == "")
            {
                throw new FileNotFoundException(string.Format(reference.ToString()));
            }
            // A file takes precedence; any other path is opened as a directory.
            if (mainDirectory.FileExists(path))
                return mainDirectory.GetFile(path, FileOpenMode.OpenRead);
            return mainDirectory.GetDirectory(path, false);
        }

        public virtual bool ReferenceExists(MediaFileReference reference)
        {
            ArgumentsHelper.CheckNullArg(reference, "reference");
            if (reference.Media == Guid.Empty) throw new ArgumentNullException("reference.Media");
            if (reference.FileId == Guid.Empty) throw new ArgumentNullException("reference.FileId");
            // The empty-id checks come before the media comparison, so an incomplete reference
            // gives ArgumentNullException, not InvalidMediaException.
            if (reference.Media != MediaId) throw new InvalidMediaException(reference.ToString());
            return fat.ChildExists(reference.FileId.ToString());
        }

        public virtual MediaFileReference RetrieveReference(IVFSElement Element)
        {
            // An element that already has a REF entry reuses the FAT id found through its hard
            // link, so no second FAT entry is made.
            if (Element.Meta.ChildExists("REF"))
            {
                return new MediaFileReference(MediaId, new Guid(Element.Meta.Child("REF").HardLinkTargetEntry.Name), internalGetElementSize(Element));
            }
            string relativepath = DaldeVia.Data.DSPathParser.BuildRelativePath(mainDirectory.FullName, Element.FullName,false,true);
            Guid id = Guid.Empty;
            // Draws Guids until one is non-empty and not already a FAT child.
            while (id == Guid.Empty || fat.ChildExists(id.ToString()))
                id = Guid.NewGuid();

            IDataEntry key = null;
            key = fat.Child(id.ToString());
            // The FAT entry and the element's REF entry are hard-linked to each other, one in each
            // direction, which is what the check at the top of this method relies on.
            key.HardLinkTarget = Element.Meta.FullName;
            key.DeleteKeyOnDeleteLink = true;
            key.DisableHardLinkRedirect = true;
            key.ValueField.Value = relativepath;

            IDataEntry refKey = Element.Meta.Child("REF");
            refKey.HardLinkTarget = key.FullName;
            refKey.DeleteKeyOnDeleteLink = true;
            return new MediaFileReference(this.MediaId, id,internalGetElementSize(Element));
        }

        /// <summary>
        /// Directories report their total content size, files their size, and any other element 0.
        /// </summary>
        protected virtual long internalGetElementSize(IVFSElement Element)
        {
            if (Element is IVFSDirectory)
                return ((IVFSDirectory)Element).Calculate_TotalDirectorySizes();
            else if (Element is IVFSFile)
                return ((IVFSFile)Element).Size;
            else return 0;
        }

        /// <summary>
        /// Builds one reference per FAT entry. Any entry that throws is skipped silently, for
        /// example a name that is not a Guid or an entry with an empty path, so the result can be
        /// shorter than the FAT.
        /// </summary>
        public virtual MediaFileReference[] ValidReferences
        {
            get
            {
                string[] names = null;
                names = fat.ChildNames;
                List<MediaFileReference> references = new List<MediaFileReference>();
                MediaFileReference reference = null;
                foreach (string name in names)
                    try
                    {
                        // The size starts at 0 and is filled in by the next call, which resolves
                        // the element.
                        reference = new MediaFileReference(this.MediaId, new Guid(name),0);
                        UpdateMediaReferenceOptionnalSize(reference);
                        references.Add(reference);
                    }
                    catch
                    {

                    }
                return references.ToArray();
            }
        }

        public virtual void UpdateMediaReferenceOptionnalSize(MediaFileReference reference)
        {
            ArgumentsHelper.CheckNullArg(reference, "reference");
            // Resolves the element through RetrieveElement, so it throws the same exceptions for
            // an unknown or foreign reference.
            reference.OptionnalFileLengthInfo = internalGetElementSize(RetrieveElement(reference));
        }

        public virtual void ClearReferences()
        {
            fat.ClearChilds();
        }
    }
}
