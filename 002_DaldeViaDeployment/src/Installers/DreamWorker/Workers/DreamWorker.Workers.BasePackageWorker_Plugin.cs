/*
 * Gives package worker plugins a do-nothing default for each hook listed here, so a derived plugin
 * overrides only the stages it needs. PackageWorker calls these hooks around unregistration,
 * registration and the Explorer icon refresh, in a fixed order set by that worker.
 */
using DaldeVia.Data.Collections;
using DaldeVia.Deployment.Driver.Indexer;
using DaldeVia.Deployment.Driver.Native;
using DaldeVia.Deployment.Package;
using DaldeVia.Deployment.Wizards.Workflow;
using DaldeVia.IO.Utils.BackupStorage;
using System.Windows.Forms;

namespace DaldeVia.Deployment.Installers.DreamWorker.Workers
{
    /// <summary>
    /// Derives from BaseWorker_Plugin&lt;PackageWorker&gt;, which binds each plugin to the package
    /// worker; every member below is a virtual no-op.
    /// </summary>
    public abstract class BasePackageWorker_Plugin : BaseWorker_Plugin<PackageWorker>, IPackageWorker_Plugin
    {
        #region IPackageWorker_Plugin Membres

        public virtual void BeforeUpdateExplorerIcons()
        {

        }

        public virtual void AfterUpdateExplorerIcons()
        {

        }

        public virtual void BeforeUnRegisterPackage()
        {

        }

        public virtual void BeforeUnRegisterPackage_Effective()
        {

        }

        /// <summary>
        /// Receives the index entry built for the product being removed, before the platform
        /// uninstall key, runtime and launcher are removed and the entry is uninstalled.
        /// </summary>
        public virtual void OnUnRegisterPackage_Effective(LocalProductIndexEntry del)
        {

        }

        public virtual void AfterUnRegisterPackage()
        {

        }

        public virtual void AfterUnRegisterPackage_Effective()
        {

        }

        public virtual void BeforeRegisterPackage()
        {

        }

        /// <summary>
        /// Called after the new index entry is created and named, but before the runtime is
        /// installed into it.
        /// </summary>
        public virtual void RegisterPackage_BeforeInstallRuntime(InstallationPackage Package, LocalProductIndexEntry entry, BackupEntry backupEntry)
        {

        }

        public virtual void RegisterPackage_AfterInstallRuntime(InstallationPackage Package, LocalProductIndexEntry entry, BackupEntry backupEntry)
        {

        }

        public virtual void RegisterPackage_AfterPlatformRegistration(UninstallInformations unist_key)
        {

        }

        /// <summary>
        /// Called with the fully filled uninstall information just before it is registered with the
        /// platform.
        /// </summary>
        public virtual void RegisterPackage_BeforePlatformRegistration(UninstallInformations unist_key)
        {

        }

        public virtual void AfterRegisterPackage()
        {

        }

        #endregion
    }
}
