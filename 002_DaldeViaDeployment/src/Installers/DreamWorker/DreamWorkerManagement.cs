using System;
using System.Collections.Generic;
using DaldeVia.Data;
using DaldeVia.Deployment.Assistants.DreamWizard;
using DaldeVia.Deployment.Driver;
using DaldeVia.Deployment.Installers.DreamPlugins;
using DaldeVia.Deployment.Package;
using DaldeVia.Deployment.Wizards.Workflow;

namespace DaldeVia.Deployment.Installers.DreamWorker
{
    /// <summary>
    /// Génère sur un <see cref="DreamWorkerEngine"/> le travail des opérations sur un produit installé :
    /// installation ou désinstallation d'un arbre de composants, réparation, modification et mise à jour.
    /// Rien n'est exécuté ici : l'appelant exécute ensuite le moteur.
    /// </summary>
    public class DreamWorkerManagement : DreamPluggableObject<IDreamWorkerManagement_Plugin>
    {
        private DreamWorkerEngine engine;

        /// <summary>
        /// A new Guid instance on each call, always with the same value.
        /// </summary>
        public static Guid DreamWorkerManagement_PluginGuid
        {
            get { return new Guid("{49E3C575-6C01-4D41-94DD-738FC363235D}"); }
        }

        public override Guid PluginsGuid
        {
            get { return DreamWorkerManagement_PluginGuid; }
        }

        /// <summary>
        /// Represents the engine given at construction, which receives the generated work
        /// </summary>
        public virtual DreamWorkerEngine Engine
        {
            get { return engine; }
        }

        /// <summary>
        /// Takes its plugins from the engine's <see cref="DreamPluginsEngine"/>, then loads each of them.
        /// </summary>
        public DreamWorkerManagement(DreamWorkerEngine engine)
        {
            this.engine = engine;
            System.ArgumentsHelper.CheckNullArg(engine, "engine");

            LoadFromEngine(engine.Plugins);
            ExecuteForEachPlugins(actual => actual.Load(this));
        }

        protected virtual PackageComponent FindComponent(Guid componentGuid)
        {
            return Engine.Package.PackageComponents.FindComponent(componentGuid);
        }

        #region Component trees

        /// <summary>
        /// Queues the installation of <paramref name="component"/> and of its selected child components, parents first.
        /// </summary>
        public virtual void Generate_ComponentTreeInstall(PackageComponent component)
        {
            System.ArgumentsHelper.CheckNullArg(component, "component");
            ExecuteForEachPlugins(actual => actual.Before_Generate_ComponentTreeInstall(component));
            Generate_ComponentTree_Installation(RetrieveSelectedComponents(component));
            ExecuteForEachPlugins(actual => actual.After_Generate_ComponentTreeInstall(component));
        }

        /// <summary>
        /// Queues the uninstallation of the installed part of <paramref name="component"/>'s tree, children first.
        /// Nothing is queued when the component is not installed.
        /// </summary>
        public virtual void Generate_ComponentTreeUninstall(PackageComponent component)
        {
            System.ArgumentsHelper.CheckNullArg(component, "component");
            ExecuteForEachPlugins(actual => actual.Before_Generate_ComponentTreeUninstall(component));
            PackageComponentGuidContainer installed = Engine.RetrieveInstalledComponents(component);
            if (installed != null)
                Generate_ComponentTree_Uninstallation(installed);
            ExecuteForEachPlugins(actual => actual.After_Generate_ComponentTreeUninstall(component));
        }

        /// <summary>
        /// Queues, in one sequencer of <see cref="DreamWorkerEngine.WorkerWorkflow"/>, the installation of every component of the tree.
        /// </summary>
        public virtual void Generate_ComponentTree_Installation(PackageComponentGuidContainer components)
        {
            System.ArgumentsHelper.CheckNullArg(components, "components");
            ExecuteForEachPlugins(actual => actual.Before_Generate_ComponentTree_Installation(components));
            WorkflowSequencer flow = new WorkflowSequencer("InstallComponentTree:" + components.ComponentGuid, Engine.WorkerWorkflow);
            Generate_ComponentTree_InstallationRecursive(components, flow);
            Engine.WorkerWorkflow.Flows.Add(flow);
            ExecuteForEachPlugins(actual => actual.After_Generate_ComponentTree_Installation(components));
        }

        protected virtual void Generate_ComponentTree_InstallationRecursive(PackageComponentGuidContainer node, WorkflowSequencer flow)
        {
            ExecuteForEachPlugins(actual => actual.Generate_ComponentTree_Installation_BeforeGenerateComponentInstall(node));
            Engine.Generate_InstallComponent(FindComponent(node.ComponentGuid), flow);
            ExecuteForEachPlugins(actual => actual.Generate_ComponentTree_Installation_AfterGenerateComponentInstall(node));

            foreach (PackageComponentGuidContainer child in node.Childs)
                Generate_ComponentTree_InstallationRecursive(child, flow);
        }

        /// <summary>
        /// Queues, in one sequencer of <see cref="DreamWorkerEngine.WorkerWorkflow"/>, the uninstallation of every component of the tree.
        /// </summary>
        public virtual void Generate_ComponentTree_Uninstallation(PackageComponentGuidContainer components)
        {
            System.ArgumentsHelper.CheckNullArg(components, "components");
            ExecuteForEachPlugins(actual => actual.Before_Generate_ComponentTree_Uninstallation(components));
            WorkflowSequencer flow = new WorkflowSequencer("UninstallComponentTree:" + components.ComponentGuid, Engine.WorkerWorkflow);
            Generate_ComponentTree_UninstallationRecursive(components, flow);
            Engine.WorkerWorkflow.Flows.Add(flow);
            ExecuteForEachPlugins(actual => actual.After_Generate_ComponentTree_Uninstallation(components));
        }

        protected virtual void Generate_ComponentTree_UninstallationRecursive(PackageComponentGuidContainer node, WorkflowSequencer flow)
        {
            // Children are removed before their parent, as in the product uninstallation.
            foreach (PackageComponentGuidContainer child in node.Childs)
                Generate_ComponentTree_UninstallationRecursive(child, flow);

            Guid g = node.ComponentGuid;
            ExecuteForEachPlugins(actual => actual.Generate_ComponentTree_Uninstallation_BeforeGenerateUninstallComponent(g));
            Engine.Generate_UninstallComponent(FindComponent(g), flow);
            ExecuteForEachPlugins(actual => actual.Generate_ComponentTree_Uninstallation_AfterGenerateUninstallComponent(g));
        }

        /// <summary>
        /// Tree of <paramref name="root"/> and of its selected children; an unselected child is left out with its subtree.
        /// </summary>
        protected virtual PackageComponentGuidContainer RetrieveSelectedComponents(PackageComponent root)
        {
            PackageComponentGuidContainer result = new PackageComponentGuidContainer(root.ComponentGuid);
            PackageComponent child;
            foreach (Guid g in root.ChildComponents)
            {
                child = root.Component(g, false);
                if (child.ComponentRuntimeSelected)
                    result.Childs.Add(RetrieveSelectedComponents(child));
            }
            return result;
        }

        #endregion

        #region Repair and modify

        /// <summary>
        /// Repair: queues the installation of every installed component again, so that missing or changed files come back.
        /// </summary>
        public virtual void Generate_ApplicationReinstall()
        {
            ExecuteForEachPlugins(actual => actual.Before_Generate_ApplicationReinstall());
            PackageComponentGuidContainer installed = Engine.RetrieveInstalledComponents();
            if (installed != null)
                Generate_ComponentTree_Installation(installed);
            ExecuteForEachPlugins(actual => actual.After_Generate_ApplicationReinstall());
        }

        /// <summary>
        /// Modify: uninstalls the installed components the user unselected, installs the newly selected ones,
        /// then commits the package so that the new installed state is kept.
        /// </summary>
        public virtual void Reform_ApplicationInstall()
        {
            ExecuteForEachPlugins(actual => actual.Before_Reform_ApplicationInstall());
            Reform_ComponentRecursive(FindComponent(Engine.Package.PackageComponents.RootComponentGuid));
            Engine.Generate_CommitPackage(Engine.Package.PackageLoadedFile);
            ExecuteForEachPlugins(actual => actual.After_Reform_ApplicationInstall());
        }

        protected virtual void Reform_ComponentRecursive(PackageComponent component)
        {
            bool selected = component.ComponentRuntimeSelected;
            if (component.Installed && !selected)
                Generate_ComponentTreeUninstall(component);
            else if (!component.Installed && selected)
                Generate_ComponentTreeInstall(component);
            else if (component.Installed)
            {
                foreach (Guid g in component.ChildComponents)
                    Reform_ComponentRecursive(component.Component(g, false));
            }
        }

        #endregion

        #region Update

        /// <summary>
        /// Update: <see cref="Engine"/> runs an update package (<see cref="InstallationPackage.CompiledForUpdate"/>) of the installed product.
        /// The installed product is loaded in its own engine, its components receive the update's data, and its work
        /// (reinstallation of the updated components, removal of the deleted ones, commit of its package) is chained into
        /// <see cref="Engine"/>'s workflow, rollback and finalizer. Nothing is queued when the update is already installed
        /// or concerns no component of the product.
        /// </summary>
        public virtual void Generate_ApplicationUpdate()
        {
            ExecuteForEachPlugins(actual => actual.Before_Generate_ApplicationUpdate());

            // Throws InstalledProductNotFoundException if the product left the index; the caller checked it is installed.
            DreamWizardEngine targetWizard = new DreamWizardEngine(Engine.Package.ProductGuid);
            bool chained = false;
            try
            {
                chained = Generate_ApplicationUpdate(targetWizard.WorkerEngine);
            }
            finally
            {
                // The installed product's engine stays open until this engine's finalizer, which also runs its finalizer.
                if (chained)
                    Engine.OnAfterFinalize += delegate(Object o, EventArgs e) { targetWizard.Close(); };
                else
                    targetWizard.Close();
            }

            ExecuteForEachPlugins(actual => actual.After_Generate_ApplicationUpdate());
        }

        /// <summary>
        /// Returns true when the update work of <paramref name="updateTarget"/> was chained into <see cref="Engine"/>.
        /// </summary>
        protected virtual bool Generate_ApplicationUpdate(DreamWorkerEngine updateTarget)
        {
            InstallationPackage update = Engine.Package;
            InstallationPackage installed = updateTarget.Package;

            bool already_installed = update.UpdateGuid != Guid.Empty && installed.InstalledUpdatesEntry.ChildExists(update.UpdateGuid.ToString());
            bool should_reapply_update = false;
            ExecuteForEachPlugins(actual => actual.Generate_ApplicationUpdate_StatusBeforeGeneration(ref already_installed, ref should_reapply_update));
            if (already_installed && !should_reapply_update && !Report_AlreadyInstalledUpdate(update, installed))
                return false;

            Guid[] componentsToUpdate = Generate_ApplicationUpdate_ComponentsUpdateList(update, installed);
            ExecuteForEachPlugins(actual => actual.Generate_ApplicationUpdate_ComponentsUpdateList(componentsToUpdate));
            if (componentsToUpdate.Length == 0)
            {
                Report_NoComponentToUpdate(update, installed);
                return false;
            }

            // Installed components keep their state: UpdateToComponent replaces the "Installed" property with the update's.
            ExecuteForEachPlugins(actual => actual.ApplicationUpdate_BeforeUpdateComponentsData(Engine, updateTarget));
            List<Guid> installedList = new List<Guid>();
            foreach (Guid g in componentsToUpdate)
            {
                PackageComponent target = installed.PackageComponents.FindComponent(g);
                bool wasInstalled = target.Installed;
                if (wasInstalled)
                    installedList.Add(g);
                // A deleted component keeps its installed data, which its uninstallation needs.
                if (update.PackageComponents.FindComponent(g).ComponentUpdateMode != ComponentUpdateMode.DeleteComponent)
                {
                    // The rollback records that the installation left on the elements are kept through the new data.
                    IDataEntry kept = target.NonUpdatedKey.Child("UpdateRollBackRecords");
                    CopyRollBackRecords(target.ComponentDataKey, kept, true);
                    target.UpdateToComponent(update.PackageComponents.FindComponent(g), Engine.InstallerProvider);
                    target.Installed = wasInstalled;
                    CopyRollBackRecords(kept, target.ComponentDataKey, false);
                    target.NonUpdatedKey.DeleteChild("UpdateRollBackRecords");
                }
            }
            Guid[] installedComponents = installedList.ToArray();
            ExecuteForEachPlugins(actual => actual.ApplicationUpdate_AfterUpdateComponentsData(Engine, updateTarget, installedComponents));

            ExecuteForEachPlugins(actual => actual.ApplicationUpdate_BeforeFinalizePackage(Engine));
            // A version 0.0.0.0 update leaves the product version as it is.
            if (!update.ProductVersion.Equals(new DoubleVersion(0, 0, 0, 0)))
                installed.ProductVersion = update.ProductVersion;
            if (update.UpdateGuid != Guid.Empty)
            {
                IDataEntry record = installed.InstalledUpdatesEntry.Child(update.UpdateGuid.ToString());
                record["Name"].Value = update.PackageName;
                record["InstallDate"].Value = DateTime.Now.ToString("yyyyMMdd");
            }
            ExecuteForEachPlugins(actual => actual.ApplicationUpdate_AfterFinalizePackage(Engine));

            ExecuteForEachPlugins(actual => actual.ApplicationUpdate_BeforeExecuteUpdate(Engine, updateTarget));
            WorkflowSequencer flow = new WorkflowSequencer("UpdateProduct:" + installed.ProductName + " " + update.UpdateGuid, updateTarget.WorkerWorkflow);
            foreach (Guid g in installedComponents)
            {
                if (update.PackageComponents.FindComponent(g).ComponentUpdateMode == ComponentUpdateMode.DeleteComponent)
                    updateTarget.Generate_UninstallComponent(installed.PackageComponents.FindComponent(g), flow);
                else
                {
                    // The installed version is uninstalled through its records, so the new one is installed as on a clean target.
                    updateTarget.Generate_UninstallComponent(installed.PackageComponents.FindComponent(g), flow);
                    updateTarget.Generate_InstallComponent(installed.PackageComponents.FindComponent(g), flow);
                }
            }
            updateTarget.WorkerWorkflow.Flows.Add(flow);
            updateTarget.Generate_CommitPackage(installed.PackageLoadedFile);

            // Same chaining as the uninstall of an overwritten version: the installed product's workflow and rollback run
            // within this engine's run, and its finalizer is queued into this engine's finalizer.
            updateTarget.EnableUninstallationRollBack = true;
            updateTarget.FinalizeRedirector = Engine.FinalizingWorkflow;
            updateTarget.WorkerWorkflow.Parent = Engine.WorkerWorkflow;
            updateTarget.WorkerRollBack.Parent = Engine.WorkerRollBack;
            Engine.WorkerWorkflow.Flows.Add(updateTarget.WorkerWorkflow);
            Engine.WorkerRollBack.Flows.Add(updateTarget.WorkerRollBack);
            Engine.OnBeforeFinalize += delegate(Object o, EventArgs e)
            {
                updateTarget.ExecuteFinalizer();
            };
            ExecuteForEachPlugins(actual => actual.ApplicationUpdate_AfterExecuteUpdate(Engine, updateTarget));
            return true;
        }

        /// <summary>
        /// Copies the rollback records ("RollBackRecords", "RollBack") found under <paramref name="source"/> to the same
        /// places under <paramref name="target"/>; without <paramref name="create"/>, only where the place exists.
        /// </summary>
        private static void CopyRollBackRecords(IDataEntry source, IDataEntry target, bool create)
        {
            IDataEntry place = null;
            foreach (string name in source.ChildNames)
                if (name == "RollBackRecords" || name == "RollBack")
                    DatabaseUtils.Merge(source.Child(name), target.Child(name, true), true);
                else if (create || target.TryGetChild(name, out place))
                    CopyRollBackRecords(source.Child(name), create ? target.Child(name, true) : place, create);
            foreach (string name in source.PropertyNames)
                if (name != "UpdatePersistentKey" && (create || target.TryGetProperty(name, out place)))
                    CopyRollBackRecords(source.Property(name), create ? target.Property(name, true) : place, create);
        }

        /// <summary>
        /// Components of the update package, parents first, that are not <see cref="ComponentUpdateMode.IgnoredComponent"/>
        /// and that exist in the installed product.
        /// </summary>
        protected virtual Guid[] Generate_ApplicationUpdate_ComponentsUpdateList(InstallationPackage update, InstallationPackage installed)
        {
            List<Guid> result = new List<Guid>();
            AddComponentsToUpdate(update.PackageComponents.FindComponent(update.PackageComponents.RootComponentGuid), installed, result);
            return result.ToArray();
        }

        private void AddComponentsToUpdate(PackageComponent component, InstallationPackage installed, List<Guid> result)
        {
            if (component.ComponentUpdateMode != ComponentUpdateMode.IgnoredComponent)
            {
                if (installed.PackageComponents.ComponentExists(component.ComponentGuid))
                    result.Add(component.ComponentGuid);
                else
                    Utils._sTraceWarning(String.Format("Composant {0} absent du produit installé, ignoré par la mise à jour", component.ComponentGuid));
            }
            foreach (Guid g in component.ChildComponents)
                AddComponentsToUpdate(component.Component(g, false), installed, result);
        }

        /// <summary>
        /// Tells the user that the update is already installed. Returns true when the update is to be applied again anyway.
        /// </summary>
        protected virtual bool Report_AlreadyInstalledUpdate(InstallationPackage update, InstallationPackage installed)
        {
            bool show_to_user = true;
            bool continue_operation = false;
            ExecuteForEachPlugins(actual => actual.Before_Report_AlreadyInstalledUpdate(ref show_to_user, ref continue_operation));
            if (show_to_user)
                Engine.ReportWorkerMessage(Engine.InstallerProvider.GlobalizationService.Information,
                    String.Format("La mise à jour {0} est déjà installée pour {1}.", update.PackageName, installed.ProductName));
            ExecuteForEachPlugins(actual => actual.After_Report_AlreadyInstalledUpdate(ref continue_operation));
            return continue_operation;
        }

        /// <summary>
        /// Tells the user that the update concerns no component of the installed product.
        /// </summary>
        protected virtual void Report_NoComponentToUpdate(InstallationPackage update, InstallationPackage installed)
        {
            bool show_to_user = true;
            ExecuteForEachPlugins(actual => actual.Report_NoComponentToUpdate(ref show_to_user));
            if (show_to_user)
                Engine.ReportWorkerMessage(Engine.InstallerProvider.GlobalizationService.Information,
                    String.Format("La mise à jour {0} ne concerne aucun composant de {1}.", update.PackageName, installed.ProductName));
        }

        #endregion
    }
}
