/*
 * Wraps one opened backup database. The constructor mounts a virtual file system image on the
 * database's data subtree, a separate subtree holds user data, and changes are committed to the
 * backup's file path. Close commits by default, then releases the image and the database, and
 * after that the accessors throw ObjectDisposedException. Delete closes without committing and
 * removes the backup file from disk.
 */
using System;
using DaldeVia.Data;
using System.IO;
using DaldeVia.Luna.Interfaces.Streams;
using DaldeVia.Data.Implementations.Luna;
using DaldeVia.Luna.BaseTypes;
using DaldeVia.IO.Utils.VFS;

namespace DaldeVia.IO.Utils.BackupStorage
{
    public class BackupEntry : MarshalByRefObject
    {
        private Guid guid;
        private IDatabase database;
        private StdVFSIOImage ioImage;
        private IVFSDirectory rootDir;
        private string commitTarget;

        private BackupsManager manager;

        /// <summary>
        /// Only BackupsManager.Entry builds entries, and it passes the same BuildName path the
        /// database was opened from as commitTarget, so Commit writes back to that backup file.
        /// </summary>
        internal BackupEntry(BackupsManager manager, Guid guid, IDatabase database, string commitTarget)
        {
            this.database = database;
            this.commitTarget = commitTarget;
            this.guid = guid;
            this.manager = manager;

            ioImage = new StdVFSIOImage(database.RootKey.Child("Storage/RootKey/Datas"));
            rootDir = ioImage.RootDrive.GetDirectory("BackupData", true);
        }

        public Guid EntryGuid { get { return guid; } }

        public Boolean Closed { get { return database == null; } }

        public void Close() { Close(true); }
        /// <summary>
        /// If a commit is requested and Commit throws, the exception leaves before anything is
        /// closed, so the entry stays open. Errors while closing are swallowed, and the fields are
        /// nulled in any case, so a second Close does nothing.
        /// </summary>
        public void Close(Boolean commit)
        {
            if (!Closed)
            {
                if (commit) Commit();

                try
                {
                    ioImage.Close(false);
                    database.Close();
                }
                catch { }

                ioImage = null;
                database = null;
            }
        }

        public void Delete()
        {
            if (!Closed) Close(false);

            FileInfo finf = new FileInfo( manager.BackupDirs.BuildName(guid) );
            if (finf.Exists)
            {
                // Attributes are reset first so that a read-only backup file can still be deleted.
                finf.Attributes = FileAttributes.Normal;
                finf.Delete();
            }
        }

        public IDataEntry UserEntry 
        { 
            get 
            {
                if (Closed) throw new ObjectDisposedException("this");
                return database.RootKey.Child("Storage/RootKey/User"); 
            } 
        }
        public IVFSDirectory RootDir 
        { 
            get 
            {
                if (Closed) throw new ObjectDisposedException("this");
                return rootDir; 
            } 
        }

        public void Clear()
        {
            RootDir.Clear();
        }

        public void Commit()
        {
            if (Closed) throw new ObjectDisposedException("this");
            database.Commit(commitTarget, true);
        }
    }
}
