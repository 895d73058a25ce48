/*
 * Turns the registry tree stored in a package component's "Registry" data entry into workflow
 * steps that write to or remove from the Windows registry, and records how to undo each change.
 * For each component the tree is opened as a VFS image and enumerated: directories stand for
 * registry keys and files for named values, and each accepted element yields one
 * WorkflowSingleMethod on the component flow. When that step runs, it opens the hive named by an
 * ancestor directory and checks the element's creation mode and whether the key or value exists
 * now. It then creates, deletes or uninstalls that key or value. Create and delete append a
 * rollback record to the element's "RollBackRecords" meta entry and queue an undo step on a
 * sequencer that joins Engine.WorkerRollBack; uninstall consumes the latest record.
 */
using System;
using System.Collections.Generic;
using DaldeVia.Deployment.Wizards.Workflow;
using DaldeVia.Deployment.Wizards;

using DaldeVia.Deployment.Package;

using DaldeVia.IO.Utils.VFS;
using Microsoft.Win32;
using DaldeVia.Data;
using DaldeVia.Data.Models;
using System.Windows.Forms;
using DaldeVia.Deployment.RegistryApis;
using DaldeVia.Deployment.Helpers;
using DaldeVia.Extentions;
using DaldeVia.IO.Utils;

namespace DaldeVia.Deployment.Installers.DreamWorker.Workers.Registry
{
    /// <summary>
    /// The worker keeps no fields of its own; the state shared between a create and a later
    /// uninstall is the "RollBackRecords" entry in each element's meta data. Steps are built during
    /// generation, but the registry is only touched when those steps run.
    /// </summary>
    public class RegistryWorker:BaseConditionalCapableWorker<IBaseIODatasWorker_Plugin<RegistryWorker>,RegistryWorker>
    {
        /// <summary>Get the PluginsGuid of this instance</summary>
        public static Guid PluginsGuid { get { return new Guid("{EB0D5893-9148-43ce-B4FE-207F04F73018}"); } }
        /// <summary>Create a new instance of 'RegistryWorker' to work with the target 'DreamWorkerEngine'</summary>
        /// <param name="engine">The Main Engine.</param>
        public RegistryWorker(DreamWorkerEngine engine) : base(engine, PluginsGuid) { }

        /// <summary>
        /// Get the priority of this thread call.
        /// </summary>
        /// <param name="target">The Main Engine.</param>
        /// <param name="ActionId"></param>
        /// <returns>An integer priority.</returns>
        public override int GetActionPriority(DreamWorkerEngine target, WorkerActionId ActionId)
        {
            // Only Install and Uninstall have a priority; any other action id throws, matching the
            // actions Generate_ExecuteComponent_EnumerateRegistry and DefaultActionName accept.
            switch (ActionId)
            {
                case WorkerActionId.Install:
                    return StandardWorkersPriorities.RegistryWorker_Install;
                case WorkerActionId.Uninstall:
                    return StandardWorkersPriorities.RegistryWorker_Uninstall;
                default:
                    throw new NotSupportedException(ActionId.ToString());
            }
        }
        /// <summary>
        /// Get the priority of the RollBackAction of this engine.
        /// </summary>
        /// <param name="target">The Main Engine.</param>
        /// <returns>An Integer Priority</returns>
        public override int GetRollBackActionPriority(DreamWorkerEngine target)
        {
            // Rollback uses one priority whatever action queued it.
            return StandardWorkersPriorities.RegistryWorker_RollBack;
        }



        #region InstallerProvider
        /// <summary>Gets the provider parent of this worker.</summary>
        public virtual PackageInstallerProvider InstallerProvider { get { return Engine.InstallerProvider; } }
        #endregion

        #region RegistryCreationMode
        /// <summary>Determines how to create a given registry key.</summary>
        /// <param name="obj">Tue target VFS element object.</param>
        /// <returns>The RegistryKeyCreationMode to process.</returns>
        public virtual RegistryKeyCreationMode GetCreationMode(IVFSElement obj)
        {
            // An element with no "CMode" meta field counts as a placeholder, which
            // Generate_Level1_Element_SubExecute lets through for keys but skips for values.
            if (!obj.Meta.FieldExists("CMode")) return RegistryKeyCreationMode.PlaceHolder;
            // If the stored field cannot be read as the enum, the enum's default value is returned
            // instead of throwing.
            return obj.Meta["CMode"].SafeGetValue<RegistryKeyCreationMode>(default(RegistryKeyCreationMode));
        }
        #endregion

        #region internalGenerate_ExecuteComponent
        /// <summary>
        /// The main method hook to generate workflows.
        /// </summary>
        /// <param name="target">The main managing engine of this worker.</param>
        /// <param name="ActionId">The queried installation phase defined by this worker.</param>
        /// <param name="componentFlow">The main flow of this worker for the . This object can be a valid object or null.</param>
        /// <param name="component">The running component.</param>
        protected override void internalGenerate_ExecuteComponent(DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer componentFlow, PackageComponent component)
        {
            // The base generation runs first; registry steps are added only when the component's
            // elements key has a "Registry" child, otherwise this override adds nothing.
            base.internalGenerate_ExecuteComponent(target, ActionId, componentFlow, component);
            IDataEntry elkey = null;
            if (component.ElementsKey.ChildExists("Registry")) elkey = component.ElementsKey.Child("Registry");
            if (elkey != null)
            {
                StdVFSIOImage tbase = null;
                bool openok = false;
                IVFSDirectory RootDir = null;
                try
                {
                    // The image reads the registry tree from the component's data entry; a failure
                    // to build it propagates to the caller.
                    tbase = new StdVFSIOImage(elkey);
                    RootDir = tbase.RootDrive;
                    // With this false, closing the image leaves its owned database open.
                    tbase.CloseOwnedDatabaseOnClose = false;
                    openok = true;
                }
                catch
                {
                    throw;
                }
                if (openok)
                {
                    // Enumeration starts at the image's root drive and walks the keys and values
                    // below it.
                    Generate_ExecuteComponent_EnumerateRegistry(target,
                        ActionId, componentFlow, component,
                        RootDir, tbase);
                }
            }
        }
        /// <summary>
        /// Load a Root Key Directory occording to a parent directory.
        /// </summary>
        /// <param name="parent_tree"></param>
        /// <param name="obj"></param>
        protected virtual void LoadRootKey(IVFSDirectory[] parent_tree, IVFSElement obj, ref bool do_process_files, ref bool do_process_dirs, out IVFSDirectory rootKey)
        {
            #region rootKey = null;
            // rootKey stays null when the element is ignored or parent_tree is too short; both
            // callers in this class discard it anyway.
            rootKey = null;
            #endregion
            // When the caller has already turned off both kinds of processing there is nothing to
            // decide, and the flags stay as they are.
            if (do_process_dirs || do_process_files)
            {
                bool ignored = false;
                // IgnoreElement is consulted only when "CMode" exists, because it would report
                // true for an element without the field; such elements are therefore never ignored
                // here and are later treated as placeholders.
                if (obj.Meta.FieldExists("CMode"))
                {
                    if (IgnoreElement(obj))
                    {
                        ignored = true;
                        // Clearing both flags stops the caller from generating a step for this
                        // element; for directories the flags also go back to the enumerator
                        // through HandleDirectory's out parameters.
                        do_process_dirs = do_process_files = false;
                    }
                }
                if (ignored)
                {
                }
                else
                {
                    // The entry second from the end of parent_tree is taken as the root key; with
                    // two or fewer entries none is chosen.
                    if (parent_tree.Length > 2) // Registry Root
                    {
                        rootKey = parent_tree[parent_tree.Length - 2];
                    }
                }
            }
        }
        /// <summary>
        /// Analizes if the elemet should be ignored or processed when enumerating.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        protected virtual bool IgnoreElement(IVFSElement obj)
        {
            // LoadRootKey, the only caller here, checks for "CMode" first, so this branch is not
            // reached from it.
            if (!obj.Meta.FieldExists("CMode")) return true;
            switch (GetCreationMode(obj))
            {
                // A placeholder keeps keys, so the key itself is still processed, but ignores
                // values.
                case RegistryKeyCreationMode.PlaceHolder:
                    if (obj is IVFSDirectory) return false;
                    return true;
                // The three creating modes are all processed; the existence check that tells them
                // apart happens at run time in Generate_Level1_Element_SubExecute.
                case RegistryKeyCreationMode.CreateAlways:
                    return false;
                case RegistryKeyCreationMode.CreateIfNotExists:
                    return false;
                case RegistryKeyCreationMode.OverwriteOnlyIfExists:
                    return false;
                // Never drops the element; Generate_Level1_Element also returns early for Never as
                // a second check.
                case RegistryKeyCreationMode.Never:
                    return true;
                // Mode values outside the enum members are processed;
                // Generate_Level1_Element_SubExecute then matches no case and does nothing for
                // them.
                default:
                    #region return false;
                    return false;
                    #endregion
            }
        }
        /// <summary>
        /// Loads a Root Key directory for the given element.
        /// </summary>
        /// <param name="obj">The object running.</param>
        /// <param name="do_process_files">Should process files?</param>
        /// <param name="do_process_dirs">Should process directories?</param>
        protected virtual void Level0_LoadRootKey(IVFSDirectory[] parent_tree, IVFSDirectory obj, out bool do_process_files, out bool do_process_dirs)
        {
            // Both flags start true so LoadRootKey can only turn them off; the chosen root key is
            // discarded because Generate_ExecuteComponent_EnumerateRegistry_Level0Key picks its
            // own entry from parent_tree.
            do_process_dirs = do_process_files = true;
            IVFSDirectory RootDirObj;
            LoadRootKey(parent_tree, obj, ref do_process_files, ref do_process_dirs, out RootDirObj);
        }
        /// <summary>
        /// Enumerates the ShieldRegistry to generate the flow methods.
        /// </summary>
        /// <param name="target"></param>
        /// <param name="ActionId"></param>
        /// <param name="componentFlow"></param>
        /// <param name="component"></param>
        /// <param name="RootDir"></param>
        /// <param name="image"></param>
        protected virtual void Generate_ExecuteComponent_EnumerateRegistry(DreamWorkerEngine target,
            WorkerActionId ActionId, WorkflowSequencer componentFlow, PackageComponent component,
            IVFSDirectory RootDir, StdVFSIOImage image)
        {
            // Checked once up front so a wrong action id fails before any enumeration or workflow
            // step is created.
            switch (ActionId)
            {
                case WorkerActionId.Install:
                case WorkerActionId.Uninstall:
                    // correct call.
                    break;
                default:
                    // unsupported.
                    throw new NotSupportedException(ActionId.ToString());
            }

            // The three callbacks capture target, ActionId, componentFlow and component, so every
            // step generated during enumeration lands on the same component flow.
            BaseVFSProcessorHandler handler = new BaseVFSProcessorHandler();
            // On install a key's step is generated when its directory is entered, so a parent
            // key's step comes before those of its subkeys and values.
            handler.HandleDirectory +=
            delegate(IVFSDirectory[] parent_tree, IVFSDirectory obj, out bool do_process_files, out bool do_process_dirs)
            {
                // Runs for every action because it sets the out flags the enumerator receives,
                // even on uninstall where no step is generated at this point.
                Level0_LoadRootKey(parent_tree, obj, out do_process_files, out do_process_dirs);
                if (ActionId == WorkerActionId.Install)
                {
                    Generate_ExecuteComponent_EnumerateRegistry_Level0Key(target,
                        ActionId, componentFlow, component,
                        parent_tree, obj, do_process_files, do_process_dirs);
                }
            };
            // Values are handled the same way for install and uninstall; the action only changes
            // which operation their step performs later.
            handler.HandleFile += 
            delegate(IVFSDirectory[] parent_tree, IVFSFile obj) {
                    Generate_ExecuteComponent_EnumerateRegistry_Level0File(target,
                        ActionId, componentFlow, component,
                        parent_tree, obj);
            };
            // On uninstall a key's step is generated when leaving its directory, so the steps for
            // its subkeys and values come first on the component flow. The flags are computed
            // again here because the ones set on entering are not kept.
            handler.HandleLeaveDirectory +=
            delegate(IVFSDirectory[] parent_tree, IVFSDirectory obj)
            {
                if (ActionId == WorkerActionId.Uninstall)
                {
                    bool do_process_files = true;
                    bool do_process_dirs = true;
                    Level0_LoadRootKey(parent_tree, obj, out do_process_files, out do_process_dirs);
                    Generate_ExecuteComponent_EnumerateRegistry_Level0Key(target,
                               ActionId, componentFlow, component,
                               parent_tree, obj, do_process_files, do_process_dirs);
                }
            };
            // Enumeration only queues WorkflowSingleMethod steps; no registry access happens until
            // componentFlow runs.
            image.DoEnumerateProcess(handler, RootDir);
        }
        /// <summary>
        /// Instructs what to do a file element when enumerating.
        /// </summary>
        /// <param name="target"></param>
        /// <param name="ActionId"></param>
        /// <param name="obj"></param>
        protected virtual void Generate_ExecuteComponent_EnumerateRegistry_Level0File(DreamWorkerEngine target,
            WorkerActionId ActionId, WorkflowSequencer componentFlow, PackageComponent component,
            IVFSDirectory[] parent_tree, IVFSFile obj)
        {
            // Flags start true and LoadRootKey clears both when the value's creation mode says to
            // ignore it, such as a value with CMode PlaceHolder or Never.
            IVFSDirectory RootDirObj;
            bool do_process_dirs = true;
            bool do_process_files = true;
            LoadRootKey(parent_tree, obj, ref do_process_files, ref do_process_dirs, out RootDirObj);
            if (do_process_files || do_process_dirs)
            {
                // With fewer than two entries in parent_tree there is no entry to take as the root
                // key, and no step is generated.
                if (parent_tree.Length > 1)
                {
                    // This entry becomes rootKey in Generate_Level1_Element: its Name picks the
                    // hive and the key path is built relative to it.
                    IVFSDirectory subKeyParent = parent_tree[parent_tree.Length - 2];
                    Generate_Level1_Element(
                        component, target, ActionId, componentFlow, subKeyParent,
                        obj);
                }
            }
        }
        /// <summary>
        /// Instructs what to do a directory element when enumerating.
        /// </summary>
        /// <param name="target"></param>
        /// <param name="ActionId"></param>
        /// <param name="obj"></param>
        /// <param name="do_process_files"></param>
        /// <param name="do_process_dirs"></param>
        protected virtual void Generate_ExecuteComponent_EnumerateRegistry_Level0Key(DreamWorkerEngine target,
            WorkerActionId ActionId, WorkflowSequencer componentFlow, PackageComponent component,
            IVFSDirectory[] parent_tree, IVFSDirectory obj, bool do_process_files, bool do_process_dirs)
        {
            // The flags come from Level0_LoadRootKey; both false means the key was ignored, so no
            // step is generated.
            if (do_process_files || do_process_dirs)
            {
                if (parent_tree.Length > 1)
                {
                    // Same selection as for values: the entry second from the end of parent_tree
                    // is the root whose Name picks the hive.
                    IVFSDirectory subKeyParent = parent_tree[parent_tree.Length - 2];
                    Generate_Level1_Element(
                        component, target, ActionId, componentFlow, subKeyParent, obj);
                }
            }
        }
        #endregion

        #region Level2

        /// <summary>
        /// Pre parses the effective action for conditional parameters.
        /// </summary>
        /// <param name="target">The DreamWorkerEngine</param>
        /// <param name="elem">The VFSElement</param>
        /// <param name="target_path">The Environment Target Path</param>
        /// <param name="ActionCondition">The result storable action.</param>
        protected override bool PreParseEffectiveAction_InvokeConditionMethod(DreamWorkerEngine target, IVFSElement elem, string target_path, StorableMethodRef ActionCondition)
        {
            // The condition receives only the engine and the element; target_path is not passed
            // on. Its result must be a boxed bool, otherwise the cast throws.
            return (bool)ActionCondition.Invoke(target, elem);
        }
        /// <summary>
        /// Gets the default action name of this worker when no Action meta field is found in the component packages.
        /// </summary>
        /// <param name="ActionId"></param>
        /// <returns></returns>
        protected virtual string DefaultActionName(WorkerActionId ActionId)
        {
            // These names must match the cases in Generate_Level2_Directory and
            // Generate_Level2_File; an action name matching none of them produces a step that does
            // nothing.
            switch (ActionId)
            {
                case WorkerActionId.Install:
                    return "create";
                case WorkerActionId.Uninstall:
                    return "uninstall";
                default:
                    throw new NotSupportedException(ActionId.ToString());
            }
        }
        /// <summary>
        /// Determines what to do at Level 2
        /// </summary>
        /// <param name="target"></param>
        /// <param name="ActionId"></param>
        /// <param name="obj"></param>
        protected virtual void Generate_Level1_Element(
            PackageComponent component, DreamWorkerEngine target, WorkerActionId ActionId, WorkflowSequencer componentFlow, 
            IVFSDirectory rootKey, IVFSElement obj)
        {
            // realAction may differ from this default; when doIt comes back false no step is
            // generated for the element.
            string actionDefault = DefaultActionName(ActionId);
            
            string realAction; bool doIt;
            PreParseEffectiveAction(target, obj, null, actionDefault, out doIt, out realAction);
            if (!doIt) return;
            

            

            // RootName is resolved to a hive only when the step runs, by
            // RegistryUtils.RetrieveRootKey.
            string RootName = rootKey.Name;
            // A value's key is its parent directory's path relative to rootKey, while a key uses
            // its own path, so a value and the directory holding it resolve to the same KeyName.
            string KeyName = 
                (obj is IVFSFile) ? obj.ParentElement.FullNameFrom(rootKey, false) :
                obj.FullNameFrom(rootKey, false); 
            // An empty or null key name produces no step.
            if (KeyName == "" || KeyName == null) return;

            RegistryKeyCreationMode cmode = GetCreationMode(obj);
            // Never is checked here as well as in IgnoreElement, since the creation mode is read
            // again for each element.
            if (cmode == RegistryKeyCreationMode.Never) return;
            IVFSFile file = obj as IVFSFile;
            IVFSDirectory dir = obj as IVFSDirectory;
            WorkflowSingleMethod method = null;
            // The delegate runs later, when componentFlow executes; RootName, KeyName, cmode,
            // realAction, file and dir are captured now.
            method = new WorkflowSingleMethod("", delegate(WizardPageResult last)
            {
                // A fresh rollback sequencer per step collects this element's undo actions. It is
                // added to Engine.WorkerRollBack in the finally below even when the hive is not
                // found or a registry call throws, so undo steps queued before a failure are kept.
                WorkflowSequencer rollBackWorkflow = new WorkflowSequencer("", Engine.WorkerRollBack);
                try
                {
                    RegistryKey RegRootKey = RegistryUtils.RetrieveRootKey(RootName);
                    // An unknown hive name skips the element and passes the previous page result
                    // on unchanged.
                    if (RegRootKey == null) return last;
                    try
                    {
                        // Rollback records live in the element's own meta data, so the records
                        // written by create are the ones uninstall reads.
                        IDataEntry rollBackRecords = obj.Meta.Child("RollBackRecords");
                        
                        if (file == null && dir == null)
                            throw new NotSupportedException(obj.GetType().FullName); // Invalid Branch.

                        Generate_Level1_Element_SubExecute(
                            component, target, componentFlow, obj, realAction, KeyName, cmode,
                            method, rollBackWorkflow, RegRootKey, rollBackRecords, file, dir);
                    }
                    finally
                    {
                        // The root key handle is closed once the sub-steps finish or throw.
                        RegRootKey.Close();
                    }
                }
                finally
                {
                    Engine.WorkerRollBack.Flows.Add(rollBackWorkflow);
                }
                return last;
            });

            // The step is queued now; Title and Description are filled in afterwards on the same
            // object.
            componentFlow.Flows.Add(method);


            if (dir != null)
            {
                // Titles use the default action name, not realAction, so they show "create" or
                // "uninstall" even when the effective action differs.
                method.Title = "ExecuteForRegistryKey-" + actionDefault + ":" + RootName + @"\" + KeyName;
                method.Description =
                    Engine.InstallerProvider.GlobalizationService.GetStringFmtS("StandardIOProgress",
                        target.GetStandardVerb(ActionId), RootName + @"\" + KeyName);
            }
            else if (file != null)
            {
                // Value steps append ", " and the value name to the key path in both the title and
                // the progress text.
                method.Title = "ExecuteForRegistryValue-" + actionDefault + ":" + RootName + @"\" + KeyName + " , " + file.Name;
                method.Description =
                    Engine.InstallerProvider.GlobalizationService.GetStringFmtS("StandardIOProgress",
                        target.GetStandardVerb(ActionId),
                        RootName + @"\" + KeyName + " , " + file.Name);
            }
        }

        /// <summary>
        /// Decides at run time, from the creation mode and whether the key or value exists now,
        /// whether the chosen action is carried out. Example: CreateIfNotExists on install with the
        /// value already present does nothing, while the same element on uninstall always proceeds
        /// so its install record is consumed.
        /// </summary>
        protected virtual void Generate_Level1_Element_SubExecute(
            PackageComponent component, DreamWorkerEngine target, WorkflowSequencer componentFlow,
            IVFSElement obj, string realAction, string KeyName, RegistryKeyCreationMode cmode,
            WorkflowSingleMethod method, WorkflowSequencer rollBackWorkflow, RegistryKey RegRootKey,
            IDataEntry rollBackRecords, IVFSFile file, IVFSDirectory dir)
        {
            bool exists = false;
            // For a value, existence means the named value exists under KeyName; for a key, that
            // KeyName itself exists.
            if (file != null) exists = RegistryUtils.RegistryValueExists(RegRootKey, KeyName, file.Name);
            else exists = RegistryUtils.RegistryKeyExists(RegRootKey, KeyName);
            switch (cmode)
            {
                // Every case that proceeds ends up here, so values always go to
                // Generate_Level2_File and keys to Generate_Level2_Directory.
                case RegistryKeyCreationMode.CreateAlways:
                    if (file!=null) Generate_Level2_File(
                            component, target, method, rollBackWorkflow, rollBackRecords,
                            realAction, componentFlow, RegRootKey,
                            KeyName, file);
                    else if (dir !=null) Generate_Level2_Directory(
                            component, target, method, rollBackWorkflow, rollBackRecords,
                            realAction, componentFlow, RegRootKey,
                            KeyName, dir);
                    else throw new NotSupportedException(obj.GetType().FullName); // Invalid Branch
                    break;
                case RegistryKeyCreationMode.CreateIfNotExists:
                    // CreateIfNotExists falls through to the full create path only when the target
                    // is absent, or on uninstall, where the records of the install decide. The same
                    // goes for OverwriteOnlyIfExists when it is present.
                    if (!exists || realAction == "uninstall") goto case RegistryKeyCreationMode.CreateAlways;
                    break;
                case RegistryKeyCreationMode.OverwriteOnlyIfExists:
                    // OverwriteOnlyIfExists applies the action only to a key or value already
                    // present, on install and uninstall alike.
                    if (exists) goto case RegistryKeyCreationMode.CreateAlways;
                    break;
                // A placeholder value does nothing; a placeholder key takes the full path, where
                // MiniAtom_Registry_AssignValue writes null instead of any "Value" field.
                case RegistryKeyCreationMode.PlaceHolder:
                    if (file != null)
                    {
                        break;
                    }
                    goto case RegistryKeyCreationMode.CreateAlways;
            }
        }

        protected virtual void Generate_Level2_Directory(PackageComponent component,
            DreamWorkerEngine target, WorkflowSingleMethod currentMethod, WorkflowSequencer rollBackSequencer, IDataEntry rollBackRecords,
            string action, WorkflowSequencer componentFlow, RegistryKey RegRootKey, string KeyName, IVFSDirectory dir)
        {
            // Any action name other than the three handled ones, including "none", leaves the key
            // untouched.
            switch (action)
            {
                case "none":
                    return;
                case "create":
                    // Create records a rollback, writes the key's default value and queues an undo
                    // step.
                    Executor_Level3_CreateRegistryKey(component, target, rollBackSequencer, rollBackRecords, componentFlow, RegRootKey, KeyName, dir);
                    break;
                case "delete":
                    // Delete acts only if the key exists.
                    Executor_Level3_DeleteRegistryKey(component, target, rollBackSequencer, rollBackRecords, componentFlow, RegRootKey, KeyName, dir);
                    break;
                case "uninstall":
                    // Uninstall reverses the most recent record kept for this key.
                    Executor_Level3_UninstallRegistryKey(component, target, rollBackSequencer, rollBackRecords, componentFlow, RegRootKey, KeyName, dir);
                    break;
                default:
                    break;
            }
        }
        protected virtual void Generate_Level2_File(PackageComponent component,
            DreamWorkerEngine target, WorkflowSingleMethod currentMethod, WorkflowSequencer rollBackSequencer, IDataEntry rollBackRecords,
            string action, WorkflowSequencer componentFlow, RegistryKey RegRootKey, string KeyName, IVFSFile file)
        {
            // Same dispatch as for keys, but each branch works on the value named file.Name under
            // KeyName.
            switch (action)
            {
                case "none":
                    return;
                case "create":
                    Executor_Level3_CreateRegistryValue(component, target, rollBackSequencer, rollBackRecords, componentFlow, RegRootKey, KeyName, file);
                    break;
                case "delete":
                    Executor_Level3_DeleteRegistryValue(component, target, rollBackSequencer, rollBackRecords, componentFlow, RegRootKey, KeyName, file);
                    break;
                case "uninstall":
                    Executor_Level3_UninstallRegistryValue(component, target, rollBackSequencer, rollBackRecords, componentFlow, RegRootKey, KeyName, file);
                    break;
                default:
                    break;
            }        
        }
        #endregion

        #region Executor Level3
        /// <summary>
        /// Runs inside the generated step, so the registry change happens at once and only its undo
        /// is deferred.
        /// </summary>
        protected virtual void Executor_Level3_CreateRegistryKey(PackageComponent component, DreamWorkerEngine target, WorkflowSequencer rollBackWorkflow, IDataEntry rollBackRecords, WorkflowSequencer componentFlow, RegistryKey RegRootKey, string KeyName, IVFSDirectory dir)
        {
            // A record is appended on every create: PrimaryField says whether the key existed
            // before and SecondaryField holds its previous default value. Uninstall reads the last
            // record, so repeated creates stack records in order.
            IDataSequentialChild r_back = rollBackRecords.AddNewSequentialChild();
            bool haveRollBack = false;
            
            // For a key, only the default value (empty value name) is saved and later restored;
            // its other values are not part of the record.
            if (RegistryUtils.RegistryKeyExists(RegRootKey, KeyName))
            {
                haveRollBack = true;
                r_back.PrimaryField.setValue<bool>(true);
                AtomRegistryKey_CreateRollBack(RegRootKey, KeyName, r_back);
            }
            else
            {
                r_back.PrimaryField.setValue<bool>(false);
            }
            // Written after the record is stored, so the prior state is captured before it is
            // overwritten.
            AtomRegistryKey_CreateEffective(component, RegRootKey, KeyName, dir);
            // The undo step captures r_back and haveRollBack: a key that existed gets its old
            // default value back and its record removed, while a new key goes through
            // AtomRegistryKey_DeleteEffective.
            rollBackWorkflow.Flows.Add(new WorkflowSingleMethod("RollBackKey:" + RegRootKey.Name + @"\" + KeyName, delegate(WizardPageResult last)
            {
                if (haveRollBack)
                {
                    AtomRegistryKey_RestoreRollBack(RegRootKey, KeyName, r_back);
                    r_back.Delete();
                }
                else
                {
                    AtomRegistryKey_DeleteEffective(RegRootKey, KeyName, dir);
                }

                return last;
            }));
        }
        /// <summary>
        /// Deleting a missing key records nothing and queues no undo step.
        /// </summary>
        protected virtual void Executor_Level3_DeleteRegistryKey(PackageComponent component, DreamWorkerEngine target, WorkflowSequencer rollBackWorkflow, IDataEntry rollBackRecords, WorkflowSequencer componentFlow, RegistryKey RegRootKey, string KeyName, IVFSDirectory dir)
        {
            if (RegistryUtils.RegistryKeyExists(RegRootKey, KeyName))
            {
                IDataSequentialChild r_back = rollBackRecords.AddNewSequentialChild();
                r_back.PrimaryField.setValue<bool>(true);
                AtomRegistryKey_CreateRollBack(RegRootKey, KeyName, r_back);
                // The old default value is saved before the key is deleted so the undo step can
                // write it back.
                AtomRegistryKey_DeleteEffective(RegRootKey, KeyName, dir);
                rollBackWorkflow.Flows.Add(new WorkflowSingleMethod("RollBackKey:" + RegRootKey.Name + @"\" + KeyName, delegate(WizardPageResult last)
                {
                    AtomRegistryKey_RestoreRollBack(RegRootKey, KeyName, r_back);
                    r_back.Delete();
                    return last;
                }));
            }
        }
        /// <summary>
        /// The last record decides the outcome. Example: a key created by the install step has
        /// PrimaryField false and is deleted; one that already existed has true and gets its saved
        /// default value back.
        /// </summary>
        protected virtual void Executor_Level3_UninstallRegistryKey(PackageComponent component, DreamWorkerEngine target, WorkflowSequencer rollBackWorkflow, IDataEntry rollBackRecords, WorkflowSequencer componentFlow, RegistryKey RegRootKey, string KeyName, IVFSDirectory dir)
        {
            // With no records there is nothing to undo and the key is left alone.
            if (rollBackRecords.SequentialChildsCount > 0)
            {
                var r_back = rollBackRecords.SequentialChild(rollBackRecords.SequentialChildsCount - 1);
                try
                {
                    // A missing or unreadable flag reads as true, so the key is restored rather
                    // than deleted.
                    if (!r_back.PrimaryField.SafeGetValue<bool>(true))
                    {
                        AtomRegistryKey_DeleteEffective(RegRootKey, KeyName, dir);
                    }
                    else
                    {
                        AtomRegistryKey_RestoreRollBack(RegRootKey, KeyName, r_back);
                    }
                }
                finally
                {
                    // The record is removed whether the undo succeeded or threw, so the next
                    // uninstall looks at the record before it.
                    r_back.Delete();
                }
            }
        }
        /// <summary>
        /// Same pattern as for keys, applied to the single value named file.Name under KeyName; its
        /// previous data, if any, is saved in the record.
        /// </summary>
        protected virtual void Executor_Level3_CreateRegistryValue(PackageComponent component, DreamWorkerEngine target, WorkflowSequencer rollBackWorkflow, IDataEntry rollBackRecords, WorkflowSequencer componentFlow, RegistryKey RegRootKey, string KeyName, IVFSFile file)
        {
            IDataSequentialChild r_back = rollBackRecords.AddNewSequentialChild();
            bool haveRollBack = false;
            
            if (RegistryUtils.RegistryValueExists(RegRootKey, KeyName, file.Name))
            {
                haveRollBack = true;
                r_back.PrimaryField.setValue<bool>(true);
                AtomRegistryValue_CreateRollBack(RegRootKey, KeyName, file.Name, r_back);
            }
            else
            {
                r_back.PrimaryField.setValue<bool>(false);
            }
            AtomRegistryValue_CreateEffective(component, RegRootKey, KeyName, file);
            rollBackWorkflow.Flows.Add(new WorkflowSingleMethod("RollBackValue:" + RegRootKey.Name + @"\" + KeyName + " , " + file.Name, delegate(WizardPageResult last)
            {
                if (haveRollBack)
                {
                    AtomRegistryValue_RestoreRollBack(RegRootKey, KeyName, file.Name, r_back);
                    r_back.Delete();
                }
                else
                {
                    // A value that did not exist before is deleted on rollback; the key holding it
                    // is not touched here.
                    AtomRegistryValue_DeleteEffective(RegRootKey, KeyName, file.Name);
                }
                return last;
            }));
        }
        protected virtual void Executor_Level3_DeleteRegistryValue(PackageComponent component, DreamWorkerEngine target, WorkflowSequencer rollBackWorkflow, IDataEntry rollBackRecords, WorkflowSequencer componentFlow, RegistryKey RegRootKey, string KeyName, IVFSFile file)
        {
            // Nothing is recorded or queued when the value is already absent.
            if (RegistryUtils.RegistryValueExists(RegRootKey, KeyName, file.Name))
            {
                IDataSequentialChild r_back = rollBackRecords.AddNewSequentialChild();
                r_back.PrimaryField.setValue<bool>(true);
                AtomRegistryValue_CreateRollBack(RegRootKey, KeyName, file.Name, r_back);
                AtomRegistryValue_DeleteEffective(RegRootKey, KeyName, file.Name);
                rollBackWorkflow.Flows.Add(new WorkflowSingleMethod("RollBackValue:" + RegRootKey.Name + @"\" + KeyName + " , " + file.Name, delegate(WizardPageResult last)
                {
                    AtomRegistryValue_RestoreRollBack(RegRootKey, KeyName, file.Name, r_back);
                    r_back.Delete();
                    return last;
                }));
            }
        }
        /// <summary>
        /// Takes the last value record: false deletes the value, true or an unreadable flag
        /// restores its saved data, and the record is deleted in every case.
        /// </summary>
        protected virtual void Executor_Level3_UninstallRegistryValue(PackageComponent component, DreamWorkerEngine target, WorkflowSequencer rollBackWorkflow, IDataEntry rollBackRecords, WorkflowSequencer componentFlow, RegistryKey RegRootKey, string KeyName, IVFSFile file)
        {
            if (rollBackRecords.SequentialChildsCount > 0)
            {
                var r_back = rollBackRecords.SequentialChild(rollBackRecords.SequentialChildsCount - 1);
                try
                {
                    if (!r_back.PrimaryField.SafeGetValue<bool>(true))
                    {
                        AtomRegistryValue_DeleteEffective(RegRootKey, KeyName, file.Name);
                    }
                    else
                    {
                        AtomRegistryValue_RestoreRollBack(RegRootKey, KeyName, file.Name, r_back);
                    }
                }
                finally
                {
                    r_back.Delete();
                }
            }     
        }
        #endregion

        #region UTILIDAD
        /// <summary>
        /// Rewrites value.Value by expanding references embedded in name: the text before "::" is
        /// split at each ':' into reference names, and reference i replaces "{i}" in the text after
        /// "::". Example: "App:Data::{0}\{1}" gives refs ["App","Data"] and text "{0}\{1}".
        /// </summary>
        protected virtual void ParseExtendedStringValue(
            PackageComponent component, DynamicObjectType value, ref IVFSElement target, ref string name)
        {
            // A null or empty name leaves value untouched.
            if (name != null && name != "")
            {
                List<string> refs = new List<string>();
                int ch;
                string nam = "";
                // Without any ':' the loop never runs, no references are collected and the name is
                // stored unchanged.
                while ((ch = name.IndexOf(':')) > -1)
                {
                    nam = name.Substring(0, ch);
                    // Empty segments, as from a leading ':', are not added as references.
                    if (nam != null && nam != "") refs.Add(nam);
                    name = name.Substring(ch + 1);
                    // A trailing ':' ends parsing with empty remaining text, so the stored value
                    // becomes "".
                    if (name.Length < 1) break;
                    // "::" ends the reference list; everything after it is the text whose
                    // placeholders are replaced, even if it contains more ':'.
                    if (name[0] == ':')
                    {
                        name = name.Substring(1);
                        break;
                    }
                    else if (name[0] == '!')
                    {
                        if (nam == null || nam == "") refs.Add(":");
                        else refs[refs.Count - 1] += ":";
                        name = name.Substring(1);
                    }
                }
                string refname = "";
                // References are resolved in order and placeholders are numbered from {0}; a
                // placeholder with no matching reference stays in the text, and references with no
                // placeholder are ignored.
                for (int i = 0; i < refs.Count; i++)
                {
                    refname = refs[i];
                    // target is passed by ref, so it carries from one iteration to the next and
                    // back to the caller.
                    InstallerProvider.FindInternalReferenceLink(component, ref refname, ref target, true);
                    // FindInternalReferenceLink sets target to null when the reference matches no
                    // element, so an element found for one reference does not carry over.
                    if (target != null)
                    {
                        // A matched element is replaced by the name the provider reports for it.
                        refname = InstallerProvider.GetElementTargetName(target);
                    }
                    else
                    {
                        // An unmatched reference is treated as a path and formatted against
                        // InstallerProvider.TargetDir.
                        refname = InstallerProvider.DirectoriesProvider.FormatPath(refname, InstallerProvider.TargetDir);
                    }
                    name = name.Replace("{" + i.ToString() + "}", refname);
                }
                // The result is written into the DynamicObjectType itself, which the caller then
                // passes to RegistryUtils.AssignRegistryValue.
                value.Value = name;
            }
        }

        #region Registry Atoms
        /// <summary>
        /// A key's rollback data is its default value, stored under the empty value name.
        /// </summary>
        protected virtual void AtomRegistryKey_CreateRollBack(RegistryKey RegRootKey, string KeyName, IDataSequentialChild rollBackKey)
        {
            MiniAtom_Registry_CreateValueRollBack(RegRootKey, KeyName, rollBackKey, "");            
        }
        protected virtual void AtomRegistryKey_RestoreRollBack(RegistryKey RegRootKey, string KeyName, IDataSequentialChild rollBackKey)
        {
            // The saved value is null when the key had no default value, and null is then written
            // back.
            DynamicObjectType value = rollBackKey.SecondaryField.getValue<DynamicObjectType>();
            RegistryUtils.AssignRegistryValue(RegRootKey, KeyName, "", value);            
        }
        protected virtual void AtomRegistryKey_CreateEffective(
            PackageComponent component, RegistryKey RegRootKey, string KeyName, IVFSDirectory dir)
        {
            // Creating a key means writing its default value (empty value name) from the
            // directory's meta fields.
            MiniAtom_Registry_AssignValue(component, RegRootKey, KeyName, dir, "");
        }
        protected virtual void AtomRegistryKey_DeleteEffective(RegistryKey RegRootKey, string KeyName, IVFSDirectory dir)
        {
            #region RegistryUtils.DeleteKeyIfEmpty(RegRootKey, KeyName,false);
            // This one call serves the create rollback, delete and uninstall paths for keys alike.
            RegistryUtils.DeleteKeyIfEmpty(RegRootKey, KeyName,false);
            #endregion
        }

        protected virtual void AtomRegistryValue_CreateRollBack(RegistryKey RegRootKey, string KeyName, string ValueName, IDataSequentialChild r_back)
        {            
            MiniAtom_Registry_CreateValueRollBack(RegRootKey, KeyName, r_back, ValueName);            
        }
        protected virtual void AtomRegistryValue_RestoreRollBack(RegistryKey RegRootKey, string KeyName, string ValueName, IDataSequentialChild r_back)
        {
            DynamicObjectType value = r_back.SecondaryField.getValue<DynamicObjectType>();
            RegistryUtils.AssignRegistryValue(RegRootKey, KeyName, ValueName, value);
        }
        protected virtual void AtomRegistryValue_DeleteEffective(RegistryKey RegRootKey, string KeyName, string ValueName)
        {
            RegistryUtils.DeleteRegistryValue(RegRootKey, KeyName, ValueName);
        }
        protected virtual void AtomRegistryValue_CreateEffective(
            PackageComponent component, RegistryKey RegRootKey, string KeyName, IVFSFile Value)
        {
            // A value is written under its own file name, taking its data from the file element's
            // meta fields.
            MiniAtom_Registry_AssignValue(component, RegRootKey, KeyName, Value, Value.Name);
        }

        
        #endregion

        #region Miniatoms
        /// <summary>
        /// A miniatom that assigns a value from the VFS meta fields to the registry.
        /// </summary>
        /// <param name="KeyName">The target registry key.</param>
        /// <param name="ValueName">The target registry value name, if available; otherwhise, null.</param>
        /// <param name="elem">The target VFSElement target object.</param>
        protected virtual void MiniAtom_Registry_AssignValue(
            PackageComponent component, RegistryKey RegRootKey, string KeyName, IVFSElement elem, string ValueName)
        {
            // A placeholder, or an element without a "Value" field, writes null instead, so a
            // placeholder key is still passed to AssignRegistryValue.
            if (elem.Meta.FieldExists("Value") && GetCreationMode(elem) != RegistryKeyCreationMode.PlaceHolder)
            {
                // A field that cannot be read as DynamicObjectType gives null here, which is then
                // written as the value.
                DynamicObjectType Value = elem.Meta["Value"].SafeGetValue<DynamicObjectType>(null);
                // Reference expansion applies only to string values, and only when
                // "InternalReferenceEnabled" is present and true; ParseExtendedStringValue changes
                // Value in place, so the expanded text is what gets written.
                if (Value != null && Value.ValueType == typeof(string)) {
                if (elem.Meta.FieldExists("InternalReferenceEnabled") && elem.Meta["InternalReferenceEnabled"].getValue<bool>())
                {
                    IVFSElement target = null;
                    // target starts null so ParseExtendedStringValue begins with no element
                    // matched.
                    string name = (string)Value.Value;
                    ParseExtendedStringValue(component, Value, ref target, ref name);
                }}
                RegistryUtils.AssignRegistryValue(RegRootKey, KeyName, ValueName, Value);
            }
            else
            {
                RegistryUtils.AssignRegistryValue(RegRootKey, KeyName, ValueName, null);
            }
        }

        /// <summary>
        /// A miniatom that creates a valid rollback registry value.
        /// </summary>
        /// <param name="RegRootKey"></param>
        /// <param name="KeyName"></param>
        /// <param name="rollBackKey">The target rollback key.</param>
        /// <param name="ValueName"></param>
        protected virtual void MiniAtom_Registry_CreateValueRollBack(RegistryKey RegRootKey, string KeyName, IDataSequentialChild rollBackKey, string ValueName)
        {
            // old stays null when the value does not exist, so the record then stores null and a
            // later restore writes null.
            DynamicObjectType old = null;
            if (RegistryUtils.RegistryValueExists(RegRootKey, KeyName, ValueName))
            {
                old = RegistryUtils.ObtainRegistryValue(RegRootKey, KeyName, ValueName);
            }
            // SecondaryField holds the previous data; PrimaryField, the existed flag, is set by
            // the callers.
            rollBackKey.SecondaryField.setValue<DynamicObjectType>(old);
        }

        
        #endregion
        #endregion
    }
}
