/*
 * Declares the hooks a plugin gets from a MiniWizardProvider. Load receives the provider, and a
 * begin/end pair wraps executing the wizard worker. A thread-begin/thread-end pair follows the
 * same pattern, and each hook receives the engine, action and worker.
 */
using DaldeVia.Deployment.Installers.DreamWorker.PluginsInterfaces;
using DaldeVia.Deployment.Installers.DreamWorker;

namespace DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces.MiniWizard
{
    public interface IMiniWizardProvider_Plugin : IDaldeVia_Plugin
    {
        void Load(MiniWizardProvider miniWizardProvider);
        
        void WizardWorkerExecute_Begin(DreamWizardEngine engine, WorkerActionId actionId, IDreamWizardWorker worker);
        void WizardWorkerExecute_End(DreamWizardEngine engine, WorkerActionId actionId, IDreamWizardWorker worker);
        void BaseWizardWorkerExecute_ThreadBegin(DreamWizardEngine engine, WorkerActionId actionId, IDreamWizardWorker worker);
         void BaseWizardWorkerExecute_ThreadEnd(DreamWizardEngine engine, WorkerActionId actionId, IDreamWizardWorker worker);

    }
}
