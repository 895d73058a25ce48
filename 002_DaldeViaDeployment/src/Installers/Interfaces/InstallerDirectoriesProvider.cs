/*
 * Expands a path format string against a target directory.
 */
namespace DaldeVia.Deployment.Installers.Interfaces
{
    public interface InstallerDirectoriesProvider
    {
        string FormatPath(string PathFmt, string TargetDir);
    }
}
