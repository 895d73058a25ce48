/*
 * Event codes for OnExtendedEvent, covering component installs, schema generation, registry
 * actions, wizard and UI flow building, and database work.
 */
namespace DaldeVia.Deployment.Installers.Interfaces
{
    public enum InstallerHandler_ExtendedEvent
    {
        None,
        Custom,
        BeforeInstallComponent,
        AfterInstallComponent,
        OnGeneratingComponentSchemas,
        OnRegistryAction,
        OnBeginWizardCreation,
        OnAddWizardPage,
        OnFinishWizardCreation,
        BuildUIFlow,
        AfterBuildUIFlow,
        PreDatabaseInstall
    }
}
