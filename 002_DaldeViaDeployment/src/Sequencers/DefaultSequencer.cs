/*
 * Builds and runs an ordered list of sequencer steps that install or remove a package.
 * CreateSchemas fills Schemas: in install mode it walks the selected components recursively and
 * adds event, directory-install and registration steps for each; in delete mode it adds one
 * rollback step over the tree of installed components. Both modes end with a step that runs the
 * provider's scheduled tasks. ExecuteShemas runs the steps in order over a shared progress index
 * and, when cancelled, runs the rollback manager. ExecutePostInstallSequence registers the
 * runtime, the uninstall launcher and the Windows uninstall entry, then commits the backup.
 */
namespace DaldeVia.Deployment.Sequencers
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Reflection;
	using DaldeVia.Data;
	using DaldeVia.Data.Collections;
	using DaldeVia.Data.Models;
	using DaldeVia.Deployment.Bootstrappers;
	using DaldeVia.Deployment.Driver.Indexer;
	using DaldeVia.Deployment.Driver.Win32;
	using DaldeVia.Deployment.Helpers;
	using DaldeVia.Deployment.Installers;
	using DaldeVia.Deployment.Installers.DreamWorker.Workers.Registry;
	using DaldeVia.Deployment.Installers.Interfaces;
	using DaldeVia.Deployment.Listers;
	using DaldeVia.Deployment.Package;
	using DaldeVia.Deployment.Sequencers.Standards;
	using DaldeVia.IO.Utils;
	using DaldeVia.IO.Utils.BackupStorage;
	using DaldeVia.IO.Utils.VFS;

	public class DefaultSequencer: MarshalByRefObject, ISequencer
	{
		/// <summary>
		/// Starts true; ExecuteShemas clears it once a cancellation starts and never sets it back.
		/// </summary>
		protected bool canCancel = true;
		public DefaultSequencer(PackageInstallerProvider provider, BackupEntry backup)
		{
			this.installerProvider = provider;
			this.backup = backup;

			ArgumentsHelper.CheckNullArg(provider, "provider");
			ArgumentsHelper.CheckNullArg(backup, "backup");

			// The rollback manager and the registry handler join the provider's event handler
			// list, so they receive the installer events raised while steps are generated and run.
			this.rollBackManager = new RollBackHandlersManager(provider, backup);
			provider.InstallerEventsObjects.Handlers.Add(this.rollBackManager);

			this.registryInstallationHandler = new RegistryInstallationHandler(provider);
			provider.InstallerEventsObjects.Handlers.Add(this.registryInstallationHandler);

			this.GeneratedDescriptors.Clear();
		}

		/// <summary>
		/// Returns the live list, not a copy, so callers can add or remove steps directly.
		/// </summary>
		public virtual List<ISequencerStep> Schemas
		{
			get
			{
				return this.schemas;
			}
		}

		public virtual void ClearSchemas()
		{
			this.Schemas.Clear();
		}

		/// <summary>
		/// Steps are appended to whatever Schemas already holds; call ClearSchemas first for a
		/// fresh list.
		/// </summary>
		public virtual void CreateSchemas(SchemaMode mode, object param)
		{
			this.InstallerProvider.InstallerEventsObjects.OnBeforeCreateSchemas(this, mode, param);

			switch(mode)
			{
				case SchemaMode.Install:
					{
						PackageComponent component;
						// Only direct children of the package's component tree are visited here;
						// GenerateComponentInstallSchemas recurses into selected descendants.
						foreach(Guid componentGuid in this.InstallerProvider.Package.PackageComponents.ChildComponents)
						{
							component = this.InstallerProvider.Package.PackageComponents.Component(componentGuid, false, false);
							// An unselected component is skipped together with its whole subtree,
							// because recursion happens only inside
							// GenerateComponentInstallSchemas.
							if (component.ComponentRuntimeSelected)
							{
								this.GenerateComponentInstallSchemas(component);
							}
						}

						break;
					}

				case SchemaMode.Delete:
					// Delete mode rolls back the tree from InstalledComponentGuids, which is null
					// when the root component is not installed.
					this.Schemas.Add(new RollBackSequencerStep(this.RollBackManager, this.InstalledComponentGuids, this.InstallerProvider));
					break;

				default:
					// An unsupported mode throws before the commit step is added and before the
					// after-create event is raised.
					throw new NotSupportedException(this.InstallerProvider.GlobalizationService.GetStringFmt("Sequencer_UnsupportedMode", false, mode));
			}

			// Added last, so the scheduled tasks run after every component or rollback step.
			this.AddSheduleCommitSequence();

			this.InstallerProvider.InstallerEventsObjects.OnAfterCreateSchemas(this, mode, param);
		}

		public virtual void GenerateComponentUninstallSchemas(PackageComponent component)
		{
			this.Schemas.Add(new RollBackSequencerStep(this.RollBackManager, this.BuildComponentUninstallGuidTree(component), this.InstallerProvider));
		}


		/// <summary>
		/// Roots the tree at the given component whatever its own state and keeps only installed
		/// descendants; a child that is not installed drops its whole subtree. Example: A with
		/// installed child B and uninstalled child C gives A with B only.
		/// </summary>
		private PackageComponentGuidContainer BuildComponentUninstallGuidTree(PackageComponent component)
		{
			PackageComponentGuidContainer retval = new PackageComponentGuidContainer(component.ComponentGuid);
			foreach(Guid childGuid in component.ChildComponents)
			{
				PackageComponent child = this.InstallerProvider.Package.PackageComponents.FindComponent(childGuid);
				if (child.Installed)
					retval.Childs.Add(BuildComponentUninstallGuidTree(child));
			}

			return retval;
		}


		public virtual InstallationPackage Package
		{
			get
			{
				return this.InstallerProvider.Package;
			}
		}

		/// <summary>
		/// Queues an instance rollback action that deletes the backup; a failure there is only
		/// traced, so it does not abort the rest of the rollback.
		/// </summary>
		public virtual void AddBackupDeletionRollBack()
		{
			this.RollBackManager.InstanceRollBackActions.Add(new DelegateInvokerStep.DelegateInvokerMethod(delegate(ISequencerCallBack callBack2) {
				try
				{
					this.Backup.Delete();
				}
				catch(Exception error)
				{
					Utils.TraceException(error, true);
				}
			}));
		}

		/// <summary>
		/// Adds a step that runs the post-install registration and, when a handler is given, then
		/// registers with it an action that rolls back this sequencer.
		/// </summary>
		public virtual void AddPostInstallSequence(RollBackHandlersManager atomRollBackHandler)
		{
			this.Schemas.Add(new DelegateInvokerStep(new DelegateInvokerStep.DelegateInvokerMethod(delegate(ISequencerCallBack callBack) {
				this.ExecutePostInstallSequence(callBack);
				// The rollback action is registered only after ExecutePostInstallSequence returns,
				// so a throw there adds no action to the handler.
				if (atomRollBackHandler != null) atomRollBackHandler.InstanceRollBackActions.Add(new DelegateInvokerStep.DelegateInvokerMethod(delegate(ISequencerCallBack callBack2) {
					try
					{
						// Progress goes to the callBack captured when the post-install step ran,
						// not to the callBack2 passed to the rollback action.
						this.RollBackManager.ExecuteRollBack(callBack);
					}
					finally
					{
						// In finally, so the package registration is removed even when the
						// rollback throws.
						this.UnregisterPackageIfInstalled(false);
					}
				}));
			}), this.InstallerProvider.GlobalizationService.GetString("Sequencer_FinalizingTasks"), "..."));
		}

		/// <summary>
		/// Reports progress points 0 through 4 out of 4 while it removes any earlier registration,
		/// installs the runtime, creates the uninstall launcher, writes the Windows uninstall
		/// entry, and then commits the index entry and the backup.
		/// </summary>
		public virtual void ExecutePostInstallSequence(ISequencerCallBack callBack)
		{
			string mainMessage = this.InstallerProvider.GlobalizationService.GetStringFmt("Sequencer_RegisteringApplication", false, this.InstallerProvider.Package.ProductName);
			callBack.OnEnterStep(mainMessage, this.InstallerProvider.GlobalizationService.GetString("Sequencer_ConfigureRuntime"), 0, 4);

			// Any earlier registration of the same product Guid is removed first, so a reinstall
			// replaces it instead of adding a second one; the package stays open.
			this.UnregisterPackageIfInstalled(false);
			LocalProductIndexEntry localEntry = new LocalProductIndexEntry(this.Package.ProductGuid, this.Package.RegistrationID, true, this.Package.Database);

			this.InstallerProvider.InstallRuntime(this.Package, localEntry, this.backup);

			callBack.OnEnterStep(mainMessage, this.InstallerProvider.GlobalizationService.GetString("Sequencer_CreatingUninstaller"), 1, 4);
			// Describes a call to StandardBootstrapper.ReloadRuntimeInit with SchemaMode.Delete
			// and the product Guid, which is handed to CreateRuntimeLauncher. ArgumentTypes lists
			// a third type, string[], that has no matching value in Arguments.
			StorableMethodRef refer = new StorableMethodRef();
			refer.Arguments.Add(SchemaMode.Delete);
			refer.Arguments.Add(this.Package.ProductGuid);
			refer.ArgumentTypes.Add(typeof(SchemaMode));
			refer.ArgumentTypes.Add(typeof(Guid));
			refer.ArgumentTypes.Add(typeof(string[]));
			refer.CanAccessPrivateMethods = true;
			refer.IsConstructor = false;
			refer.MethodName = "ReloadRuntimeInit";
			refer.TargetClassType = typeof(StandardBootstrapper);
			Dictionary<NotCaseSensitiveString, StorableMethodRef> patcher = new Dictionary<NotCaseSensitiveString, StorableMethodRef>();
			this.InstallerProvider.CreateRuntimeLauncher(this.Package, localEntry, this.backup, refer, patcher);

			callBack.OnEnterStep(mainMessage, this.InstallerProvider.GlobalizationService.GetString("Sequencer_RegisteringRegistry"), 2, 4);

			WindowsUninstallRegistry.UninstallInformations info = new WindowsUninstallRegistry.UninstallInformations();
			info.Comments = this.Package.ProductDescription;
			info.Contact = this.Package.ProductAuthor;
			info.DisplayName = this.Package.PackageName;
			info.DisplayVersion = this.Package.ProductVersion.ToString();
			info.EstimatedSize = this.InstallerProvider.CalculateRequiredSpace();
			// InstallDate holds the local current date in yyyyMMdd form.
			info.InstallDate = DateTime.Now.ToString("yyyyMMdd");
			info.InstallLocation = this.InstallerProvider.TargetDir;
			// InstallSource is the folder of the running assembly, not the target directory.
			info.InstallSource = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			info.Publisher = this.Package.ProductCompany;
			// UninstallString points at the runtime launcher created above.
			info.UninstallString = PackageInstallerProvider.ObtainRuntimeLauncherPath(localEntry, this.Package.ProductName, this.Package.RegistrationID);
			info.URLInfoAbout = this.Package.ProductUrl;
			info.URLUpdateInfo = this.Package.ProductUrl;
			// The registry keeps the version as a double: major.minor.
			info.Version = double.Parse(this.Package.ProductVersion.Major + "." + this.Package.ProductVersion.Minor, System.Globalization.CultureInfo.InvariantCulture);

			WindowsUninstallRegistry.RegisterApplicationUninstall(this.Package.ProductGuid, info);

			// The index entry is committed only after the registry entry is written, then
			// unloaded.
			localEntry.Commit();
			localEntry.Unload();

			callBack.OnEnterStep(mainMessage, this.InstallerProvider.GlobalizationService.GetString("Sequencer_Finalizing"), 3, 4);

			// The backup is tied to the product Guid before it is committed, the last work ahead
			// of the final progress point.
			LocalProductIndexEntry.SetBackupForPackage(this.Package.ProductGuid, this.backup.EntryGuid);
			this.backup.Commit();

			callBack.OnEnterStep(mainMessage, this.InstallerProvider.GlobalizationService.GetString("Sequencer_Finalizing"), 4, 4);
		}

		/// <summary>
		/// When the product is installed, removes its Windows uninstall entry, runtime and
		/// launcher, then the index entry; otherwise it changes nothing. The package is closed
		/// whenever canClosePackage is true, installed or not.
		/// </summary>
		public virtual void UnregisterPackageIfInstalled(bool canClosePackage)
		{
			Guid guid = this.Package.ProductGuid;
			this.Package.Database.ReadSourceComplete();
			if (LocalProductIndexEntry.IsProductInstalled(guid))
			{
				LocalProductIndexEntry entry = new LocalProductIndexEntry(guid, Guid.Empty, false, null);

				WindowsUninstallRegistry.UnRegisterApplicationUninstall(guid);

				this.InstallerProvider.UnInstallRuntime(this.Package, entry, this.backup);
				this.InstallerProvider.DeleteRuntimeLauncher(this.Package, entry, this.backup);

				entry.Uninstall();
			}

			if (canClosePackage) this.Package.Close();
		}

		/// <summary>
		/// Appends a step that runs the provider's scheduled installer tasks with the step's
		/// callback.
		/// </summary>
		public virtual void AddSheduleCommitSequence()
		{
			this.Schemas.Add(new DelegateInvokerStep(new DelegateInvokerStep.DelegateInvokerMethod(delegate(ISequencerCallBack callBack)
			{
				this.InstallerProvider.SheduledInstallTask.Execute(callBack);
			}), this.InstallerProvider.GlobalizationService.GetString("Sequencer_FinalizingTasks"), "..."));
		}

		/// <summary>
		/// Rebuilt on every read from the current Installed flags; null when the root component is
		/// not installed.
		/// </summary>
		public virtual PackageComponentGuidContainer InstalledComponentGuids
		{
			get { return RetrieveInstalledComponent(this.InstallerProvider.Package.PackageComponents.RootComponentGuid); }
		}

		/// <summary>
		/// Unlike BuildComponentUninstallGuidTree, the starting node must itself be installed or
		/// null is returned. Example: an installed root with A installed and B not gives root with
		/// A, and B's subtree is dropped even if its children are installed.
		/// </summary>
		private PackageComponentGuidContainer RetrieveInstalledComponent(Guid guid)
		{
			PackageComponent comp = this.InstallerProvider.Package.PackageComponents.FindComponent(guid);
			if (comp.Installed)
			{
				PackageComponentGuidContainer container = new PackageComponentGuidContainer(guid);
				PackageComponentGuidContainer cont;
				foreach(Guid g in comp.ChildComponents)
				{
					cont = RetrieveInstalledComponent(g);
					if (cont != null)
						container.Childs.Add(cont);
				}

				return container;
			}
			else return null;
		}

		/// <summary>
		/// Adds one component's steps in order: pre-install event, merge modules, one step per
		/// directory at every depth, marking the component Installed, the selected children
		/// recursively, then the post-install event. A parent's post-install step thus runs after
		/// all its children's steps, and Installed is set only when that step runs.
		/// </summary>
		public virtual void GenerateComponentInstallSchemas(PackageComponent packageComponent)
		{
			this.InstallerProvider.InstallerEventsObjects.OnBeforeGenerateComponentSchemas(this, packageComponent);

			this.Schemas.Add(new DelegateInvokerStep(new DelegateInvokerStep.DelegateInvokerMethod(delegate(ISequencerCallBack callBack) {
				this.InstallerProvider.InstallerEventsObjects.OnExtendedEvent(InstallerHandler_ExtendedEvent.BeforeInstallComponent, callBack, packageComponent);
			}), packageComponent.ComponentName, this.InstallerProvider.GlobalizationService.GetString("Sequencer_PreInstallEvent")));

			packageComponent.GenerateMergeModuleInstallation(this);
			foreach(IVFSDirectory directory in packageComponent.InternalDirectory.Directories)
				this.GenerateDirectorySchemas(packageComponent, directory);

			this.Schemas.Add(new DelegateInvokerStep(new DelegateInvokerStep.DelegateInvokerMethod(delegate(ISequencerCallBack callBack) {
				packageComponent.Installed = true;
			}), packageComponent.ComponentName, this.InstallerProvider.GlobalizationService.GetStringFmt("Sequencer_RegisteringComponent", false, packageComponent.ComponentName)));

			foreach(Guid componentGuid in packageComponent.ChildComponents)
			{
				PackageComponent component = packageComponent.Component(componentGuid, false);
				// An unselected child is skipped along with all its descendants.
				if (component.ComponentRuntimeSelected) this.GenerateComponentInstallSchemas(component);
			}

			// Raised now, while steps are generated and with the sequencer as argument, not as a
			// step during execution.
			this.InstallerProvider.InstallerEventsObjects.OnExtendedEvent(InstallerHandler_ExtendedEvent.PreDatabaseInstall, this, packageComponent);

			this.Schemas.Add(new DelegateInvokerStep(new DelegateInvokerStep.DelegateInvokerMethod(delegate(ISequencerCallBack callBack) {
				this.InstallerProvider.InstallerEventsObjects.OnExtendedEvent(InstallerHandler_ExtendedEvent.AfterInstallComponent, callBack, packageComponent);
			}), packageComponent.ComponentName, this.InstallerProvider.GlobalizationService.GetString("Sequencer_PostInstallEvent")));

			this.InstallerProvider.InstallerEventsObjects.OnAfterGenerateComponentSchemas(this, packageComponent);
		}

		public virtual Dictionary<Guid, ListersComponentFilesDescriptors> GeneratedDescriptors
		{
			get
			{
				return this.generatedDescriptors;
			}
		}

		/// <summary>
		/// Adds one InstallDirectorySequencerStep for the directory and then recurses depth-first
		/// into subdirectories, so each parent is created before its children.
		/// </summary>
		public virtual void GenerateDirectorySchemas(PackageComponent packageComponent, IVFSDirectory directory)
		{
			this.InstallerProvider.InstallerEventsObjects.OnBeforeGenerateDirectorySchemas(this, packageComponent, directory);

			// A new descriptors object is made per directory and stored under the component Guid,
			// so the dictionary keeps the last directory's descriptors for each component while
			// every step keeps its own.
			ListersComponentFilesDescriptors descriptors = new ListersComponentFilesDescriptors(packageComponent);
			this.GeneratedDescriptors[packageComponent.ComponentGuid] = descriptors;
			this.Schemas.Add(new InstallDirectorySequencerStep(directory, this.installerProvider, descriptors));
			
			foreach(IVFSDirectory directory2 in directory.Directories)
				this.GenerateDirectorySchemas(packageComponent, directory2);

			this.InstallerProvider.InstallerEventsObjects.OnAfterGenerateDirectorySchemas(this, packageComponent, directory);
		}

		/// <summary>
		/// Total progress units: one per step plus each step's SequenceCount. Example: two steps
		/// with SequenceCount 0 and 3 give 2 + 3 = 5, matching how ExecuteShemas advances
		/// currentIndex.
		/// </summary>
		public virtual int SchemasStepCount
		{
			get
			{
				int retval = this.Schemas.Count;
				for(int i=0;i<this.Schemas.Count;i++)
				{
					retval += this.Schemas[i].SequenceCount;
				}
				return retval;
			}
		}

		public virtual bool CanCancel
		{
			get
			{
				return this.canCancel;
			}
		}

		/// <summary>
		/// Returns true when all steps ran, false after a cancellation and its rollback.
		/// </summary>
		public virtual bool ExecuteShemas(ISequencerCallBack callBack)
		{
			bool cancelled = false;
			try
			{
				this.InstallerProvider.InstallerEventsObjects.OnBeforeExecuteSchemas(this, callBack);
				int currentIndex = 0;
				ISequencerStep step;
				int maxIndex = this.SchemasStepCount;
				for(int i=0;i<this.Schemas.Count;i++)
				{
					try
					{
						step = this.Schemas[i];
						callBack.OnEnterStep(step.MessageCaption, step.MessageDescription, currentIndex, maxIndex);
						// ExecuteStep advances currentIndex by the units it consumes; the loop
						// adds one more per step below.
						this.Schemas[i].ExecuteStep(callBack, ref currentIndex, maxIndex);
						callBack.OnLeaveStep(currentIndex, maxIndex);

						// Cancellation is checked only between steps and only while CanCancel is
						// true, so a running step is never cut off here.
						if (this.CanCancel && callBack.Cancelled)
						{
							cancelled = true;
							break;
						}
						currentIndex++;
					}
					catch(DeploymentCancelledEventException)
					{
						throw;
					}
					catch(Exception e)
					{
						// With OnErrorResumeNext the error is reported and the next step runs;
						// otherwise it is wrapped in DeploymentBaseException, which leaves this
						// method without any rollback.
						Utils.TraceException(e, this.OnErrorResumeNext);
						if (this.OnErrorResumeNext)
						{
							callBack.OnReportError(this.InstallerProvider.GlobalizationService.GetString("Sequencer_Error"), e.ToString(), e);
						}
						else
							throw new DeploymentBaseException(e.Message, e);
					}
				}
			}
			catch(DeploymentCancelledEventException)
			{
				cancelled = true;
			}

			if (cancelled)
			{
				// Cleared before rollback and never reset, so later runs of this instance ignore
				// cancellation.
				this.canCancel = false;
				CancelledHandler cancelledHandler = new CancelledHandler(this.InstallerProvider.GlobalizationService.GetString("Sequencer_Cancelling"));
				cancelledHandler.CallBack = callBack;
				// The handlers relay rollback progress to the same callback under the cancelling
				// caption and are detached in finally even when rollback throws.
				this.RollBackManager.OnBeforeRollBackExecute += new RollBackExecuteEvent(cancelledHandler.RollBackBefore);
				this.RollBackManager.OnAfterRollBackExecute += new RollBackExecuteEvent(cancelledHandler.RollBackAfter);
				try
				{
					this.RollBackManager.ExecuteRollBack(callBack);
				}
				finally
				{
					this.RollBackManager.OnBeforeRollBackExecute -= new RollBackExecuteEvent(cancelledHandler.RollBackBefore);
					this.RollBackManager.OnAfterRollBackExecute -= new RollBackExecuteEvent(cancelledHandler.RollBackAfter);
				}
				// Raised only when the rollback finishes without throwing.
				this.InstallerProvider.InstallerEventsObjects.OnCancelled(this);
				return false;
			}
			else
			{
				this.InstallerProvider.InstallerEventsObjects.OnAfterExecuteSchemas(this, callBack);
				return true;
			}
		}

		public virtual bool OnErrorResumeNext
		{
			get
			{
				return this.onErrorResumeNext;
			}
			set
			{
				this.onErrorResumeNext = value;
			}
		}

		public virtual PackageInstallerProvider InstallerProvider
		{
			get
			{
				return this.installerProvider;
			}
		}

		public virtual RollBackHandlersManager RollBackManager
		{
			get
			{
				return this.rollBackManager;
			}
		}

		public virtual RegistryInstallationHandler RegistryInstallationHandler
		{
			get
			{
				return this.registryInstallationHandler;
			}
		}

		public virtual IInstallerEventsHandler EventsListenner
		{
			get
			{
				return this.InstallerProvider.InstallerEventsObjects;
			}
		}

		public virtual BackupEntry Backup
		{
			get
			{
				return this.backup;
			}
		}

		/// <summary>
		/// Relays rollback events to a progress callback; when CallBack is null both handlers do
		/// nothing.
		/// </summary>
		protected class CancelledHandler
		{
			private ISequencerCallBack callBack;
			private string cancellingString = "";

			public CancelledHandler(string cancellingString)
			{
				this.cancellingString = cancellingString;
			}

			public virtual ISequencerCallBack CallBack
			{
				get
				{
					return this.callBack;
				}
				set
				{
					this.callBack = value;
				}
			}

			public void RollBackBefore(int progress, int max, IDataEntry key, bool success, ref bool cancel)
			{
				if (this.CallBack != null) this.CallBack.OnEnterStep(this.cancellingString, "", progress, max);
			}

			public void RollBackAfter(int progress, int max, IDataEntry key, bool success, ref bool cancel)
			{
				if (this.CallBack != null) this.CallBack.OnLeaveStep(progress, max);
			}
		}

		/// <summary>
		/// When true, step failures are reported and skipped instead of aborting the run.
		/// </summary>
		private bool onErrorResumeNext = false;
		private PackageInstallerProvider installerProvider = null;
		private RollBackHandlersManager rollBackManager = null;
		private RegistryInstallationHandler registryInstallationHandler = null;
		private BackupEntry backup = null;
		/// <summary>
		/// Ordered steps; execution order equals insertion order.
		/// </summary>
		private List<ISequencerStep> schemas = new List<ISequencerStep>();
		/// <summary>
		/// Descriptors from GenerateDirectorySchemas, keyed by component Guid.
		/// </summary>
		private Dictionary<Guid, ListersComponentFilesDescriptors> generatedDescriptors = new Dictionary<Guid, ListersComponentFilesDescriptors>();
	}
}
