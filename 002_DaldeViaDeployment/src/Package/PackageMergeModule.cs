/*
 * Wraps one merge module stored as a database entry: the entry's fields hold its GUID, embedding
 * mode and installed-by-us flag, and its value blob holds a whole package database. Load turns
 * that blob into a DreamWizardEngine the first time Module or Ignored is read, and Unload closes
 * it. GenerateInstallation and GenerateUnInstallation decide by EmbeddingMode and by what is
 * already installed. InitializeModuleWorker then splices the module's workflow and rollback into
 * the caller's sequencers, and GenerateModuleCommit appends commit and reboot steps.
 * IgnoredFromInstallation and IgnoredFromUnInstallation record each decision.
 */
using System;
using DaldeVia.Data;
using DaldeVia.Data.Models;
using System.Windows.Forms;
using DaldeVia.Deployment.Assistants.DreamWizard;
using DaldeVia.Data.Implementations.Luna;
using DaldeVia.Deployment.Wizards.Workflow;
using DaldeVia.Deployment.Wizards;
using DaldeVia.Deployment.Driver.Indexer;
using DaldeVia.IO.Utils;
using DaldeVia.Data.IO;
using DaldeVia.Deployment.Installers.DreamWorker;

namespace DaldeVia.Deployment.Package
{
    public class PackageMergeModule : DeletableCustomDbObject
    {
        public virtual InstallationPackage ParentPackage
        {
            get;
            protected set;
        }
        /// <summary>
        /// Both Ignored flags start null, meaning no generation pass has decided yet;
        /// GenerateInstallation and GenerateUnInstallation set them.
        /// </summary>
        public PackageMergeModule(IDataEntry key, InstallationPackage parentPackage)
            : base(key)
        {
            ParentPackage = parentPackage;
            IgnoredFromInstallation = null;
            IgnoredFromUnInstallation = null;
        }
        /// <summary>
        /// The loaded module engine; it is null before Load, after Unload and when EmbeddingMode is
        /// Ignored, which is what Loaded and Ignored test.
        /// </summary>
        private DreamWizardEngine module = null;
        public virtual Boolean? IgnoredFromInstallation
        {
            get;
            protected set;
        }

        public virtual Boolean? IgnoredFromUnInstallation
        {
            get;
            protected set;
        }

        public virtual Guid InternalModuleGuid
        {
            get
            {
                // The entry name must be a GUID string, since the Guid constructor throws
                // FormatException otherwise.
                return new Guid(Key.Name);
            }
        }

        public virtual Guid ModuleGuid
        {
            get
            {
                return DatabaseUtils.SafeGetValue<Guid>(Key["ModuleGuid"], Guid.Empty);
            }
            set
            {
                Key["ModuleGuid"].setValue(value);
            }
        }

        /// <summary>
        /// Persisted in the entry; a step appended to the module's install workflow sets it to
        /// true, and GenerateUnInstallation reads it to decide whether an ExternalLinked module may
        /// be removed.
        /// </summary>
        public virtual Boolean WasInstalledByThisInstallation
        {
            get
            {
                return DatabaseUtils.SafeGetValue<Boolean>(Key["WasInstalledByThisInstallation"], false);
            }
            set
            {
                Key["WasInstalledByThisInstallation"].setValue(value);
            }
        }

        public virtual MergeModuleEmbeddingMode EmbeddingMode
        {
            get
            {
                return DatabaseUtils.SafeGetValue<MergeModuleEmbeddingMode>(Key["EmbeddingMode"], MergeModuleEmbeddingMode.Ignored);
            }
            set
            {
                Key["EmbeddingMode"].setValue(value);
            }
        }

        /// <summary>
        /// Private backing events behind explicit accessors; the Raise methods below invoke them
        /// directly.
        /// </summary>
        private event EventHandler _OnBeforeUnload;
        public event EventHandler OnBeforeUnload
        {
            add
            {
                this._OnBeforeUnload += value;
            }
            remove
            {
                this._OnBeforeUnload -= value;
            }
        }


        private event EventHandler _OnAfterUnload;
        public event EventHandler OnAfterUnload
        {
            add
            {
                this._OnAfterUnload += value;
            }
            remove
            {
                this._OnAfterUnload -= value;
            }
        }

        /// <summary>
        /// True when Load leaves the engine null, as it does for Ignored mode; since Loaded stays
        /// false in that mode, each read calls Load again, which returns at once.
        /// </summary>
        public virtual Boolean Ignored
        {
            get
            {
                if (!Loaded)
                    Load();
                return (module == null);
            }
        }

        public virtual DreamWizardEngine Module
        {
            get
            {
                if (!Loaded)
                    Load();
                return module;
            }
        }

        protected virtual Boolean Loaded
        {
            get
            {
                return module != null;
            }
        }

        public virtual void Load()
        {
            if (!Loaded)
                switch (EmbeddingMode)
                {
                    case MergeModuleEmbeddingMode.Ignored:
                        return;
                    default:
                        {
                            {
                                // Rewinds the blob to the start so a stream left at its end by an
                                // earlier read still yields the whole database.
                                IStreamObject stream = ModuleRawData;
                                stream.Position = 0;
                                IDatabase tmp_db = LunaDatabaseFactory.Factory.LoadStream(stream,DatabaseOpenFileMode.Write, false);
                                // The blob becomes a temporary writable package whose
                                // InstanceParentPackage points at the owning package; the engine
                                // keeps its backup after closing because AutoDeleteBackup is
                                // false.
                                InstallationPackage ip = new InstallationPackage(tmp_db, null);

                                ip.InstanceParentPackage = this.ParentPackage;

                                module = new DreamWizardEngine(ip, false);
                                module.AutoDeleteBackup = false;
                            }
                            break;
                        }
                }
        }

        public virtual IStreamObject ModuleRawData
        {
            get
            {
                return Key.ValueField.BlobStream;
            }
        }

        /// <summary>
        /// Before-unload handlers run even when nothing is loaded, and after-unload handlers run
        /// even if Close throws, because they sit in the finally block.
        /// </summary>
        public virtual void Unload()
        {
            RaiseOnBeforeUnload();
            try
            {
                if (Loaded)
                {
                    module.Close();
                    module = null;
                }
            }
            finally
            {
                RaiseOnAfterUnload();
            }
        }

        protected virtual void RaiseOnAfterUnload()
        {
            if (_OnAfterUnload != null)
                _OnAfterUnload(this, EventArgs.Empty);
        }

        protected virtual void RaiseOnBeforeUnload()
        {
            if (_OnBeforeUnload != null)
                _OnBeforeUnload(this, EventArgs.Empty);
        }

        public virtual void GenerateInstallation(PackageComponent packageComponent, DreamWorkerEngine target, WorkflowSequencer t_flow, WorkflowSequencer t_rollBack)
        {

            // Reset first so a previous run's result does not carry over; the Ignored mode returns
            // with the flag false.
            IgnoredFromInstallation = false;
			Boolean ExternalLinkedWasIgnored = false;
            if (EmbeddingMode == MergeModuleEmbeddingMode.Ignored)
                return;

            // External: compare with any installed copy now and drop the module if the same or a
            // newer version is already there; an older copy is scheduled for removal by the test
            // itself.
            if (EmbeddingMode == MergeModuleEmbeddingMode.External)
            {
                Test_NormalModuleInstallationCondition(target);
                if (IgnoredFromInstallation==true)
					return;
            }
            else if (EmbeddingMode == MergeModuleEmbeddingMode.ExternalLinked)
			{
                // ExternalLinked: the test outcome is only remembered and the flag cleared, so the
                // module is added behind a launch condition that rechecks the installed state when
                // the workflow runs.
                Test_NormalModuleInstallationCondition(target);
                if (IgnoredFromInstallation==true){
					ExternalLinkedWasIgnored=true;
					Utils._sTraceMessage(String.Format("Le module {0} est marqué comme ExternalLinked et sera donc revérifié pendant l'installation", ModuleGuid));
				}
                IgnoredFromInstallation = false;
			}
			bool ExternalLinkedCondition = (EmbeddingMode == MergeModuleEmbeddingMode.ExternalLinked);

            if (Module == null)
            {
                UnableToLoad(packageComponent);
                return;
            }

            if (ExternalLinkedCondition)
                InitializeModuleWorker(delegate(){
						if (DaldeVia.Deployment.Driver.Indexer.LocalProductIndexEntry.IsProductInstalled(this.ModuleGuid)){
							Utils._sTraceMessage(String.Format("Le module {0} marqué comme ExternalLinked était déjà installé est l'est toujours - skip", this.ModuleGuid));
							return false;
						}else if (ExternalLinkedWasIgnored){
							Utils._sTraceMessage(String.Format("Le module {0} marqué comme ExternalLinked n'est plus installé et le sera donc de nouveau.", this.ModuleGuid));
						}else{
							Utils._sTraceMessage(String.Format("Le module {0} marqué comme ExternalLinked n'était pas installé et ne l'est toujours pas. Il sera installé.", this.ModuleGuid));
                        }
						return true;
					}, target, t_flow, t_rollBack);
            else
                InitializeModuleWorker(null, target, t_flow, t_rollBack);
            // True for modes other than External and ExternalLinked, such as Internal: those
            // disable the module's package worker during generation, while the external modes flag
            // the package as an external merge module instead.
            bool ExternalCondition = EmbeddingMode != MergeModuleEmbeddingMode.External && !(EmbeddingMode == MergeModuleEmbeddingMode.ExternalLinked);
            // The original Disable value is restored in the finally block even if generation
            // throws.
            bool oldDisableCondition = Module.WorkerEngine.ActualPackageWorker.Disable;
            try
            {
                if (ExternalCondition)
                {
                    Module.WorkerEngine.ActualPackageWorker.Disable = true;
                }
                else
                {
                    Module.Package.IsExternalMergeModule = true;
                }
                Module.WorkerEngine.Generate_ProductInstallation();
                GenerateModuleCommit(target);
                // Appended after the commit steps, inside the module's own workflow, so it only
                // runs if that workflow runs.
                Module.WorkerEngine.WorkerWorkflow.Flows.Add(new WorkflowSingleMethod("...", delegate(WizardPageResult old)
                {
                    WasInstalledByThisInstallation = true;
                    return old;
                }));
            }
            finally
            {
                Module.WorkerEngine.ActualPackageWorker.Disable = oldDisableCondition;
            }

        }

        protected virtual void Test_NormalModuleInstallationCondition(DreamWorkerEngine target)
        {
            try
            {
                // Acts only when the product GUID is already indexed as installed; otherwise
                // IgnoredFromInstallation keeps the value set by the caller.
                if (LocalProductIndexEntry.IsProductInstalled(ModuleGuid))
                {
                    IgnoredFromInstallation = false;
                    DreamWizardEngine tmp_engine = new DreamWizardEngine(ModuleGuid);
                    // Compares the installed version with the embedded one: -1 means the installed
                    // copy is older and gets uninstalled first, 0 or 1 means it is the same or
                    // newer and the module is ignored, and any other result throws.
                    switch (tmp_engine.Package.ProductVersion.CompareTo(Module.Package.ProductVersion))
                    {
                        default:
                            throw new InvalidOperationException("GenerateInstallation_Impossible !");
                        case -1:
                            IgnoredFromInstallation = false;
                            Utils._sTraceMessage(String.Format("Une ancienne version du module {0} sera désinstallée", ModuleGuid));
                            Generate_Distant_Uninstallation(target, tmp_engine);

                            break;
                        case 0:
                            IgnoredFromInstallation = true;
                            Utils._sTraceMessage(String.Format("Module {0} ({1}) ignoré car il est déjà installé avec la même version", ModuleGuid, Module.ProductName));
                            break;
                        case 1:
                            IgnoredFromInstallation = true;
                            Utils._sTraceMessage(String.Format("Module {0} ({1}) ignoré car une version plus récente est déjà présente", ModuleGuid, Module.ProductName));
                            break;
                    }
                }
            }
            finally
            {
                // Traces the decision even when the comparison throws.
                Utils._sTraceMessage(String.Format("Test_NormalModuleInstallationCondition Module:{0} Result:{1}", ModuleGuid,IgnoredFromInstallation));
            }
        }

        /// <summary>
        /// Builds the uninstall workflow of an already installed product and attaches it, with its
        /// rollback, directly to the target's own workflow and rollback rather than to the caller's
        /// sequencers.
        /// </summary>
        private static void Generate_Distant_Uninstallation(DreamWorkerEngine target, DreamWizardEngine tmp_engine)
        {
            tmp_engine.AutoDeleteBackup = true;
            tmp_engine.WorkerEngine.EnableUninstallationRollBack = true;
            tmp_engine.WorkerEngine.FinalizeRedirector = target.FinalizingWorkflow;
            tmp_engine.InstallerProvider.GlobalizationService = target.InstallerProvider.GlobalizationService;
            tmp_engine.WorkerEngine.Generate_ProductUninstallation();
            tmp_engine.WorkerEngine.WorkerWorkflow.Parent = target.WorkerWorkflow;
            tmp_engine.WorkerEngine.WorkerRollBack.Parent = target.WorkerRollBack;
            target.WorkerWorkflow.Flows.Add(tmp_engine.WorkerEngine.WorkerWorkflow);
            target.WorkerRollBack.Flows.Add(tmp_engine.WorkerEngine.WorkerRollBack);
            tmp_engine.WorkerEngine.WorkerWorkflow.Flows.Add(new WorkflowSingleMethod("...", delegate(WizardPageResult old)
            {
                // ORs the reboot need into the target, so a reboot requested by either side is
                // kept, e.g. false | true gives true.
                target.ContextNeedReboot = target.ContextNeedReboot | tmp_engine.WorkerEngine.ContextNeedReboot;
                return old;
            }));
            // The installed product's finalizer runs when the target is about to finalize.
            target.OnBeforeFinalize += delegate(Object a, EventArgs b)
            {
                tmp_engine.WorkerEngine.ExecuteFinalizer();
            };
        }

        protected virtual void GenerateModuleCommit(DreamWorkerEngine rebootHandler)
        {
            // Only Internal mode gets a commit; the other listed modes return here, which also
            // skips the reboot step below.
            switch (EmbeddingMode)
            {
                case MergeModuleEmbeddingMode.Ignored:
                    return;
                case MergeModuleEmbeddingMode.External:
                    return;
                case MergeModuleEmbeddingMode.ExternalLinked:
                    return;
                case MergeModuleEmbeddingMode.Internal:
                    {
                        // The step sets the module database's LastCommitStream to the stored blob
                        // before the commit generated next.
                        Module.WorkerEngine.WorkerWorkflow.Flows.Add(new WorkflowSingleMethod("...", delegate(WizardPageResult lastWay)
                        {
                            (Module.Package.Database as LunaDatabase).LastCommitStream = this.ModuleRawData;
                            return lastWay;
                        }));
                        Module.WorkerEngine.Generate_CommitPackage(null);
                        break;
                    }
            }
            // Propagates the module's reboot need into the handler once the module workflow has
            // run.
            if (rebootHandler != null)
                Module.WorkerEngine.WorkerWorkflow.Flows.Add(new WorkflowSingleMethod("...", delegate(WizardPageResult lastWay)
                {
                    rebootHandler.ContextNeedReboot = rebootHandler.ContextNeedReboot | Module.WorkerEngine.ContextNeedReboot;
                    return lastWay;
                }));
        }

        /// <summary>
        /// Links the module's workflow and rollback under t_flow and t_rollBack and shares the
        /// target's globalization service and finalizing workflow; the rollback is always added,
        /// the workflow either directly or wrapped with LaunchCondition.
        /// </summary>
        protected virtual void InitializeModuleWorker(WorkflowBooleanMethod LaunchCondition, DreamWorkerEngine target, WorkflowSequencer t_flow, WorkflowSequencer t_rollBack)
        {
            Module.InstallerProvider.GlobalizationService = target.InstallerProvider.GlobalizationService;
            Module.WorkerEngine.EnableUninstallationRollBack = true;
            Module.WorkerEngine.FinalizeRedirector = target.FinalizingWorkflow;
            Module.WorkerEngine.WorkerRollBack.Parent = t_rollBack;
            Module.WorkerEngine.WorkerWorkflow.Parent = t_flow;
            t_rollBack.Flows.Add(Module.WorkerEngine.WorkerRollBack);
            if (LaunchCondition == null)
            {
                t_flow.Flows.Add(Module.WorkerEngine.WorkerWorkflow);
            }
            else
            {
                WorkflowConditionnalWithSteps wf = new WorkflowConditionnalWithSteps(LaunchCondition, Module.WorkerEngine.WorkerWorkflow, t_flow);
                t_flow.Flows.Add(wf);
            }
            // Each call adds one more handler, so the module finalizer runs once per generation
            // call when the target finalizes.
            target.OnBeforeFinalize += delegate(Object a, EventArgs b)
            {
                Module.WorkerEngine.ExecuteFinalizer();
            };
            CheckModuleTargetDir(target);
        }

        protected virtual void CheckModuleTargetDir(DreamWorkerEngine target)
        {
            // Only fills an empty or null target directory, keeping one already set in the module.
            if (Module.InstallerProvider.TargetDir == null || Module.InstallerProvider.TargetDir == "")
            {
                Module.InstallerProvider.TargetDir = GetDefaultTargetPath(target);
            }
        }

        public virtual String GetDefaultTargetPath(DreamWorkerEngine target)
        {
            // Passes the parent installer's TargetDir as both arguments of FormatPath.
            return target.InstallerProvider.DirectoriesProvider.FormatPath(target.InstallerProvider.TargetDir, target.InstallerProvider.TargetDir);
        }

        private void UnableToLoad(PackageComponent packageComponent)
        {
            // Always throws, so the return after each call is never reached; the message reads
            // ComponentName@ComponentGuid - InternalModuleGuid:ModuleGuid.
            throw new UnableToLoadMergeModuleException(packageComponent.ComponentName + "@" + packageComponent.ComponentGuid.ToString() + " - " + InternalModuleGuid.ToString() + ":" + ModuleGuid.ToString());
        }

        public virtual void GenerateUnInstallation(PackageComponent packageComponent, DreamWorkerEngine target, WorkflowSequencer t_flow, WorkflowSequencer t_rollBack, Boolean force)
        {
            // Starts as true so every early return reports the module as skipped; it turns false
            // only once the module has loaded.
            IgnoredFromUnInstallation = true;
            if (EmbeddingMode == MergeModuleEmbeddingMode.Ignored)
                return;
            // Without force, External modules are not removed and ExternalLinked ones only if this
            // installation put them there; force bypasses both checks.
            if (!force)
            {
                if (EmbeddingMode == MergeModuleEmbeddingMode.External)
				{
                    Utils._sTraceMessage(String.Format("La déinstallation du module {0} a été abandonnée car il est marqué External", ModuleGuid));
                    return;
                }else if (EmbeddingMode == MergeModuleEmbeddingMode.ExternalLinked){
					if (!WasInstalledByThisInstallation){
						Utils._sTraceMessage(String.Format("La déinstallation du module {0} a été abandonnée car il est marqué ExternalLinked et n'a pas été installé par cette installation", ModuleGuid));
						return;
					}
                }
            }

            if (Module == null)
            {
                UnableToLoad(packageComponent);
                return;
            }
            IgnoredFromUnInstallation = false;
            // An ExternalLinked module is removed through an engine for the installed product,
            // attached to the target's workflow, not through the embedded module; if it is no
            // longer installed nothing is generated.
            if (EmbeddingMode == MergeModuleEmbeddingMode.ExternalLinked){
				if (DaldeVia.Deployment.Driver.Indexer.LocalProductIndexEntry.IsProductInstalled(this.ModuleGuid)){
					Utils._sTraceMessage(String.Format("Désinstallation d'un module externe lié : {0}", this.ModuleGuid));
					DreamWizardEngine tmp_engine = new DreamWizardEngine (ModuleGuid);
					Generate_Distant_Uninstallation(target, tmp_engine);
				}else{
					Utils._sTraceMessage(String.Format("Le module externe lié n'est plus installé : {0}",this.ModuleGuid));
				}
			}else{			
				// Other modes, including a forced External one, attach the embedded module without
				// a launch condition and generate its uninstallation plus commit; AutoDeleteBackup
				// is switched on here, unlike after Load.
				InitializeModuleWorker(null, target, t_flow, t_rollBack);
				bool ExternalCondition = EmbeddingMode != MergeModuleEmbeddingMode.External && !(EmbeddingMode == MergeModuleEmbeddingMode.ExternalLinked);
				bool oldDisableCondition = Module.WorkerEngine.ActualPackageWorker.Disable;
				try
				{
					if (ExternalCondition)
					{
						Module.WorkerEngine.ActualPackageWorker.Disable = true;
					}
					Module.AutoDeleteBackup = true;
					Module.WorkerEngine.Generate_ProductUninstallation();
					GenerateModuleCommit(target);
				}
				finally
				{
					Module.WorkerEngine.ActualPackageWorker.Disable = oldDisableCondition;
				}
			}
		}

        #region Questions/Réponses
        public virtual Int64 CalculateRequiredSpace()
        {
            // Ignored needs no space; External and ExternalLinked need the module's space only
            // when the product is not already installed; any other mode always needs it. Reading
            // Module here loads the engine.
            if (EmbeddingMode == MergeModuleEmbeddingMode.Ignored)
                return 0;
            else if (EmbeddingMode == MergeModuleEmbeddingMode.External || (EmbeddingMode == MergeModuleEmbeddingMode.ExternalLinked)){
				if (!DaldeVia.Deployment.Driver.Indexer.LocalProductIndexEntry.IsProductInstalled(ModuleGuid))
					return Module.InstallerProvider.CalculateRequiredSpace(false);
				return 0;
			}else
                return Module.InstallerProvider.CalculateRequiredSpace(false);
        }
        #endregion
    }
}
