/*
 * Tracks what an installation changes so it can be undone: it hears installer events, records
 * files to delete and exposes a backup entry.
 */
namespace DaldeVia.Deployment.Installers.Interfaces
{
    using DaldeVia.Data;
    using DaldeVia.Deployment.Sequencers;
    using DaldeVia.IO.Utils.BackupStorage;
    using DaldeVia.IO.Utils.VFS;

    public interface IRollBackHandler : IInstallerEventsHandler
    {
    event RollBackExecuteEvent OnAfterRollBackExecute;

    /// <summary>
    /// A listener can set cancelBackup through its ref parameter.
    /// </summary>
    event RollBackBackupCreateEvent OnBeforeDeleteFile;

    event RollBackBackupCreateEvent OnBeforeReplaceFile;

    event RollBackExecuteEvent OnBeforeRollBackExecute;

    event RollBackErrorEvent OnRollBackSilentError;

    void AddFileToDelete(string TargetFileName);
    /// <summary>
    /// Runs the rollback and reports progress through the callback; the result is a success flag.
    /// </summary>
    bool ExecuteRollBack(ISequencerCallBack callBack);

    BackupEntry Backup { get; }

    int StepCount { get; }

    }
}
