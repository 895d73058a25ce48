/*
 * Kinds of directory operation reported to installer event handlers.
 */
namespace DaldeVia.Deployment.Installers.Interfaces
{
    public enum InstallHandler_DirectoryEvent
    {
        None,
        Custom,
        CreateDirectory,
        DeleteDirectory,
        ModifyDirectoryAttributes
    }
}
