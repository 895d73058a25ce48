/*
 * Declares the callbacks a plugin implements to attach to a DreamWorkerEngine. Load hands the
 * engine to the plugin. Most other members are paired notifications around engine steps, named
 * _Begin/_End or Before/After, and three reporting callbacks carry a caption, text and an
 * exception. Every member returns void, so an implementation can affect the caller only through
 * its ref parameters or through the engine object it was given. Because it extends
 * IDaldeVia_Plugin, every implementer must also satisfy that base contract.
 */
using System;

namespace DaldeVia.Deployment.Installers.DreamWorker.PluginsInterfaces
{
    /// <summary>
    /// DreamWorker Engine Interface Plugins
    /// </summary>
    public interface IDreamWorkerEngine_Plugin : IDaldeVia_Plugin
    {                
        #region Plugins seals events metods

        /// <summary>
        /// When assigned to an engine driver, initialize the plugin with it
        /// </summary>
        /// <param name="engine"></param>
        void Load(DreamWorkerEngine engine);

        void WorkerWorkflow_OnWorkflowSilentError(Exception ex);
        void WorkerRollBack_OnWorkflowSilentError(Exception ex);
        void LoadStandardWorkers_Before();
        void LoadStandardWorkers_After();
        void AppendProvider(IDreamWorkerActionProvider actionProvider);
        void ExecuteRollBack_Begin();
        void ExecuteRollBack_End();
        /// <summary>
        /// General event handler
        /// </summary>
        void ExecuteWorker_Begin(bool onErrorResumeNext, bool rollBackOnFailure);
        /// <summary>
        /// General event handler
        /// </summary>
        void ExecuteWorker_End(bool onErrorResumeNext, bool rollBackOnFailure);
        void WorkerMiniProgress(string title, string message);
        void ExecuteFinalizer_Begin();
        void ExecuteFinalizer_End();
        /// <summary>
        /// result and should_show_messagebox are both passed by ref, so an implementation can
        /// preset the answer or change whether a message box is wanted before the caller reads them
        /// back.
        /// </summary>
        void AskForConfirmation_Begin(ref bool result, ref bool should_show_messagebox, string id, string text, string title);
        /// <summary>
        /// Only result stays by ref in this end hook; should_show_messagebox is passed by value
        /// here, so changing it inside an implementation has no effect on the caller.
        /// </summary>
        void AskForConfirmation_End(ref bool result, bool should_show_messagebox, string id, string text, string title);
        /// <summary>
        /// result is by ref, so an implementation can overwrite the caller's value for this action
        /// id.
        /// </summary>
        void CanExecuteAsMergeModuleMode(WorkerActionId workerActionId, ref bool result);
        void AfterEngineBuilt(DreamWorkerEngine dreamWorkerEngine);
        void Before_SortProvidersForAction(WorkerActionId actionId);
        void After_SortProvidersForAction(WorkerActionId actionId);
        void Before_SortProvidersForRollBack();
        void After_SortProvidersForRollBack();

        #endregion

        #region Plugins Routed Reporting Events
        
        void ReportWorkerWarning(string caption, string  text, Exception optionnalException);
        void ReportWorkerMessage(string caption, string text);
        void ReportWorkerFailure(string caption, string text, Exception ex);

        #endregion
    }
}
