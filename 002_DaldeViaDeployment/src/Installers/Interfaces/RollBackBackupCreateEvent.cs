/*
 * Lets a listener skip backing up a file by setting cancelBackup.
 */
namespace DaldeVia.Deployment.Installers.Interfaces
{
    using DaldeVia.IO.Utils.VFS;

    public delegate void RollBackBackupCreateEvent(string TargetFileName, IVFSFile file, ref bool cancelBackup);
}
