/*
 * Enumerates whether a product is installed and, if so, how its installed version compares.
 */
namespace DaldeVia.Deployment.Assistants.DreamWizard
{
    /// <summary>
    /// Defines installation status
    /// </summary>
    public enum AlreadyInstalledOptions
    {
        NotInstalled = 0,
        Installed_SameVersion,
        Installed_SuperiorVersion,
        Installed_InferiorVersion
    }
}
