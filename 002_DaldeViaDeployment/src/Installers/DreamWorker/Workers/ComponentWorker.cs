/*
 * Builds the workflow steps that install or uninstall one package component. Merge-module step
 * generation is wrapped in plugin hooks that run before and after it. On install, the merge-module
 * steps are generated first and a step that marks the component installed follows; on uninstall,
 * the unmarking step is added first. Each marking step registers a step on the engine's rollback
 * flow that restores the previous Installed value. Plugins can veto single modules through the
 * CanProcessModule delegate bound in the constructor, and Update actions throw.
 */
using System;

using DaldeVia.Deployment.Wizards;
using DaldeVia.Deployment.Wizards.Workflow;

using Microsoft.Win32;

using DaldeVia.Deployment.Package;

using DaldeVia.Deployment.Installers.DreamPlugins;
using System.Windows.Forms;
using DaldeVia.Deployment.Installers.DreamWorker;

namespace DaldeVia.Deployment.Installers.DreamWorker.Workers 
{
	public class ComponentWorker : BaseWorker<IComponentWorker_Plugin, ComponentWorker>
    {

        #region Plugins durable fields

        /// <summary>
        /// A new Guid is built on each read, but it always has the same value, which the
        /// constructor hands to the base class.
        /// </summary>
        public static Guid PluginsGuid { get { return new Guid("{CC088BB0-27F8-4763-A789-B9291916D2A6}"); } }
        /// <summary>
        /// This is bound to CanProcessModule_PluginsFunc by the constructor, so plugins can veto
        /// modules during generation.
        /// </summary>
        private PackageComponent.CanProcessModuleEventHandler canProcessModule_PluginsEvent = null;
        /// <summary>
        /// Virtual, so a derived class can supply another delegate; whatever this returns is what
        /// both merge-module generation calls receive.
        /// </summary>
        protected virtual PackageComponent.CanProcessModuleEventHandler CanProcessModule_PluginsEvent
        {
            get { return canProcessModule_PluginsEvent; }
            set { canProcessModule_PluginsEvent = value; }
        }

        #endregion


        public ComponentWorker(DreamWorkerEngine engine)
            : base(engine, PluginsGuid)
        {
            // Bound here rather than in the field initializer, because C# field initializers
            // cannot reference instance methods.
            canProcessModule_PluginsEvent = new PackageComponent.CanProcessModuleEventHandler(CanProcessModule_PluginsFunc);
        }

        protected virtual void CanProcessModule_PluginsFunc(PackageComponent component, bool isForInstallation, DreamWorkerEngine target, WorkflowSequencer t_flow, WorkflowSequencer t_rollBack, PackageMergeModule module, ref bool process)
        {
            // A ref parameter cannot be captured by an anonymous method, so the flag is copied to
            // a local, shared by ref across the plugin calls, and copied back. A later plugin
            // sees, and can overwrite, an earlier plugin's change: if one plugin sets false and a
            // later one sets true, the module is processed.
            bool i_process = process;
            Plugins.ExecuteForEachPlugins(delegate(IComponentWorker_Plugin actual) { actual.CanProcessModule_PluginsFunc(component, isForInstallation, target, t_flow, t_rollBack, module, ref i_process); });
            process = i_process;
        }

        public override int GetActionPriority(DreamWorkerEngine target, WorkerActionId ActionId)
        {
            switch (ActionId)
            {
                case WorkerActionId.Install:
                    return StandardWorkersPriorities.ComponentWorker_Install;
                case WorkerActionId.Uninstall:
                    return StandardWorkersPriorities.ComponentWorker_Uninstall;
            }

            // Reached for Update and any other action id.
            throw new NotSupportedException(ActionId.ToString());
        }
		
		public override int GetRollBackActionPriority(DreamWorkerEngine target)
        {
            return StandardWorkersPriorities.ComponentWorker_RollBack;
        }
        protected override void internalGenerate_ExecuteComponent(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer componentFlow, PackageComponent component)
        {
            // The base generation runs before the Update check, so it still runs for Update even
            // though an exception follows.
            base.internalGenerate_ExecuteComponent(target, ActionId, componentFlow, component);
            if (ActionId == WorkerActionId.Update) throw new NotSupportedException();
            switch (ActionId)
            {
                case WorkerActionId.Install:
                    Plugins.ExecuteForEachPlugins(delegate(IComponentWorker_Plugin actual)  { actual.Before_Generate_MergeModuleInstallation(target, ActionId, componentFlow, component); });

                    component.Generate_MergeModuleInstallation(Engine, componentFlow, target.WorkerRollBack, CanProcessModule_PluginsEvent);

                    Plugins.ExecuteForEachPlugins(delegate(IComponentWorker_Plugin actual) { actual.After_Generate_MergeModuleInstallation(target, ActionId, componentFlow, component); } );

                    // The lambda runs when the flow executes, not during generation. Its Installed
                    // check means an already installed component gets no rollback step and no
                    // After_ComponentInstallation call.
                    componentFlow.Flows.Add(new WorkflowSingleMethod
                    (
                        "Global" + target.GetStandardVerb(ActionId) + "Component:" + component.ComponentGuid.ToString(),
                        (last) =>
                        {
                            if (!component.Installed)
                            {
                                // The rollback step is registered before the flag changes, so
                                // rolling back returns Installed to false.
                                Engine.WorkerRollBack.Flows.Add(new WorkflowSingleMethod("InstallComponent:" + component.ComponentGuid.ToString(), (last2) =>
                                {
                                    component.Installed = false;
                                    return last2;
                                }
                                ));
                                component.Installed = true;
                                Plugins.ExecuteForEachPlugins(delegate(IComponentWorker_Plugin actual) { actual.After_ComponentInstallation(component); });
                            }
                            return last;
                        }
                    ));

                    break;
                case WorkerActionId.Uninstall:
                    // This step is added to componentFlow before the merge-module uninstallation
                    // steps are generated.
                    componentFlow.Flows.Add(new WorkflowSingleMethod
                    (
                        "Global" + target.GetStandardVerb(ActionId) + "Component:" + component.ComponentGuid.ToString(),
                        (last) =>
                        {
                            if (component.Installed)
                            {
                                Engine.WorkerRollBack.Flows.Add(new WorkflowSingleMethod("UnInstallComponent:" + component.ComponentGuid.ToString(), (last2) =>
                                {
                                    component.Installed = true;
                                    return last2;
                                }
                                ));
                                // Plugins are notified while Installed is still true.
                                Plugins.ExecuteForEachPlugins(delegate(IComponentWorker_Plugin actual) { actual.Before_ComponentUnInstallation(component); });
                                component.Installed = false;
                            }
                            return last;
                        }
                    ));

                    Plugins.ExecuteForEachPlugins(delegate(IComponentWorker_Plugin actual) { actual.Before_Generate_MergeModuleUnInstallation(target, ActionId, componentFlow, component); });

                    component.Generate_MergeModuleUnInstallation(Engine, componentFlow, target.WorkerRollBack, false, CanProcessModule_PluginsEvent);

                    Plugins.ExecuteForEachPlugins(delegate(IComponentWorker_Plugin actual) { actual.After_Generate_MergeModuleUnInstallation(target, ActionId, componentFlow, component); });
                    break;
                default:
                    throw new NotSupportedException(ActionId.ToString());
            }
        }
    }
}
