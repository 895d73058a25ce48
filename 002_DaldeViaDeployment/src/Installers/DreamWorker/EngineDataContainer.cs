/*
 * Bundles a package installer provider with a backup entry so both can be passed around as one
 * object; both are set once in the constructor and then exposed read-only.
 */
using DaldeVia.IO.Utils;

namespace DaldeVia.Deployment.Installers.DreamWorker
{
    public class EngineDataContainer
    {
        private PackageInstallerProvider provider;
        public virtual PackageInstallerProvider Provider
        {
            get { return provider; }
        }

        private DaldeVia.IO.Utils.BackupStorage.BackupEntry backup;
        public virtual DaldeVia.IO.Utils.BackupStorage.BackupEntry Backup
        {
            get { return backup; }
        }

        /// <summary>
        /// Either argument may be null, since neither is checked.
        /// </summary>
        public EngineDataContainer(PackageInstallerProvider provider, DaldeVia.IO.Utils.BackupStorage.BackupEntry backup)
        {
            this.provider = provider;
            this.backup = backup;
        }
    }
}
