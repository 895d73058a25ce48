/*
 * Gives every IComponentWorker_Plugin hook an empty virtual body on top of
 * BaseWorker_Plugin<ComponentWorker>. A component worker plugin therefore overrides only the hooks
 * it needs, and the rest do nothing. The hooks come in before/after pairs around component
 * installation and uninstallation, and around building the merge module installation and
 * uninstallation sequences.
 */
using DaldeVia.Deployment.Installers.DreamPlugins;
using DaldeVia.Deployment.Installers.DreamWorker.PluginsInterfaces;
using DaldeVia.Deployment.Wizards.Workflow;
using DaldeVia.Deployment.Package;
using DaldeVia.Deployment.Installers.DreamWorker;
using DaldeVia.Deployment.Installers;
using DaldeVia.Data;
using DaldeVia.IO.Utils;
using DaldeVia.Deployment.Driver.Native;
using InfoBox;

namespace DaldeVia.Deployment.Installers.DreamWorker.Workers
{
    public abstract class BaseComponentWorker_Plugin: BaseWorker_Plugin<ComponentWorker>, IComponentWorker_Plugin
    {
        protected BaseComponentWorker_Plugin(): base()
        {

        }
        
        /// <summary>
        /// process is passed by reference, and the default body leaves it as the caller set it. An
        /// override decides whether the module is processed by assigning it.
        /// </summary>
        public virtual void CanProcessModule_PluginsFunc(PackageComponent component, bool isForInstallation, DreamWorkerEngine target, WorkflowSequencer t_flow, WorkflowSequencer t_rollBack, PackageMergeModule module, ref bool process){
        }
        
        public virtual void Before_ComponentUnInstallation(PackageComponent component){
        }

        public virtual void After_ComponentInstallation(PackageComponent component){
        }
        
        public virtual void Before_Generate_MergeModuleInstallation(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer componentFlow, PackageComponent component){
        }

        public virtual void After_Generate_MergeModuleInstallation(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer componentFlow, PackageComponent component){
        }

        public virtual void Before_Generate_MergeModuleUnInstallation(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer componentFlow, PackageComponent component){
        }
        
        public virtual void After_Generate_MergeModuleUnInstallation(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer componentFlow, PackageComponent component){
        }
    }
}
