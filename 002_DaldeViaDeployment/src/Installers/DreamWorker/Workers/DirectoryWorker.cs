/*
 * Deploys and removes a component's directories during install and uninstall, and records enough
 * state to undo each change. At generation time one workflow step is queued per directory. When
 * that step runs it asks plug-ins to adjust the target path, then creates, deletes or uninstalls
 * the directory while pushing or popping stack-like rollback records kept in the directory's
 * metadata. Deletions are never done inline: they are queued in a scheduler list, and finalize
 * steps flush that list deepest path first. Paths that still cannot be removed are persisted in
 * the package and retried by the next flush.
 */
using System;
using System.IO;
using System.Collections.Generic;
using DaldeVia.IO.Utils.VFS;
using DaldeVia.Data;
using DaldeVia.Data.Collections;
using DaldeVia.Deployment.Driver;
using DaldeVia.Deployment.Driver.Processors;
using DaldeVia.Deployment.Helpers;
using DaldeVia.Deployment.Package;
using DaldeVia.Deployment.Listers;
using DaldeVia.Deployment.Installers.DreamPlugins;
using DaldeVia.Deployment.Wizards;
using DaldeVia.Deployment.Wizards.Workflow;

namespace DaldeVia.Deployment.Installers.DreamWorker.Workers
{
    #region public class DirectoryWorker : DreamWorker
    /// <summary>
    /// Travailleur implémentant le déploiement des répertoires d'un composant
    /// </summary>
    public class DirectoryWorker : BaseIODatasWorker<IDirectoryWorker_Plugin, DirectoryWorker>
    {
        #region public static Guid PluginsGuid
        /// <summary>
        /// Identifiant des plug-ins
        /// </summary>
        public static Guid PluginsGuid { get { return new Guid("{72BB00D0-1769-429b-BE9B-84E0F51FED04}"); } }
        #endregion
        #region public DirectoryWorker(DreamWorkerEngine engine)
        public DirectoryWorker(DreamWorkerEngine engine)
            : base(engine, PluginsGuid)
        {
        }
        #endregion

        #region internalGenerate
        /// <summary>
        /// Adds two flush steps for the deletions this component queued. One is appended to the
        /// component's own flow, with a localized label. The other goes into the engine's
        /// finalizing workflow, named after the component guid.
        /// </summary>
        protected override void internalGenerate_ExecuteComponent(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer componentFlow, PackageComponent component)
        {
            base.internalGenerate_ExecuteComponent(target, ActionId, componentFlow, component);
            componentFlow.Flows.Add(new WorkflowSingleMethod(Engine.InstallerProvider.GlobalizationService.GetStringFmtS("FinalizingComponent", target.GetStandardVerb(ActionId), component.ComponentGuid.ToString()), delegate(WizardPageResult last) { IOFinalizeProcesses(); return last; }));
            target.FinalizingWorkflow.Flows.Add(new WorkflowSingleMethod("FinalizeDirectoryWorker:"+component.ComponentGuid.ToString(), delegate(WizardPageResult last) { IOFinalizeProcesses(); return last; }));
        }

        /// <summary>
        /// Overridden with an empty body, so this worker adds no per-file steps while parsing a
        /// directory.
        /// </summary>
        protected override void Generate_ExecuteComponent_ParseFiles(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer componentFlow, PackageComponent component, IVFSDirectory directory)
        {
        }
        
        protected override void Generate_ExecuteComponent_ParseDirectory_AddFlow(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer componentFlow, PackageComponent component, IVFSDirectory directory, string dir_path)
        {
            base.Generate_ExecuteComponent_ParseDirectory_AddFlow(target, ActionId, componentFlow, component, directory, dir_path);
            // The target name is resolved only for the progress label. A lookup failure is
            // swallowed and leaves it null, and the step is still added. The real target path is
            // resolved again when the step runs.
            string target_dir = null;
            try
            {
                target_dir = target.InstallerProvider.GetDirectoryTargetName(directory);
            }
            catch
            {
            }
            // The delegate captures dir_path, not the directory object. The runtime directory is
            // looked up again from that path at execution time.
            componentFlow.Flows.Add(new WorkflowSingleMethod(target.GetStandardVerb(ActionId) + "Directory:" + directory.FullName, Engine.InstallerProvider.GlobalizationService.GetStringFmtS("StandardIOProgress", target.GetStandardVerb(ActionId), target_dir), delegate(WizardPageResult last) { return this.Action_ExecuteDirectory(target, ActionId, component, dir_path, last); }));
        }
        #endregion
        #region public virtual string Utils_GetDirectoryTargetDir(DreamWorkerEngine target,WorkerActionId ActionId, PackageComponent component, IVFSDirectory runtime_dir)
        /// <summary>
        /// The target name comes from the installer provider. Each plug-in may then rewrite it
        /// through the ref argument, in plug-in order, so every plug-in sees the previous plug-in's
        /// result. The last value wins.
        /// </summary>
        public virtual string Utils_GetDirectoryTargetDir(DreamWorkerEngine target, WorkerActionId ActionId, PackageComponent component, IVFSDirectory runtime_dir)
        {
            string target_path = target.InstallerProvider.GetDirectoryTargetName(runtime_dir);
            Plugins.ExecuteForEachPlugins(delegate(IDirectoryWorker_Plugin actual)
                {
                    actual.Action_ExecuteDirectory_Target(target, ActionId, component, runtime_dir, ref target_path);
                });
            return target_path;
        }
        #endregion
        #region protected virtual WizardPageResult Action_ExecuteDirectory(DreamWorkerEngine target, WorkerActionId ActionId, PackageComponent component, string dir_path, WizardPageResult last)
        /// <summary>
        /// Maps the action to an effective action name: Install becomes "Create" and Uninstall
        /// becomes "UnInstall". The finally block closes the descriptor and runs every plug-in's
        /// End hook even when the action throws, including the NotSupportedException for any other
        /// action.
        /// </summary>
        protected virtual WizardPageResult Action_ExecuteDirectory(DreamWorkerEngine target, WorkerActionId ActionId, PackageComponent component, string dir_path, WizardPageResult last)
        {
            Plugins.ExecuteForEachPlugins(delegate(IDirectoryWorker_Plugin actual)
                {
                    actual.Action_ExecuteDirectory_Begin(target, ActionId, component, dir_path, last);
                });
            // The descriptor is not read here. It is only handed on to plug-in hooks and closed in
            // the finally block.
            ListersComponentFilesDescriptors descriptor = new ListersComponentFilesDescriptors(component);
            try
            {
                IVFSDirectory runtime_dir = component.InternalDirectory.GetDirectory(dir_path, false);
                string target_path = Utils_GetDirectoryTargetDir(target, ActionId, component, runtime_dir);
                switch (ActionId)
                {
                    case WorkerActionId.Install:
                        Action_ExecuteDirectory_Effective(target, descriptor, runtime_dir, target_path, "Create");
                        break;
                    case WorkerActionId.Uninstall:
                        Action_ExecuteDirectory_Effective(target, descriptor, runtime_dir, target_path, "UnInstall");
                        break;
                    #region Default
                    default:
                        // Any action other than Install or Uninstall ends here. The finally block
                        // still runs.
                        throw new NotSupportedException(ActionId.ToString());
                    #endregion
                }
                return last;
            }
            finally
            {
                descriptor.Close();
                Plugins.ExecuteForEachPlugins(delegate(IDirectoryWorker_Plugin actual)
                {
                    actual.Action_ExecuteDirectory_End(target, ActionId, component, dir_path, last);
                });
            }
        }
        #endregion
        /// <summary>
        /// The outcome is decided in two stages. PreParseEffectiveAction yields whether to run and
        /// a lower-case mode, and then each plug-in may veto through the ref flag. When vetoed, the
        /// End hooks are skipped as well.
        /// </summary>
        protected virtual void Action_ExecuteDirectory_Effective(DreamWorkerEngine target, ListersComponentFilesDescriptors descriptor, IVFSDirectory runtime_dir, string target_path, string actionName)
        {
            bool execute;
            string modeAction;
            PreParseEffectiveAction(target, runtime_dir, target_path, actionName, out execute,out modeAction);
            Plugins.ExecuteForEachPlugins(delegate(IDirectoryWorker_Plugin actual)
                {
                    actual.Action_ExecuteDirectory_Effective_Begin(target, descriptor, runtime_dir, target_path, actionName, ref execute);
                });
            if (!execute)
                return;
            // Rollback records live under the runtime directory's metadata, so install and
            // uninstall of the same directory share one record list. Create and delete push
            // records onto its end, and uninstall pops from the end.
            IDataEntry metaEntry = runtime_dir.Meta.Child("RollBackRecords");
            DirectoryInfo dir_info = new DirectoryInfo(target_path);
            switch(modeAction)
            {
                case "none":
                    break;
                case "create":
                    IOWorker_CreateDirectory(runtime_dir, metaEntry, dir_info);
                    break;
                case "delete":
                    IOWorker_DeleteDirectory(metaEntry, dir_info);
                    break;
                case "uninstall":
                    IOWorker_UninstallDirectory(metaEntry, dir_info);
                    break;
                default:
                    // An unrecognized mode throws with the path and the mode in the message,
                    // before the End hooks run.
                    throw new NotSupportedException(string.Format("{0} {1}", target_path, modeAction));
            }
            Plugins.ExecuteForEachPlugins(delegate(IDirectoryWorker_Plugin actual)
            {
                actual.Action_ExecuteDirectory_Effective_End(target, descriptor, runtime_dir, target_path, actionName);
            });
        }

        #region protected virtual void IOWorker_UninstallDirectory(IDataEntry rollBackRecords, DirectoryInfo dir_info)
        /// <summary>
        /// Pops the last rollback record, which belongs to this directory because records are
        /// consumed in reverse order of creation. A true primary field means the directory existed
        /// before install: it is restored with its saved attributes. A false primary field means
        /// install created it: it is queued for deletion, along with any ancestors that install
        /// also created. With no records, only the plug-in hooks run.
        /// </summary>
        protected virtual void IOWorker_UninstallDirectory(IDataEntry rollBackRecords, DirectoryInfo dir_info)
        {
            Plugins.ExecuteForEachPlugins(delegate(IDirectoryWorker_Plugin actual)
            {
                actual.IOWorker_UninstallDirectory(rollBackRecords, dir_info);
            });

            if (rollBackRecords.SequentialChildsCount > 0)
            {
                IDataSequentialChild child = rollBackRecords.SequentialChild(rollBackRecords.SequentialChildsCount - 1);
                // When uninstall rollback is enabled, the current state is captured first, before
                // any change. A directory that exists now is recreated with its present
                // attributes. One that is absent now is deleted again if it has appeared.
                if (Engine.EnableUninstallationRollBack)
                {
                    dir_info.Refresh();
                    if (dir_info.Exists)
                    {
                        FileAttributes att = dir_info.Attributes;
                        Engine.WorkerRollBack.Flows.Add(new WorkflowSingleMethod("RollBackFor_UninstallDirectory:" + dir_info.FullName, Engine.InstallerProvider.GlobalizationService.GetStringFmtS("StandardIOProgress","RollBack", dir_info.FullName), delegate(WizardPageResult last) { try { dir_info.Refresh(); if (!dir_info.Exists) dir_info.Create(); dir_info.Attributes = att; } catch (Exception err) { Utils.TraceException(err, true); } return last; }));
                    }
                    else
                    {
                        Engine.WorkerRollBack.Flows.Add(new WorkflowSingleMethod("RollBackFor_UninstallDirectory:" + dir_info.FullName, Engine.InstallerProvider.GlobalizationService.GetStringFmtS("StandardIOProgress", "RollBack", dir_info.FullName), delegate(WizardPageResult last) { try {dir_info.Refresh(); if (dir_info.Exists){ IODeleteDirectory(dir_info);} } catch (Exception err) { Utils.TraceException(err, true); } return last; }));
                    }
                }
                // Restores a directory that existed before install. The record is removed even if
                // creating it or setting its attributes throws.
                if (DatabaseUtils.SafeGetValue<bool>(child.PrimaryField, false))
                {
                    try
                    {
                        if (!dir_info.Exists)
                            dir_info.Create();
                        dir_info.Attributes = child.SecondaryField.getValue<FileAttributes>();
                    }
                    finally
                    {
                        child.Delete();
                    }
                }
                else
                {
                    // The secondary field tells whether the parent was also missing at install
                    // time, and therefore whether ancestor records follow.
                    bool must_delete_in_parent_directory = child.SecondaryField.getValue<bool>();
                    child.Delete();
                    IODeleteDirectory(dir_info);
                    if (!must_delete_in_parent_directory)
                        return;
                    DirectoryInfo parentDir = dir_info;
                    // Walks upward while the last record is an ancestor record (primary true).
                    // Example: installing C:\A\B\C when only C:\ existed leaves records marker, A,
                    // B, C. Uninstall pops C and then queues B and A as their names match. The
                    // false marker then stops the loop.
                    while ((parentDir.Parent != null)&&((child = rollBackRecords.SequentialChild(rollBackRecords.SequentialChildsCount - 1)).PrimaryField.getValue<bool>() == true))
                    {
                        try
                        {
                            string name = child.SecondaryField.getValue<string>();
                            // A parent is queued for deletion only when its name matches the
                            // record, case-insensitively. The record is dropped either way, and on
                            // a mismatch the walk stays at the same level.
                            if (parentDir.Parent.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                            {
                                parentDir = parentDir.Parent;
                                IODeleteDirectory(parentDir);
                            }
                        }
                        finally
                        {
                            child.Delete();
                        }
                    }
                    try
                    {
                        // Removes the record that ended the loop, which is normally the false
                        // marker written at install.
                        child.Delete();
                    }
                    finally
                    {
                    }
                }
            }
            Plugins.ExecuteForEachPlugins(delegate(IDirectoryWorker_Plugin actual)
            {
                actual.IOWorker_UninstallDirectory_Done(rollBackRecords, dir_info);
            });
        }
        #endregion
        #region protected virtual void IOWorker_DeleteDirectory(IDataEntry rollBackRecords, DirectoryInfo dir_info)
        /// <summary>
        /// The record is appended even when the directory is absent. Only an existing directory
        /// gets its attributes saved, a rollback step that recreates it with those attributes, and
        /// a queued deletion.
        /// </summary>
        protected virtual void IOWorker_DeleteDirectory(IDataEntry rollBackRecords, DirectoryInfo dir_info)
        {
            Plugins.ExecuteForEachPlugins(delegate(IDirectoryWorker_Plugin actual)
            {
                actual.IOWorker_DeleteDirectory(rollBackRecords, dir_info);
            });
            IDataSequentialChild child = rollBackRecords.AddNewSequentialChild();
            if (dir_info.Exists)
            {
                child.PrimaryField.setValue(true);
                FileAttributes oldAttributes = dir_info.Attributes;
                child.SecondaryField.setValue<FileAttributes>(oldAttributes);
                Engine.WorkerRollBack.Flows.Add(new WorkflowSingleMethod("RollBackFor_DeleteDirectory:" + dir_info.FullName, Engine.InstallerProvider.GlobalizationService.GetStringFmtS("StandardIOProgress","RollBack",dir_info.FullName), delegate(WizardPageResult last) { try { dir_info.Refresh(); if (!dir_info.Exists) dir_info.Create(); dir_info.Attributes = oldAttributes; } catch (Exception err) { Utils.TraceException(err, true); } return last; }));
                IODeleteDirectory(dir_info);
            }
            Plugins.ExecuteForEachPlugins(delegate(IDirectoryWorker_Plugin actual)
            {
                actual.IOWorker_DeleteDirectory_Done(rollBackRecords, dir_info);
            });
        }
        #endregion
        protected override void internalGenerate_RollBack(DreamWorkerEngine target, WorkflowSequencer packageFlow)
        {
            base.internalGenerate_RollBack(target, packageFlow);
            // Puts a flush of queued deletions at the head of the rollback flow, ahead of the
            // rollback steps added while the workers ran.
            Engine.WorkerRollBack.Flows.Insert(0, new WorkflowSingleMethod("FinalizeRollBack", delegate(WizardPageResult last) { IOFinalizeProcesses(); return last; }));
        }
        #region protected virtual void IOWorker_CreateDirectory(IVFSDirectory runtime_dir, IDataEntry rollBackRecords, DirectoryInfo dir_info)
        /// <summary>
        /// Appends this directory's rollback record and creates the directory with the runtime
        /// directory's attributes. If the directory was missing, it also writes a false marker and
        /// one record per missing ancestor, so uninstall can remove the whole created chain.
        /// </summary>
        protected virtual void IOWorker_CreateDirectory(IVFSDirectory runtime_dir, IDataEntry rollBackRecords, DirectoryInfo dir_info)
        {
            Plugins.ExecuteForEachPlugins(delegate(IDirectoryWorker_Plugin actual)
            {
                actual.IOWorker_CreateDirectory(runtime_dir, rollBackRecords, dir_info);
            });
            IDataSequentialChild child = rollBackRecords.AddNewSequentialChild();
            // A path being created again is taken off the persisted list of failed deletions.
            // Otherwise a later flush would delete the new directory.
            RemoveUnDeletableDirectoryIfExists((NotCaseSensitiveString)dir_info.FullName);
            if (!(dir_info.Exists))
            {
             
                DirectoryInfo walkDir = dir_info;
                List<WorkflowSingleMethod> reverseWorkflow = new List<WorkflowSingleMethod>();
                // Queues one rollback deletion for each missing level, from the directory up to
                // the first existing ancestor. Example: for C:\A\B with only C:\ present, the list
                // [B, A] is reversed to [A, B] before being appended.
                while ((walkDir != null) && (!walkDir.Exists))
                {
                    string path = walkDir.FullName;
                    RollBack_CreateDirectory_AddDirectory(reverseWorkflow, path);
                    walkDir = walkDir.Parent;
                }
                reverseWorkflow.Reverse();
                Engine.WorkerRollBack.Flows.AddRange(reverseWorkflow.ToArray());
            }
            else
            {
                // For a directory that already exists, rollback only recreates it if needed and
                // restores the attributes it had before install.
                FileAttributes oldAttributes = dir_info.Attributes;
                string path = dir_info.FullName;
                Engine.WorkerRollBack.Flows.Add(new WorkflowSingleMethod("RollBackFor_CreateDirectory:" + dir_info.FullName, Engine.InstallerProvider.GlobalizationService.GetStringFmtS("StandardIOProgress","RollBack", dir_info.FullName), delegate(WizardPageResult last) { try { DirectoryInfo inner_dir_info = new DirectoryInfo(path); if (!inner_dir_info.Exists) inner_dir_info.Create(); inner_dir_info.Attributes = oldAttributes; } catch (Exception err) { Utils.TraceException(err, true); } return last; }));
            }
            // The record format: primary true with the old attributes means the directory
            // pre-existed. Primary false with a bool means install creates it, and the bool tells
            // whether the parent was missing too.
            if (dir_info.Exists)
            {
                child.PrimaryField.setValue(true);
                FileAttributes oldAttributes = dir_info.Attributes;
                child.SecondaryField.setValue<FileAttributes>(oldAttributes);
            }
            else
            {
                child.PrimaryField.setValue(false);
                child.SecondaryField.setValue<bool>((dir_info.Parent != null) && (!dir_info.Parent.Exists));
                DirectoryInfo walk_dirInfo = dir_info;
                if (walk_dirInfo.Parent != null)
                {
                    // The false marker is inserted just before the directory's own record. It is
                    // what stops the ancestor walk at uninstall.
                    rollBackRecords.InsertNewSequentialChild(rollBackRecords.SequentialChildsCount - 1).PrimaryField.setValue(false);
                    // Ancestors are inserted right after the marker, so the nearest parent sits
                    // just before the directory's own record and is read first at uninstall.
                    int ancestorIndex = rollBackRecords.SequentialChildsCount - 1;
                    while (!walk_dirInfo.Parent.Exists)
                    {
                        walk_dirInfo = walk_dirInfo.Parent;
                        if (!walk_dirInfo.Exists)
                        {
                            // Each missing ancestor is stored as primary true plus its bare name.
                            // Uninstall matches that name against the real parent.
                            IDataSequentialChild secondChild = rollBackRecords.InsertNewSequentialChild(ancestorIndex);
                            secondChild.PrimaryField.setValue(true);
                            secondChild.SecondaryField.setValue(walk_dirInfo.Name);
                        }
                    }
                }
            }
            if (!dir_info.Exists)
            {
                dir_info.Create();
                // Mono's setter checks the cached state, which still says missing.
                dir_info.Refresh();
            }
            // Applied on every create, whether the directory was new or already existed.
            dir_info.Attributes = runtime_dir.Attributes;
            Plugins.ExecuteForEachPlugins(delegate(IDirectoryWorker_Plugin actual)
            {
                actual.IOWorker_CreateDirectory_Done(runtime_dir, rollBackRecords, dir_info);
            });
        }
        #region private void RollBack_CreateDirectory_AddDirectory(List<WorkflowSingleMethod> items, string path)
        /// <summary>
        /// The rollback step deletes the path only if it exists at rollback time, and through the
        /// deferred scheduler, not immediately.
        /// </summary>
        private void RollBack_CreateDirectory_AddDirectory(List<WorkflowSingleMethod> items, string path)
        {
            items.Add(new WorkflowSingleMethod("RollBackFor_CreateDirectory:" + path, Engine.InstallerProvider.GlobalizationService.GetStringFmtS("StandardIOProgress", "RollBack", path), delegate(WizardPageResult last) { if (Directory.Exists(path)) IODeleteDirectory(new DirectoryInfo(path)); return last; }));
        }
        #endregion
        #endregion

        #region protected virtual NotCaseSensitiveString[] UnDeletableDirectories
        /// <summary>
        /// The getter returns a copy of the in-memory cache, loading it on first use. The setter
        /// writes straight to the package entry.
        /// </summary>
        protected virtual NotCaseSensitiveString[] UnDeletableDirectories
        {
            get
            {
                EnsureLoadUnDeletableDirectoriesCache();
                return unDeletableDirectoriesCache.ToArray();
            }
            set
            {
                StoreUnDeletableDirectories(value);
            }
        }

        #region protected virtual void EnsureLoadUnDeletableDirectoriesCache()
        /// <summary>
        /// Assure que les directoryInfos sont chargé en mémoire
        /// </summary>
        protected virtual void EnsureLoadUnDeletableDirectoriesCache()
        {
            if (!loaded)
                LoadUnDeletableDirectories(true);
        }
        #endregion

        #region protected virtual void RemoveUnDeletableDirectoryIfExists(NotCaseSensitiveString path)
        /// <summary>
        /// Comparison uses NotCaseSensitiveString, so the match follows that type's equality. On a
        /// match, the cache entry is removed and the whole list is rewritten to the package.
        /// </summary>
        protected virtual void RemoveUnDeletableDirectoryIfExists(NotCaseSensitiveString path)
        {
            EnsureLoadUnDeletableDirectoriesCache();
            if (unDeletableDirectoriesCache.Contains(path))
            {
                unDeletableDirectoriesCache.Remove(path);
                StoreUnDeletableDirectories(unDeletableDirectoriesCache.ToArray());
            }
        }
        #endregion
        #region protected virtual void StoreUnDeletableDirectories(NotCaseSensitiveString[] value)
        /// <summary>
        /// Clears every field of the package's "UnDeletableDirectories" entry, then writes one
        /// field per path, named by its index ("0", "1", ...). An empty array leaves the entry with
        /// no fields.
        /// </summary>
        protected virtual void StoreUnDeletableDirectories(NotCaseSensitiveString[] value)
        {
                    IDataEntry layout = Engine.Package.AdditionnalsEntry.Child("UnDeletableDirectories");
                    layout.ClearFields();
                    for(int i=0;i<value.Length;i++)
                    {
                        layout[i.ToString()].Value = (string)(value[i]);
                    }
        }
        #endregion
        #region protected virtual void LoadUnDeletableDirectories(bool force)
        /// <summary>
        /// With force set, the cache is rebuilt even if already loaded. Every field of the entry is
        /// read, whatever its name, and the loaded flag is set at the end.
        /// </summary>
        protected virtual void LoadUnDeletableDirectories(bool force)
        {
            if ((!force) && (loaded))
                return;
            unDeletableDirectoriesCache.Clear();
            IDataEntry layout = Engine.Package.AdditionnalsEntry.Child("UnDeletableDirectories");
            string fieldName;
            foreach (string i in layout.FieldNames)
            {
                fieldName = i;
                unDeletableDirectoriesCache.Add((NotCaseSensitiveString)layout[fieldName].Value);
            }
            loaded = true;
        }
        #endregion
        /// <summary>
        /// In-memory copy of the persisted paths whose deletion failed. It is filled lazily by
        /// LoadUnDeletableDirectories.
        /// </summary>
        protected List<NotCaseSensitiveString> unDeletableDirectoriesCache = new List<NotCaseSensitiveString>(); 
        private bool loaded = false;
        #endregion
        #region protected virtual List<IODirectoryInfoContainer> DirectoryDeletionSheduler
        /// <summary>
        /// Deletions queued by IODeleteDirectory, waiting for the next IOFinalizeProcesses. Entries
        /// that failed to delete stay here after a flush.
        /// </summary>
        protected virtual List<IODirectoryInfoContainer> DirectoryDeletionSheduler { get { return directoryDeletionSheduler; } }
        private List<IODirectoryInfoContainer> directoryDeletionSheduler = new List<IODirectoryInfoContainer>();
        #endregion
        #region protected virtual void IODeleteDirectory(DirectoryInfo dir_info)
        /// <summary>
        /// Only queues the directory. Nothing is removed from disk until IOFinalizeProcesses runs.
        /// </summary>
        protected virtual void IODeleteDirectory(DirectoryInfo dir_info)
        {
            DirectoryDeletionSheduler.Add(new IODirectoryInfoContainer(dir_info));
        }
        #endregion
        #region protected virtual object Sync {get{return sync;}}
        private object sync = new object();
        protected virtual object Sync { get { return sync; } }
        #endregion
        #region protected virtual void IOFinalizeProcesses()
        /// <summary>
        /// Under the lock, merges the persisted failed paths into the queue, skipping entries equal
        /// by full path. It then clears the stored list and orders the queue deepest path first.
        /// Each queued directory that still exists is deleted, and the queue empties even when a
        /// delete throws. Paths whose delete returned false are persisted again and left queued for
        /// the next flush.
        /// </summary>
        protected virtual void IOFinalizeProcesses()
        {
            lock (Sync)
            {
                NotCaseSensitiveString[] pendings = this.UnDeletableDirectories;
                foreach (string pend in pendings)
                {
                    IODirectoryInfoContainer container = new IODirectoryInfoContainer(new DirectoryInfo(pend));
                    if (!DirectoryDeletionSheduler.Contains(container))
                        DirectoryDeletionSheduler.Add(container);
                }
                this.StoreUnDeletableDirectories(new NotCaseSensitiveString[0]);
                // Sort orders by path depth ascending, and Reverse makes it deepest first. For
                // example, C:\A\B (3 segments) is deleted before C:\A (2 segments), so children go
                // before their parents.
                DirectoryDeletionSheduler.Sort();
                DirectoryDeletionSheduler.Reverse();
                List<IODirectoryInfoContainer> failures = new List<IODirectoryInfoContainer>();
                List<NotCaseSensitiveString> failureDir = new List<NotCaseSensitiveString>();
                while (DirectoryDeletionSheduler.Count > 0)
                {
                    try
                    {
                        DirectoryInfo dir = DirectoryDeletionSheduler[0].Value;
                        // Refresh is needed because a DirectoryInfo caches its Exists state from
                        // when it was captured.
                        dir.Refresh();
                        if (dir.Exists)
                        {
                            if (!IOProcessor.DeleteDirectory(dir))
                            {
                                if (!failures.Contains(DirectoryDeletionSheduler[0]))
                                    failures.Add(DirectoryDeletionSheduler[0]);
                                if (!failureDir.Contains((NotCaseSensitiveString)DirectoryDeletionSheduler[0].Value.FullName))
                                    failureDir.Add((NotCaseSensitiveString)DirectoryDeletionSheduler[0].Value.FullName);
                            }
                        }
                    }
                    finally
                    {
                        DirectoryDeletionSheduler.RemoveAt(0);
                    }
                }
                this.StoreUnDeletableDirectories(failureDir.ToArray());
                DirectoryDeletionSheduler.AddRange(failures.ToArray());
            }
        }
        #endregion

        #region public class IODirectoryInfoContainer : SimpleClassWrapper<DirectoryInfo>
        /// <summary>
        /// Wraps a DirectoryInfo so the deletion queue can be sorted by depth and searched by path.
        /// </summary>
        public class IODirectoryInfoContainer : SimpleClassWrapper<DirectoryInfo>
        {
            #region public IODirectoryInfoContainer(DirectoryInfo value) : base(value)
            public IODirectoryInfoContainer(DirectoryInfo value)
                : base(value)
            {
            }
            #endregion
            public override string ToString()
            {
                return this.Value != null ? this.Value.ToString() : "?null?";
            }
            #region protected override int InternalCompare(DirectoryInfo Value, DirectoryInfo other)
            /// <summary>
            /// Orders by the number of segments after splitting the full path on the platform
            /// separator. A null value sorts before any directory.
            /// </summary>
            protected override int InternalCompare(DirectoryInfo Value, DirectoryInfo other)
            {
                if (Value == null)
                {
                    if (other == null)
                        return 0;
                    return -1;
                }
                else
                {
                    if (other == null)
                        return 1;
                    return Value.FullName.Split(Path.DirectorySeparatorChar).Length.CompareTo(other.FullName.Split(Path.DirectorySeparatorChar).Length);
                }
            }
            #endregion
            #region protected override bool InternalEquals(DirectoryInfo Value, DirectoryInfo other)
            /// <summary>
            /// Two containers are equal when their full paths match case-insensitively, or when
            /// both are null. Contains relies on this to avoid queuing a path twice.
            /// </summary>
            protected override bool InternalEquals(DirectoryInfo Value, DirectoryInfo other)
            {
                if (Value == null)
                    return other == null;
                else
                {
                    if (other == null)
                        return false;
                    else
                        return Value.FullName.Equals(other.FullName, StringComparison.OrdinalIgnoreCase);
                }
            }
            #endregion
        }
        #endregion

        #region Utils

        #region public override int GetRollBackActionPriority(DreamWorkerEngine target)
        public override int GetRollBackActionPriority(DreamWorkerEngine target)
        {
            return StandardWorkersPriorities.DirectoryWorker_RollBack;
        }
        #endregion
        #region public override int GetActionPriority(DreamWorkerEngine target, WorkerActionId ActionId)
        /// <summary>
        /// Only Install and Uninstall have a priority. Any other action throws, as in
        /// Action_ExecuteDirectory.
        /// </summary>
        public override int GetActionPriority(DreamWorkerEngine target, WorkerActionId ActionId)
        {
            switch (ActionId)
            {
                case WorkerActionId.Install:
                    return StandardWorkersPriorities.DirectoryWorker_Install;
                case WorkerActionId.Uninstall:
                    return StandardWorkersPriorities.DirectoryWorker_Uninstall;
                default:
                    throw new NotSupportedException();
            }
        }
        #endregion
        #endregion
    }
    #endregion
}
