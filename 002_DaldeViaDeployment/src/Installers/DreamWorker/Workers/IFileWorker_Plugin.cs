/*
 * Plugin contract for FileWorker that combines IBaseIODatasWorker_Plugin with the generic worker
 * contract. It adds a target-path hook, Begin/End hooks around each file action and around its
 * effective step, and hooks for creating, deleting and uninstalling a file, each with a _Done
 * counterpart. It also adds hooks around creating and restoring file rollback data. Several
 * members take ref parameters, through which an implementation can change values the caller holds.
 */
using System.IO;
using DaldeVia.Data;
using DaldeVia.Deployment.Listers;
using DaldeVia.Deployment.Package;
using DaldeVia.Deployment.Wizards.Workflow;
using DaldeVia.IO.Utils.VFS;

namespace DaldeVia.Deployment.Installers.DreamWorker.Workers
{
    public interface IFileWorker_Plugin:
        IBaseIODatasWorker_Plugin<FileWorker>,
        IBaseWorker_Plugin<FileWorker>
    {
        #region FileRelated
        /// <summary>
        /// target_path is by ref, so an implementation can replace the path the caller holds for
        /// the given IVFSFile.
        /// </summary>
        void Utils_GetFileTargetPath(IVFSFile file, ref string target_path);

        #region FileWorker Routed Events

        void Action_ExecuteFile_Begin(DreamWorkerEngine target,
            WorkerActionId ActionId,
            WorkflowSequencer componentFlow,
            PackageComponent component,
            string file_path);

        void Action_ExecuteFile_End(DreamWorkerEngine target,
            WorkerActionId ActionId,
            WorkflowSequencer componentFlow,
            PackageComponent component,
            string file_path);

        /// <summary>
        /// realAction and execute are both by ref, so an implementation can change the action value
        /// and the flag the caller reads back; the End hook then receives actionName and realAction
        /// only by value.
        /// </summary>
        void Action_ExecuteFile_Effective_Begin(
            DreamWorkerEngine target,
            ListersComponentFilesDescriptors descriptor,
            IVFSFile runtime_file,
            string target_path, string actionName,
            ref string realAction, ref bool execute);

        void Action_ExecuteFile_Effective_End(
            DreamWorkerEngine target,
            ListersComponentFilesDescriptors descriptor,
            IVFSFile runtime_file,
            string target_path,
            string actionName, string realAction);

        /// <summary>
        /// file_name is by ref both here and in IOWorker_CreateFile_Done, so an implementation can
        /// change the name value the caller holds at either point.
        /// </summary>
        void IOWorker_CreateFile(
            ListersComponentFilesDescriptors descriptor,
            IVFSFile runtime_file,
            IDataEntry rollBackRecords,
            FileInfo file_info, ref string file_name);

        void IOWorker_DeleteFile(IDataEntry rollBackRecords, FileInfo file_info);

        void IOWorker_UninstallFile(IDataEntry rollBackRecords, FileInfo file_info);

        /// <summary>
        /// The rollback hooks take an IDataSequentialChild, whereas the IO hooks take an IDataEntry
        /// of rollback records.
        /// </summary>
        void RestoreFileRollBack(IDataSequentialChild rollBack, FileInfo file_info);

        void CreateFileRollBack(IDataSequentialChild rollBack, FileInfo file_info);

        void CreateFileRollBack_Done(IDataSequentialChild rollBack, FileInfo file_info);

        void RestoreFileRollBack_Done(IDataSequentialChild rollBack, FileInfo file_info);

        void IOWorker_UninstallFile_Done(IDataEntry rollBackRecords, FileInfo file_info);

        void IOWorker_DeleteFile_Done(IDataEntry rollBackRecords, FileInfo file_info);

        void IOWorker_CreateFile_Done(ListersComponentFilesDescriptors descriptor,IVFSFile runtime_file, IDataEntry rollBackRecords, FileInfo file_info, ref string file_name);

        #endregion
        #endregion
    }
}
