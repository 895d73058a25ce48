/*
 * Defines the user interface side of the wizard: running it, showing custom progress with or
 * without a position and maximum, and a start, per-dependency update and end sequence for
 * dependency checks.
 */
using DaldeVia.Deployment.Installers.DreamWorker;
using DaldeVia.Deployment.Installers.DreamWorker.ExternalDependencies;

namespace DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces
{
    public interface IDreamWizardInterfaceProvider
    {
        bool ExecuteWizard(DreamWizardEngine engine, WorkerActionId actionId, IDreamWizardWorker worker);
        void NotifyCustomProgress(string title, string message, int pos, int max);
        void NotifyCustomProgress(string title, string message);

        void StartCheckingDependencies();
        void UpdateCheckingDependencies(IExternalDependency iExternalDependency);
        void EndCheckingDependencies();
    }
}
