/*
 * Base for DreamWorker engine plugins. Every hook is a virtual no-op, so a subclass overrides only
 * the events it cares about. Load records the engine, which is then read through Engine. Deriving
 * from MarshalByRefObject lets the plugin be used by reference across application domain
 * boundaries.
 */
using System;

namespace DaldeVia.Deployment.Installers.DreamWorker.PluginsInterfaces
{
    public abstract class BaseDreamWorkerEngine_Plugin : MarshalByRefObject, IDreamWorkerEngine_Plugin, IDaldeVia_Plugin
    {
        /// <summary>
        /// Null until Load or the protected Engine setter assigns it.
        /// </summary>
        DreamWorkerEngine engine = null;
        
        public virtual DreamWorkerEngine Engine
        {
            get { return engine; }
            protected set { engine = value; }
        }

        /// <summary>
        /// An override that skips base.Load leaves Engine null unless Engine is overridden as well.
        /// </summary>
        public virtual void Load(DreamWorkerEngine engine)
        {
            this.engine = engine;
        }

        public virtual void WorkerWorkflow_OnWorkflowSilentError(Exception ex)
        {
            
        }

        public virtual void WorkerRollBack_OnWorkflowSilentError(Exception ex)
        {
            
        }
        
        public virtual void LoadStandardWorkers_Before()
        {
            
        }

        public virtual void LoadStandardWorkers_After()
        {
            
        }

        public virtual void AppendProvider(IDreamWorkerActionProvider actionProvider)
        {
            
        }

        public virtual void ExecuteRollBack_Begin()
        {
            
        }

        public virtual void ExecuteRollBack_End()
        {
            
        }

        public virtual void ExecuteWorker_Begin(bool onErrorResumeNext, bool rollBackOnFailure)
        {
            
        }

        public virtual void ExecuteWorker_End(bool onErrorResumeNext, bool rollBackOnFailure)
        {
            
        }

        public virtual void WorkerMiniProgress(string title, string message)
        {
            
        }

        public virtual void ExecuteFinalizer_Begin()
        {
            
        }

        public virtual void ExecuteFinalizer_End()
        {
            
        }

        /// <summary>
        /// The ref parameters let an override change the answer and whether a message box is shown.
        /// The End variant can still change only the result.
        /// </summary>
        public virtual void AskForConfirmation_Begin(ref bool result, ref bool should_show_messagebox, string id, string text, string title)
        {
            
        }

        public virtual void AskForConfirmation_End(ref bool result, bool should_show_messagebox, string id, string text, string title)
        {
            
        }

        /// <summary>
        /// The default leaves result as the caller passed it.
        /// </summary>
        public virtual void CanExecuteAsMergeModuleMode(WorkerActionId workerActionId, ref bool result)
        {
            
        }

        public virtual void AfterEngineBuilt(DreamWorkerEngine dreamWorkerEngine)
        {
            
        }

        public virtual void Before_SortProvidersForAction(WorkerActionId actionId)
        {
            
        }

        public virtual void After_SortProvidersForAction(WorkerActionId actionId)
        {
            
        }

        public virtual void Before_SortProvidersForRollBack()
        {
         
        }

        public virtual void After_SortProvidersForRollBack()
        {
         
        }

        /// <summary>
        /// The warning, message and failure reporting hooks do nothing by default.
        /// </summary>
        public virtual void ReportWorkerWarning(string caption, string text, Exception optionnalException)
        {
         
        }

        public virtual void ReportWorkerMessage(string caption, string text)
        {
         
        }

        public virtual void ReportWorkerFailure(string caption, string text, Exception ex)
        {
         
        }
    }
}
