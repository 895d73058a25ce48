/*
 * Gives standard wizard provider plugins a base class with nothing to do: every interface callback
 * is virtual and empty, so a subclass overrides only the notifications it cares about. Load stores
 * the provider it receives in a private field that the Provider property exposes, so Provider
 * stays null until Load has run. Deriving from MarshalByRefObject lets callers in another
 * application domain reach the plugin through a proxy.
 */
using System;
using DaldeVia.Deployment.Installers.DreamWorker.PluginsInterfaces;
using DaldeVia.Deployment.Installers.DreamWorker;

namespace DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces.StandardWizard {
    /// <summary>
    /// Represent a basic StandardWizardProvider_Plugin implementation.
    /// </summary>
    public abstract class BaseStandardWizardProvider_Plugin : MarshalByRefObject, IStandardWizardProvider_Plugin {

        #region Private Fields
        StandardWizardProvider provider = null;
        #endregion Private Fields

        #region Accessors
        /// <summary>
        /// Virtual, so a subclass that overrides the getter can return something other than the
        /// value Load stored.
        /// </summary>
        public virtual StandardWizardProvider Provider {
            get { return provider; }
            protected set { provider = value; }
        }
        #endregion Accessors

        #region IStandardWizardProvider_Plugin Members

        /// <summary>
        /// A subclass that overrides Load without calling this base version leaves Provider null
        /// unless it sets Provider itself.
        /// </summary>
        public virtual void Load(StandardWizardProvider provider) {
            Provider = provider;
        }

        public virtual void WizardWorkerExecute_Begin(DreamWizardEngine engine, WorkerActionId actionId, IDreamWizardWorker worker) { 
        }

        public virtual void WizardWorkerExecute_End(DreamWizardEngine engine, WorkerActionId actionId, IDreamWizardWorker worker) { 
        }

        /// <summary>
        /// Overload that carries a position and a maximum; the two-argument NotifyCustomProgress
        /// further down takes only a title and a message.
        /// </summary>
        public virtual void NotifyCustomProgress(string title, string message, int pos, int max) { 
        }

        public virtual void OnReportWorkerMessage(string title, string message) { 
        }

        public virtual void OnReportWorkerWarning(string title, string message, Exception optionnalException) { 
        }

        #endregion

        #region IWizardFlowPlugin Members


        public virtual void NotifyWorkflowProgress(Wizards.Workflow.WorkflowSequencer rootCaller, Wizards.Workflow.IWorkflowSingleton item, int currentIndex) {}

        #endregion

        #region IWizardEventPlugin Members

        public virtual void NotifyCustomProgress(string title, string message) {}

        public virtual void BuildWizard_Begin(WorkerActionId actionId) {}

        public virtual void BuildWizard_End(WorkerActionId actionId) {}

        public virtual void CreateStandardPageFlow(Wizards.IWizardPage page, Wizards.Workflow.IWorkflowSingleton flow) {}

        public virtual void HandlePageCreation(Wizards.IWizardPage Page) {}

        /// <summary>
        /// Position and count are long, so progress values larger than int.MaxValue fit.
        /// </summary>
        public virtual void NotifyWebProgress(string url, long pos, long count) {}

        #endregion

        #region IDreamWizardWorker Members


        public virtual void BuildWizard_ContextSwitch(WorkerActionId actionId) {}

        #endregion
    }
}
