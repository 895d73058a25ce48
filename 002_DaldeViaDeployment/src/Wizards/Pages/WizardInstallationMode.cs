namespace DaldeVia.Deployment.Wizards.Pages
{
    /// <summary>
    /// Application modes for installation
    /// </summary>
    public enum WizardInstallationMode : int
    {
        /// <summary>
        /// All components are installed in the same time
        /// </summary>
        Default = 0,
        /// <summary>
        /// The user has to select which components he needs to install
        /// </summary>
        Custom = 1
    }
}
