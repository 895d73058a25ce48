/*
 * Declares the hooks a plugin receives from DreamWorkerManagement, beginning with Load.
 * Before/after pairs wrap generating the installation and uninstallation component trees, per
 * component or Guid, and application reinstall, reform and update. Update hooks also see the
 * component Guids to update, the engine and update target engine, and package finalization. Ref
 * flags let a plugin change the already-installed and reporting decisions.
 */
using System;
using DaldeVia.Deployment.Package;
using DaldeVia.Deployment.Installers.DreamWorker.PluginsInterfaces;
using D = DaldeVia.Deployment.Installers.DreamWorker;

namespace DaldeVia.Deployment.Installers.DreamWorker
{
    /// <summary>
    /// Plugin interface with events describing main actions of the worker management
    /// </summary>
    public interface IDreamWorkerManagement_Plugin : IDaldeVia_Plugin
    {
        void Load(DreamWorkerManagement dreamWorkerManagement);
        void Before_Generate_ComponentTree_Installation(PackageComponentGuidContainer components);
        void After_Generate_ComponentTree_Installation(PackageComponentGuidContainer components);

        /// <summary>
        /// These four hooks overload on parameter type, one pair taking a plugin and one a
        /// PackageComponentGuidContainer, so an implementer must supply all four.
        /// </summary>
        void Generate_ComponentTree_Installation_BeforeGenerateComponentInstall(IDreamWorkerManagement_Plugin actual);
        void Generate_ComponentTree_Installation_AfterGenerateComponentInstall(IDreamWorkerManagement_Plugin actual);
        void Generate_ComponentTree_Installation_AfterGenerateComponentInstall(PackageComponentGuidContainer actual);
        void Generate_ComponentTree_Installation_BeforeGenerateComponentInstall(PackageComponentGuidContainer actual);

        void Before_Generate_ComponentTree_Uninstallation(PackageComponentGuidContainer components);
        void After_Generate_ComponentTree_Uninstallation(PackageComponentGuidContainer components);

        void Generate_ComponentTree_Uninstallation_BeforeGenerateUninstallComponent(Guid g);
        void Generate_ComponentTree_Uninstallation_AfterGenerateUninstallComponent(Guid g);

        void Before_Generate_ComponentTreeUninstall(PackageComponent component);
        void After_Generate_ComponentTreeUninstall(PackageComponent component);

        void Before_Generate_ComponentTreeInstall(PackageComponent component);
        void After_Generate_ComponentTreeInstall(PackageComponent component);

        void Before_Generate_ApplicationReinstall();
        void After_Generate_ApplicationReinstall();
        
        void Before_Reform_ApplicationInstall();
        void After_Reform_ApplicationInstall();

        void Before_Generate_ApplicationUpdate();
        void After_Generate_ApplicationUpdate();
        /// <summary>
        /// Both flags are ref, so a plugin can rewrite the already-installed status and whether the
        /// update should be reapplied.
        /// </summary>
        void Generate_ApplicationUpdate_StatusBeforeGeneration(ref bool already_installed, ref bool should_reapply_update);
        void Generate_ApplicationUpdate_ComponentsUpdateList(Guid[] componentsToUpdate);
        void ApplicationUpdate_BeforeUpdateComponentsData(DreamWorkerEngine Engine);
        /// <summary>
        /// One overload receives only the engine; this one also receives the engine being updated.
        /// </summary>
        void ApplicationUpdate_BeforeUpdateComponentsData(DreamWorkerEngine Engine, DreamWorkerEngine updateTarget);
        void ApplicationUpdate_AfterUpdateComponentsData(DreamWorkerEngine Engine, DreamWorkerEngine updateTarget, Guid[] installedComponents);
        void ApplicationUpdate_BeforeFinalizePackage(DreamWorkerEngine Engine);
        void ApplicationUpdate_AfterFinalizePackage(DreamWorkerEngine Engine);

        /// <summary>
        /// A plugin can suppress showing the report and change whether the operation continues. The
        /// After hook can alter only continuation.
        /// </summary>
        void Before_Report_AlreadyInstalledUpdate(ref bool show_to_user, ref bool continue_operation);
        void After_Report_AlreadyInstalledUpdate(ref bool continue_operation);

        /// <summary>
        /// A ref flag lets a plugin decide whether the user sees this report.
        /// </summary>
        void Report_NoComponentToUpdate(ref bool show_to_user);

        void ApplicationUpdate_BeforeExecuteUpdate(DreamWorkerEngine Engine, DreamWorkerEngine dreamWorkerEngine);
        void ApplicationUpdate_AfterExecuteUpdate(DreamWorkerEngine Engine, DreamWorkerEngine dreamWorkerEngine);
    }
}
