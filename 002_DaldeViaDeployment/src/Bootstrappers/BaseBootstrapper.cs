/*
 * Holds the state and default behaviour shared by bootstrappers that drive a package: the package,
 * the installer provider built from it, a backups manager created on demand, and a cancellation
 * reason. The constructor can run InitForPackage, which builds the media manager and installer
 * provider, loads the plugins into the media manager, and then hands this bootstrapper to each
 * installer plugin. The sequencer callbacks are empty here, so a derived class sees progress only
 * by overriding them. Install, Uninstall and Cancelled are left to derived classes.
 */
namespace DaldeVia.Deployment.Bootstrappers
{
    using System;

    using DaldeVia.Deployment.Installers;
    using DaldeVia.Deployment.Installers.Interfaces;
    using DaldeVia.Deployment.Driver.Indexer;
    using DaldeVia.Deployment.Package;
    using DaldeVia.Deployment.Media;
    using DaldeVia.Deployment.Sequencers;
    using DaldeVia.Deployment.Driver.Native;
    using DaldeVia.IO.Utils.BackupStorage;

    public abstract class BaseBootstrapper : System.MarshalByRefObject, ISequencerCallBack
    {
        protected InstallationPackage package;
        protected PackageInstallerProvider installerProvider;

        public BaseBootstrapper(InstallationPackage package, bool ignorePackage)
        {
            this.package = package;

            // When ignorePackage is true, package is still stored, but installerProvider stays
            // null and InstallerProvider returns null until InitForPackage is called.
            if (!ignorePackage)
            {
                this.InitForPackage(package);
            }
        }

        protected virtual void InitForPackage(InstallationPackage package)
        {
            this.package = package;

            ArgumentsHelper.CheckNullArg(package, "package");
            InstallationMediasManager InstallerMediasManager = new InstallationMediasManager(package, null);

            // The provider has to exist before LoadPluginsEngine, which is given its Plugins. The
            // loop below then reads InstallerPlugins through the virtual InstallerProvider
            // property.
            this.installerProvider = new PackageInstallerProvider(package, InstallerMediasManager,
                new DefaultInstallerDirectoriesProvider(package));
            InstallerMediasManager.LoadPluginsEngine(this.installerProvider.Plugins);

            // When reached from the constructor, this runs before any derived constructor body.
            // Plugins and overrides therefore see derived-class fields at their initial values.
            foreach ( Installers.Interfaces.IInstallerPlugin plugin in this.InstallerProvider.InstallerPlugins )
                plugin.BootstrapperLoad(this);
        }

        private BackupsManager backupsManager = null;
        /// <summary>
        /// Les sauvegardes de la machine, dans le dossier de sauvegardes de la plateforme.
        /// </summary>
        protected virtual BackupsManager BackupsManager
        {
            get
            {
                // Built on first read and reused afterwards. The directory comes from the current
                // platform provider's backups special directory.
                if (backupsManager == null)
                    backupsManager = new BackupsManager(new BackupDirsLocalized(PlatformProvider_Loader.CurrentProvider.GetInstallerSpecialDirectory(InstallerSpecialDirectory.BackupsDirectory)));
                return backupsManager;
            }
        }

        public virtual InstallationPackage Package 
		{ 
			get 
			{
				return package;
			}
		}

        public virtual PackageInstallerProvider InstallerProvider 
		{ 
			get 
			{
				return installerProvider;
			}
		}

        private string cancel_init = null;
        public string Cancel_init
        {
            get
            {
                return this.cancel_init;
            }
            set
            {
                this.cancel_init = value;
            }
        }
        /// <summary>
        /// Writes the same field as the Cancel_init setter.
        /// </summary>
        public virtual void CancelInit(string reason)
        {
            this.cancel_init = reason;
        }
		
		public abstract void Install();
		
		public abstract void Uninstall();
		
		public abstract bool Cancelled { get; }

        public virtual bool Installed
        {
            get
            {
                // Evaluated on every read against the local product index, keyed by the package's
                // ProductGuid, so package must be set.
                return LocalProductIndexEntry.IsProductInstalled(package.ProductGuid);
            }
        }
        

        /// <summary>
        /// These are empty ISequencerCallBack hooks. Config_Progress calls OnEnterStep on its
        /// bootstrapper before it generates actions.
        /// </summary>
        public virtual void OnEnterStep(string MessageCaption, string MessageDescription, 
			int Index, int MaxIndex) {}

        public virtual void OnLeaveStep(int Index, int MaxIndex) {}

        public virtual void OnMoveIndex(int Index, int MaxIndex) {}

        public virtual void OnReportWarning(string MessageCaption, string MessageText) {}

        public virtual void OnReportError(string MessageCaption, string MessageText, Exception ex) {}

        /// <summary>
        /// Reports 0 of 0 by default. RollBackHandlersManager.ExecuteRollBack starts counting from
        /// these values, so an override decides where rollback progress resumes.
        /// </summary>
        public virtual void GetCurrentIndex(out int Index, out int MaxIndex) 
        {
            Index = MaxIndex = 0;
        }
    }
}
