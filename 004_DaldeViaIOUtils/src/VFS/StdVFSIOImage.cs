/*
 * Presents a subtree of a database as a virtual file system image. Image metadata such as the
 * name, description and external-storage flag lives under the Attributes child. The directory tree
 * starts at the IO.VFS child and is built lazily as RootDrive. The image owns a MiniIOLayer and
 * relays its resolve event to its own listeners. An image constructed from an IDatabase remembers
 * that database, so Flush can commit it and Close can close it; an image constructed from an entry
 * alone does neither.
 */
using System;


using DaldeVia.Data;
using DaldeVia.Data.IO;
using DaldeVia.Luna;
using DaldeVia.Luna.BaseTypes;

namespace DaldeVia.IO.Utils.VFS
{
    public class StdVFSIOImage : MarshalByRefObject, IVFSIOImage, IVFSEnumerator
    {
        public virtual MiniIOLayer IOLayer
        {
            get
            {
                return ioLayer;
            }
        }

        /// <summary>
        /// An in-memory value set while the attributes are read-only takes precedence over the
        /// stored Ext value. A missing Ext reads as false.
        /// </summary>
        public virtual bool CreateFileAsExternal
        {
            get
            {
                if (readOnlyFileAsExternal != null)
                    return readOnlyFileAsExternal.Value;

                else if (DataAttributes["Ext"].IsNullValue)
                    return false;

                else
                    return DataAttributes["Ext"].getValue<bool>();
            }
            set
            {
                // Read-only attribute storage cannot take the write, so the value is kept only for
                // this instance.
                if (DataAttributes.ReadOnly)
                    readOnlyFileAsExternal = value;

                else
                    DataAttributes["Ext"].setValue<bool>(value);
            }
        }

        protected virtual IDatabase LoadedDatabase
        {
            get
            {
                return loadedDatabase;
            }
        }

        public event MiniIOLayer.IOLayerResolveEvent OnIOLayerResolve;

        public StdVFSIOImage(IDataEntry dataRoot)
            : this(dataRoot, null)
        {
        }

        public StdVFSIOImage(IDatabase database)
            : this(database, null)
        {

        }

        /// <summary>
        /// Chaining runs the entry constructor first, so RootDrive is already built before
        /// loadedDatabase is assigned.
        /// </summary>
        public StdVFSIOImage(IDatabase database, string ExternalRootDir)
            : this(database.RootKey, ExternalRootDir)
        {
            loadedDatabase = database;
        }

        public virtual void Flush()
        {
            if (loadedDatabase != null && !loadedDatabase.Closed)
                loadedDatabase.Commit();
        }

        public virtual IDataEntry DataRoot
        {
            get
            {
                return dataRoot;
            }
        }

        public virtual IDataEntry DataAttributes
        {
            get
            {
                return dataRoot.Child("Attributes");
            }
        }

        public virtual IDataEntry DataIO
        {
            get
            {
                return dataRoot.Child("IO.VFS");
            }
        }

        MiniIOLayer ioLayer = new MiniIOLayer();

        internal string external_dir;

        protected bool? readOnlyFileAsExternal = null;
        IDatabase loadedDatabase = null;
        
        internal StdVFSDirectory rootDrive = null;

        IDataEntry dataRoot;

        /// <summary>
        /// Reading RootDrive here builds the root directory eagerly. For writable data it also
        /// writes the Del flag and calls __init.
        /// </summary>
        public StdVFSIOImage(IDataEntry dataRoot, string ExternalRootDir)
        {
            ioLayer.OnIOLayerResolve += new MiniIOLayer.IOLayerResolveEvent(IOLayer_OnIOLayerResolve);

            this.external_dir = ExternalRootDir;
            this.dataRoot = dataRoot;

            IVFSDirectory _ = RootDrive;
        }

        void IOLayer_OnIOLayerResolve(string physical_root, string original_search_path, string relative_file_path, IDataEntry io_root, IDataEntry entry, IDataField field, ref IStreamObject DataFile)
        {
            if (OnIOLayerResolve != null)
                OnIOLayerResolve(physical_root, original_search_path, relative_file_path, io_root, entry, field, ref DataFile);
        }
        #region IVFSIOImageHead Membres

        public virtual string ImageName
        {
            get
            {
                return DataAttributes["Name"].Value;
            }
            set
            {
                DataAttributes["Name"].Value = value;
            }
        }

        public virtual string ImageType
        {
            get
            {
                return "Wrapped IDatabase";
            }
        }

        public virtual string ImageDescription
        {
            get
            {
                return DataAttributes["Description"].Value;
            }
            set
            {
                DataAttributes["Description"].Value = value;
            }
        }

        public virtual string ImageGenerator
        {
            get
            {
                return "DaldeVia.Data.IDatabase";
            }
        }

        bool closeOwnedDatabaseOnClose = true;
        public event EventHandler OnClosed;
        /// <summary>
        /// A null rootDrive means Close has run. Otherwise the image counts as closed once either
        /// the owned database or the database behind dataRoot is closed.
        /// </summary>
        public virtual bool Closed
        {
            get
            {
                if (rootDrive == null)
                    return true;

                else if ((loadedDatabase != null && loadedDatabase.Closed) || (dataRoot != null && dataRoot.ParentDatabase.Closed))
                    return true;

                else
                    return false;
            }
        }

        public virtual void Close(bool doFlush)
        {
            // Without an open owned database nothing can be committed, so doFlush throws here. For
            // an image built from an entry alone, only Close(false) succeeds, and this branch
            // never raises OnClosed.
            if (LoadedDatabase == null || LoadedDatabase.Closed)
            {
                if (doFlush)
                    throw new ObjectDisposedException("LoadedDatabase", "La base de données a déjà été fermée et Flush ne peut pas être appellé");

                else if (rootDrive != null)
                {
                    rootDrive.ObjectDestroy();
                    rootDrive = null;
                }
            }
            else
            {
                // The steps run in a fixed order: release the root drive, ignoring its errors,
                // then commit if asked, then close the database if this image owns it, and last
                // notify the OnClosed listeners.
                if (rootDrive != null)
                {
                    try
                    {
                        rootDrive.ObjectDestroy();
                    }
                    catch
                    {
                        // force ignore => force disconnect
                    }
                    rootDrive = null;
                }

                if (doFlush)
                {
                    Flush();
                }

                if (CloseOwnedDatabaseOnClose)
                {
                    if (loadedDatabase != null && !loadedDatabase.Closed)
                        loadedDatabase.Close();
                }

                if (OnClosed != null)
                    OnClosed(this, EventArgs.Empty);
            }
        }

        #endregion
        #region IVFSIOImage Membres

        public virtual IVFSDirectory RootDrive
        {
            get
            {
                // The drive is cached. After Close clears it, the next read builds a new one.
                if (rootDrive != null)
                    return rootDrive;

                else
                {
                    rootDrive = new StdVFSDirectory(this, null, DataIO);

                    // Read-only data gets the directory object without any write; the Del flag and
                    // __init run only when the root is writable.
                    if (!DataRoot.ReadOnly)
                    {
                        DataIO["Del"].setValue<bool>(false);
                        rootDrive.__init();
                    }

                    return rootDrive;
                }
            }
        }
        
        public virtual void DoEnumerateProcess(IVFSProcessorHandler handler)
        {
            DoEnumerateProcess(handler, RootDrive);
        }

        /// <summary>
        /// Enumeration is handed to the given directory, so a single subtree can be processed on
        /// its own.
        /// </summary>
        public virtual void DoEnumerateProcess(IVFSProcessorHandler handler, IVFSDirectory rootDirectory)
        {
            rootDirectory.DoEnumerateProcess(handler);
        }

        /// <summary>
        /// True by default, so Close also closes a database this image was given.
        /// </summary>
        public virtual bool CloseOwnedDatabaseOnClose
        {
            get
            {
                return closeOwnedDatabaseOnClose;
            }
            set
            {
                closeOwnedDatabaseOnClose = value;
            }
        }

        #endregion
    }
}
