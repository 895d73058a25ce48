/*
 * Plugin contract for PackageWorker. It has parameterless hooks around updating explorer icons and
 * around registering and unregistering the package, plus hooks that carry the index entry, the
 * backup entry or the uninstall information. Every member returns void and has no ref parameters,
 * so these hooks can only observe the call or act on the objects they are passed.
 */
using DaldeVia.Deployment.Driver.Indexer;
using DaldeVia.Deployment.Driver.Native;
using DaldeVia.Deployment.Package;
using DaldeVia.IO.Utils.BackupStorage;

namespace DaldeVia.Deployment.Installers.DreamWorker.Workers
{
    public interface IPackageWorker_Plugin:
        IBaseWorker_Plugin<PackageWorker>
    {
        void BeforeUpdateExplorerIcons();

        void AfterUpdateExplorerIcons();

        void BeforeUnRegisterPackage();

        void BeforeUnRegisterPackage_Effective();

        /// <summary>
        /// Receives the LocalProductIndexEntry in question, which makes it the only unregister hook
        /// that carries data.
        /// </summary>
        void OnUnRegisterPackage_Effective(LocalProductIndexEntry del);

        void AfterUnRegisterPackage();

        void AfterUnRegisterPackage_Effective();

        void BeforeRegisterPackage();

        /// <summary>
        /// Gets the package, its index entry and its backup entry together, once before and once
        /// after the runtime installation.
        /// </summary>
        void RegisterPackage_BeforeInstallRuntime(InstallationPackage Package, LocalProductIndexEntry entry, BackupEntry backupEntry);

        void RegisterPackage_AfterInstallRuntime(InstallationPackage Package, LocalProductIndexEntry entry, BackupEntry backupEntry);

        void RegisterPackage_AfterPlatformRegistration(UninstallInformations unist_key);

        void RegisterPackage_BeforePlatformRegistration(UninstallInformations unist_key);

        void AfterRegisterPackage();
    }
}
