/*
 * Tells IInstallerPlatformProvider.Reboot which kind of operation asks for the reboot.
 */
namespace DaldeVia.Deployment.Driver.Native
{
    public enum RebootReason
    {
        None,
        InstallApplication,
        UnInstallApplication,
        UpdateApplication
    }
}
