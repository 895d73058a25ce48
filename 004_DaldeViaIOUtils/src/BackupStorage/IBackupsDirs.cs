/*
 * Defines how backup files are named and located (IBackupsDirs), and the manager that lists,
 * checks and opens backups stored as one file per guid. BackupsManager scans the root directory
 * for file names that parse as guids. Entry opens the database file named by BuildName, either
 * directly or through a running database manager, and wraps it in a BackupEntry. Each BackupEntry
 * keeps a reference to its manager so it can find its file again when it is deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace DaldeVia.IO.Utils.BackupStorage
{
    /// <summary>
    /// Interface qui détermine le dossier ou faire les sauvegarde.
    /// </summary>
    public interface IBackupsDirs  
    {
        /// <summary>
        /// Obtient le guid identifiant une nouvelle sauvegarde
        /// </summary>
        Guid BuildNewGuid();
        string BuildName(Guid gid);
        string RootDir { get; }
    }

    /// <summary>
    /// Classe qui gère les sauvegardes.
    /// </summary>
    public class BackupsManager  
    {
        private IBackupsDirs backupsDirs;

        public virtual IBackupsDirs BackupDirs
        {
            get { return backupsDirs; }
            protected set { backupsDirs = value; }
        }

        public BackupsManager(IBackupsDirs backups)
        {
            // A null argument falls back to the default BaseBackupDirs.
            if (backups == null) backups = new BaseBackupDirs();
            BackupDirs = backups;
        }

        public virtual Guid[] Backups 
        {
            get 
            {
                List<Guid> result = new List<Guid>();
                // Only files directly in RootDir are scanned. For each one, the name without its
                // extension must parse as a guid, and names that don't (the Guid constructor
                // throws) are skipped.
                String[] strs = Directory.GetFiles(BackupDirs.RootDir);
                foreach (String str in strs)
                {
                    String name = ParseFileForGuid(str);
                    if (name != null && name != "")
                    {
                        try
                        {
                            result.Add(new Guid(name));
                        }
                        catch { }
                    }
                }
                return result.ToArray();
            }
        }
        protected virtual String ParseFileForGuid(string fileName)
        {
            if (fileName != null && fileName != "")
                return Path.GetFileNameWithoutExtension(fileName);
            return null;
        }

        public virtual Boolean BackupExists(Guid guid)
        {
            if (guid == Guid.Empty) return false;
            return File.Exists(BackupDirs.BuildName(guid));
        }

        public virtual BackupEntry CreateEntry()
        {
            return CreateEntry(null);
        }
        public virtual BackupEntry CreateEntry(DaldeVia.Data.Models.RunningDatabaseManager manager)
        {
            return Entry(BackupDirs.BuildNewGuid(), true, manager);
        }
        public virtual BackupEntry Entry(Guid guid)
        {
            return Entry(guid, true);
        }
        public virtual BackupEntry Entry(Guid guid, Boolean canCreate)
        {
            return Entry(guid, canCreate, null);
        }
        public virtual BackupEntry Entry(Guid guid, Boolean canCreate, DaldeVia.Data.Models.RunningDatabaseManager manager)
        {
              
            // Guid.Empty is treated as a missing argument and rejected.
            if (guid == Guid.Empty) throw new ArgumentNullException("guid");
            
            // With canCreate true, the existence check is skipped and the database is opened at
            // BuildName(guid) whether or not the file exists.
            if (!canCreate && !BackupExists(guid)) throw new BackupEntryNotFoundException(guid.ToString());

            Data.IDatabase dtb = null;
            try
            {
                if (manager == null)
                {
                    dtb = Data.Implementations.Luna.LunaDatabaseFactory.Factory.Create(BackupDirs.BuildName(guid));
                }
                else
                {
                    dtb = manager.GetDatabase(BackupDirs.BuildName(guid), true, false);
                }
            }
            catch (IOException)
            {
                // Any IOException while opening the database is reported as the backup being in
                // use, and other exceptions pass through unchanged.
                throw new BackupAlreadyUsedException(guid.ToString());
            }
            

            return new BackupEntry(this, guid, dtb, BackupDirs.BuildName(guid));
        }
    }
}
