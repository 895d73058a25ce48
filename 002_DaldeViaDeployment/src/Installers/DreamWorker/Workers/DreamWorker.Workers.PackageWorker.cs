/*
 * Registers and unregisters an installed package as steps of the installation workflow. On
 * install, a registration step runs after the components; on uninstall, an unregistration step
 * runs before them. Once each step has run, it queues its opposite onto the engine's rollback
 * flow, so rolling back reverses it. Both actions then refresh Explorer icons. Registration always
 * unregisters first, then builds an index entry, installs the runtime and launcher, writes the
 * platform uninstall information and commits the entry and backup, with plugin hooks between
 * stages.
 */
using DaldeVia.Deployment.Driver.Native;
using DaldeVia.Deployment.Installers.DreamPlugins;
using DaldeVia.Deployment.Installers.DreamWorker.PluginsInterfaces;
using DaldeVia.Deployment.Package;
using DaldeVia.IO.Utils.BackupStorage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using DaldeVia.Deployment.Wizards;
using DaldeVia.Deployment.Wizards.Workflow;
using DaldeVia.Deployment.Driver.Indexer;
using DaldeVia.Data.Models;
using DaldeVia.Data.Collections;


namespace DaldeVia.Deployment.Installers.DreamWorker.Workers
{
    public class PackageWorker : BaseWorker<IPackageWorker_Plugin, PackageWorker>
    {
        /// <summary>
        /// Passed to the base worker at construction. A new Guid is built on each read, but always
        /// with the same value.
        /// </summary>
        public static Guid PluginsGuid
        {
            get
            {
                return new Guid("{F9EBC27A-EB60-43ef-AB7F-ACE3D5560083}");
            }
        }

        #region Variables

        /// <summary>
        /// When true, neither generate method adds a registration, unregistration or icon step; the
        /// base generation still runs.
        /// </summary>
        private bool disable = false;

        #endregion

        #region Constructeurs

        public PackageWorker(DreamWorkerEngine engine)
            : base(engine, PluginsGuid)
        {

        }

        #endregion

        #region Propriétés

        public virtual bool Disable
        {
            get { return disable; }
            set { disable = value; }
        }

        public virtual InstallationPackage Package
        {
            get { return Engine.Package; }
        }

        public virtual PackageInstallerProvider InstallerProvider
        {
            get { return Engine.InstallerProvider; }
        }

        #endregion

        #region Méthodes

        /// <summary>
        /// Rollback uses one fixed priority whatever the engine.
        /// </summary>
        public override int GetRollBackActionPriority(DreamWorkerEngine target)
        {
            return StandardWorkersPriorities.PackageWorker_RollBack;
        }

        /// <summary>
        /// Only install and uninstall have a priority; any other action throws
        /// NotSupportedException carrying the action's name.
        /// </summary>
        public override int GetActionPriority(DreamWorkerEngine target, WorkerActionId ActionId)
        {
            switch (ActionId)
            {
                case WorkerActionId.Install:
                    return StandardWorkersPriorities.PackageWorker_Install;
                case WorkerActionId.Uninstall:
                    return StandardWorkersPriorities.PackageWorker_Uninstall;
                default:
                    throw new NotSupportedException(ActionId.ToString());
            }
        }

        /// <summary>
        /// Uninstall must unregister before components are removed; install adds nothing here
        /// because its registration step is added after the components.
        /// </summary>
        protected override void internalGenerate_ExecuteInstallation_BeforeComponents(DreamWorkerEngine target 
            , WorkerActionId ActionId, WorkflowSequencer packageFlow)
        {
            base.internalGenerate_ExecuteInstallation_BeforeComponents(target, ActionId, packageFlow);
            if (!Disable)
            {
                switch (ActionId)
                {
                    case WorkerActionId.Install:
                        break;
                    case WorkerActionId.Uninstall:

                        // The step title is the localized unregistering text, formatted with the
                        // product name.
                        packageFlow.Flows.Add(new WorkflowSingleMethod(
                            InstallerProvider.GlobalizationService.GetStringFmtS("Sequencer_UnRegisteringApplication",
                                this.Package.ProductName),
                            delegate(WizardPageResult last)
                            {
                                UnRegisterPackage();
                                // The rollback step is queued only after UnRegisterPackage
                                // returns, so if it throws, no re-registration is queued.
                                Engine.WorkerRollBack.Flows.Add(new WorkflowSingleMethod(
                                    InstallerProvider.GlobalizationService.GetStringFmtS(
                                    "Sequencer_RegisteringApplication", this.Package.ProductName),
                                  delegate(WizardPageResult last2)
                                  {
                                      RegisterPackage();
                                      return last2;
                                  }));
                                // Returning the incoming result leaves the sequence's page result
                                // unchanged.
                                return last;
                            }));
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Install registers once all components are in place; uninstall only refreshes icons here,
        /// since unregistration already ran before the components.
        /// </summary>
        protected override void internalGenerate_ExecuteInstallation_AfterComponents(
            DreamWorkerEngine target
            ,WorkerActionId ActionId, WorkflowSequencer packageFlow )
        {
            base.internalGenerate_ExecuteInstallation_AfterComponents(target,ActionId, packageFlow);

            if (!Disable)
            {
                switch (ActionId)
                {
                    case WorkerActionId.Install:

                        packageFlow.Flows.Add(new WorkflowSingleMethod(
                            InstallerProvider.GlobalizationService.GetStringFmtS("Sequencer_RegisteringApplication",
                                this.Package.ProductName),
                            delegate(WizardPageResult last)
                            {
                                RegisterPackage();
                                Engine.WorkerRollBack.Flows.Add(new WorkflowSingleMethod(
                                    InstallerProvider.GlobalizationService.GetStringFmtS(
                                    "Sequencer_UnRegisteringApplication", this.Package.ProductName),
                                  delegate(WizardPageResult last2)
                                  {
                                      UnRegisterPackage();
                                      return last2;
                                  }));
                                return last;
                            }));
                        // The icon refresh step follows the registration step in the flow.
                        AddIconsUpdate(packageFlow);
                        break;
                    case WorkerActionId.Uninstall:
                        AddIconsUpdate(packageFlow);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Adds one step that runs the platform's Explorer icon refresh between the Before and
        /// After plugin hooks.
        /// </summary>
        protected virtual void AddIconsUpdate(WorkflowSequencer packageFlow)
        {
            packageFlow.Flows.Add(new WorkflowSingleMethod( Engine.InstallerProvider.GlobalizationService.GetString("UpdateExplorerIcons"),
                delegate(WizardPageResult last)
                {
                    Plugins.ExecuteForEachPlugins(delegate(IPackageWorker_Plugin actual)
                    {
                        actual.BeforeUpdateExplorerIcons();
                    });
                    DaldeVia.Deployment.Driver.Native.PlatformProvider_Loader.CurrentProvider.UpdateExplorerIcons();
                    Plugins.ExecuteForEachPlugins(delegate(IPackageWorker_Plugin actual)
                    {
                        actual.AfterUpdateExplorerIcons();
                    });
                    return last;
                }));
        }

        /// <summary>
        /// The outer Before and After hooks run whether or not the product is installed. The
        /// _Effective hooks and the actual removal run only when the index reports the product as
        /// installed.
        /// </summary>
        public virtual void UnRegisterPackage()
        {
            Plugins.ExecuteForEachPlugins(delegate(IPackageWorker_Plugin actual)
               {
                   actual.BeforeUnRegisterPackage();
               });

            Guid packGuid = this.Package.ProductGuid;
            this.Package.Database.ReadSourceComplete();
            if (LocalProductIndexEntry.IsProductInstalled(packGuid))
            {
                Plugins.ExecuteForEachPlugins(delegate(IPackageWorker_Plugin actual)
                {
                    actual.BeforeUnRegisterPackage_Effective();
                });
                // The removal entry carries an empty registration id, false and no database,
                // unlike the entry that RegisterPackage builds.
                LocalProductIndexEntry del = new LocalProductIndexEntry(packGuid, Guid.Empty, false, null);
                Plugins.ExecuteForEachPlugins(delegate(IPackageWorker_Plugin actual)
                {
                    actual.OnUnRegisterPackage_Effective(del);
                });
                // Removal order: the platform uninstall key, then the runtime, then the runtime
                // launcher, then the index entry itself.
                PlatformProvider_Loader.CurrentProvider.UnRegisterApplicationUninstall(packGuid);
                InstallerProvider.UnInstallRuntime(this.Package, del, Engine.BackupEntry);
                InstallerProvider.DeleteRuntimeLauncher(this.Package, del, Engine.BackupEntry);
                del.Uninstall();
                Plugins.ExecuteForEachPlugins(delegate(IPackageWorker_Plugin actual)
                {
                    actual.AfterUnRegisterPackage_Effective();
                });
            }

            Plugins.ExecuteForEachPlugins(delegate(IPackageWorker_Plugin actual)
                {
                    actual.AfterUnRegisterPackage();
                });
        }

        /// <summary>
        /// Calling UnRegisterPackage first removes any existing registration of the same product,
        /// so registering twice leaves a single registration.
        /// </summary>
        public virtual void RegisterPackage()
        {
            UnRegisterPackage();

            Plugins.ExecuteForEachPlugins(delegate(IPackageWorker_Plugin actual)
            {
                actual.BeforeRegisterPackage();
            });

            LocalProductIndexEntry entry = new LocalProductIndexEntry(this.Package.ProductGuid,this.Package.RegistrationID,true,this.Package.Database);
            entry.ProductName = this.Package.ProductName;
            Plugins.ExecuteForEachPlugins(delegate(IPackageWorker_Plugin actual)
            {
                actual.RegisterPackage_BeforeInstallRuntime(Package, entry, Engine.BackupEntry);
            });

            this.InstallerProvider.InstallRuntime(this.Package, entry, Engine.BackupEntry);

            // reloadMethod starts empty and is handed to CreateRuntimeLauncher together with the
            // engine's reload method.
            Dictionary<NotCaseSensitiveString, StorableMethodRef> reloadMethod = new Dictionary<NotCaseSensitiveString, StorableMethodRef>();
            this.InstallerProvider.CreateRuntimeLauncher(this.Package, entry, Engine.BackupEntry,Engine.SafeGetEngineReloadMethod(),reloadMethod);

            Plugins.ExecuteForEachPlugins(delegate(IPackageWorker_Plugin actual)
            {
                actual.RegisterPackage_AfterInstallRuntime(Package, entry, Engine.BackupEntry);
            });

            UninstallInformations unist_key = new UninstallInformations();
            unist_key.Comments = this.Package.ProductDescription;
            unist_key.Contact = this.Package.ProductAuthor;
            unist_key.DisplayName = this.Package.PackageName;
            unist_key.DisplayVersion = this.Package.ProductVersion.ToString();
            unist_key.EstimatedSize = this.InstallerProvider.CalculateRequiredSpace();
            // The install date is the local date as eight digits: year, month, day.
            unist_key.InstallDate = DateTime.Now.ToString("yyyyMMdd");
            unist_key.InstallLocation = this.InstallerProvider.TargetDir;
            // The install source is the folder that holds the running assembly.
            unist_key.InstallSource = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            unist_key.Publisher = this.Package.ProductCompany;
            // The uninstall command is the runtime launcher path, derived from the entry, the
            // product name and the registration id.
            unist_key.UninstallString = PackageInstallerProvider.ObtainRuntimeLauncherPath(entry,
                this.Package.ProductName,
               this.Package.RegistrationID);
            unist_key.URLInfoAbout = this.Package.ProductUrl;
            unist_key.URLUpdateInfo = this.Package.ProductUrl;
            unist_key.Version = this.Package.ProductVersion.StandardVersion;
            Plugins.ExecuteForEachPlugins(delegate(IPackageWorker_Plugin actual)
            {
                actual.RegisterPackage_BeforePlatformRegistration(unist_key);
            });

            DaldeVia.Deployment.Driver.Native.PlatformProvider_Loader.CurrentProvider.RegisterApplicationUninstall(this.Package.ProductGuid, unist_key);

            Plugins.ExecuteForEachPlugins(delegate(IPackageWorker_Plugin actual)
            {
                actual.RegisterPackage_AfterPlatformRegistration(unist_key);
            });
            // The entry is committed and unloaded only once platform registration has returned.
            // The product is then linked to this run's backup entry, which is committed along with
            // the engine timestamp.
            entry.Commit();
            entry.Unload();
            LocalProductIndexEntry.SetBackupForPackage(this.Package.ProductGuid, Engine.BackupEntry.EntryGuid);
            Engine.BackupEntry.Commit();
            Engine.CommitLastTimeStamp();

            Plugins.ExecuteForEachPlugins(delegate(IPackageWorker_Plugin actual)
             {
                 actual.AfterRegisterPackage();
             });
        }

        #endregion
    }
}
