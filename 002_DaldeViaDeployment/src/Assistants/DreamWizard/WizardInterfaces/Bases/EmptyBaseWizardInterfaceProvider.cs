using DaldeVia.Deployment.Installers.DreamWorker.PluginsInterfaces;

namespace DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces.Bases
{
    using DaldeVia.Deployment.Wizards;

    /// <summary>
    /// Une interface de provider vide pour le wizard :
    /// </summary>
    public class EmptyBaseWizardInterfaceProvider : BaseWizardInterfaceProvider<IDaldeVia_Plugin>
    {
        /// <summary>
        /// Adds nothing to the base provider. It only fixes the plugin type to the root
        /// IDaldeVia_Plugin interface.
        /// </summary>
        public EmptyBaseWizardInterfaceProvider(DreamWizardEngine engine)
            :
            base(engine)
        {
        }
    }
}
