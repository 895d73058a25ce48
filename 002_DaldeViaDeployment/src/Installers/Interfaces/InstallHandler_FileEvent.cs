/*
 * Kinds of file operation reported to installer event handlers.
 */
namespace DaldeVia.Deployment.Installers.Interfaces
{
    public enum InstallHandler_FileEvent
    {
        None,
        Custom,
        InstallFile,
        DeleteFile,
        UpdateFile
    }
}
