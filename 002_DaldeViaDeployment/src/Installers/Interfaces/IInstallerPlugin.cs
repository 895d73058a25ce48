/*
 * Installer extension, called once its extension has loaded and again when a bootstrapper loads.
 */
namespace DaldeVia.Deployment.Installers.Interfaces
{
    using DaldeVia.Extentions;
    using DaldeVia.Deployment.Bootstrappers;

    public interface IInstallerPlugin : ExtentionModel
    {
        void AfterExtentionLoad(PackageInstallerProvider provider);
    void BootstrapperLoad(BaseBootstrapper baseBootstrapper);
  }
}
