/*
 * Drives a DaldeVia deployment run for one installation package. Each constructor first builds a
 * backups manager, then loads the package, optionally reloading it from the installed copy in the
 * local product index. Loading wires up the installer provider, backup entry, worker engine,
 * worker management, default wizard interface, plugins and external dependencies. ExecuteMode,
 * reached directly or through ExecuteInstallation and ExecuteUninstallation, runs plugin hooks and
 * checks for a pending reboot, the installed runtime, update detection and external dependencies.
 * It then hands a DreamWizardStandardWorker to the wizard interface or runs its ExecuteWork
 * directly. Errors are shown by briefly attaching a MiniWorkerCallBack to the worker engine's
 * callbacks, and disposal commits, deletes or closes the backup entry before closing the installer
 * provider.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using DaldeVia.Extentions;
using DaldeVia.Data;
using DaldeVia.Deployment.Driver;
using DaldeVia.Deployment.Driver.Indexer;
using DaldeVia.Deployment.Media;
using DaldeVia.Deployment.Package;
using DaldeVia.Deployment.Wizards.Workflow;
using DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces;
using DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces.Bases;
using DaldeVia.Deployment.Installers;
using DaldeVia.Deployment.Installers.DreamWorker;
using DaldeVia.Deployment.Installers.DreamPlugins;
using DaldeVia.Deployment.Installers.DreamWorker.ExternalDependencies;
using DaldeVia.Deployment.Driver.Native;
using DaldeVia.Deployment.Helpers;
using DaldeVia.IO.Utils.BackupStorage;
using DaldeVia.Data.Models;
using DaldeVia.Data.Implementations.Luna;

#endregion

namespace DaldeVia.Deployment.Assistants.DreamWizard
{
	/// <summary>
	/// Moteur d'assistant de deploiement de DaldeVia
	/// ce moteur d'assistant prend en charge un assistant
	/// de deploiement livré par défaut avec la technologie
	/// DreamWizard
	/// </summary>
	public class DreamWizardEngine : DreamPluggableObject<IDreamWizardEngine_Plugin>, IDisposable
	{
		#region Implemented

        #region Global Access
		/// <summary>
		/// Builds the same fixed GUID on every call; the PluginsGuid override hands it to the
		/// DreamPluggableObject base, so every engine reports this one value.
		/// </summary>
		public static Guid DreamWizardEngine_PluginGuid { get { return new Guid("{498097FA-9655-46cf-BBC2-5B0C72380D31}"); } }
		public override Guid PluginsGuid { get { return DreamWizardEngine_PluginGuid; } }
		#endregion

		/// <summary>
		/// Initialise le moteur
		/// </summary>
		/// <param name="installedProductGuid"></param>
		public DreamWizardEngine(Guid installedProductGuid)
		{
            // Runs before the package is loaded because LoadPacakge ends in LoadBackupEntry, which
            // reads BackupsManager.
            CreateBackupsManager();

			this.InstalledPackageVersion = null;
			// Charge le produit
			if (!LocalProductIndexEntry.IsProductInstalled(installedProductGuid)) 
				throw new InstalledProductNotFoundException(installedProductGuid.ToString());
			// The product must already be in the local index, else
			// InstalledProductNotFoundException is thrown with only the backups manager created;
			// the attribute is set to Installed_SameVersion without opening the installed
			// database, since the package loaded next is the very file the index points to.
			PackageInstalledAttribute = AlreadyInstalledOptions.Installed_SameVersion;

            // Opens the package file the index records for this product; the last flag is the one
            // the path constructor sets from !readOnly, so this load behaves like a path load with
            // readOnly false.
            LoadPacakge(new InstallationPackage(LocalProductIndexEntry.FindProductIndex(installedProductGuid), false, true));
		}

        /// <summary>
        /// Same sequence as the path constructor, for a package object the caller has already
        /// opened.
        /// </summary>
        public DreamWizardEngine(InstallationPackage package, bool canLoadFromRegistryIfInstalled)
        {
            CreateBackupsManager();

            this.InstalledPackageVersion = null;
            ConstructFromInstallationPackage(package, canLoadFromRegistryIfInstalled);
        }

        /// <summary>
        /// Charge un moteur à partir d'un package
        /// </summary>
        /// <param name="package">le package à charger</param>
        /// <param name="readOnly">les composants du packages doivent ils être chargé en readonly ?</param>
        /// <param name="canLoadFromRegistryIfInstalled">this parameter is only applicable if the package has the same ID than a index product (if not), so if IsProductInstalled(package.ProductGuid) is true</param>
        public DreamWizardEngine(String package, bool readOnly, bool canLoadFromRegistryIfInstalled)
		{
            CreateBackupsManager();

            this.InstalledPackageVersion = null;
            // The third argument is the negation of readOnly: readOnly false opens the package
            // with true, as the Guid constructor does.
            InstallationPackage insPackage = new InstallationPackage(package, false, !readOnly);
			ConstructFromInstallationPackage(insPackage, canLoadFromRegistryIfInstalled);
            
		}

		private void ConstructFromInstallationPackage(InstallationPackage package, bool canLoadFromRegistryIfInstalled)
		{
			// The installed copy replaces the package's contents only when the caller allows it,
			// the product is in the local index and the package is not compiled as an update; an
			// update package keeps its own contents, which DetectUpdateMode later compares against
			// the installed version. LoadPacakge then runs in every case, on the reloaded or the
			// original package.
			if (canLoadFromRegistryIfInstalled && LocalProductIndexEntry.IsProductInstalled(package.ProductGuid) && !package.CompiledForUpdate)
			{
				LoadPacakgeFromRegistry(package);
			}
			LoadPacakge(package);
		}

        /// <summary>
        /// Same as Dispose: finalizes the backup entry and closes the installer provider.
        /// </summary>
        public virtual void Close()
        {
            Dispose();
        }

        #region BackupsManager
        private BackupsManager backupsManager = null;

        public virtual BackupsManager BackupsManager
        {
            get { return this.backupsManager; }
            protected set { this.backupsManager = value; }
        }

        /// <summary>
        /// Roots the manager at the backups directory reported by the current platform provider.
        /// Being protected and virtual, a subclass can substitute another manager, and whatever it
        /// sets is what LoadBackupEntryEffective opens and creates entries through.
        /// </summary>
        protected virtual void CreateBackupsManager()
        {
            BackupsManager = new BackupsManager(new BackupDirsLocalized(PlatformProvider_Loader.CurrentProvider.GetInstallerSpecialDirectory(InstallerSpecialDirectory.BackupsDirectory)));
        }
        #endregion

		#region NonLoadable

        #region InstalledPackageVersion
        private DoubleVersion installedPackageVersion = null;

        /// <summary>
        /// Version read from the installed product's database by LoadExistingPackageAttribute; null
        /// before the first read and whenever that read fails before reaching the version.
        /// DetectUpdateMode compares its Major and Minor against the update target.
        /// </summary>
        protected virtual DoubleVersion InstalledPackageVersion
        {
            get { return this.installedPackageVersion; }
            set { this.installedPackageVersion = value; }
        }
        #endregion

        /// <summary>
        /// Opens the installed product's database from the local index and classifies it against
        /// BasePacakge.ProductVersion into PackageInstalledAttribute: equal gives
        /// Installed_SameVersion, a greater installed version Installed_SuperiorVersion, a smaller
        /// one Installed_InferiorVersion. For example installed 2.1 against package 2.0 gives
        /// CompareTo above 0, so SuperiorVersion. When the flag is set the database object is
        /// returned in every outcome, left open only for equal versions; without the flag it is
        /// always closed and null is returned.
        /// </summary>
        protected virtual IDatabase LoadExistingPackageAttribute(InstallationPackage BasePacakge, out string loaded_file, bool return_loaded_db_if_sameversion)
		{
			// Cleared first so that a throw below leaves no version from an earlier call.
			InstalledPackageVersion = null;
			string const_act_installed_with_version_deprecated = 
				"La version de DaldeVia avec laquelle a été installé ce produit n'est pas compatible avec la version actuelle.\n"+
                "Vous devez désinstaller manuelement les anciennes versions du produit installé avant de lancer cette installation";
			loaded_file = null;

			IDatabase backed_db = null;
			loaded_file = LocalProductIndexEntry.FindProductIndex(BasePacakge.ProductGuid);

			// Tested on the file before opening, so a database in an older format never reaches
			// DatabasesManager.
			if (!LunaDatabaseCompatibilityHelper.IsLunaDatabase(loaded_file))
			{
				throw new InvalidDatabaseFormatException(const_act_installed_with_version_deprecated);
			}
			
			backed_db = DatabasesManager.Manager.GetDatabase(loaded_file, false, true);

			// Vérifie la version unfiquée du runtime
			Version packageRuntimeVersion = new Version(0, 0, 0, 0);
			try
			{
				packageRuntimeVersion = DatabaseUtils.SafeGetValue<Version>(backed_db.RootKey.Child("Package/Properties")["MinimalRequiredRuntimeVersion"], new Version(0, 0, 0, 0));
			}
			catch
			{
			}
			if (packageRuntimeVersion < new Version(0, 15, 0, 0))
			{
				backed_db.Close();
				throw new InvalidDatabaseFormatException(const_act_installed_with_version_deprecated);
			}

			DoubleVersion ExistingPackageVersion = DatabaseUtils.SafeGetValue<DoubleVersion>(backed_db.RootKey.Child("Package/Properties")["Version"], new DoubleVersion(0, 0, 0, 0));

			DoubleVersion cversion = BasePacakge.ProductVersion;
			InstalledPackageVersion = ExistingPackageVersion;
			if (ExistingPackageVersion.Equals(cversion))
			{
				PackageInstalledAttribute = AlreadyInstalledOptions.Installed_SameVersion;
				if (!return_loaded_db_if_sameversion)
				{
					backed_db.Close();
				}
			}
			else
			{
				backed_db.Close();
				if (ExistingPackageVersion.CompareTo(cversion) > 0)
				{
					PackageInstalledAttribute = AlreadyInstalledOptions.Installed_SuperiorVersion;
				}
				else
				{
					PackageInstalledAttribute = AlreadyInstalledOptions.Installed_InferiorVersion;
				}
			}


			if (return_loaded_db_if_sameversion)
				return backed_db;
			else
				return null;
		}

        protected virtual void LoadPacakgeFromRegistry(InstallationPackage package)
		{
			string loaded_file = null;
			// Asks for the open database so the equal-version case can feed it straight into
			// package.ReLoad; for any other version the package keeps its own contents and only
			// PackageInstalledAttribute and InstalledPackageVersion change.
			IDatabase backed_db = LoadExistingPackageAttribute(package, out loaded_file, true);
			if (PackageInstalledAttribute == AlreadyInstalledOptions.Installed_SameVersion)
			{
				package.ReLoad(backed_db, loaded_file);
			}
		}

		#region LocalDomain
		private AppDomain localDomain = null;
		protected virtual AppDomain LocalDomain
		{
			get { return this.localDomain; }
			set { this.localDomain = value; }
		}
		#endregion

		/// <summary>
		/// Creates a child domain named after id that probes the same base directory, shares the
		/// dynamic directory and reuses the current domain's evidence, so assemblies resolve from
		/// the same place as in the calling domain.
		/// </summary>
		private static AppDomain CreateProxyAppDomain(string id)
		{
			Utils._sTraceMessage(String.Format("ProxyLoad({0})", id));
			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
			setup.ApplicationName = "ProxyPackage:" + id;
			setup.DisallowApplicationBaseProbing = false;
			setup.DisallowBindingRedirects = false;
			setup.DisallowCodeDownload = false;
			setup.DynamicBase = AppDomain.CurrentDomain.DynamicDirectory;

			AppDomain result = AppDomain.CreateDomain(
				"ProxyDomain:" + id,
				AppDomain.CurrentDomain.Evidence,
				setup);

			return result;
		}

		/// <summary>
		/// The loader is created with new, so Construct runs in the current application domain and,
		/// as a nested class, writes the engine's private fields directly.
		/// </summary>
		protected virtual void LoadPacakge(InstallationPackage package)
		{
			new PackageProxyLoader() { Engine = this, package = package }.Construct();
		}

		/// <summary>
		/// Performs the load in a fixed order where each step needs the objects the previous ones
		/// created.
		/// </summary>
		private class PackageProxyLoader : MarshalByRefObject
		{
			private InstallationPackage installationPackage;
			public InstallationPackage package
			{
				get { return this.installationPackage; }
				set { this.installationPackage = value; }
			}

			private DreamWizardEngine engine = null;
			public virtual DreamWizardEngine Engine
			{
				get { return this.engine; }
				set { this.engine = value; }
			}

			public virtual void Construct()
			{
                ArgumentsHelper.CheckNullArg(package, "package");

                // This media manager is also the one that loads plugins into the worker engine
                // further down.
                InstallationMediasManager ApplicationMediaManager = new InstallationMediasManager(package, null);

                // Must be set before LoadBackupEntry, since a backup failure is reported through
                // InstallerProvider's globalization service, and before the worker engine, which
                // takes it as an argument.
                Engine.installerProvider = new PackageInstallerProvider(package, ApplicationMediaManager, new DefaultInstallerDirectoriesProvider(package));

                package.Database.ReadSourceComplete();

                // Runs after the installer provider exists and before the worker engine is built,
                // because DreamWorkerEngine takes Engine.BackupEntry; a failure to open an
                // existing backup here is reported and replaced by a new entry rather than thrown.
                Engine.LoadBackupEntry(package);

                Engine.workerEngine = new DreamWorkerEngine(Engine.installerProvider, Engine.BackupEntry);
                Engine.workerManagement = new DreamWorkerManagement(Engine.workerEngine);

                // Plugins go into the worker engine's collection once it exists; that same
                // collection is then given to the engine's own plugin host at LoadFromEngine.
                ApplicationMediaManager.LoadPluginsEngine(Engine.workerEngine.Plugins);

                // Starts with one EmptyBaseWizardInterfaceProvider as both the default and the
                // current interface; WizardInterface can be replaced later through its public
                // setter, DefaultInterface only by a subclass.
                Engine.wizardInterface = 
                    Engine.DefaultInterface = 
                    new EmptyBaseWizardInterfaceProvider(Engine);

                // A new empty list on each load, filled only after the plugins have loaded.
                Engine.ExternalDependencies = new List<IExternalDependency>();

                Engine.LoadFromEngine(Engine.WorkerEngine.Plugins);

                Engine.ExecuteForEachPlugins(
                    delegate(IDreamWizardEngine_Plugin actual)
                    {
                        // Each plugin's Load receives the wired engine, so WorkerEngine,
                        // WorkerManagement and BackupEntry are already available; the extension
                        // dependencies are added only after this loop.
                        actual.Load(Engine);
                    }
                );

                // Of the extensions registered under this GUID, only those implementing
                // IExternalDependency are kept, in the order of the dictionary's Values; the
                // others are skipped silently.
                foreach(ExtentionModel actual in ExtentionsMem.DefaultExtentionsMem.getExtentions("{CF5C8D0A-0E9A-4bd8-B05D-4A426F5C85EF}").Values)
                {
                    if(actual as IExternalDependency != null)
                    {
                        Engine.ExternalDependencies.Add(actual as IExternalDependency);
                    }
                }
            }
		}

		#region BackupEntry
		private BackupEntry backupEntry = null;
		public virtual BackupEntry BackupEntry
		{
			get { return this.backupEntry; }
			protected set { this.backupEntry = value; }
		}
		#endregion

		#region BackupEntryWasCreated
		private bool backupEntryWasCreated = false;
		/// <summary>
		/// True when the entry was made fresh for this run, either because none was recorded or
		/// because opening the recorded one failed; false when an existing entry was reopened.
		/// </summary>
		public virtual bool BackupEntryWasCreated
		{
			get { return this.backupEntryWasCreated; }
			protected set { this.backupEntryWasCreated = value; }
		}
		#endregion

		/// <summary>
		/// charge le BackupEntry de ce package 
		/// </summary>
		protected virtual void LoadBackupEntry(InstallationPackage package)
		{
			bool wasCreated = false;
			BackupEntry result = null;
			// Both results are stored only after LoadBackupEntryEffective returns, so a throw
			// there leaves both properties as they were.
			LoadBackupEntryEffective(package, out wasCreated, out result);

			BackupEntryWasCreated = wasCreated;
			BackupEntry = result;
		}

		/// <summary>
		/// Picks the entry in three steps: the backup the local index records for the product, else
		/// the BackupRecordId kept in the package's additional entries, else a new entry whose GUID
		/// is written back to BackupRecordId so a later load of the same package finds it. An open
		/// failure in the first two steps goes to LoadErrorSafeBackup; exceptions from CreateEntry
		/// in the third step reach the caller.
		/// </summary>
		protected virtual void LoadBackupEntryEffective(InstallationPackage package, out bool wasCreated, out BackupEntry result)
		{
			Utils._sTraceMessage(String.Format("Initialisation du backup pour {0},{1}", package.ProductGuid, package.ProductName));

			if (LocalProductIndexEntry.BackupExists(package.ProductGuid))
			{
				wasCreated = false;
				try
				{
					Guid entry_guid = LocalProductIndexEntry.GetBackupForPackage(package.ProductGuid);
					Utils._sTraceMessage(String.Format("Chargement du backup {0}", entry_guid));
					result = BackupsManager.Entry(entry_guid, true, DatabasesManager.Manager);
				}
				catch (Exception ex)
				{
					result = LoadErrorSafeBackup(ref wasCreated, ex);
				}
			}
			else
			{
				// Guid.Empty, the default here, stands for no recorded backup and leads to the
				// creation branch.
				Guid BackupRecordId = DatabaseUtils.SafeGetValue<Guid>(package.AdditionnalsEntry["BackupRecordId"], Guid.Empty);
				if (BackupRecordId != Guid.Empty)
				{
					wasCreated = false;
					try
					{
						result = BackupsManager.Entry(BackupRecordId, true, DatabasesManager.Manager);
						Utils._sTraceMessage(String.Format("Chargement du backup {0}", BackupRecordId));
					}
					catch (Exception ex)
					{
						result = LoadErrorSafeBackup(ref wasCreated, ex);
					}
				}
				else
				{
					wasCreated = true;
					result = BackupsManager.CreateEntry(DatabasesManager.Manager);
					Utils._sTraceMessage(String.Format("Backup crée {0}", result.EntryGuid));
					package.AdditionnalsEntry["BackupRecordId"].setValue(result.EntryGuid);
				}
			}
		}

		/// <summary>
		/// Traces and reports the failure, then gives the run a new empty entry so loading can go
		/// on; wasCreated becomes true because the returned entry is new, not the one that failed
		/// to open.
		/// </summary>
		protected virtual BackupEntry LoadErrorSafeBackup(ref bool wasCreated, Exception ex)
		{
			Utils._sTraceMessage("Chargement du backup échoué, chargement d'un backup par défaut");
			Utils.TraceException(ex, true);

			ReportGlobalError(ex);

			wasCreated = true;

			BackupEntry result = BackupsManager.CreateEntry(DatabasesManager.Manager);
			Utils._sTraceMessage(String.Format("Backup crée {0}", result.EntryGuid));
			return result;
		}
		#endregion

		#region InVersionOverwriteMode
		/// <summary>
		/// support l'overwrite mode ?
		/// </summary>
		public virtual bool SupportVersionOverwrite
		{
			get
			{
				// Fixed to true here; a subclass returning false turns InVersionOverwriteMode off
				// whatever was set.
				return true;
			}
		}

		private bool inVersionOverwriteMode = false;
		/// <summary>
		/// met le moteur en mode ecrasement
		/// </summary>
		public virtual bool InVersionOverwriteMode
		{
			get
			{
				return this.SupportVersionOverwrite && this.inVersionOverwriteMode;
			}
			set
			{
				// Stored as given; the getter applies SupportVersionOverwrite at read time, so the
				// order in which the two are set does not matter.
				inVersionOverwriteMode = value;
			}
		}
		#endregion

		#region Package
		public virtual InstallationPackage Package
		{
			get
			{
				// Read through the installer provider, which is set only during
				// PackageProxyLoader.Construct.
				return this.InstallerProvider.Package;
			}
		}
		#endregion

		#region Installed
		public virtual bool Installed
		{
			get
			{
				// Asks the local index on each read instead of caching, so after an uninstall run
				// it turns false; FinalizeBackupEntry relies on that at disposal.
				return LocalProductIndexEntry.IsProductInstalled(this.ProductGuid);
			}
		}
		#endregion

		#region ProductGuid
		/// <summary>
		/// Last GUID read from an open package; lets ProductGuid, and so Installed, still answer
		/// once the package is closed or unreadable, for example during disposal.
		/// </summary>
		Guid lastProductGuid = Guid.Empty;
		public virtual Guid ProductGuid
		{
			get
			{
				try
				{
					if (this.Package == null || this.Package.Closed)
						return this.lastProductGuid;

					// Refreshes the cache on every successful read.
					return this.lastProductGuid = this.Package.ProductGuid;
				}
				catch
				{
					return this.lastProductGuid;
				}
			}
		}
		#endregion

		#region ProductName
		public virtual string ProductName
		{
			get
			{
				return this.Package.ProductName;
			}
		}
		#endregion

		#region ProductVersion
		public virtual DoubleVersion ProductVersion
		{
			get
			{
				return this.Package.ProductVersion;
			}
		}
		#endregion

        #region DefaultInterface
        private IDreamWizardInterfaceProvider defaultInterface = null;

        public virtual IDreamWizardInterfaceProvider DefaultInterface
        {
            get { return this.defaultInterface; }
            protected set { this.defaultInterface = value; }
        }
        #endregion

        #region WizardInterface
        private IDreamWizardInterfaceProvider wizardInterface = null;

        public virtual IDreamWizardInterfaceProvider WizardInterface
        {
            get { return this.wizardInterface; }
            set { this.wizardInterface = value; }
        }
        #endregion

        #region WorkerEngine
        private DreamWorkerEngine workerEngine = null;

        /// <summary>
        /// Set only by PackageProxyLoader; until then it is null, the case ReportGlobalError tests
        /// for.
        /// </summary>
        public virtual DreamWorkerEngine WorkerEngine
        {
            get { return this.workerEngine; }
        }
        #endregion

        #region WorkerManagement
        private DreamWorkerManagement workerManagement = null;

        public virtual DreamWorkerManagement WorkerManagement
        {
            get { return this.workerManagement; }
        }
        #endregion

        #region InstallerProvider
        private PackageInstallerProvider installerProvider = null;

        public virtual PackageInstallerProvider InstallerProvider
        {
            get { return this.installerProvider; }
        }
        #endregion

        #region PackageInstalledAttribute
        /// <summary>
        /// Starts as NotInstalled; the Guid constructor sets Installed_SameVersion and
        /// LoadExistingPackageAttribute reclassifies it. ExecuteMode checks the installed runtime
        /// only when it is not NotInstalled.
        /// </summary>
        private AlreadyInstalledOptions packageInstalledAttribute = AlreadyInstalledOptions.NotInstalled;

        public virtual AlreadyInstalledOptions PackageInstalledAttribute
        {
            get { return this.packageInstalledAttribute; }
            protected set { this.packageInstalledAttribute = value; }
        }
        #endregion

        /// <summary>
        /// Copy of Package.CompiledForUpdate taken in DetectUpdateMode and read by
        /// FinalizeBackupEntry; it stays false when ExecuteMode is entered with Update, since
        /// DetectUpdateMode is then not called.
        /// </summary>
        private bool compiledForUpdate = false;

		#region Mode Execution

        #region ExecuteMode
        /// <summary>
        /// Runs a fixed sequence in which any check or plugin can stop the start:
        /// ExecuteMode_Begin, reboot check, the before-runtime hook, the runtime check, the
        /// after-runtime hook, update detection, the dependency check, the before-real-start hook,
        /// then the work. A stop reports an error and returns false; such early returns skip the
        /// reset and ExecuteMode_End, which only run once the worker stage is reached. Any
        /// exception also yields false.
        /// </summary>
        public virtual bool ExecuteMode(WorkerActionId mode, bool resetEngineAfter)
        {
            try
            {
                // Makes sure the platform provider is loaded before the reboot check and runtime
                // lookup query it.
                PlatformProvider_Loader.EnsurePlatformProviderLoaded();

                // invoke le begin
                {
                    ExecuteForEachPlugins(
                        delegate(IDreamWizardEngine_Plugin actual)
                        {
                            actual.ExecuteMode_Begin(mode, resetEngineAfter);
                        }
                    );
                }

                // vérifie si on ne doit pas annuler le démarrage 
                {
                    bool cancel_starting = false;

                    // Runs before any plugin gets its before-runtime hook; a cancel here returns
                    // without calling that hook.
                    ExecuteRequiredRebootCheck(ref cancel_starting);
                    if (cancel_starting)
                    {
                        ReportStartupCancelledError();
                        return false;
                    }

                    ExecuteForEachPlugins(
                        delegate(IDreamWizardEngine_Plugin actual)
                        {
                            // The flag is passed by ref, so each hook sees the value left by
                            // plugins called before it and may set or clear it.
                            actual.ExecuteMode_Begin_BeforeInstalledRuntimeVersionCheck(mode, resetEngineAfter, ref cancel_starting);
                        }
                    );

                    if (cancel_starting)
                    {
                        ReportStartupCancelledError();
                        return false;
                    }

                }

                //  vérifie que le runttime minimal soit installé
                //  pour les opérations d'install et de mise a jour
                if ((PackageInstalledAttribute != AlreadyInstalledOptions.NotInstalled))
                {
                    // obtient le chemin du runtime min
                    string path = null;
                    // A failure to resolve the launcher path is treated like an empty path and
                    // reported with version 0.0.0.0.
                    try
                    {
                        path = PackageInstallerProvider.ObtainRuntimeLauncherPathForProduct(Package.ProductGuid);
                    }
                    catch { }

                    if ((path == null) || (path == ""))
                    {
                        ReportNotSupportedPreviousVersionError(new Version(0, 0, 0, 0), PackageInstallerProvider.GetDaldeViaVersion());
                        return false;
                    }

                    // si il existe mais pas installé -> verif du runtime la
                    DriversManager drivers_manager = new DriversManager();

                    Version runtimeVersion = null;
                    // A path missing on disk leaves runtimeVersion null and skips the version
                    // test, so only a present but too old launcher fails here.
                    if (System.IO.File.Exists(path))
                        runtimeVersion = InstallerProvider.GetRuntimeLauncherRuntime(path);

                    // Requires at least 1.12: 1.11 fails on Minor, 0.20 fails on Major, while 1.12
                    // and 2.0 pass.
                    if (runtimeVersion != null && (runtimeVersion.Major < 1 || (runtimeVersion.Major == 1 && runtimeVersion.Minor < 12)))
                    {
                        ReportNotSupportedPreviousVersionError(runtimeVersion, PackageInstallerProvider.GetDaldeViaVersion());
                        return false;
                    }
                }


                {
                    // A fresh flag: every cancel in the earlier block already returned, so this
                    // one starts false.
                    bool cancel_starting = false;

                    ExecuteForEachPlugins(
                        delegate(IDreamWizardEngine_Plugin actual)
                        {
                            actual.ExecuteMode_Begin_AfterInstalledRuntimeVersionCheck(mode, resetEngineAfter, ref cancel_starting);
                        }
                    );

                    if (cancel_starting)
                    {
                        ReportStartupCancelledError();
                        return false;
                    }

                    {
                        string error_update = null;
                        // An explicit Update skips detection; any other mode may be switched to
                        // Update when the package is compiled for update and the installed version
                        // fits.
                        if (mode != WorkerActionId.Update)
                        {
                            DetectUpdateMode(ref mode, out error_update);
                        }
                        // Any non-empty message stops the start; ReportUpdateInitError relies on
                        // the globalization service DetectUpdateMode initialized before producing
                        // it.
                        if (error_update != null && error_update != "")
                        {
                            ReportUpdateInitError(error_update);
                            return false;
                        }
                    }


                    // Dependencies are checked only for Install and Update, including a mode just
                    // switched to Update by detection.
                    if (mode == WorkerActionId.Install || mode == WorkerActionId.Update)
                    {
                        ExecuteDependenciesCheck(ref cancel_starting);
                    }

                    if (cancel_starting)
                    {
                        ReportStartupCancelledError();
                        return false;
                    }

                    ExecuteForEachPlugins(
                        delegate(IDreamWizardEngine_Plugin actual)
                        {
                            actual.ExecuteMode_Begin_BeforeRealStart(mode, resetEngineAfter, ref cancel_starting);
                        }
                    );

                    if (cancel_starting)
                    {
                        ReportStartupCancelledError();
                        return false;
                    }

                }


                {
                    try
                    {
                        // The worker captures mode after update detection, so a detected update
                        // runs as Update; overwrite mode is copied at this moment, not read later.
                        DreamWizardStandardWorker mWorker = new DreamWizardStandardWorker(this, mode);
                        mWorker.InVersionOverwriteMode = InVersionOverwriteMode;
                        // Without a wizard interface the work runs with no parent, and
                        // ExecuteWork's fallback to WizardInterface finds null too, so no progress
                        // is shown.
                        if (WizardInterface == null)
                            return mWorker.ExecuteWork(null);
                        else
                            return WizardInterface.ExecuteWizard(this, mode, mWorker);
                    }
                    finally
                    {
                        // Runs whether the work returned or threw; End hooks receive the mode as
                        // possibly switched to Update.
                        if (resetEngineAfter)
                            WorkerEngine.Reset();

                        {
                            ExecuteForEachPlugins(
                                delegate(IDreamWizardEngine_Plugin actual)
                                {
                                    actual.ExecuteMode_End(mode, resetEngineAfter);
                                }
                            );
                        }

                    }
                }
            }
            catch (DeploymentCancelledEventException eee)
            {
                // A cancel is only traced, with no message box, and the method returns false.
                Utils.TraceException(eee, true);
            }
            catch (Exception ex)
            {
                Utils.TraceException(ex, false);
                // Other exceptions, including InvalidDatabaseFormatException from
                // DetectUpdateMode, are shown through ReportGlobalError.
                ReportGlobalError(ex);
            }

            return false;

        }
        #endregion

        #region ExternalDependencies
        private List<IExternalDependency> externalDependencies = null;

        public virtual List<IExternalDependency> ExternalDependencies
        {
            get { return this.externalDependencies; }
            protected set { this.externalDependencies = value; }
        }
        #endregion

        #region ExecuteDependenciesCheck
        /// <summary>
        /// The local copy exists because a ref parameter cannot be used inside an anonymous method;
        /// the value is copied in before and back out after each hook round.
        /// </summary>
        private void ExecuteDependenciesCheck(ref bool cancel_starting)
        {
            bool c_starting = cancel_starting;
            {
                ExecuteForEachPlugins(
                    delegate(IDreamWizardEngine_Plugin actual)
                    {
                        actual.BeforeExecuteDependenciesCheck(ref c_starting);
                    }
                );
            }
            cancel_starting = c_starting;

            try
            {

                // A cancel from BeforeExecuteDependenciesCheck skips the checks, but the outer
                // finally still runs AfterExecuteDependenciesCheck.
                if (cancel_starting)
                    return;

                bool anyHardFails = false;

                List<IExternalDependency> unsatisfiedDependencies = new List<IExternalDependency>();
                // Works on a snapshot array, so changes to ExternalDependencies during Check do
                // not affect this pass; null entries are skipped.
                IExternalDependency[] Dependencies = ExternalDependencies.ToArray();

                // With no dependencies the wizard's checking display is never started, and the
                // outer finally still runs.
                if (Dependencies.Length < 1)
                    return;

                if (WizardInterface != null)
                {
                    WizardInterface.StartCheckingDependencies();
                }
                try
                {
                    foreach (IExternalDependency actual in Dependencies)
                    {
                        if (actual == null)
                            continue;
                        if (!actual.Check(this))
                        {
                            unsatisfiedDependencies.Add(actual);
                            // A single failing dependency that cannot fix itself makes the whole
                            // check a hard fail.
                            if (!actual.CanFix)
                                anyHardFails = true;
                        }
                    }

                    // On a hard fail nothing is fixed: every unsatisfied dependency, fixable ones
                    // included, is reported at once and the start is cancelled.
                    if (anyHardFails)
                    {
                        ReportUnsatisfiedDependencies(unsatisfiedDependencies.ToArray());
                        cancel_starting = true;
                        ExecuteForEachPlugins(
                            delegate(IDreamWizardEngine_Plugin actual)
                            {
                                actual.OnExecuteDependenciesCheckFailed(unsatisfiedDependencies.ToArray());
                            }
                        );
                        return;
                    }

                    if (unsatisfiedDependencies.Count > 0)
                    {
                        // The index advances only when Fix fails, since RemoveAt shifts the rest
                        // down. Example with A, B, C unsatisfied: A is fixed and removed, i stays
                        // 0 on B; B fails, i becomes 1 on C; C is fixed and removed; only B
                        // remains and is reported.
                        for (int i = 0; i < unsatisfiedDependencies.Count; )
                        {
                            if (WizardInterface != null)
                            {
                                WizardInterface.UpdateCheckingDependencies(unsatisfiedDependencies[i]);
                            }

                            if (unsatisfiedDependencies[i].Fix(this))
                                unsatisfiedDependencies.RemoveAt(i);
                            else
                                i++;
                        }

                        if (unsatisfiedDependencies.Count > 0)
                        {
                            ReportUnsatisfiedDependencies(unsatisfiedDependencies.ToArray());
                            cancel_starting = true;
                            ExecuteForEachPlugins(
                                delegate(IDreamWizardEngine_Plugin actual)
                                {
                                    actual.OnExecuteDependenciesCheckFailed(unsatisfiedDependencies.ToArray());
                                }
                            );
                        }
                    }
                }
                finally
                {
                    // Closes the wizard's checking display on every path after
                    // StartCheckingDependencies, including exceptions thrown by Check or Fix.
                    if (WizardInterface != null)
                    {
                        WizardInterface.EndCheckingDependencies();
                    }
                }



            }
            finally
            {
                // Runs on the early returns too, so plugins always receive the final cancel state
                // and may still change it.
                c_starting = cancel_starting;

                ExecuteForEachPlugins(
                    delegate(IDreamWizardEngine_Plugin actual)
                    {
                        actual.AfterExecuteDependenciesCheck(ref c_starting);
                    }
                );

                cancel_starting = c_starting;
            }

        }

        /// <summary>
        /// Joins the localized heading and each dependency name on its own line. The
        /// MiniWorkerCallBack is attached only for this report so the failure shows as an error
        /// message box, and it is removed even if reporting throws.
        /// </summary>
        private void ReportUnsatisfiedDependencies(IExternalDependency[] dependencies)
        {
            if (dependencies.Length > 0)
            {
                // Chooses the culture and builds the strings first, as this can run before any
                // other report has done so.
                this.InitializeDefaultErrorMessagesGlobalizationService();
                String Error_Message = InstallerProvider.GlobalizationService.GetString("ThereIsUnsatisfiedDependencies");
                foreach (IExternalDependency actual in dependencies)
                    if (actual != null)
                        Error_Message += "\n" + actual.DependencyName;
                MiniWorkerCallBack callback = new MiniWorkerCallBack();
                try
                {
                    WorkerEngine.CallBacks.Add(callback);
                    WorkerEngine.ReportWorkerFailure(
                        InstallerProvider.GlobalizationService.Error,
                        Error_Message, new InvalidOperationException(Error_Message));

                }
                finally
                {
                    WorkerEngine.CallBacks.Remove(callback);
                }
            }

        }
        #endregion

        /// <summary>
        /// Plugins act three times: before the platform query; after it, able to change whether a
        /// reboot was needed, whether to cancel and whether to ask the user; and in a final hook
        /// that sees the reboot flag and can still change the cancel.
        /// </summary>
        private void ExecuteRequiredRebootCheck(ref bool cancel_starting)
        {
            #region reboot validation tricks

            // vérifie si un reboot est nécéssaire avant de continuer
            bool reboot_was_needed = false; ;
            bool should_ask_to_user = true;
            ExecuteForEachPlugins(
                (actual) =>
                {
                    actual.BeforeCheckingForRebootNeeded();
                }
            );

            reboot_was_needed = PlatformProvider_Loader.CurrentProvider.GetRebootNeeded();
            bool anon_cancel = cancel_starting;

            ExecuteForEachPlugins(
                delegate(IDreamWizardEngine_Plugin actual)
                {
                    actual.AfterCheckingForRebootNeeded(ref reboot_was_needed, ref anon_cancel, ref should_ask_to_user);
                }
            );
            cancel_starting = anon_cancel;

            // The user is asked only when a reboot is needed, nothing has cancelled yet and no
            // plugin turned asking off; any answer other than No cancels the start.
            if (reboot_was_needed && !cancel_starting && should_ask_to_user)
            {
                InitializeDefaultErrorMessagesGlobalizationService();
                string warn = InstallerProvider.GlobalizationService.GetStringFmt("RebootWasRequired", false);
                Utils.TraceMessageBox(warn, MessageBoxIcon.Warning);
                if (InfoBox.InformationBox.Show(warn,
                        InstallerProvider.GlobalizationService.Warning,
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning)
                    != InfoBox.InformationBoxResult.No)
                {
                    cancel_starting = true;
                }
            }

            // Carries the user's answer into the final hook.
            anon_cancel = cancel_starting;

            ExecuteForEachPlugins(
                delegate(IDreamWizardEngine_Plugin actual)
                {
                    actual.FinalCheckingForReboot(reboot_was_needed, ref anon_cancel);
                }
            );
            cancel_starting = anon_cancel;

            #endregion
        }

        #endregion

        #region ReportGlobalError
        /// <summary>
        /// Shows the exception message under the localized error title through the worker engine's
        /// failure reporting, with the MiniWorkerCallBack attached only for that call.
        /// </summary>
        public virtual void ReportGlobalError(Exception ex)
        {
            MiniWorkerCallBack callback = new MiniWorkerCallBack();
            // A backup that fails to open during construction is reported before the worker
            // engine exists: the callback then shows the error itself.
            if (WorkerEngine == null)
            {
                callback.OnReportWorkerFailure(InstallerProvider.GlobalizationService.Error, ex.Message, ex);
                return;
            }
            try
            {
                WorkerEngine.CallBacks.Add(callback);
                WorkerEngine.ReportWorkerFailure(
                    InstallerProvider.GlobalizationService.Error,
                    ex.Message, ex);
            }
            finally
            {
                WorkerEngine.CallBacks.Remove(callback);
            }
        }
        #endregion

        /// <summary>
        /// Plugins may set the flag false to suppress the generic message; otherwise the localized
        /// StartupCancelledByPlugin text is reported as a failure.
        /// </summary>
        protected virtual void ReportStartupCancelledError()
        {
            {
                bool shouldShowErrorMessage = true;
                ExecuteForEachPlugins(delegate(IDreamWizardEngine_Plugin actual)
                {
                    actual.ReportStartupCancelledError(ref shouldShowErrorMessage);
                });
                if (shouldShowErrorMessage)
                {
                    InitializeDefaultErrorMessagesGlobalizationService();
                    MiniWorkerCallBack callback = new MiniWorkerCallBack();

                    String Error_Message = InstallerProvider.GlobalizationService.GetString("StartupCancelledByPlugin");
                    try
                    {
                        WorkerEngine.CallBacks.Add(callback);
                        WorkerEngine.ReportWorkerFailure(
                            InstallerProvider.GlobalizationService.Error,
                            Error_Message, new InvalidOperationException(Error_Message)
                            );
                    }
                    finally
                    {
                        WorkerEngine.CallBacks.Remove(callback);
                    }
                }
            }

        }

        #region InitializeDefaultErrorMessagesGlobalizationService
        /// <summary>
        /// Generates the installer's globalization service and picks a UI culture among its valid
        /// cultures: the only one; one whose name equals the current culture; one whose parent
        /// equals it; one equal to the current culture's parent; else the first. Example: current
        /// fr-CA with valid en-US and fr has no exact or child match, so fr is taken as the parent
        /// match. With no valid cultures the thread is left unchanged. Matching reads
        /// CurrentCulture while the result goes to CurrentUICulture.
        /// </summary>
        public virtual void InitializeDefaultErrorMessagesGlobalizationService()
		{
			InstallerProvider.GenerateGlobalizationService(true);

			if (InstallerProvider.GlobalizationService.ValidCultures.Length > 0)
			{

				// on essaye de prendre la culture en cours
				// si elle est présente dans les langues d'installaiton 
				// gérées par le package installeur

				if (InstallerProvider.GlobalizationService.ValidCultures.Length == 1)
					Thread.CurrentThread.CurrentUICulture
						= InstallerProvider.GlobalizationService.ValidCultures[0];
				else
				{
					bool valid_match_found = false;
					foreach (CultureInfo cul in InstallerProvider.GlobalizationService.ValidCultures)
					{
						if (cul.Name == CultureInfo.CurrentCulture.Name)
						{
							Thread.CurrentThread.CurrentUICulture = cul;
							valid_match_found = true;
							break;
						}
					}
					if (!valid_match_found)
					{
						foreach (CultureInfo cul in InstallerProvider.GlobalizationService.ValidCultures)
						{
							// Example: current fr with valid fr-FR and en-US matches fr-FR here,
							// because its parent is fr.
							if (cul.Parent.Name == CultureInfo.CurrentCulture.Name)
							{
								Thread.CurrentThread.CurrentUICulture = cul;
								valid_match_found = true;
								break;
							}
						}
						if (!valid_match_found)
						{
							foreach (CultureInfo cul in InstallerProvider.GlobalizationService.ValidCultures)
							{
								if (cul.Name == CultureInfo.CurrentCulture.Parent.Name)
								{
									Thread.CurrentThread.CurrentUICulture = cul;
									valid_match_found = true;
									break;
								}
							}

							// as a last resort, pick the first language available
							if (!valid_match_found)
							{
								Thread.CurrentThread.CurrentUICulture = InstallerProvider.GlobalizationService.ValidCultures[0];
							}
						}
					}
				}
				// The service was made before the choice: it takes the culture chosen.
				InstallerProvider.GlobalizationService.CurrentCulture = Thread.CurrentThread.CurrentUICulture;
			}
		}
		#endregion

		#region ReportNotSupportedPreviousVersionError
		protected virtual void ReportNotSupportedPreviousVersionError(Version runtimeVersion, Version version)
		{
			InitializeDefaultErrorMessagesGlobalizationService();

			MiniWorkerCallBack callback = new MiniWorkerCallBack();

			try
			{
				string Error_Message = InstallerProvider.GlobalizationService.GetStringFmt("InvalidRuntimeVersionDetected", false,
						this.Package.ProductName, runtimeVersion, version);

				WorkerEngine.CallBacks.Add(callback);
				WorkerEngine.ReportWorkerFailure(
					InstallerProvider.GlobalizationService.Error,
					Error_Message, new InvalidOperationException(Error_Message)
					);
			}
			finally
			{
				WorkerEngine.CallBacks.Remove(callback);
			}
		}
		#endregion

		/// <summary>
		/// Does not initialize the globalization service itself; each non-empty message
		/// DetectUpdateMode returns is produced after LoadFastGlobalizationService_ForErrors has
		/// run.
		/// </summary>
		protected virtual void ReportUpdateInitError(string error_update)
		{
			MiniWorkerCallBack callback = new MiniWorkerCallBack();
			try
			{
				WorkerEngine.CallBacks.Add(callback);
				WorkerEngine.ReportWorkerFailure(
					InstallerProvider.GlobalizationService.Error,
					error_update, new InvalidOperationException(error_update));

			}
			finally
			{
				WorkerEngine.CallBacks.Remove(callback);
			}
		}

		/// <summary>
		/// Leaves mode and error_message untouched unless the package is compiled for update. Then
		/// the product must be installed and not at a higher version; a non-zero update target
		/// further requires the installed Major.Minor to equal the target's, so target 3.2 accepts
		/// installed 3.2.7 and rejects 3.1. Success switches mode to Update, failure returns a
		/// localized message.
		/// </summary>
		protected virtual void DetectUpdateMode(ref WorkerActionId mode, out string error_message)
		{
			error_message = null;
			// The assignment stores the flag for FinalizeBackupEntry as well as testing it.
			if (compiledForUpdate = this.Package.CompiledForUpdate)
			{
				if (!Installed)
				{
					LoadFastGlobalizationService_ForErrors();
					error_message = InstallerProvider.GlobalizationService.GetStringFmt("UpdateProduct_NeedToBeInstalledFirst", false, this.Package.ProductName);

				}
				else
				{
					string runningDescriptor;
	#pragma warning disable 168
					// Called for its effect on PackageInstalledAttribute and
					// InstalledPackageVersion; with the last argument false the database is closed
					// and null comes back. Its format exceptions reach ExecuteMode's catch.
					IDatabase ExistingPackage = LoadExistingPackageAttribute(this.Package, out runningDescriptor, false);
	#pragma warning restore 168

					if (PackageInstalledAttribute != AlreadyInstalledOptions.Installed_SuperiorVersion)
					{
						// A target with Major 0 and Minor 0 sets no version constraint, so any
						// installed version that is not higher is updated.
						DoubleVersion targetVersion = this.Package.UpdateTargetProductVersion;
						// auto check
						if (targetVersion.Major != 0 || targetVersion.Minor != 0)
						{
							// A null InstalledPackageVersion always fails the match and appears as
							// 'inconnue' in the message.
							if (InstalledPackageVersion != null && InstalledPackageVersion.Major == targetVersion.Major && InstalledPackageVersion.Minor == targetVersion.Minor)
								mode = WorkerActionId.Update;
							else
							{
								LoadFastGlobalizationService_ForErrors();
								error_message = InstallerProvider.GlobalizationService.GetStringFmt("UpdateInvalidInstalledVersion", false
									, targetVersion, this.Package.ProductName, (InstalledPackageVersion != null ? InstalledPackageVersion.ToString() : "'inconnue'"));
							}
						}
						else
							mode = WorkerActionId.Update;

					}
					else
					{
						LoadFastGlobalizationService_ForErrors();
						if (PackageInstalledAttribute == AlreadyInstalledOptions.Installed_SuperiorVersion)
							error_message = InstallerProvider.GlobalizationService.GetStringFmt("CannotInstall_AlreadySuperiorInstalled", false
								, this.Package.ProductName);
						else
							error_message = "Unknown error {942759BC-375F-4fd3-BE68-67F5A6A6CC52}";
					}
				}
			}
		}

		/// <summary>
		/// Only forwards to InitializeDefaultErrorMessagesGlobalizationService; a subclass can
		/// override it separately for DetectUpdateMode's error paths.
		/// </summary>
		public virtual void LoadFastGlobalizationService_ForErrors()
		{
			InitializeDefaultErrorMessagesGlobalizationService();
		}

		#region Installation

		#region ExecuteInstallation
		/// <summary>
		/// Thin entry point: the whole check sequence of ExecuteMode applies, including the
		/// dependency check.
		/// </summary>
		public virtual bool ExecuteInstallation(bool resetEngineAfter)
		{
			return this.ExecuteMode(WorkerActionId.Install, resetEngineAfter);
		}
		#endregion

		#endregion

		#region Unistallation

		#region ExecuteUninstallation
		/// <summary>
		/// Thin entry point: dependency checking and update detection's mode switch do not apply to
		/// Uninstall unless the package is compiled for update.
		/// </summary>
		public virtual bool ExecuteUninstallation(bool resetEngineAfter)
		{
			return this.ExecuteMode(WorkerActionId.Uninstall, resetEngineAfter);
		}
		#endregion

		#endregion

		#endregion

		#region GarbageCollector

		#region Destructor ~DreamWizardEngine
		//Pour implémenter IDisposable, ajoutez le code suivant à la classe :  
		~DreamWizardEngine()
		{
			// The finalizer path still finalizes the backup entry but skips closing the installer
			// provider.
			Dispose(false);
		}
		#endregion

		#region Implement IDisposable.Dispose
		//Cette classe doit fournir une implémentation de Dispose pour libérer 
		//explicitement les ressources.  Dispose peut être appele même si le finaliser est appelé. 
		//Dans la méthode Dispose, appelez GC.SupressFinalize pour retirer cet objet du finaliseur. 
		public void Dispose()
		{
			Dispose(true);
			// Keeps the finalizer from running again after an explicit dispose.
			GC.SuppressFinalize(this);
		}
		#endregion
		
		#region Constant - Variable - property  disposed
		private bool disposed = false;
		#endregion

		#region Dispose(bool disposing)
		//Dispose(bool disposing ) est exécuté dans les deux scénarios suivants.
		private void Dispose(bool disposing)
		{
            // Runs on every call, before the disposed test; the second call inside the disposing
            // branch finds the entry already cleared or closed and does nothing.
            FinalizeBackupEntry();

			if (!disposed)// vérifie bool indiquant la précence de l'appel par l'utilisateur ou le CG
			{
				//Si vous avez un Finaliseur, la valeur de disposing doit être fausse
				if (disposing)
				{
					// Libérer les ressources managées

                    FinalizeBackupEntry();

					// Closes the installer provider through the worker engine's reference, only
					// once thanks to the disposed flag.
					WorkerEngine.InstallerProvider.Close();
				}

				disposed = true;// note the resource as disposed
			}
		}
		#endregion

		#endregion
		
		private bool autoDeleteBackup = true;
		/// <summary>
		/// Decides what happens to the backup when the product is no longer installed at disposal:
		/// true deletes it, false only closes it.
		/// </summary>
		public virtual bool AutoDeleteBackup
		{
			get { return this.autoDeleteBackup; }
			set { this.autoDeleteBackup = value; }
		}

        protected virtual void FinalizeBackupEntry()
        {
            // Each branch traces and swallows its exception so disposal goes on, and the field is
            // cleared afterwards so later calls skip the entry.
            if (BackupEntry != null && !BackupEntry.Closed)
            {

                // The backup is committed only when the product is still installed after the run
                // and the package was not detected as an update package. An uninstall (product no
                // longer in the index) falls through to Delete or a plain Close, depending on
                // AutoDeleteBackup; an update run only closes it, as it is the installed product's.
                if (Installed && !compiledForUpdate)
                {
                    try
                    {
                        BackupEntry.Commit();
                        BackupEntry.Close();
                    }
                    catch (Exception ex)
                    {
                        Utils.TraceException(ex, true);
                    }
                }
                else if (AutoDeleteBackup && !Installed)
                {
                    try
                    {
                        BackupEntry.Delete();
                    }
                    catch (Exception ex)
                    {
                        Utils.TraceException(ex, true);
                    }
                }
                else
                {
                    try
                    {
                        BackupEntry.Close();
                    }
                    catch (Exception ex)
                    {
                        Utils.TraceException(ex, true);
                    }
                }
                backupEntry = null;
            }
        }
        /// <summary>
        /// Runs a CrossAppDomainDelegate in the application domain where the instance lives; as a
        /// MarshalByRefObject created in another domain it is reached through a proxy, so Invoke
        /// executes there.
        /// </summary>
        public class DistantCaller : MarshalByRefObject
        {
            public DistantCaller()
                : base()
            {
            }

            public virtual void Invoke(CrossAppDomainDelegate l_method)
            {
                    l_method();
            }

        }

        #region Action Processors
        /// <summary>
        /// Generates the steps for one action into the engine's worker engine and executes them;
        /// the mode is set at construction and can be changed with RedefineWorkerMode or
        /// RedefineCustomMode before ExecuteWork.
        /// </summary>
        public class DreamWizardStandardWorker : MarshalByRefObject, IDreamWizardWorker
        {
            Delegate customScriptGenerator = null;
            public virtual Delegate CustomScriptGenerator
            {
                get
                {
                    return this.customScriptGenerator;
                }
                set
                {
                    this.customScriptGenerator = value;
                }
            }

            DreamWizardEngine engine;
            public virtual DreamWizardEngine Engine 
            {
                get
                {
                    return this.engine;
                }
                protected set
                {
                    this.engine = value;
                }
            }

            public DreamWizardStandardWorker(DreamWizardEngine engine, WorkerActionId InitialActionId)
                : base()
            {
                this.engine = engine;
                ArgumentsHelper.CheckNullArg(engine, "engine");

                this.RedefineWorkerMode(InitialActionId);
            }

            private WorkerActionId actionId = WorkerActionId.Install;
            public virtual WorkerActionId WorkerMode
            {
                get
                {
                    return this.actionId;
                }
                protected set
                {
                    this.actionId = value;
                }
            }

            public virtual bool IsInUpdateMode
            {
                get
                {
                    return this.WorkerMode == WorkerActionId.Update;
                }
            }

            bool inVersionOverwriteMode = false;
            public virtual bool InVersionOverwriteMode
            {
                get
                {
                    return this.inVersionOverwriteMode;
                }
                set
                {
                    this.inVersionOverwriteMode = value;
                }
            }


            /// <summary>
            /// Uninstall runs with onErrorResumeNext true, every other mode with false.
            /// </summary>
            public virtual bool ExecuteWork(IDreamWizardInterfaceProvider optionnalParent)
            {
                return
                    this.ExecuteWork(
                        this.WorkerMode == WorkerActionId.Uninstall
                        ,
                        optionnalParent);
            }

            /// <summary>
            /// Generates the steps for the current mode, then runs the worker engine. Cancellation
            /// is allowed while Install or Custom work runs and turned off once the worker engine
            /// raises OnBeforeFinalize; Uninstall and Update turn it off at once. A
            /// DeploymentCancelledEventException returns false silently; any other exception is
            /// reported under the localized ExecuteWorkError title and also returns false.
            /// </summary>
            public virtual bool ExecuteWork(bool onErrorResumeNext, IDreamWizardInterfaceProvider optionnalParent)
            {
                try
                {
                    if (optionnalParent == null) optionnalParent = Engine.WizardInterface;

                    if (optionnalParent != null)
                        optionnalParent.NotifyCustomProgress(
                            Engine.InstallerProvider.GlobalizationService.GetString("Initializing")
                            , Engine.InstallerProvider.GlobalizationService.GetString("GeneratingConfiguration")
                            , -1
                            , 0);

                    this.SetCancellationHandlerSupportCancel(true);
                    // Subscribed on each call, so cancellation is disabled right before finalizing
                    // whatever the mode.
                    Engine.WorkerEngine.OnBeforeFinalize +=
                        (a, b) =>
                        {
                            this.SetCancellationHandlerSupportCancel(false);
                        }
                    ;

                    switch (this.WorkerMode)
                    {
                        case WorkerActionId.Custom:
                            // A null generator generates nothing, and execution still proceeds to
                            // ExecuteWorker.
                            if(this.CustomScriptGenerator != null)
                                this.CustomScriptGenerator.DynamicInvoke();
                            break;

                        case WorkerActionId.Install:
                            // An overwrite of an installed product first merges the installed
                            // version's uninstall into this run.
                            if (this.InVersionOverwriteMode && Engine.Installed)
                            {
                                if (!Generate_UninstallForOverwrite())
                                    return false;
                            }
                            Engine.WorkerEngine.Generate_ProductInstallation();
                            break;

                        case WorkerActionId.Uninstall:
                            this.SetCancellationHandlerSupportCancel(false);
                            Engine.WorkerEngine.Generate_ProductUninstallation();
                            break;

                        case WorkerActionId.Update:
                            this.SetCancellationHandlerSupportCancel(false);
                            if (Engine.Installed
                                &&
                                (Engine.PackageInstalledAttribute != AlreadyInstalledOptions.Installed_SuperiorVersion
                                ||
                                Engine.Package.ProductVersion.Equals(new DoubleVersion(0, 0, 0, 0)))
                                &&
                                Engine.Package.CompiledForUpdate)
                            {
                                Engine.WorkerManagement.Generate_ApplicationUpdate();
                            }
                            else
                            {
                                throw new NotSupportedException(Engine.InstallerProvider.GlobalizationService.GetString("UpdatingNotSupportedByPackage"));
                            }
                            break;

                        default:
                            throw new NotSupportedException(this.WorkerMode.ToString());
                    }

                    // Marks generation done (1 of 1) before execution starts.
                    if (optionnalParent != null) optionnalParent.NotifyCustomProgress("", "", 1, 1);

                    // The second argument is true in every mode.
                    return Engine.WorkerEngine.ExecuteWorker(onErrorResumeNext, true);
                }
                catch(DeploymentCancelledEventException cancelled)
                {
                    Utils.TraceException(cancelled, true);
                    return false;
                }
                catch (Exception ex)
                {
                    Engine.WorkerEngine.ReportWorkerFailure(Engine.InstallerProvider.GlobalizationService.GetString("ExecuteWorkError"), ex.Message, ex);
                    return false;
                }
            }

            protected virtual bool Generate_UninstallForOverwrite()
            {
                Guid myProductGuid = Engine.Package.ProductGuid;
                // Uses the Guid constructor, so the second engine loads the installed package from
                // the local index with its own backup entry and worker engine.
                DreamWizardEngine tmp_engine = new DreamWizardEngine(myProductGuid);
                tmp_engine.WorkerEngine.EnableUninstallationRollBack = true;
                // Its finalization is redirected to this engine's finalizing workflow, and it
                // reuses this engine's localized strings.
                tmp_engine.WorkerEngine.FinalizeRedirector = Engine.WorkerEngine.FinalizingWorkflow;
                tmp_engine.InstallerProvider.GlobalizationService = Engine.InstallerProvider.GlobalizationService;
                tmp_engine.WorkerEngine.Generate_ProductUninstallation();
                // Parenting and adding its workflow and rollback under this engine's own makes the
                // uninstall part of this engine's run and rollback; its finalizer runs when this
                // engine raises OnBeforeFinalize.
                tmp_engine.WorkerEngine.WorkerWorkflow.Parent = Engine.WorkerEngine.WorkerWorkflow;
                tmp_engine.WorkerEngine.WorkerRollBack.Parent = Engine.WorkerEngine.WorkerRollBack;

                Engine.WorkerEngine.WorkerWorkflow.Flows.Add(tmp_engine.WorkerEngine.WorkerWorkflow);
                Engine.WorkerEngine.WorkerRollBack.Flows.Add(tmp_engine.WorkerEngine.WorkerRollBack);
                Engine.WorkerEngine.OnBeforeFinalize += delegate(Object o, EventArgs e)
                {
                    tmp_engine.WorkerEngine.ExecuteFinalizer();
                };
                // Returns true in every case; failures surface as exceptions caught by
                // ExecuteWork.
                return true;
            }

            public virtual void RedefineWorkerMode(WorkerActionId newMode)
            {
                this.WorkerMode = newMode;
            }

            /// <summary>
            /// Switches to Custom mode; ExecuteWork then calls the delegate with no arguments
            /// through DynamicInvoke.
            /// </summary>
            public virtual void RedefineCustomMode(Delegate ScriptGenerator)
            {
                this.RedefineWorkerMode(WorkerActionId.Custom);
                this.CustomScriptGenerator = ScriptGenerator;
            }

            /// <summary>
            /// Does nothing when no cancellation handler has been assigned.
            /// </summary>
            public virtual void SetCancellationHandlerSupportCancel(bool newValue)
            {
                if(this.CancellationHandler != null)
                    this.CancellationHandler.SupportCancel = newValue;
            }

            ICancellationSupportHandler handler = null;
            public virtual ICancellationSupportHandler CancellationHandler
            {
                get
                {
                    return this.handler;
                }
                set
                {
                    this.handler = value;
                }
            }

        }


        #endregion

        #region Internal Callback

        /// <summary>
        /// Attached to the worker engine's callbacks only around a single report: failures become
        /// an error message box, while warnings and plain messages are ignored.
        /// </summary>
        protected class MiniWorkerCallBack : IDreamWorkerCallBack
        {
            #region IDreamWorkerCallBack Members

            public virtual void OnReportWorkerFailure(string title, string message, Exception ex)
            {
                Utils.TraceMessageBox(message, MessageBoxIcon.Error);
                // Traced first, then shown with an OK button under the given title.
                InfoBox.InformationBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }


            public virtual void OnReportWorkerWarning(string title, string message, Exception optionnalException)
            {
            }

            public virtual void OnReportWorkerMessage(string title, string message)
            {
            }

            #endregion

        }
        #endregion
	}
}
