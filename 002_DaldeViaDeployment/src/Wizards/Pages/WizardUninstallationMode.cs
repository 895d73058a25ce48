namespace DaldeVia.Deployment.Wizards.Pages
{
    /// <summary>
    /// Application modes for (un)installation
    /// </summary>
    public enum WizardUninstallationMode : int
    {
        /// <summary>
        /// The user can add or remove one/many components of the package
        /// </summary>
        Modify = 0,
        /// <summary>
        /// The package is completly repaired (the same as a fresh installation)
        /// </summary>
        Repair = 1,
        /// <summary>
        /// The package is completly uninstalled
        /// </summary>
        Uninstall = 2
    }
}
