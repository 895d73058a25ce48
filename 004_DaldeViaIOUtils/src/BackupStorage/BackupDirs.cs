/*
 * Chooses where backup files live and hands out unique names for them. BaseBackupDirs uses a fixed
 * folder under the system directory and creates it as hidden and system the first time RootDir is
 * read. BackupDirsLocalized uses a folder passed to its constructor instead. BuildName and
 * BuildNewGuid both go through the virtual RootDir, so the subclass redirects them too, and asking
 * for any name creates the folder.
 */
using System.IO;
using System.Runtime.InteropServices;

using DaldeVia.Data;

namespace DaldeVia.IO.Utils.BackupStorage
{
    public class BaseBackupDirs : IBackupsDirs
    {
        /// <summary>
        /// Returns the fixed path without creating the folder, unlike RootDir.
        /// </summary>
        public static string DefaultRootDir
        {
            get
            {
                return rootDir;
            }
        }

        public virtual string RootDir
        {
            get
            {
                if (!Directory.Exists(rootDir))
                {
                    DirectoryInfo info = new DirectoryInfo(rootDir);
                    info.Create();
                    info.Attributes = FileAttributes.Hidden | FileAttributes.System;
                }

                return rootDir;
            }
        }

        /// <summary>
        /// Draws new GUIDs until BuildName gives a path that no existing file occupies yet.
        /// </summary>
        public virtual System.Guid BuildNewGuid()
        {
            System.Guid g;

            while (File.Exists(BuildName(g = System.Guid.NewGuid())))
            {
            }

            return g;
        }

        public virtual string BuildName(System.Guid g)
        {
            const string fmt = "{0}.bak";
            // Example: a GUID formats in its default hyphenated 36-character form, so the result
            // is RootDir, a separator, then that text followed by ".bak".
            return RootDir + Path.DirectorySeparatorChar + string.Format(fmt, g);
        }

        private static readonly string rootDir = System.Environment.SystemDirectory +
            Path.DirectorySeparatorChar + "ElleNia" + Path.DirectorySeparatorChar + "BackupStorage";
    }

    public class BackupDirsLocalized : BaseBackupDirs
    {
        string sp_directory;

        protected virtual string SpDirectory
        {
            get { return sp_directory; }
            set { sp_directory = value; }
        }  

        public override string RootDir
        {
            get
            {
                if (!Directory.Exists(SpDirectory))
                {
                    DirectoryInfo info = new DirectoryInfo(SpDirectory);
                    info.Create();
                    info.Attributes = FileAttributes.Hidden | FileAttributes.System;
                }

                return SpDirectory;
            }
        }

        public BackupDirsLocalized(string directory)
        {
            SpDirectory = directory;
        }
    }
}
