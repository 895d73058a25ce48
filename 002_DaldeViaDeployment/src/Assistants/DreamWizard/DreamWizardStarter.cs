/*
 * Builds a DreamWizardEngine from an installed product Guid, an installation package or a package
 * path, then picks an installer action and runs it through that engine. The static
 * StartConfiguredWizard entry points build a starter from a Guid. A cancellation while the engine
 * is being built, or any later exception, is traced, shown to the user and turned into a false
 * result. Without an explicit action, GetStartMode compares what is installed with the package and
 * chooses Install, Update or Uninstall, or refuses with a warning. StartWizard(action) puts in a
 * MiniWizardProvider when the engine has no interface or only its default one, then calls
 * ExecuteMode.
 */
using System;
using System.Windows.Forms;
using DaldeVia.Windows.Themes.Gui;
using DaldeVia.Deployment.Installers.DreamWorker;
using DaldeVia.Deployment.Helpers;
using ShieldHelpers = DaldeVia.Deployment.Helpers;
using CaseInsensitiveHashTable=System.Collections.Specialized.HybridDictionary;
using DaldeVia.Windows.Themes;
using System.Runtime.CompilerServices;
using DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces;
using InfoBox;

namespace DaldeVia.Deployment.Assistants.DreamWizard
{
    public class DreamWizardStarter : MarshalByRefObject
    {
        private DreamWizardEngine wizardEngine = null;

        

        /// <summary>
        /// Every other constructor chains here with a newly created engine, so all of the starter's
        /// state lives in that one engine.
        /// </summary>
        public DreamWizardStarter(DreamWizardEngine wizardEngine)
        {
            this.wizardEngine = wizardEngine;
            ArgumentsHelper.CheckNullArg(wizardEngine, "wizardEngine");
        }

        public DreamWizardStarter(Guid installedProductGuid)
            : this(new DreamWizardEngine(installedProductGuid))
        {
        }
        
        public DreamWizardStarter(Package.InstallationPackage package, bool canLoadFromRegistryIfInstalled)
            : this(new DreamWizardEngine(package, canLoadFromRegistryIfInstalled))
        {
        }

        public DreamWizardStarter(string package, bool readOnly, bool canLoadFromRegistryIfInstalled)
            : this(new DreamWizardEngine(package, readOnly, canLoadFromRegistryIfInstalled))
        {
        }

        

        

        /// <summary>
        /// Returns false when building the engine is cancelled or when any exception escapes;
        /// otherwise it returns what StartWizard returns.
        /// </summary>
        protected static bool StartConfiguredWizardInternal(Guid PackageGuid, WorkerActionId? ActionId)
        {
            try
            {
                DreamWizardStarter starter = null;

                // This inner try catches only the cancellation, so it gets its own warning box
                // instead of the generic error box below.
                try
                {
                    starter = new DreamWizardStarter(PackageGuid);
                }
                catch (DeploymentCancelledEventException err)
                {
                    Utils.TraceException(err, true);
                    Utils.TraceMessageBox("-- Installation Cancelled", MessageBoxIcon.Warning);
                    InformationBox.Show("L'installation a été annulée", "Attention", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // An explicit action skips the installed-version check in GetStartMode and
                // reports the result of the action.
                if (ActionId.HasValue)
                {
                    return starter.StartWizard(ActionId.Value);
                }
                else
                {
                    return starter.StartWizard();
                }
            }
            catch (Exception err)
            {
                Utils.TraceException(err, false);
                Utils.TraceMessageBox("-- Reporting Last Exception", MessageBoxIcon.Error);
                InformationBox.Show(err.ToString(), "Erreur dans le programme", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
        /// <summary>
        /// Runs the given action directly, with no installed-version check.
        /// </summary>
        public static bool StartConfiguredWizard(Guid PackageGuid, WorkerActionId ActionId, String[] args)
        {
            return StartConfiguredWizardInternal(PackageGuid, ActionId);
        }
        /// <summary>
        /// Leaves the choice of action to GetStartMode, based on the installed state.
        /// </summary>
        public static bool StartConfiguredWizard(Guid PackageGuid, String[] args)
        {
            return StartConfiguredWizardInternal(PackageGuid, null);
        }

        //=============================================================
        protected virtual bool GetStartMode(out WorkerActionId mode)
        {
            mode = WorkerActionId.Install;

            switch (WizardEngine.PackageInstalledAttribute)
            {
                // An older version is installed. A package built for update runs Update. Otherwise
                // it installs over the old version only when both the package and the engine allow
                // overwriting, and flags the engine as being in overwrite mode.
                case AlreadyInstalledOptions.Installed_InferiorVersion:
                    if (!Package.CompiledForUpdate)
                    {
                        if (Package.CanOverwritePreviousInstallation && WizardEngine.SupportVersionOverwrite)
                        {
                            WizardEngine.InVersionOverwriteMode = true;
                            mode = WorkerActionId.Install;
                            return true;
                        }
                        else
                        {
                            // The globalization service is loaded before GlobalizationService is
                            // read, so that the warning text can be formatted.
                            WizardEngine.LoadFastGlobalizationService_ForErrors();
                            string msg = GlobalizationService.GetStringFmt("CannotInstall_AlreadyInferiorVersion", false, Package.ProductName);
                            Utils.TraceMessageBox(msg, MessageBoxIcon.Warning);
                            InformationBox.Show(msg, GlobalizationService.Warning, InformationBoxButtons.OK, InformationBoxIcon.Warning);
                            return false;
                        }
                    }
                    else
                    {
                        mode = WorkerActionId.Update;
                        return true;
                    }                    
                // Running a package whose version is already installed leads to uninstalling it.
                case AlreadyInstalledOptions.Installed_SameVersion:
                    mode = WorkerActionId.Uninstall;
                    return true;
                // A newer installed version always blocks this package, whatever the overwrite
                // settings are.
                case AlreadyInstalledOptions.Installed_SuperiorVersion:
                    WizardEngine.LoadFastGlobalizationService_ForErrors();
                    string msg3 = GlobalizationService.GetStringFmt("CannotInstall_AlreadySuperiorInstalled", false, Package.ProductName);
                    Utils.TraceMessageBox(msg3, MessageBoxIcon.Warning);
                    InformationBox.Show(msg3, GlobalizationService.Warning, InformationBoxButtons.OK, InformationBoxIcon.Warning);
                    return false;
                case AlreadyInstalledOptions.NotInstalled:
                    mode = WorkerActionId.Install;
                    return true;
                default:
                    // Any AlreadyInstalledOptions value not listed above throws instead of falling
                    // back to Install.
                    throw new NotSupportedException(WizardEngine.PackageInstalledAttribute.ToString());
            }
        }

        /// <summary>
        /// GetStartMode overwrites the initial Install value. A false return stops before any
        /// interface is created or any action runs.
        /// </summary>
        public virtual bool StartWizard()
        {
            WorkerActionId action = WorkerActionId.Install;

            if (!GetStartMode(out action))
                return false;
            else
                return StartWizard(action);
        }
        public virtual bool StartWizard(WorkerActionId action)
        {
            // An interface set on the engine by the caller is kept. Only a missing or default one
            // is replaced by the mini wizard.
            if (WizardEngine.WizardInterface == null || WizardEngine.WizardInterface == WizardEngine.DefaultInterface)
                WizardEngine.WizardInterface = new WizardInterfaces.MiniWizard.MiniWizardProvider(WizardEngine);


            return WizardEngine.ExecuteMode(action, true);
        }
        public virtual DreamWizardEngine WizardEngine
        {
            get { return wizardEngine; }
        }
        /// <summary>
        /// Each read goes through the engine's installer provider, so the value always reflects the
        /// engine's current provider.
        /// </summary>
        public virtual InstallerGlobalizationService GlobalizationService
        {
            get { return WizardEngine.InstallerProvider.GlobalizationService; }
        }
        public virtual Package.InstallationPackage Package
        {
            get { return WizardEngine.Package; }
        }

    }

    
}
