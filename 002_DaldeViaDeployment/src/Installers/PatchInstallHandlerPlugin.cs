/*
 * Plugin hook that is handed the calling PatchInstaller.
 */
namespace DaldeVia.Deployment.Installers
{
    public interface PatchInstallHandlerPlugin
    {
        void InstallHandler(PatchInstaller caller);
    }
}
