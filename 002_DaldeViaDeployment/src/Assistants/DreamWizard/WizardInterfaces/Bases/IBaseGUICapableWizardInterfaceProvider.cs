/*
 * Describes a wizard front end that runs the wizard for an engine, action and worker. It also
 * exposes globalization services, and InitializeGlobalization reports a cancelled setup through an
 * out flag.
 */
using DaldeVia.Deployment.Installers.DreamWorker;
using DaldeVia.Deployment.Helpers;

namespace DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces.Bases
{
    public interface IBaseGUICapableWizardInterfaceProvider
    {
        bool ExecuteWizard(DreamWizardEngine engine, WorkerActionId actionId, IDreamWizardWorker worker);
        void GenerateGlobalizationService(bool forceCreate);
        void InitializeGlobalization( out bool cancelled);
            
        InstallerGlobalizationService GlobalizationService { get; }
        InstallerGlobalizationService AutomaticGlobbalizationService { get; }
    }
}
