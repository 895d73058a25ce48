/*
 * Extends the generic worker plugin contract for ComponentWorker with a per-merge-module filter,
 * hooks around component installation and uninstallation, and Before/After hooks around merge
 * module install and uninstall generation.
 */
using DaldeVia.Deployment.Package;
using DaldeVia.Deployment.Wizards.Workflow;

namespace DaldeVia.Deployment.Installers.DreamWorker.Workers
{
    public interface IComponentWorker_Plugin : IBaseWorker_Plugin<ComponentWorker>
    {
        /// <summary>
        /// process is the only by-ref parameter, so an implementation can change the caller's value
        /// for this module; both the main flow and the rollback sequencer are passed in for
        /// inspection.
        /// </summary>
        void CanProcessModule_PluginsFunc(PackageComponent component, bool isForInstallation, DreamWorkerEngine target, WorkflowSequencer t_flow, WorkflowSequencer t_rollBack, PackageMergeModule module, ref bool process);
        void Before_ComponentUnInstallation(PackageComponent component);
        void After_ComponentInstallation(PackageComponent component);
        void Before_Generate_MergeModuleInstallation(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer componentFlow, PackageComponent component);
        void After_Generate_MergeModuleInstallation(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer componentFlow, PackageComponent component);
        void Before_Generate_MergeModuleUnInstallation(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer componentFlow, PackageComponent component);
        void After_Generate_MergeModuleUnInstallation(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer componentFlow, PackageComponent component);
    }
}
