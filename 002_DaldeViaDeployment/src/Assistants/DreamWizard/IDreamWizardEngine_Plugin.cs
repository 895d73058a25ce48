/*
 * Declares the hooks a plugin receives from a DreamWizardEngine. Load receives the engine itself.
 * The other hooks are notifications around starting a mode, the installed runtime version check,
 * the external dependency check, reporting a cancelled start and reboot handling. Hooks with a ref
 * bool can overwrite a flag the caller holds, such as cancel_starting.
 */
using DaldeVia.Deployment.Installers.DreamWorker;
using DaldeVia.Deployment.Installers.DreamWorker.PluginsInterfaces;
using D = DaldeVia.Deployment.Assistants.DreamWizard;
using DaldeVia.Deployment.Installers.DreamWorker.ExternalDependencies;

namespace DaldeVia.Deployment.Assistants.DreamWizard
{
    public interface IDreamWizardEngine_Plugin : IDaldeVia_Plugin
    {
        void Load(DreamWizardEngine engine);
        void ExecuteMode_Begin(WorkerActionId mode,bool resetEngineAfter);
        void ExecuteMode_End(WorkerActionId mode,bool resetEngineAfter);
        void ExecuteMode_Begin_BeforeInstalledRuntimeVersionCheck(WorkerActionId mode, bool resetEngineAfter,ref bool cancel_starting);
        void ExecuteMode_Begin_AfterInstalledRuntimeVersionCheck(WorkerActionId mode, bool resetEngineAfter, ref bool cancel_starting);
        void ExecuteMode_Begin_BeforeRealStart(WorkerActionId mode, bool resetEngineAfter,ref bool cancel_starting);
        void ReportStartupCancelledError(ref bool shouldShowErrorMessage);
        void BeforeCheckingForRebootNeeded();
        /// <summary>
        /// All three flags are ref, so a plugin can read and overwrite the reboot state, the cancel
        /// decision and whether the user is asked.
        /// </summary>
        void AfterCheckingForRebootNeeded(ref bool reboot_was_needed, ref bool should_cancel,ref bool ask_to_user);
        void FinalCheckingForReboot(bool reboot_was_needed, ref bool cancel);
        void BeforeExecuteDependenciesCheck(ref bool cancel_starting);
        void AfterExecuteDependenciesCheck(ref bool cancel_starting);
        /// <summary>
        /// Receives the dependencies as an IExternalDependency array.
        /// </summary>
        void OnExecuteDependenciesCheckFailed(Deployment.Installers.DreamWorker.ExternalDependencies.IExternalDependency[] dependencies);
    }
}
