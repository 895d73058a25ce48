/*
 * Keeps a package component in a database entry: its Name, Version and selection flags are fields
 * of that key, and the Properties, Elements and FileSystem sub-entries hold extended properties,
 * elements and a virtual file system with a User directory. The constructor and
 * BuildInternalObjects cache these sub-entries, then LoadMergeModules builds the merge-module
 * container from Properties/MergeModules. ImportComponent and UpdateToComponent replace the key's
 * content, so they unload the modules, rebuild the cached objects and reload the modules in that
 * order. Runtime selection lives only in an in-memory dictionary, not in the key. Child components
 * are child entries named by Guid and are resolved through the owning container, and deletion
 * closes the file system and notifies that container.
 */
namespace DaldeVia.Deployment.Package
{
    using DaldeVia.Data;
    using DaldeVia.Data.Models;
    using DaldeVia.Deployment;
    using DaldeVia.Deployment.Installers;
    using DaldeVia.Deployment.Installers.DreamWorker;
    using DaldeVia.Deployment.Wizards.Workflow;
    using DaldeVia.IO.Utils.VFS;
    using DaldeVia.Luna.BaseTypes;
    using System;
    using System.Collections.Generic;

    public class PackageComponent : DeletableCustomDbObject
    {
        private PackageComponentsContainer parent;

        /// <summary>
        /// Runtime-only values, such as the "Selected" flag. They are never written to the key, so
        /// they are lost when the object is recreated.
        /// </summary>
        private Dictionary<string, object> contextProperties = new Dictionary<string, object>();
        
        private IDataEntry mergeModules;

        private IDataEntry extProperties;

        private IDataEntry elementsKey;

        private IVFSIOImage internalFileSystem;

        private IVFSDirectory internalDirectory;

        private PackageComponent parentComponent;

        /// <summary>
        /// The UpdatePersistentKey property, the one property that UpdateToComponent does not
        /// delete.
        /// </summary>
        private IDataEntry nonUpdatedKey;

        public virtual Dictionary<string, object> ContextProperties
        {
            get
            {
                return contextProperties;
            }
        }

        /// <summary>
        /// Tells an absent key apart from one stored with a null value: the first returns false,
        /// the second returns true with value null.
        /// </summary>
        public virtual bool GetContextProperty(string key, out object value)
        {
            if (ContextProperties.ContainsKey(key))
            {
                value = ContextProperties[key];
                return true;
            }
            else
            {
                value = null;
                return false;
            }
        }

        public virtual PackageComponentsContainer Parent
        {
            get
            {
                return parent;
            }
        }

        public virtual IDataEntry MergeModulesKey
        {
            get
            {
                return mergeModules;
            }
        }

        public virtual IDataEntry ExtProperties
        {
            get
            {
                return extProperties;
            }
        }

        public virtual IDataEntry ElementsKey
        {
            get
            {
                return elementsKey;
            }
        }

        protected virtual IVFSIOImage InternalFileSystem
        {
            get
            {
                return internalFileSystem;
            }
        }

        public virtual IVFSDirectory InternalDirectory
        {
            get
            {
                return internalDirectory;
            }
        }

        public virtual PackageComponent ParentComponent
        {
            get
            {
                return parentComponent;
            }
        }

        public virtual IDataEntry NonUpdatedKey
        {
            get
            {
                return nonUpdatedKey;
            }
        }

        public virtual IDataEntry ComponentDataKey
        {
            get
            {
                return Key;
            }
        }
        
        public PackageComponent(PackageComponentsContainer parent, PackageComponent parentComponent, IDataEntry entry)
            : base(entry,new Dictionary<string, object>())
        {
            this.parentComponent = parentComponent;
            this.parent = parent;
            ArgumentsHelper.CheckNullArg(parent, "parent");
            // Taken before BuildInternalObjects and never rebuilt, because UpdateToComponent
            // deletes every property except this one.
            nonUpdatedKey = Key.Property("UpdatePersistentKey");
            BuildInternalObjects();
            // Hooking the key's delete event means deleting the entry by other paths still closes
            // the file system and unregisters this component from the container.
            Key.OnBeforeDelete += new EventHandler(Key_OnBeforeDelete);
            // Runs last, because the container needs the mergeModules entry cached by
            // BuildInternalObjects and the parent's package.
            LoadMergeModules();
        }

        /// <summary>
        /// Called again after each import or update, because merging replaces the sub-entries and
        /// the cached fields and file-system image would otherwise point at the old ones.
        /// </summary>
        protected virtual void BuildInternalObjects()
        {
            extProperties = Key.Property("Properties");
            elementsKey = Key.Property("Elements");
            mergeModules = ExtProperties.Child("MergeModules");
            internalFileSystem = new StdVFSIOImage(Key.Property("FileSystem"));
            internalDirectory = internalFileSystem.RootDrive.GetDirectory("User", true);
        }

        public virtual void ExportComponent(IDataEntry target)
        {
            // Uses the same merge flags as ImportComponent except the last, which is false here
            // and true there.
            DatabaseUtils.Merge(Key, target, true, false, true, true, true, false);
        }

        public virtual void ImportComponent(IDataEntry source)
        {
            // The modules are unloaded before the merge and reloaded after the rebuild, so the
            // container never reads a key that is halfway through being replaced.
            UnloadMergeModules();
            DatabaseUtils.Merge(source, Key, true, false, true, true, true, true);
            BuildInternalObjects();
            LoadMergeModules();
        }

        public virtual void UpdateToComponent(PackageComponent newComponent, PackageInstallerProvider provider)
        {
            ArgumentsHelper.CheckNullArg(newComponent, "newComponent");
            UnloadMergeModules();
            // Only properties are removed, not child entries, so child components survive. For
            // example, with Properties, Elements, FileSystem and UpdatePersistentKey present, the
            // first three are deleted and the last is kept, whatever its letter case.
            foreach (string s in Key.PropertyNames)
            {
                if (!s.Equals(nonUpdatedKey.Name, StringComparison.OrdinalIgnoreCase))
                    Key.Property(s).Delete();
            }
            DatabaseUtils.Merge(newComponent.Key, Key, true, false, true, true, true, false);
            BuildInternalObjects();
            // Runs after BuildInternalObjects so it walks the newly merged User directory, pairing
            // it with the new component's directory.
            EmbeddFilesData(newComponent, provider);
            LoadMergeModules();
        }

        private void EmbeddFilesData(PackageComponent newComponent, PackageInstallerProvider provider)
        {
            EmbeddFilesData(this.InternalDirectory, newComponent.InternalDirectory, provider);
        }

        /// <summary>
        /// Walks this tree recursively and pairs each file and subdirectory with the entry of the
        /// same name in the source tree, so the two trees are expected to match by name.
        /// </summary>
        private void EmbeddFilesData(IVFSDirectory this_directory, IVFSDirectory src_directory, PackageInstallerProvider provider)
        {
            foreach (IVFSFile file in this_directory.Files)
            {
                EmbeddFileData(file, src_directory.GetFile(file.Name, FileOpenMode.OpenRead), provider);
            }
            foreach (IVFSDirectory directory in this_directory.Directories)
            {
                EmbeddFilesData(directory, src_directory.GetDirectory(directory.Name, false), provider);
            }
        }

        private void EmbeddFileData(IVFSFile file, IVFSFile src_file, PackageInstallerProvider provider)
        {
            // Extended-attribute files and files that already hold embedded data are left
            // unchanged.
            if (!provider.IsExtendedAttributeFile(file))
            {
                if (!provider.InstallerFilesApis.IsEmbeddedElementData(file))
                {
                    using (IStreamObject ustream = provider.RetrieveFileData(src_file))
                    {
                        IStreamObject estream = file.Meta["EData"].BlobStream;
                        // The target blob is sized to the source length and both streams are
                        // rewound, so exactly ustream.Length bytes are copied from the start. Only
                        // the source stream is disposed here.
                        estream.SetLength(ustream.Length);
                        estream.Position = ustream.Position = 0;
                        MTBufferUtils.CopyStreams(ustream, estream, ustream.Length);
                    }
                    // Marking the file makes a repeated update skip it through the
                    // IsEmbeddedElementData check.
                    file.Meta["EmbeddedData"].setValue(true);
                }
            }
        }

        public virtual PackageMergeModulesContainer MergeModules
        {
            get
            {
                // Null before LoadMergeModules has run and after UnloadMergeModules.
                return mergeModulesObject;
            }
        }

        public virtual void LoadMergeModules()
        {
            // Unloading first lets the previous container release its state before it is replaced.
            UnloadMergeModules();
            mergeModulesObject = new PackageMergeModulesContainer(mergeModules, Parent.ParentPackage);
        }

        public virtual void UnloadMergeModules()
        {
            if (mergeModulesObject != null)
            {
                mergeModulesObject.Unload();
                mergeModulesObject = null;
            }
        }

        private PackageMergeModulesContainer mergeModulesObject = null;

        public delegate void CanProcessModuleEventHandler(PackageComponent component, bool isForInstallation, DreamWorkerEngine target, 
            WorkflowSequencer t_flow, WorkflowSequencer t_rollBack, PackageMergeModule module, ref bool process);

        /// <summary>
        /// Processing is allowed by default. A handler can veto a module by setting the ref flag to
        /// false, and with no handler every module is processed.
        /// </summary>
        protected virtual bool CanProcessModuleInvoke(
            bool isForInstallation,
            DreamWorkerEngine target,
            WorkflowSequencer t_flow, 
            WorkflowSequencer t_rollBack, 
            PackageMergeModule module, 
            CanProcessModuleEventHandler CanProcessModuleCheck)
        {
            bool process = true;
            if (CanProcessModuleCheck != null)
            {
                CanProcessModuleCheck(this, isForInstallation, target, t_flow, t_rollBack, module, ref process);
            }
            return process;
        }

        /// <summary>
        /// For each module, an Ignored module is skipped without a trace, a plugin veto is traced
        /// as a message, and an engine that cannot uninstall as a merge module is traced as a
        /// warning. Every other module generates its uninstallation, and only this path passes
        /// force on.
        /// </summary>
        public virtual void Generate_MergeModuleUnInstallation(DreamWorkerEngine target, WorkflowSequencer t_flow, WorkflowSequencer t_rollBack, bool force,
            CanProcessModuleEventHandler CanProcessModuleCheck)
        {
            foreach (PackageMergeModule module in MergeModules.Childs)
            {
                if(module.EmbeddingMode == MergeModuleEmbeddingMode.Ignored)
                {

                }
                else if(CanProcessModuleInvoke(false, target,t_flow,t_rollBack,module,CanProcessModuleCheck))
                {
                    if (module.Module.WorkerEngine.CanExecuteAsMergeModuleMode(WorkerActionId.Uninstall))
                    {
                        module.GenerateUnInstallation(this, target, t_flow, t_rollBack, force);
                    }
                    else
                    {
                        Utils._sTraceWarning(string.Format("UnInstallation of MergeModule {0} skipped because it can't be executed with  {1}", module.ModuleGuid.ToString(), WorkerActionId.Uninstall));
                    }
                }
                else
                {

                    Utils._sTraceMessage(string.Format("UnInstallation of MergeModule {0} skipped because of a plugin", module.ModuleGuid.ToString()));
                }
            }
        }

        /// <summary>
        /// Same decision order as the uninstallation method, checked against the Install action and
        /// without a force flag.
        /// </summary>
        public virtual void Generate_MergeModuleInstallation(DreamWorkerEngine target, WorkflowSequencer t_flow, WorkflowSequencer t_rollBack,
            CanProcessModuleEventHandler CanProcessModuleCheck)
        {
            foreach (PackageMergeModule module in MergeModules.Childs)
            {
                if (module.EmbeddingMode == MergeModuleEmbeddingMode.Ignored)
                {

                }
                else if (CanProcessModuleInvoke(true, target, t_flow, t_rollBack, module, CanProcessModuleCheck))
                {
                    if (module.Module.WorkerEngine.CanExecuteAsMergeModuleMode(WorkerActionId.Install))
                    {
                        module.GenerateInstallation(this, target, t_flow, t_rollBack);
                    }
                    else
                    {
                        Utils._sTraceWarning(string.Format("Installation of MergeModule {0} skipped because it can't be executed with  {1}", module.ModuleGuid.ToString(), WorkerActionId.Install));
                    }
                }
                else
                {

                    Utils._sTraceMessage(string.Format("Installation of MergeModule {0} skipped because of a plugin", module.ModuleGuid.ToString()));
                }
            }
        }

        /// <summary>
        /// For the Sequencer generation: each merge module that is not ignored is installed by its
        /// own engine, in one step of the sequence.
        /// </summary>
        public virtual void GenerateMergeModuleInstallation(Sequencers.ISequencer sequencer)
        {
            foreach (PackageMergeModule module in MergeModules.Childs)
            {
                if (module.EmbeddingMode == MergeModuleEmbeddingMode.Ignored) continue;
                // The loop variable is copied so that each delegate captures its own module; under
                // the older foreach rules a single shared variable would leave every step pointing
                // at the last module.
                PackageMergeModule m = module;
                // Unlike Generate_MergeModuleInstallation, this path has no plugin veto and no
                // CanExecuteAsMergeModuleMode check. The step runs the module's product
                // installation, then the Custom action, and throws if that action returns false.
                sequencer.Schemas.Add(new Sequencers.Standards.DelegateInvokerStep(delegate(Sequencers.ISequencerCallBack callBack)
                {
                    m.Module.WorkerEngine.Generate_ProductInstallation();
                    if (!m.Module.ExecuteMode(WorkerActionId.Custom, false))
                        throw new InvalidOperationException(string.Format("Installation of MergeModule {0} failed", m.ModuleGuid));
                }, ComponentName, m.ModuleGuid.ToString()));
            }
        }

        private void Key_OnBeforeDelete(object sender, EventArgs e)
        {
            internalDeleteHandler();
        }

        /// <summary>
        /// Exceptions are swallowed here because a finalizer must not throw. The handler can run
        /// both from this finalizer and from Delete or the key event, and each of its steps is
        /// already guarded.
        /// </summary>
        ~PackageComponent()
        {
            try
            {
                internalDeleteHandler();
            }
            catch
            {
               
            }
        }

        public virtual string ComponentName
        {
            get
            {
                return Key["Name"].Value;
            }
            set
            {
                Key["Name"].Value = value;
            }
        }

        public virtual string ComponentDescription
        {
            get
            {
                return Key["Description"].Value;
            }
            set
            {
                Key["Description"].Value = value;
            }
        }

        public virtual double ComponentVersion
        {
            get
            {
                return DatabaseUtils.SafeGetValue<double>(Key["Version"], 0.0);
            }
            set
            {
                Key["Version"].setValue(value);
            }
        }

        public virtual bool ComponentSelectable
        {
            get
            {
                return DatabaseUtils.SafeGetBool(Key["Selectable"], false);
            }
            set
            {
                Key["Selectable"].setValue(value);
            }
        }

        public virtual bool ComponentSelectedByDefault
        {
            get
            {
                return DatabaseUtils.SafeGetBool(Key["SelectedByDefault"], true);
            }
            set
            {
                Key["SelectedByDefault"].setValue(value);
            }
        }

        /// <summary>
        /// Falls back to SelectedByDefault when the component is not selectable, when no "Selected"
        /// value was set, or when that value is not a bool. Example: with Selectable false,
        /// SelectedByDefault true and Selected set to false, the result is true.
        /// </summary>
        public virtual bool ComponentRuntimeSelected
        {
            get
            {
                if (!ComponentSelectable)
                    return ComponentSelectedByDefault;
                object value = null;
                if (!GetContextProperty("Selected", out value))
                    return ComponentSelectedByDefault;
                if (value is bool)
                    return (bool)value;
                return ComponentSelectedByDefault;
            }
            set
            {
                // Stored even for a non-selectable component; the getter simply ignores it there.
                ContextProperties["Selected"] = value;
            }
        }

        /// <summary>
        /// Adds every module's required space to the component's own, and the loop includes Ignored
        /// modules. Example: 100 of its own plus modules needing 20 and 30 gives 150.
        /// </summary>
        public virtual long CalculateComponentRequiredDiskSpace()
        {
            long l = ComponentRequiredDiskSpace;
            foreach (PackageMergeModule module in MergeModules.Childs)
            {
                l += module.CalculateRequiredSpace();
            }
            return l;
        }

        public virtual long ComponentRequiredDiskSpace
        {
            get
            {
                return DatabaseUtils.SafeGetValue<long>(Key["RequiredDiskSpace"], 0L);
            }
            set
            {
                Key["RequiredDiskSpace"].setValue(value);
            }
        }

        public virtual Guid ComponentGuid
        {
            get
            {
                // The key name must parse as a Guid; new Guid throws otherwise.
                return new Guid(Key.Name);
            }
            set
            {
                if (value == Guid.Empty) throw new ArgumentNullException("value");
                // Setting the current value is a no-op. A different value is refused if any
                // component in the container already uses it.
                if (value != ComponentGuid)
                {
                    if (Parent.ComponentExists(value)) throw new PackageComponentAlreadyExistsException(value.ToString());
                    Key.Name = value.ToString();
                }
            }
        }

        public virtual ComponentUpdateMode ComponentUpdateMode
        {
            get
            {
                return DatabaseUtils.SafeGetValue<ComponentUpdateMode>(Key["ComponentUpdateMode"],ComponentUpdateMode.NormalComponent);
            }
            set
            {
                Key["ComponentUpdateMode"].setValue(value);
            }
        }

        public override void Delete()
        {
            // Closes the file system and unregisters from the container before base.Delete removes
            // the data.
            internalDeleteHandler();
            base.Delete();
        }

        private void internalDeleteHandler()
        {
            // Each step is guarded separately, so a failed close still lets the container be
            // notified.
            try
            {
                internalFileSystem.Close(false);
            }
            catch { }
            try
            {
                Parent.internalDeleteFromRunningComponent(this.Key);
            }
            catch { }
        }

        public virtual Guid[] ChildComponents
        {
            get
            {
                List<Guid> childs = new List<Guid>();
                // Child entries whose names do not parse as Guids are skipped.
                foreach(string key in Key.ChildNames)
                {
                    try
                    {
                        childs.Add(new Guid(key));
                    }
                    catch
                    {
                    }
                }
                return childs.ToArray();
            }
        }

        public virtual PackageComponent Component(Guid ComponentGuid, bool CanCreate)
        {
            return Parent.internalGetComponent(this, this.Key, ComponentGuid, CanCreate);
        }

        public virtual bool ChildComponentExists(Guid ComponentGuid)
        {
            // Checks direct children of this key only; ComponentExists asks the whole container.
            if (ComponentGuid == Guid.Empty) return false;
            return Key.ChildExists(ComponentGuid.ToString());
        }

        public virtual bool ComponentExists(Guid ComponentGuid)
        {
            return Parent.ComponentExists(ComponentGuid);
        }

        public virtual T GetComponentProperty<T>(string PropertyName, T DefaultValue)
        {
            // A missing property returns DefaultValue without touching the field.
            if (!extProperties.FieldExists(PropertyName)) return DefaultValue;
            return DatabaseUtils.SafeGetValue<T>(extProperties[PropertyName], DefaultValue);
        }

        public virtual void SetComponentProperty<T>(string PropertyName, T Value)
        {
            extProperties[PropertyName].setValue(Value);
        }

        public virtual void DeleteComponentProperty(string PropertyName)
        {
            if (extProperties.FieldExists(PropertyName))
                extProperties[PropertyName].Delete();
        }

        public virtual string[] Properties
        {
            get
            {
                return extProperties.FieldNames;
            }
        }

        public virtual bool Installed
        {
            get
            {
                return this.GetComponentProperty<bool>("Installed", false);
            }
            set
            {
                this.SetComponentProperty<bool>("Installed", value);
            }
        }

        public virtual void CopyTo(PackageComponent Target, bool CopyGuid)
        {
            ArgumentsHelper.CheckNullArg(Target, "Target");
            // Copying the Guid goes through the setter, so it throws if the target's container
            // already has that id.
            if (CopyGuid)
                Target.ComponentGuid = ComponentGuid;
            Target.ComponentName = ComponentName;
            Target.ComponentRuntimeSelected = ComponentRuntimeSelected;
            Target.ComponentSelectable = ComponentSelectable;
            Target.ComponentSelectedByDefault = ComponentSelectedByDefault;
            Target.ComponentVersion = ComponentVersion;

            // Runs before the merges below, which copy entries from this database into the
            // target's.
            DatabaseUtils.UpdateInternalDatabaseFields(Key.ParentDatabase, Target.Key.ParentDatabase);

            DatabaseUtils.Merge(ExtProperties, Target.ExtProperties, true, true, true, true, true, false);
            DatabaseUtils.Merge(ElementsKey, Target.ElementsKey, true, true, true, true, true, false);
            DatabaseUtils.Merge(Key.Property("FileSystem"), Target.Key.Property("FileSystem"), true, true, true, true, true, false);
        }

        /// <summary>
        /// Depth-first search through the other component's children and their descendants. Null or
        /// this component returns false. Example: for A with child B with child C, C.IsChildOf(A)
        /// checks B, then recurses into B and finds C.
        /// </summary>
        public virtual bool IsChildOf(PackageComponent component)
        {
            if (component == null || component == this) return false;
            PackageComponent comp = null;
            foreach (Guid id in component.ChildComponents)
            {
                comp = component.Component(id, false);
                if (comp == this) return true;
                if (IsChildOf(comp)) return true;
            }
            return false;
        }
    }
}
