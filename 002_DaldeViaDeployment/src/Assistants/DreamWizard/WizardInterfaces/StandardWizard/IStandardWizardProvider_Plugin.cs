/*
 * Declares the hooks a plugin gets from a StandardWizardProvider. Load receives the provider, a
 * begin/end pair wraps executing the wizard worker, and build begin, end and context-switch calls
 * surround building the wizard. Page creation and page flow hooks follow, plus forwarded message,
 * warning and custom, workflow and web progress notifications.
 */
using System;
using DaldeVia.Deployment.Installers.DreamWorker.PluginsInterfaces;
using DaldeVia.Deployment.Installers.DreamWorker;
using DaldeVia.Deployment.Wizards.Workflow;
using DaldeVia.Deployment.Wizards;

namespace DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces.StandardWizard
{
    public interface IStandardWizardProvider_Plugin : IDaldeVia_Plugin
    {
        void Load(StandardWizardProvider provider);

        void WizardWorkerExecute_Begin(DreamWizardEngine engine, WorkerActionId actionId, IDreamWizardWorker worker);
        void WizardWorkerExecute_End(DreamWizardEngine engine, WorkerActionId actionId, IDreamWizardWorker worker);
        void NotifyCustomProgress(string title, string message, int pos, int max);
        void NotifyCustomProgress(string title, string message);
        void OnReportWorkerMessage(string title, string message);
        void OnReportWorkerWarning(string title, string message, Exception optionnalException);
        /// <summary>
        /// Receives the root WorkflowSequencer together with the current item and its index within
        /// it.
        /// </summary>
        void NotifyWorkflowProgress(WorkflowSequencer rootCaller, IWorkflowSingleton item, int currentIndex);
        void BuildWizard_Begin(WorkerActionId actionId);
        void BuildWizard_End(WorkerActionId actionId);
        void CreateStandardPageFlow(Deployment.Wizards.IWizardPage page, IWorkflowSingleton flow);
        void HandlePageCreation(IWizardPage Page);
        /// <summary>
        /// Position and count are long, unlike the int pair of NotifyCustomProgress, so values
        /// beyond the int range fit.
        /// </summary>
        void NotifyWebProgress(string url, long pos, long count);
        void BuildWizard_ContextSwitch(WorkerActionId actionId);
    }
}
