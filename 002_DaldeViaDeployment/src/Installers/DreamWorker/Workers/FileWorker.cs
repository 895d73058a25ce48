/*
 * Installs and uninstalls the files of package components as steps of an installer workflow, with
 * per-file backup and rollback. At generation time each file gets a step that later reopens the
 * file from the component's internal directory, resolves its physical path through the
 * DirectoryWorker and any plugins, and dispatches to create, delete or uninstall. Those operations
 * keep a sequential record list in the file's metadata, back up overwritten files into the
 * engine's backup store, and push undo steps onto the engine's rollback workflow. Files that
 * cannot be replaced or removed now are collected in FilesRebootItems, and a finalize step added
 * per component hands them to the platform provider and flags that a reboot is needed. Plugins
 * registered under PluginsGuid are called around most operations and can change paths, actions and
 * file names by reference.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using DaldeVia.Data;
using DaldeVia.Data.IO;
using DaldeVia.Deployment.Wizards.Workflow;
using DaldeVia.IO.Utils.VFS;
using System.IO;
using DaldeVia.Deployment.Package;
using DaldeVia.Luna.Interfaces.Streams;
using DaldeVia.Luna.BaseTypes;
using DaldeVia.Deployment.Installers.DreamPlugins;
using DaldeVia.Deployment.Listers;
using DaldeVia.Deployment.Driver;
using DaldeVia.Deployment.Driver.Processors;
using DaldeVia.IO.Utils;
#endregion

namespace DaldeVia.Deployment.Installers.DreamWorker.Workers {
    /// <summary>
    /// 文件工作者，用于进行文件项的工作。
    /// </summary>
    public class FileWorker : BaseIODatasWorker<IFileWorker_Plugin, FileWorker> {
        /// <summary>
        /// 文件工作者插件注册GUID。
        /// </summary>
        public static Guid PluginsGuid { get { return new Guid("{98C52BFC-BAE8-4564-90BA-939C44B93901}"); } }
        /// <summary>
        /// Supplies the target directory for each file; Utils_GetFileTargetPath depends on it to
        /// build every physical path.
        /// </summary>
        public virtual DirectoryWorker DirectoryWorker { get { return dirWorker; } }
        private DirectoryWorker dirWorker = null;
        /// <summary>
        /// 新建一个文件工作者。
        /// </summary>
        /// <param name="engine">要关联的安装引擎</param>
        /// <param name="dirWorker">要使用的目录工作器</param>
        public FileWorker(DreamWorkerEngine engine, DirectoryWorker dirWorker)
            : base(engine, PluginsGuid) {
            // The directory worker is fixed at construction; a null value is rejected by the
            // argument check, so construction fails.
            this.dirWorker = dirWorker;
            System.ArgumentsHelper.CheckNullArg(dirWorker, "dirWorker");
        }
        /// <summary>
        /// 文件重启移动列表。
        /// </summary>
        private List<FileRebootMoveItem> filesRebootItems = new List<FileRebootMoveItem>();
        /// <summary>
        /// 文件重启移动列表。
        /// </summary>
        public virtual List<FileRebootMoveItem> FilesRebootItems { get { return filesRebootItems; } }

        /// <summary>
        /// 获取指定动作的优先级。
        /// </summary>
        /// <param name="target">目标工作引擎</param>
        /// <param name="ActionId">动作编号</param>
        /// <returns>返回整数，数值越大，越优先。</returns>
        public override int GetActionPriority(DreamWorkerEngine target, WorkerActionId ActionId) {
            // Only Install and Uninstall have priorities; any other action id, Update included,
            // throws NotSupportedException, as Action_ExecuteFile also does.
            switch (ActionId) {
                case WorkerActionId.Install:
                    return StandardWorkersPriorities.FileWorker_Install;
                case WorkerActionId.Uninstall:
                    return StandardWorkersPriorities.FileWorker_Uninstall;
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// 获取指定动作的回滚优先级。
        /// </summary>
        /// <param name="target">目标工作引擎</param>
        /// <returns>返回整数，数值越大，越优先。</returns>
        public override int GetRollBackActionPriority(DreamWorkerEngine target) {
            // Rollback uses one fixed priority whichever action produced the undo steps.
            return StandardWorkersPriorities.FileWorker_RollBack;
        }
        /// <summary>
        /// 在生成工作流过程中构造用于特定组件和特定操作的部分的回调方法。
        /// </summary>
        /// <param name="target">要生成工作流的安装引擎</param>
        /// <param name="ActionId">引起工作流生成的操作编号</param>
        /// <param name="componentFlow">用于生成的工作流</param>
        /// <param name="component">特定的组件</param>
        protected override void internalGenerate_ExecuteComponent(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer componentFlow, PackageComponent component) {
            // The base generation runs first, and the finalize step is then added to the same
            // sequencer after whatever the base put there, so it comes after this component's
            // per-file steps that queue reboot items.
            base.internalGenerate_ExecuteComponent(target, ActionId, componentFlow, component);
            componentFlow.Flows.Add(
                new WorkflowSingleMethod(target.GetStandardVerb(ActionId) + "FilesFinalize", delegate(Wizards.WizardPageResult last) {
                    // needReboot becomes true only when the list holds at least one entry, so an
                    // empty list leaves ContextNeedReboot as it was rather than clearing it.
                    bool needReboot = false;
                    foreach (FileRebootMoveItem rmi in FilesRebootItems) {
                        needReboot = true;
                        // Each entry is passed as it stands: Source is the file to move and Target
                        // the destination; entries added by IOWorker_StrictDeleteFile carry a null
                        // Target.
                        Driver.Native.PlatformProvider_Loader.CurrentProvider.MoveFileOnReboot(rmi.Source, rmi.Target);
                    }
                    // This step only ever sets the flag and never clears it, so a reboot
                    // requirement raised earlier survives.
                    if (needReboot) Engine.ContextNeedReboot = true;
                    // The previous wizard result is passed through unchanged, as every workflow
                    // callback in this class does.
                    return last;
                })
                );
        }

        /// <summary>
        /// 文件的重启重移动项目。
        /// </summary>
        public class FileRebootMoveItem {
            /// <summary>
            /// 文件的原始位置。
            /// </summary>
            public virtual string Source { get { return source; } }
            /// <summary>
            /// 文件的指向位置。
            /// </summary>
            public virtual string Target { get { return target; } }
            /// <summary>
            /// Both values are set only by the constructor and are read-only afterwards.
            /// </summary>
            private string source = null;
            private string target = null;
            /// <summary>
            /// 新建一个文件的重启移动项目。
            /// </summary>
            /// <param name="source">原始位置。</param>
            /// <param name="target">指向位置。</param>
            public FileRebootMoveItem(string source, string target) {
                this.source = source;
                this.target = target;
            }
        }

        /// <summary>
        /// 在生成工作流过程中构造用于特定组件和特定操作的分解过程处理文件项的回调方法。
        /// </summary>
        /// <param name="target">要生成工作流的安装引擎</param>
        /// <param name="ActionId">引起工作流生成的操作编号</param>
        /// <param name="componentFlow">用于生成的工作流</param>
        /// <param name="component">特定的组件</param>
        /// <param name="file">处理的目标文件</param>
        protected override void Generate_ExecuteComponent_ParseFile(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer componentFlow, PackageComponent component, IVFSFile file) {
            // Only the path relative to the component's internal directory is captured, not the
            // VFS handle; the step reopens the file from that path when it actually runs.
            base.Generate_ExecuteComponent_ParseFile(target, ActionId, componentFlow, component, file);
            string file_path = file.FullNameFrom(component.InternalDirectory, false);
            string target_path = null;
            // This target path only feeds the progress text, so a failure to resolve it is ignored
            // and the text is built with null; the real path is resolved again inside
            // Action_ExecuteFile, where failures propagate.
            try { target_path = Utils_GetFileTargetPath(target, file, ActionId, component); } catch { }
            // Step names follow the pattern verb + "File:" + full VFS name, so each file of the
            // component gets its own named step.
            componentFlow.Flows.Add(
                new WorkflowSingleMethod(target.GetStandardVerb(ActionId) + "File:" + file.FullName, Engine.InstallerProvider.GlobalizationService.GetStringFmtS("StandardIOProgress", target.GetStandardVerb(ActionId), target_path),
                 delegate(Wizards.WizardPageResult last) {
                     // The delegate captures target, ActionId, componentFlow, component and
                     // file_path, so the work is deferred until the workflow runs this step.
                     return Action_ExecuteFile(target, ActionId, componentFlow, component, file_path, last);
                 }));
        }

        /// <summary>
        /// 获取指定文件在目标系统上的物理目录。
        /// </summary>
        /// <param name="target">要查询的工作引擎。</param>
        /// <param name="file">要查询的文件。</param>
        /// <param name="ActionId">动作编号。</param> 
        /// <param name="component">要使用的组件。</param>
        /// <returns>返回文件的目标物理位置。</returns>
        public virtual string Utils_GetFileTargetPath(DreamWorkerEngine target, IVFSFile file, WorkerActionId ActionId, PackageComponent component) {
            // The path is the directory worker's target directory for the file's parent, plus the
            // platform separator, plus GetFileTargetName; e.g. a directory of C:\App and a file
            // named a.dll give C:\App\a.dll on Windows. If ParentElement is not an IVFSDirectory,
            // the as-cast passes null to the directory worker.
            string target_path = this.DirectoryWorker.Utils_GetDirectoryTargetDir(target, ActionId, component, file.ParentElement as IVFSDirectory) + Path.DirectorySeparatorChar + GetFileTargetName(file);
            // Every plugin may rewrite the path by reference in turn, so a later plugin sees the
            // result of the earlier ones.
            Plugins.ExecuteForEachPlugins(delegate(IFileWorker_Plugin actual) {
                actual.Utils_GetFileTargetPath(file, ref target_path);
            });
            return target_path;
        }
        /// <summary>
        /// 获取指定文件的目标名称。
        /// </summary>
        /// <param name="file">要处理的文件。</param>
        /// <returns>返回文件的目标名称。</returns>
        protected virtual string GetFileTargetName(IVFSFile file) {
            // Keeps the VFS name unchanged; subclasses can override this to give files a different
            // name on the target system.
            return file.Name;
        }


        /// <summary>
        /// 安装或卸载文件。这是具体的工作流回调实现方法。
        /// 专为文件工作器设计。通常不需要调用此方法。
        /// 您可以继承后重写。
        /// </summary>
        /// <param name="target">要处理的工作引擎。</param>
        /// <param name="ActionId">动作编号。</param>        
        /// <param name="componentFlow">用于生成的工作流。</param>
        /// <param name="component">文件所属的组件。</param>
        /// <param name="file_path">文件在组件内部目录中的路径。</param>
        /// <param name="last">上一步的结果。</param>
        /// <returns>处理后的参数。</returns>
        protected virtual Wizards.WizardPageResult Action_ExecuteFile(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer componentFlow, PackageComponent component, string file_path, Wizards.WizardPageResult last) {
            
            // Begin hooks run first, and the matching End hooks run in the finally block, so they
            // fire even when the file operation throws.
            Plugins.ExecuteForEachPlugins(delegate(IFileWorker_Plugin actual) {
                actual.Action_ExecuteFile_Begin(target, ActionId, componentFlow, component, file_path);
            });
            // A descriptor is created for each file step and closed in finally whatever the
            // outcome.
            ListersComponentFilesDescriptors filedesc = new ListersComponentFilesDescriptors(component);
            try {
                
                // The file is reopened read-only from the captured relative path, because the VFS
                // handle seen at generation time is not kept.
                IVFSFile runtime_file = component.InternalDirectory.GetFile(file_path, FileOpenMode.Read);
                string target_path = Utils_GetFileTargetPath(target, runtime_file, ActionId, component);
                // "Create" and "UnInstall" are passed on as actionName;
                // Action_ExecuteFile_Effective derives the action actually run from them.
                switch (ActionId) {
                    case WorkerActionId.Install:
                        Action_ExecuteFile_Effective(target, filedesc, component, runtime_file, target_path, "Create");
                        break;
                    case WorkerActionId.Uninstall:
                        Action_ExecuteFile_Effective(target, filedesc, component, runtime_file, target_path, "UnInstall");
                        break;
                    // Update is rejected here just as in GetActionPriority.
                    case WorkerActionId.Update:
                    default:
                        throw new NotSupportedException(ActionId.ToString());
                }
                return last;
            }
            finally {
                filedesc.Close();
                Plugins.ExecuteForEachPlugins(delegate(IFileWorker_Plugin actual) {
                    actual.Action_ExecuteFile_End(target, ActionId, componentFlow, component, file_path);
                });
            }
        }

        /// <summary>
        /// 解析并执行文件工作的有效动作。
        /// 专为文件工作器设计。通常不需要调用此方法。
        /// 您可以继承后重写。
        /// </summary>
        /// <param name="target">要处理的工作引擎。</param>
        /// <param name="descriptor">文件描述符。</param>
        /// <param name="component">文件所属的组件。</param>
        /// <param name="runtime_file">目标文件句柄。</param>       
        /// <param name="target_path">文件的目标物理位置。</param>
        /// <param name="actionName">为了兼容旧版本分析的动作名称。</param>
        protected virtual void Action_ExecuteFile_Effective(DreamWorkerEngine target, ListersComponentFilesDescriptors descriptor,
            PackageComponent component,IVFSFile runtime_file,string target_path,string actionName) {
            bool execute;
            string realAction;
            // PreParseEffectiveAction fills execute and realAction from the action name and the
            // file's paths; plugins then receive both by reference and can override either.
            PreParseEffectiveAction(target, runtime_file, target_path, actionName, out execute, out realAction);
            Plugins.ExecuteForEachPlugins(delegate(IFileWorker_Plugin actual) {
                actual.Action_ExecuteFile_Effective_Begin(target, descriptor, runtime_file, target_path, actionName, ref realAction,
                    ref execute);
            });
            // When execute ends up false, neither the file operation nor the Effective_End hooks
            // run.
            if (execute == false) return;
            // The records live in the RollBackRecords child of the package file's metadata, so
            // install and uninstall of the same file read and write this same child.
            IDataEntry rollBackRecords = runtime_file.Meta.Child("RollBackRecords");
            FileInfo file_info = new FileInfo(target_path);
            // realAction is matched case-sensitively against lowercase names; any other value
            // throws NotSupportedException with the target path and the action in its message.
            switch (realAction) {
                case "none":
                    break;
                case "create":
                    // For "create" the destination is recomputed for WorkerActionId.Install with
                    // this.Engine instead of reusing target_path, and plugins may still change it
                    // before the file is written.
                    IOWorker_CreateFile(descriptor, runtime_file, Utils_GetFileTargetPath(this.Engine, runtime_file, WorkerActionId.Install, component), rollBackRecords, file_info);
                    break;
                case "delete":
                    IOWorker_DeleteFile(rollBackRecords, file_info);
                    break;
                case "uninstall":
                    IOWorker_UninstallFile(rollBackRecords, file_info);
                    break;
                default:
                    throw new NotSupportedException(target_path + ' ' + realAction);
            }
            Plugins.ExecuteForEachPlugins(delegate(IFileWorker_Plugin actual) {
                actual.Action_ExecuteFile_Effective_End(target, descriptor, runtime_file, target_path, actionName, realAction);
            });
        }
        /// <summary>
        /// 严格删除文件。被IOWorker_DeleteFile和IOWorker_UninstallFile调用。
        /// 专为文件工作器设计。通常不需要调用此方法。
        /// 您可以继承后重写。
        /// </summary>
        /// <param name="file_info">要操作的文件信息。</param>
        protected virtual void IOWorker_StrictDeleteFile(FileInfo file_info) {
            // The callback given to IOProcessor.DeleteFile refreshes the FileInfo; if the file is
            // still there it is queued in FilesRebootItems with a null target for the finalize
            // step.
            IOProcessor.DeleteFile(file_info.FullName, delegate(bool cc) {
                file_info.Refresh();
                if (file_info.Exists) {
                    FilesRebootItems.Add(new FileRebootMoveItem(file_info.FullName, null));
                }
            });
        }
        /// <summary>
        /// 创建文件。专为文件工作器设计。通常不需要调用此方法。
        /// 您可以继承后重写。
        /// </summary>
        /// <param name="descriptor">文件描述符。</param>        
        /// <param name="runtime_file">目标文件句柄。</param>        
        /// <param name="file_name">目标文件名。</param>        
        /// <param name="rollBackRecords">回滚记录。</param>
        /// <param name="file_info">文件信息。</param>
        protected virtual void IOWorker_CreateFile(ListersComponentFilesDescriptors descriptor, IVFSFile runtime_file, string file_name, IDataEntry rollBackRecords, FileInfo file_info) {
            // Plugins may change file_name by reference; file_info still describes the original
            // path, so backup and rollback keep using that path.
            Plugins.ExecuteForEachPlugins(delegate(IFileWorker_Plugin actual) {
                actual.IOWorker_CreateFile(descriptor, runtime_file, rollBackRecords, file_info, ref file_name);
            });
            Utils._sTraceMessage("Creating File : " + file_name);
            // An existing file is backed up first. Records are appended as a pair, a data child
            // holding attributes and backup name and then a flag child set true;
            // IOWorker_UninstallFile later reads the flag as the last child and the data as the
            // one before it.
            if (file_info.Exists) {
                IDataSequentialChild b_data = rollBackRecords.AddNewSequentialChild();
                rollBackRecords.AddNewSequentialChild().PrimaryField.setValue<bool>(true);
                CreateFileRollBack(b_data, file_info);
                // The undo step copies the backup back over the path; any error is traced and
                // swallowed so the rest of the rollback continues.
                Engine.WorkerRollBack.Flows.Add(
                    new WorkflowSingleMethod("RollBackForCreateFile:" + file_info.FullName, Engine.InstallerProvider.GlobalizationService.GetStringFmtS("StandardIOProgress", "RollBack", file_info.FullName),
                        delegate(Wizards.WizardPageResult last) {
                            try { RestoreFileRollBack(b_data, file_info); }
                            catch (Exception ex) { Utils.TraceException(ex); }
                            return last;
                        }));
                // The old file is removed before installing, with attributes reset to Normal first
                // because FileInfo.Delete fails on a read-only file.
                try {
                    file_info.Attributes = FileAttributes.Normal;
                    file_info.Delete();
                }
                catch (Exception ex) {
                    Utils.TraceException(ex);
                    // If the delete fails, the new content goes to an empty temporary file instead
                    // and a reboot move from it onto the original name is queued; the rollback
                    // step added next deletes that temporary file.
                    string temp_file = TemporaryStream.GenerateTempFileName(file_name);
                    using (FileStream fs = new FileStream(temp_file, FileMode.Create)) { }
                    string OldFileName = file_name;
                    file_name = temp_file;
                    FilesRebootItems.Add(new FileRebootMoveItem(temp_file, OldFileName));
                    Engine.WorkerRollBack.Flows.Add(
                        new WorkflowSingleMethod("RollBackForMoveFileExTemp:" + file_info.FullName, Engine.InstallerProvider.GlobalizationService.GetStringFmtS("StandardIOProgress", "RollBackForMoveFileExTemp", file_info.FullName), 
                        delegate(Wizards.WizardPageResult last) {
                            try { 
                                IOProcessor.DeleteFile(temp_file); 
                            }
                            catch (Exception exa) { Utils.TraceException(exa); }
                            return last;
                        }));
                }
            }
            else {
                // With no prior file only a false flag is recorded, with no data child, so
                // uninstall later just deletes the file.
                rollBackRecords.AddNewSequentialChild().PrimaryField.setValue<bool>(false);
                Engine.WorkerRollBack.Flows.Add(
                    new WorkflowSingleMethod("RollBackForCreateFile:" + file_info.FullName, Engine.InstallerProvider.GlobalizationService.GetStringFmtS("StandardIOProgress", "RollBack", file_info.FullName),
                        delegate(Wizards.WizardPageResult last) {
                            // The undo refreshes first because the file did not exist when the
                            // FileInfo was captured, then deletes whatever is now at the path.
                            file_info.Refresh();
                            if (file_info.Exists) {
                                try {
                                    file_info.Attributes = FileAttributes.Normal;
                                    file_info.Delete();
                                }
                                catch (Exception ex) { Utils.TraceException(ex); }
                            }
                            return last;
                        }));
            }
            // The provider writes the package file to file_name, which may be a plugin-changed
            // name or the temporary file from the fallback above.
            Engine.InstallerProvider.InstallFile(descriptor, runtime_file, file_name);
            Plugins.ExecuteForEachPlugins(delegate(IFileWorker_Plugin actual) {
                actual.IOWorker_CreateFile_Done(descriptor, runtime_file, rollBackRecords, file_info, ref file_name);
            });
        }

        /// <summary>
        /// 删除文件。专为文件工作器设计。通常不需要调用此方法。
        /// 您可以继承后重写。
        /// </summary>
        /// <param name="rollBackRecords">回滚记录。</param>
        /// <param name="file_info">文件信息。</param>
        protected virtual void IOWorker_DeleteFile(IDataEntry rollBackRecords, FileInfo file_info) {
            Plugins.ExecuteForEachPlugins(delegate(IFileWorker_Plugin actual) {
                actual.IOWorker_DeleteFile(rollBackRecords, file_info);
            });
            // Only an existing file is backed up and removed; for a missing file no records or
            // rollback step are added and only the hooks run.
            if (file_info.Exists) {
                IDataSequentialChild b_data = rollBackRecords.AddNewSequentialChild();
                rollBackRecords.AddNewSequentialChild().PrimaryField.setValue<bool>(true);
                CreateFileRollBack(b_data, file_info);
                Engine.WorkerRollBack.Flows.Add(
                        new WorkflowSingleMethod("RollBackForDeleteFile:" + file_info.FullName, Engine.InstallerProvider.GlobalizationService.GetStringFmtS("StandardIOProgress", "RollBack", file_info.FullName),
                            delegate(Wizards.WizardPageResult last) {
                                try { RestoreFileRollBack(b_data, file_info); }
                                catch (Exception ex) { Utils.TraceException(ex); }
                                return last;
                            }));
                // The backup and its undo step are registered before deletion, so a strict delete
                // that falls back to a reboot entry can still be rolled back.
                IOWorker_StrictDeleteFile(file_info);
            }
            Plugins.ExecuteForEachPlugins(delegate(IFileWorker_Plugin actual) {
                actual.IOWorker_DeleteFile_Done(rollBackRecords, file_info);
            });
        }

        /// <summary>
        /// 卸载文件。专为文件工作器设计。通常不需要调用此方法。
        /// 您可以继承后重写。
        /// </summary>
        /// <param name="rollBackRecords">回滚记录。</param>
        /// <param name="file_info">文件信息。</param>
        protected virtual void IOWorker_UninstallFile(IDataEntry rollBackRecords, FileInfo file_info) {
            Plugins.ExecuteForEachPlugins(delegate(IFileWorker_Plugin actual) {
                actual.IOWorker_UninstallFile(rollBackRecords, file_info);
            });
            // With no records there is nothing to undo and only the hooks run. Otherwise the last
            // child is the flag written at install: true means a backup pair precedes it, false
            // means the install created the file.
            if (rollBackRecords.SequentialChildsCount > 0) {
                IDataSequentialChild rollBackFlag = rollBackRecords.SequentialChild(rollBackRecords.SequentialChildsCount - 1);
                // When uninstall rollback is enabled the flag value is read now, because the flag
                // child is deleted further down, before any rollback could run.
                if (Engine.EnableUninstallationRollBack) {
                    bool haveRollBack = rollBackFlag.PrimaryField.getValue<bool>();

                    file_info.Refresh();
                    if (file_info.Exists) {                                           
                        // A copy of the current file goes to a temporary name so a rollback can
                        // put it back; the finalizing workflow deletes that copy if it still
                        // exists.
                        string tmp_name = TemporaryStream.GenerateTempFileName();
                        Engine.FinalizingWorkflow.Flows.Add(
                            new WorkflowSingleMethod("RollBackForUninstallFile:" + file_info.FullName, Engine.InstallerProvider.GlobalizationService.GetStringFmtS("StandardIOProgress", "RollBack", file_info.FullName),
                            delegate(Wizards.WizardPageResult last) {
                                try {
                                    if (File.Exists(tmp_name)) {
                                        IOProcessor.DeleteFile(tmp_name);
                                    }
                                }
                                catch (Exception ex) { Utils.TraceException(ex); }
                                return last;
                            }));
                        // The undo first rebuilds a record pair through
                        // IOWorker_UninstallFile_RollBackRecordsRestore, then recreates the parent
                        // directory if needed and copies the saved file back over the path.
                        Engine.WorkerRollBack.Flows.Add(
                            new WorkflowSingleMethod("RollBackForUninstallFile:" + file_info.FullName, Engine.InstallerProvider.GlobalizationService.GetStringFmtS("StandardIOProgress", "RollBack", file_info.FullName),
                            delegate(Wizards.WizardPageResult last) {
                                IOWorker_UninstallFile_RollBackRecordsRestore(rollBackRecords, file_info, haveRollBack);
                                try {
                                    {
                                        string dir = Path.GetDirectoryName(file_info.FullName);
                                        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                                    }
                                    File.Copy(tmp_name, file_info.FullName, true);
                                    IOProcessor.DeleteFile(tmp_name);
                                }
                                catch (Exception ex) { Utils.TraceException(ex); }
                                return last;
                            }));
                        // The copy is taken before the flag is processed below, so it holds the
                        // file as it was before this uninstall changes it.
                        File.Copy(file_info.FullName, tmp_name, true);
                        // The temporary copy is also handed to DeletionUtils, besides the
                        // finalizing step that deletes it.
                        DeletionUtils.CreateDeletionProcess(new string[] { tmp_name });
                    }
                    else {
                        // If the file is already gone there is nothing to copy; the undo rebuilds
                        // the records and then deletes whatever is at the path, leaving it absent
                        // as before.
                        Engine.WorkerRollBack.Flows.Add(
                            new WorkflowSingleMethod("RollBackForUninstallFile:" + file_info.FullName, Engine.InstallerProvider.GlobalizationService.GetStringFmtS("StandardIOProgress", "RollBack", file_info.FullName),
                            delegate(Wizards.WizardPageResult last) {
                                IOWorker_UninstallFile_RollBackRecordsRestore(rollBackRecords, file_info, haveRollBack);
                                try { 
                                    IOProcessor.DeleteFile(file_info.FullName); 
                                }
                                catch (Exception ex) { Utils.TraceException(ex); }
                                return last;
                            }));
                    }
                }
                // Worked example: records [data, true] give a count of 2; the flag at index 1 is
                // deleted, the count drops to 1, and index 0 is the data child whose backup is
                // restored. A restore failure is only traced, and the data child is still removed
                // in finally.
                if (rollBackFlag.PrimaryField.getValue<bool>()) {
                    rollBackFlag.Delete();
                    IDataSequentialChild t_data = rollBackRecords.SequentialChild(rollBackRecords.SequentialChildsCount - 1);
                    try {
                        try { RestoreFileRollBack(t_data, file_info); }
                        catch (Exception ex) { Utils.TraceException(ex); }
                    } finally { t_data.Delete(); }
                }
                else {
                    // A false flag means the install created the file, so the flag is dropped and
                    // the file deleted outright, possibly through a reboot entry.
                    rollBackFlag.Delete();
                    IOWorker_StrictDeleteFile(file_info);
                }
            }
            Plugins.ExecuteForEachPlugins(delegate(IFileWorker_Plugin actual) {
                actual.IOWorker_UninstallFile_Done(rollBackRecords, file_info);
            });
        }
        /// <summary>
        /// 卸载文件时，还原回滚记录。专为文件工作器设计。通常不需要调用此方法。
        /// 您可以继承后重写。
        /// </summary>
        /// <param name="rollBackRecords">要管理的回退记录。</param>
        /// <param name="file_info">文件信息。</param>
        /// <param name="haveRollBack">是否具备回滚记录。</param>
        protected virtual void IOWorker_UninstallFile_RollBackRecordsRestore(IDataEntry rollBackRecords, FileInfo file_info, bool haveRollBack) {
            // Appends a pair in the layout IOWorker_CreateFile uses, so a later uninstall reads it
            // the same way; a backup pair needs both haveRollBack and a file that exists now,
            // otherwise only a false flag is added.
            file_info.Refresh();
            if (haveRollBack && file_info.Exists) {
                IDataSequentialChild b_data = rollBackRecords.AddNewSequentialChild();
                rollBackRecords.AddNewSequentialChild().PrimaryField.setValue<bool>(true);
                CreateFileRollBack(b_data, file_info);
            }
            else {
                rollBackRecords.AddNewSequentialChild().PrimaryField.setValue<bool>(false);
            }
        }
        /// <summary>
        /// 还原文件回滚记录。专为文件工作器设计。通常不需要调用此方法。
        /// 您可以继承后重写。
        /// </summary>
        /// <param name="rollBack">要使用的回滚记录项。</param>
        /// <param name="file_info">文件信息。</param>
        protected virtual void RestoreFileRollBack(IDataSequentialChild rollBack, FileInfo file_info) {
            // Plugins are notified before anything is touched; the record's primary field holds
            // the original attributes and its secondary field the backup's path under the backup
            // root.
            Plugins.ExecuteForEachPlugins(delegate(IFileWorker_Plugin actual) {
                actual.RestoreFileRollBack(rollBack, file_info);
            });
            FileAttributes attr = rollBack.PrimaryField.getValue<FileAttributes>();
            string rollBackFileName = rollBack.SecondaryField.getValue<string>();
            IVFSFile b_file = Engine.BackupEntry.RootDir.GetFile(rollBackFileName, FileOpenMode.Read);
            // A missing target is created empty; an existing one is probed by opening it for
            // writing.
            if (!file_info.Exists) {
                using (FileStream fs = file_info.Create()) { }
            }
            else {
                try {
                    using (FileStream fs = file_info.OpenWrite()) { }
                }
                catch (Exception ex) {
                    // If it cannot be opened, the restore goes to a new temporary file and a
                    // reboot move onto the original name is queued; file_info is reassigned only
                    // locally, so the caller's FileInfo still points at the original path.
                    Utils.TraceException(ex);
                    string OldFile = file_info.FullName;
                    file_info = new FileInfo(TemporaryStream.GenerateTempFileName(OldFile));                    
                    using (FileStream fs = file_info.Create()) { }
                    file_info.Refresh();
                    FilesRebootItems.Add(new FileRebootMoveItem(file_info.FullName, OldFile));
                }
            }
            // Attributes are set to Normal so Create can truncate a read-only file, and the
            // recorded attributes are put back after the copy.
            file_info.Attributes = FileAttributes.Normal;
            using (FileStream fs = file_info.Create()) {
                using (IDSBasicStream bss = b_file.OpenData(true)) {
                    // The file is sized to the backup's length and both streams start at zero
                    // before exactly that many bytes are copied.
                    fs.SetLength(bss.Length);
                    fs.Position = bss.Position = 0;
                    MTBufferUtils.CopyStreams(bss, new StreamCounterOverrider(fs), bss.Length);
                }
                fs.Flush();
            }
            file_info.Attributes = attr;
            Plugins.ExecuteForEachPlugins(delegate(IFileWorker_Plugin actual) {
                actual.RestoreFileRollBack_Done(rollBack, file_info);
            });
        }
        /// <summary>
        /// 创建文件回滚记录。专为文件工作器设计。通常不需要调用此方法。
        /// 您可以继承后重写。
        /// </summary>
        /// <param name="rollBack">要使用的回滚记录项。</param>
        /// <param name="file_info">文件信息。</param>
        protected virtual void CreateFileRollBack(IDataSequentialChild rollBack, FileInfo file_info) {
            // Plugins run first; if the file does not exist after Refresh, no backup is written
            // and the record's fields are left as they are.
            Plugins.ExecuteForEachPlugins(delegate(IFileWorker_Plugin actual) {
                actual.CreateFileRollBack(rollBack, file_info);
            });
            file_info.Refresh();
            if (file_info.Exists) {
                // Backups mirror the source directory under the backup root with ':' replaced by
                // '_', e.g. C:\App\bin becomes C_\App\bin.
                string path = Path.GetDirectoryName(file_info.FullName).Replace(':', '_') ;
                IVFSDirectory dir = Engine.BackupEntry.RootDir.GetDirectory(path, true);
                int i = 0;
                string file_name = "";
                // A numeric suffix keeps earlier backups of the same name: a.dll0 is tried first,
                // then a.dll1, and so on until a free name is found.
                do {
                    file_name = file_info.Name + i;
                    i++;
                } while (dir.FileExists(file_name));
                IVFSFile target = dir.GetFile(file_name, FileOpenMode.Create);
                using (FileStream fs = file_info.OpenRead()) {
                    using (IDSBasicStream bss = target.OpenData(false)) {
                        // The backup stream is sized to the source length and filled from offset
                        // zero, then flushed.
                        bss.SetLength(fs.Length);
                        fs.Position = bss.Position = 0;
                        MTBufferUtils.CopyStreams(new DaldeVia.Data.IO.StreamCounterOverrider(fs), bss, fs.Length);
                        bss.Flush();
                    }
                }
                // The attributes and the backup's path relative to the backup root are stored, and
                // RestoreFileRollBack reads them back from the primary and secondary fields.
                rollBack.PrimaryField.setValue<FileAttributes>(file_info.Attributes);
                rollBack.SecondaryField.setValue<string>(target.FullNameFrom(this.Engine.BackupEntry.RootDir, false));
            }
            Plugins.ExecuteForEachPlugins(delegate(IFileWorker_Plugin actual) {
                actual.CreateFileRollBack_Done(rollBack, file_info);
            });
        }
    }

}
