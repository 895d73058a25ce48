using System;
using DaldeVia.Deployment.Installers.DreamWorker.PluginsInterfaces;
using DaldeVia.Deployment.Wizards.Workflow;
using DaldeVia.Deployment.Package;
using System.IO;
using DaldeVia.Deployment.Helpers;
using DaldeVia.Deployment.Listers;
using DaldeVia.Data;
using System.Windows.Forms;
using DaldeVia.IO;
using DaldeVia.IO.Utils.VFS;
using DaldeVia.Deployment.Wizards;
using DaldeVia.Extentions;
using DaldeVia.Deployment;
using DaldeVia.Deployment.Wizards.Pages;
using InfoBox;
using DaldeVia.Deployment.Installers.DreamWorker.Workers;

namespace DaldeVia.Deployment.Installers.DreamWorker.Workers
{
    /// <summary>
    /// Base for plug-ins that attach to a worker of type WorkerType. Every hook is an empty
    /// virtual, so a plug-in overrides only the steps it needs. The Report hooks take
    /// shouldPassToEngine by ref, so an override can change the caller's flag; the base leaves it
    /// unchanged. Deriving from MarshalByRefObject lets an instance be used by reference from
    /// another AppDomain.
    /// </summary>
    public abstract class BaseWorker_Plugin<WorkerType> : MarshalByRefObject, IBaseWorker_Plugin<WorkerType>
        where WorkerType : class
    {
        private WorkerType parent = null;

        public virtual WorkerType Parent
        {
            get { return parent; }
            // The setter is protected, so outside code can set the parent only through Load.
            protected set
            {
                parent = value;
            }
        }

        /// <summary>
        /// Remplit la propriété 'Parent' avec le paramètre worker fourni. NE PAS OVERRIDE
        /// </summary>
        public virtual void Load(WorkerType worker)
        {
            // This writes the field directly, so an override of the Parent setter is not called
            // here.
            parent = worker;
        }

        /// <summary>
        /// Peut être réimplémenté pour effectuer des opérations avant l'annulation de l'installation (Zones affectés en général à ne pas supprimer)
        /// </summary>
        public virtual void BeforeGenerate_RollBack(DreamWorkerEngine target, WorkflowSequencer packageFlow)
        {

        }

        /// <summary>
        /// Peut être réimplémenté pour effectuer des opérations avant l'annulation de l'installation d'un module (Zones affectés en général à ne pas supprimer)
        /// </summary>
        public virtual void BeforeGenerate_ExecuteComponent(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer componentFlow, PackageComponent component)
        {

        }

        /// <summary>
        /// Peut être réimplémenté pour effectuer des opérations avant l'installation (ou désinstallation) d'un module
        /// </summary>
        public virtual void BeforeGenerate_ExecuteInstallation_BeforeComponents(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer packageFlow)
        {

        }

        /// <summary>
        /// Peut être réimplémenté pour effectuer des opérations après l'installation (ou désinstallation) d'un module et avant l'exécution du RunDelayed
        /// </summary>
        public virtual void BeforeGenerate_ExecuteInstallation_AfterComponents(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer packageFlow)
        {

        }

        /// <summary>
        /// Peut être réimplémenté pour effectuer des opérations après l'annulation de l'installation (Zones affectés en général à ne pas supprimer)
        /// </summary>
        public virtual void AfterGenerate_RollBack(DreamWorkerEngine target, WorkflowSequencer packageFlow)
        {

        }

        /// <summary>
        /// Peut être réimplémenté pour effectuer des opérations après l'annulation de l'installation d'un module (Zones affectés en général à ne pas supprimer)
        /// </summary>
        public virtual void AfterGenerate_ExecuteComponent(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer componentFlow, PackageComponent component)
        {

        }

        /// <summary>
        /// Peut être réimplémenté pour effectuer des opérations après l'installation (ou désinstallation) d'un module
        /// </summary>
        public virtual void AfterGenerate_ExecuteInstallation_BeforeComponents(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer packageFlow)
        {

        }

        /// <summary>
        /// Peut être réimplémenté pour effectuer des opérations après l'installation (ou désinstallation) d'un module
        /// </summary>
        public virtual void AfterGenerate_ExecuteInstallation_AfterComponents(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer packageFlow)
        {

        }

        /// <summary>
        /// Peut être réimplémenté pour effectuer des rapports qui tombent dans MsgBox
        /// </summary>
        public virtual void ReportMessage(string title, string message, ref bool shouldPassToEngine)
        {

        }

        /// <summary>
        /// Peut être réimplémenté pour effectuer des rapports qui tombent dans Warnings
        /// </summary>
        public virtual void ReportWarning(string title, string message, Exception optionnalException, ref bool shouldPassToEngine)
        {

        }


        /// <summary>
        /// Peut être réimplémenté pour effectuer des rapports qui tombent dans Failures
        /// </summary>
        public virtual void ReportFailure(string title, string message, Exception ex, ref bool shouldPassToEngine)
        {

        }

    }

    /// <summary>
    /// Fixed priorities for the standard workers, one for each action. Within each action the five
    /// values are all different, so no two standard workers tie. They are static properties rather
    /// than constants, so callers read the value at run time instead of having it compiled in.
    /// </summary>
    public static class StandardWorkersPriorities
    {
        /// <summary>
        /// Component install (1000) is above directory, file and registry. Component uninstall and
        /// rollback (400) are below all three.
        /// </summary>
        public static int ComponentWorker_Install
        {
            get
            {
                return 1000;
            }
        }

        public static int ComponentWorker_Uninstall
        {
            get
            {
                return 400;
            }
        }

        public static int ComponentWorker_RollBack
        {
            get
            {
                return 400;
            }
        }

        /// <summary>
        /// Directories and files swap places between actions. Install puts files (520) above
        /// directories (510), and uninstall puts directories (520) above files (510). Rollback
        /// keeps directories (510) above files (500).
        /// </summary>
        public static int DirectoryWorker_Install
        {
            get
            {
                return 510;
            }
        }

        public static int DirectoryWorker_Uninstall
        {
            get
            {
                return 520;
            }
        }

        public static int DirectoryWorker_RollBack
        {
            get
            {
                return 510;
            }
        }

        public static int FileWorker_Install
        {
            get
            {
                return 520;
            }
        }

        public static int FileWorker_Uninstall
        {
            get
            {
                return 510;
            }
        }

        public static int FileWorker_RollBack
        {
            get
            {
                return 500;
            }
        }

        /// <summary>
        /// The registry worker stays at 600 for every action.
        /// </summary>
        public static int RegistryWorker_Install
        {
            get
            {
                return 600;
            }
        }

        public static int RegistryWorker_Uninstall
        {
            get
            {
                return 600;
            }
        }

        public static int RegistryWorker_RollBack
        {
            get
            {
                return 600;
            }
        }

        /// <summary>
        /// The package worker is at the extreme of every action: 100000 for install and rollback,
        /// the highest value, and 100 for uninstall, the lowest.
        /// </summary>
        public static int PackageWorker_Install
        {
            get
            {
                return 100000;
            }
        }

        public static int PackageWorker_Uninstall
        {
            get
            {
                return 100;
            }
        }

        public static int PackageWorker_RollBack
        {
            get
            {
                return 100000;
            }
        }
    }

    /// <summary>
    /// This class adds no members. It only joins the base plug-in to IBaseIODatasWorker_Plugin, so
    /// IO plug-ins share one base class.
    /// </summary>
    public abstract class BaseBaseIOWorker_Plugin<ContainerObject> : BaseWorker_Plugin<ContainerObject>, IBaseIODatasWorker_Plugin<ContainerObject> where ContainerObject : class
    {
    }

    /// <summary>
    /// Hooks for DirectoryWorker. Each summary names the state the parent worker is in when that
    /// hook is called. The ref parameters, execute in Effective_Begin and target_path in Target,
    /// let an override change the caller's value; the empty base leaves them as they were passed.
    /// </summary>
    public abstract class BaseDirectoryWorker_Plugin : BaseBaseIOWorker_Plugin<DirectoryWorker>, IDirectoryWorker_Plugin
    {
        /// <summary>
        /// Action State : Dans l'objet Parent elle vaut 'Begin'.
        /// </summary>
        public virtual void Action_ExecuteDirectory_Begin(DreamWorkerEngine target, WorkerActionId ActionId, PackageComponent component, string dir_path, WizardPageResult last)
        {

        }

        /// <summary>
        /// Action State : Dans l'objet Parent elle vaut 'End'.
        /// </summary>
        public virtual void Action_ExecuteDirectory_End(DreamWorkerEngine target, WorkerActionId ActionId, PackageComponent component, string dir_path, WizardPageResult last)
        {

        }

        /// <summary>
        /// Action State : Dans l'objet Parent elle vaut 'BeginP' (Begin Post Filter)
        /// </summary>
        public virtual void Action_ExecuteDirectory_Effective_Begin(DreamWorkerEngine target, ListersComponentFilesDescriptors descriptor, IVFSDirectory runtime_dir, string target_path, string actionName, ref bool execute)
        {

        }

        /// <summary>
        /// Action State : Dans l'objet Parent elle vaut 'EndP' (End Post Filter)
        /// </summary>
        public virtual void Action_ExecuteDirectory_Effective_End(DreamWorkerEngine target, ListersComponentFilesDescriptors descriptor, IVFSDirectory runtime_dir, string target_path, string actionName)
        {

        }

        /// <summary>
        /// Action State : Dans l'objet Parent elle vaut 'UninstallDirectory'.
        /// </summary>
        public virtual void IOWorker_UninstallDirectory(IDataEntry rollBackRecords, DirectoryInfo dir_info) { }
        /// <summary>
        /// Action State : Dans l'objet Parent elle vaut 'DeleteDirectory'.
        /// </summary>
        public virtual void IOWorker_DeleteDirectory(IDataEntry rollBackRecords, DirectoryInfo dir_info) { }


        /// <summary>
        /// Action State : Dans l'objet Parent elle vaut 'CreateDirectory'.
        /// </summary>
        public virtual void IOWorker_CreateDirectory(IVFSDirectory runtime_dir, IDataEntry rollBackRecords, DirectoryInfo dir_info) { }

        /// <summary>
        /// Action State : Dans l'objet Parent elle vaut 'CreateDirectory_Done'.
        /// </summary>
        public virtual void IOWorker_CreateDirectory_Done(IVFSDirectory runtime_dir, IDataEntry rollBackRecords, DirectoryInfo dir_info) { }


        /// <summary>
        /// Action State : Dans l'objet Parent elle vaut 'DeleteDirectory_Done'.
        /// </summary>
        public virtual void IOWorker_DeleteDirectory_Done(IDataEntry rollBackRecords, DirectoryInfo dir_info) { }

        /// <summary>
        /// Action State : Dans l'objet Parent elle vaut 'UninstallDirectory_Done'.
        /// </summary>
        public virtual void IOWorker_UninstallDirectory_Done(IDataEntry rollBackRecords, DirectoryInfo dir_info) { }


        /// <summary>
        /// Action State : Dans l'objet Parent elle vaut 'Target'.
        /// </summary>
        public virtual void Action_ExecuteDirectory_Target(DreamWorkerEngine target, WorkerActionId ActionId, PackageComponent component, IVFSDirectory runtime_dir, ref string target_path)
        {

        }
    }
}
