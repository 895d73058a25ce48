/*
 * Supplies the caption and description shown for a patch item and processes that item through
 * HandleKey.
 */
namespace DaldeVia.Deployment.Installers
{
    using DaldeVia.Deployment.Installers.DreamWorker.Workers.Registry;
    using DaldeVia.Deployment.Package.Patch;

    public interface PatchInstallHandler
    {
        string GetItemCaption(PatchItem patchItem);
        string GetItemDescription(PatchItem patchItem);
        void HandleKey(PatchItem item);
    }
}
