/*
 * Plugin contract for DirectoryWorker that combines IBaseIODatasWorker_Plugin with the generic
 * worker contract. It adds Begin/End hooks around each directory action and around its effective
 * step, and it adds hooks for creating, deleting and uninstalling a directory, each paired with a
 * _Done counterpart. It also adds a hook that can override the target path.
 */
using System.IO;
using DaldeVia.Data;
using DaldeVia.Deployment.Listers;
using DaldeVia.Deployment.Package;
using DaldeVia.Deployment.Wizards;
using DaldeVia.Deployment.Wizards.Workflow;
using DaldeVia.IO.Utils.VFS;

namespace DaldeVia.Deployment.Installers.DreamWorker.Workers
{
    public interface IDirectoryWorker_Plugin:
        IBaseIODatasWorker_Plugin<DirectoryWorker>,
        IBaseWorker_Plugin<DirectoryWorker>
    {
        #region Directory Worker Routed Events

        void Action_ExecuteDirectory_Begin(DreamWorkerEngine target, WorkerActionId ActionId, PackageComponent component, string dir_path, WizardPageResult last);

        void Action_ExecuteDirectory_End(DreamWorkerEngine target, WorkerActionId ActionId, PackageComponent component, string dir_path, WizardPageResult last);

        /// <summary>
        /// execute is by ref, so an implementation can change the caller's value; the matching _End
        /// hook has no such flag.
        /// </summary>
        void Action_ExecuteDirectory_Effective_Begin(DreamWorkerEngine target, ListersComponentFilesDescriptors descriptor, IVFSDirectory runtime_dir, string target_path, string actionName, ref bool execute);

        void Action_ExecuteDirectory_Effective_End(DreamWorkerEngine target, ListersComponentFilesDescriptors descriptor, IVFSDirectory runtime_dir, string target_path, string actionName);

        /// <summary>
        /// rollBackRecords is passed together with the DirectoryInfo, so an implementation works
        /// with the same record entry that the caller holds.
        /// </summary>
        void IOWorker_UninstallDirectory(IDataEntry rollBackRecords, DirectoryInfo dir_info);

        void IOWorker_DeleteDirectory(IDataEntry rollBackRecords, DirectoryInfo dir_info);

        /// <summary>
        /// Only the creation hooks also receive the runtime IVFSDirectory; the delete and uninstall
        /// hooks get just the records and the DirectoryInfo.
        /// </summary>
        void IOWorker_CreateDirectory(IVFSDirectory runtime_dir, IDataEntry rollBackRecords, DirectoryInfo dir_info);

        void IOWorker_CreateDirectory_Done(IVFSDirectory runtime_dir, IDataEntry rollBackRecords, DirectoryInfo dir_info);

        void IOWorker_DeleteDirectory_Done(IDataEntry rollBackRecords, DirectoryInfo dir_info);

        void IOWorker_UninstallDirectory_Done(IDataEntry rollBackRecords, DirectoryInfo dir_info);

        /// <summary>
        /// target_path is by ref, so an implementation can replace the path the caller holds for
        /// runtime_dir.
        /// </summary>
        void Action_ExecuteDirectory_Target(DreamWorkerEngine target, WorkerActionId ActionId, PackageComponent component, IVFSDirectory runtime_dir, ref string target_path);
 
        #endregion
    }
}
