/*
 * Base class for file-worker plugins in which every hook is an empty virtual method, so a subclass
 * overrides only the steps it needs. The hooks cover choosing a file's target path, running a file
 * action, creating, deleting and uninstalling files, and creating or restoring rollback records.
 * Where a parameter is ref, such as target_path, realAction, execute or file_name, an override can
 * change the value the caller goes on with, and the default leaves it as passed.
 */
using DaldeVia.Data;
using System;
using System.IO;

using DaldeVia.Deployment.Driver.Native;
using DaldeVia.Deployment.Listers;
using DaldeVia.Deployment.Package;
using DaldeVia.Deployment.Wizards.Workflow;
using DaldeVia.Deployment;

using DSHelpers = DaldeVia.Deployment.Helpers;

using DaldeVia.Deployment.Installers.DreamWorker.PluginsInterfaces;
using DaldeVia.Deployment.Installers.DreamWorker.Workers;
using DaldeVia.IO.Utils.VFS;


namespace DaldeVia.Deployment.Installers.DreamWorker.Workers
{
    /// <summary>
    /// Permet de supporter le storage d'un fichier défini d'après une spécification XML .
    /// </summary>
    public abstract class BaseFileWorker_Plugin : BaseBaseIOWorker_Plugin<FileWorker>, IFileWorker_Plugin
    {
        #region IFileWorker_Plugin Members

        /// <summary>
        /// An override can write a different target_path back to the caller; the empty default
        /// keeps the path the caller computed.
        /// </summary>
        public virtual void Utils_GetFileTargetPath(IVFSFile file, ref String target_path) { }

        public virtual void Action_ExecuteFile_Begin(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer componentFlow, PackageComponent component, String file_path) { }
        public virtual void Action_ExecuteFile_End(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer componentFlow, PackageComponent component, String file_path) { }

        /// <summary>
        /// realAction and execute are ref, so an override can change the action to perform or set
        /// execute to false.
        /// </summary>
        public virtual void Action_ExecuteFile_Effective_Begin(DreamWorkerEngine target, ListersComponentFilesDescriptors descriptor, IVFSFile runtime_file, String target_path, String actionName, ref String realAction, ref bool execute) { }
        /// <summary>
        /// realAction is passed by value here, so this hook can read the chosen action but not
        /// change it.
        /// </summary>
        public virtual void Action_ExecuteFile_Effective_End(DreamWorkerEngine target, ListersComponentFilesDescriptors descriptor, IVFSFile runtime_file, String target_path, String actionName, String realAction) { }


        /// <summary>
        /// file_name is ref and can be changed by an override; rollBackRecords is passed in for
        /// recording what the override changes.
        /// </summary>
        public virtual void IOWorker_CreateFile(ListersComponentFilesDescriptors descriptor, IVFSFile runtime_file, IDataEntry rollBackRecords, FileInfo file_info, ref String file_name) { }
        public virtual void IOWorker_DeleteFile(IDataEntry rollBackRecords, FileInfo file_info) { }
        public virtual void IOWorker_UninstallFile(IDataEntry rollBackRecords, FileInfo file_info) { }

        /// <summary>
        /// Permet d'executer des routines supplémentaires durant une opération de restauration du rollback file.
        /// </summary>
        public virtual void RestoreFileRollBack(IDataSequentialChild rollBack, FileInfo file_info) { }
        /// <summary>
        /// The create and restore rollback hooks, and their _Done forms, all get the same rollback
        /// child and FileInfo and return nothing.
        /// </summary>
        public virtual void CreateFileRollBack(IDataSequentialChild rollBack, FileInfo file_info) { }
        public virtual void CreateFileRollBack_Done(IDataSequentialChild rollBack, FileInfo file_info) { }
        public virtual void RestoreFileRollBack_Done(IDataSequentialChild rollBack, FileInfo file_info) { }

        public virtual void IOWorker_UninstallFile_Done(IDataEntry rollBackRecords, FileInfo file_info) { }
        public virtual void IOWorker_DeleteFile_Done(IDataEntry rollBackRecords, FileInfo file_info) { }
        /// <summary>
        /// Like the create hook, this _Done hook takes file_name by ref, so the name can still be
        /// changed at this point.
        /// </summary>
        public virtual void IOWorker_CreateFile_Done(ListersComponentFilesDescriptors descriptor, IVFSFile runtime_file, IDataEntry rollBackRecords, FileInfo file_info, ref String file_name) { }
        #endregion
    }
}
