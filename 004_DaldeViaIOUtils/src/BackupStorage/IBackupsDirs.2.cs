/*
 * Exposes the backup storage root directory and creates new GUIDs and the names built from them.
 */
using System;

namespace DaldeVia.IO.Utils.BackupStorage
{
    public interface IBackupsDirs
    {
        string RootDir { get; }
        Guid BuildNewGuid();
        string BuildName(Guid g);
    }
}
