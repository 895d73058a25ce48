/*
 * Generic plugin contract for a worker of type WorkerType. Load gives the worker to the plugin.
 * Three reporting callbacks each carry a ref flag, and eight flow hooks bracket the generation of
 * the rollback sequence, each component's sequence, and the sequences before and after the
 * components. Each flow hook receives the engine and the WorkflowSequencer in question, so an
 * implementation can act on the flow it is passed.
 */
using System;
using DaldeVia.Deployment.Installers.DreamWorker.PluginsInterfaces;
using DaldeVia.Deployment.Package;
using DaldeVia.Deployment.Wizards.Workflow;

namespace DaldeVia.Deployment.Installers.DreamWorker.Workers
{
    public interface IBaseWorker_Plugin<WorkerType> : IDaldeVia_Plugin
    {
        void Load(WorkerType worker);
        
        #region Worker Routed Events
        /// <summary>
        /// shouldPassToEngine is by ref, so an implementation can change it before the caller reads
        /// it back; the warning and failure variants below work the same way.
        /// </summary>
        void ReportMessage(string title, string message, ref bool shouldPassToEngine);
        void ReportWarning(string title, string message, System.Exception optionnalException, ref bool shouldPassToEngine);
        void ReportFailure(string title, string message, System.Exception ex, ref bool shouldPassToEngine);
        #endregion

        #region Worker Flow Events

        void BeforeGenerate_RollBack(DreamWorkerEngine target, WorkflowSequencer packageFlow);
        /// <summary>
        /// The component hooks receive both the action id and the PackageComponent, so one
        /// implementation can tell calls for different components apart.
        /// </summary>
        void BeforeGenerate_ExecuteComponent(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer componentFlow, PackageComponent component);
        void BeforeGenerate_ExecuteInstallation_BeforeComponents(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer packageFlow);
        void BeforeGenerate_ExecuteInstallation_AfterComponents(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer packageFlow);
        void AfterGenerate_RollBack(DreamWorkerEngine target, WorkflowSequencer packageFlow);
        void AfterGenerate_ExecuteComponent(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer componentFlow, PackageComponent component);
        void AfterGenerate_ExecuteInstallation_BeforeComponents(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer packageFlow);
        void AfterGenerate_ExecuteInstallation_AfterComponents(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer packageFlow);
        #endregion        
    }
}
