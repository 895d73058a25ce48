using DaldeVia.Deployment.Wizards.Workflow;
using DaldeVia.Deployment.Package;

namespace DaldeVia.Deployment.Installers.DreamWorker
{
    /// <summary>
    /// Describes an object 
    /// </summary>
    public interface IDreamWorkerActionProvider
    {
        /// <summary>
        /// Returns a priority index that helps ordering workflows
        /// </summary>
        /// <param name="target">The worker engine targeted with this action</param>
        /// <param name="ActionId">Determines an action for which the currently executing</param>
        int GetActionPriority(DreamWorkerEngine target, WorkerActionId ActionId);

        /// <summary>
        /// Obtains the priority level for a Rollback workflow sequence
        /// </summary>
        int GetRollBackActionPriority(DreamWorkerEngine target);

        /// <summary>
        /// Generator of a rollback workflow to be executed in last case scenario
        /// </summary>
        /// <param name="target">The target worker engine pointer</param>
        /// <param name="packageFlow">The workflow to create the rollback action in</param>
        void Generate_RollBack(DreamWorkerEngine target, WorkflowSequencer packageFlow);

        /// <summary>
        /// Generate an action for a single action
        /// </summary>
        /// <param name="actionId">Represents an installation operation</param>
        /// <param name="componentFlow">The workflow the provider will use to execute action</param>
        /// <param name="component">The component that is executing...</param>
        void Generate_ExecuteComponent(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer componentFlow, PackageComponent component);

        /// <summary>
        /// Generate an action that will execute pre-components operations
        /// </summary>
        /// <param name="target">The target worker engine instance</param>
        /// <param name="ActionId">The action for which the provider is executing for</param>
        /// <param name="packageFlow">The installation flow to create the action in</param>
        void Generate_ExecuteInstallation_BeforeComponents(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer packageFlow);

        /// <summary>
        /// Generate an action that will execute post-components operations
        /// </summary>
        /// <param name="target">The target worker engine instance</param>
        /// <param name="ActionId">The action for which the provider is executing for</param>
        /// <param name="packageFlow">The installation flow to create the action in</param>
        void Generate_ExecuteInstallation_AfterComponents(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer packageFlow);
    }
}
