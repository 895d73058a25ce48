/*
 * Names the directories GetInstallerSpecialDirectory resolves; None is zero.
 */
namespace DaldeVia.Deployment.Driver.Native
{
    public enum InstallerSpecialDirectory
    {
        None =0,
        ProductsIndexDirectory,
        LogsDirectory,
        BackupsDirectory
    }
}
