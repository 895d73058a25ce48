/*
 * Walks a package component's virtual directory tree so that workers dealing with file data can
 * add a workflow step for each directory and act on each file. internalGenerate_ExecuteComponent
 * starts at the component's internal directory and recurses through
 * Generate_ExecuteComponent_ParseDirectory. Each non-root directory first gets an AddFlow hook
 * call with its path relative to the root, then its subdirectories are handled, then its files.
 * The root gets neither the hook nor file parsing, so files lying directly in it are not visited.
 * The base hooks only trace or do nothing; Update actions throw NotSupportedException.
 */
using System;

using DaldeVia.IO.Utils;
using DaldeVia.Windows.Themes.Gui;
using DaldeVia.Deployment.Wizards.Dialogs;

namespace DaldeVia.Deployment.Installers.DreamWorker.Workers
{
    public abstract class BaseIODatasWorker<PluginsType, DerivedType> : BaseConditionalCapableWorker<PluginsType, DerivedType>
        where PluginsType : IBaseIODatasWorker_Plugin<DerivedType>
        where DerivedType : class
    {
        public BaseIODatasWorker(DreamWorkerEngine engine, Guid pluginsGuid) : base(engine, pluginsGuid) { }

        #region Generate -
        protected override void internalGenerate_ExecuteComponent(DreamWorkerEngine target, WorkerActionId ActionId, DaldeVia.Deployment.Wizards.Workflow.WorkflowSequencer componentFlow, DaldeVia.Deployment.Package.PackageComponent component)
        {
            // Update is refused before any traversal starts, so nothing is generated for it;
            // ParseDirectory repeats the same check.
            if (ActionId == WorkerActionId.Update) throw new NotSupportedException(ActionId.ToString());

            DaldeVia.IO.Utils.VFS.IVFSDirectory idir = component.InternalDirectory;

            Generate_ExecuteComponent_ParseDirectory(target, ActionId, componentFlow, component, idir);
        }

        protected virtual void Generate_ExecuteComponent_ParseFiles(DreamWorkerEngine target, WorkerActionId ActionId, DaldeVia.Deployment.Wizards.Workflow.WorkflowSequencer componentFlow, DaldeVia.Deployment.Package.PackageComponent component, DaldeVia.IO.Utils.VFS.IVFSDirectory directory)
        {
            // Files are handled in the order directory.Files yields them; the base ParseFile only
            // writes a trace line.
            foreach (DaldeVia.IO.Utils.VFS.IVFSFile file in directory.Files)
            {
                Generate_ExecuteComponent_ParseFile(target, ActionId, componentFlow, component, file);
            }
        }

        protected virtual void Generate_ExecuteComponent_ParseFile(DreamWorkerEngine target, WorkerActionId ActionId, DaldeVia.Deployment.Wizards.Workflow.WorkflowSequencer componentFlow, DaldeVia.Deployment.Package.PackageComponent component, DaldeVia.IO.Utils.VFS.IVFSFile file)
        {
            Utils._sTraceMessage(String.Format("Generating owner:{0} action:{1} file:{2}", this.GetType().Name, ActionId, file.FullName));
        }

        protected virtual void Generate_ExecuteComponent_ParseDirectory(DreamWorkerEngine target, WorkerActionId ActionId, DaldeVia.Deployment.Wizards.Workflow.WorkflowSequencer componentFlow, DaldeVia.Deployment.Package.PackageComponent component, DaldeVia.IO.Utils.VFS.IVFSDirectory directory)
        {
            Utils._sTraceMessage(String.Format("Generating owner:{0} action:{1} directory:{2}", this.GetType().Name, ActionId, directory.FullName));
            if (ActionId == WorkerActionId.Update) throw new NotSupportedException(ActionId.ToString());

            // The root is recognised by reference against component.InternalDirectory and gets no
            // flow entry, having no path relative to itself.
            if (directory != component.InternalDirectory)
            {
                // The path relative to the component root is handed to the AddFlow hook so
                // overrides can build their step from it.
                String dir_path = directory.FullNameFrom(component.InternalDirectory, false);

                Generate_ExecuteComponent_ParseDirectory_AddFlow(target, ActionId, componentFlow, component, directory, dir_path);
            }

            // Traversal is depth first: for root/a/b with file a/f.txt the order is AddFlow(a),
            // AddFlow(a/b), files of b, then f.txt.
            foreach (DaldeVia.IO.Utils.VFS.IVFSDirectory subdir in directory.Directories)
            {
                Generate_ExecuteComponent_ParseDirectory(target, ActionId, componentFlow, component, subdir);
            }

            // Same root test as above: files sitting directly in the root are never passed to
            // ParseFiles.
            if (directory != component.InternalDirectory)
            {
                Generate_ExecuteComponent_ParseFiles(target, ActionId, componentFlow, component, directory);
            }
        }


        /// <summary>
        /// Empty in the base; an override adds the workflow step for one non-root directory and
        /// runs before that directory's children are visited.
        /// </summary>
        protected virtual void Generate_ExecuteComponent_ParseDirectory_AddFlow(DreamWorkerEngine target, WorkerActionId ActionId, DaldeVia.Deployment.Wizards.Workflow.WorkflowSequencer componentFlow, DaldeVia.Deployment.Package.PackageComponent component, DaldeVia.IO.Utils.VFS.IVFSDirectory directory, String dir_path)
        {

        }
        #endregion
    }
}
