/*
 * Base class for wizard-engine plugins in which every hook is an empty virtual method, so a
 * subclass overrides only the hooks it needs. Load stores the engine that the Engine property then
 * returns, and a subclass may also set it. Hooks that take ref flags let an override change a
 * decision by writing to the flag; the default bodies leave every passed value as the caller set
 * it. Deriving from MarshalByRefObject means that, across application domain boundaries, callers
 * reach an instance through a proxy rather than a copy.
 */
using System;
using System.Windows.Forms;

using DaldeVia.Deployment.Helpers;
using DaldeVia.Deployment.Assistants;
using DaldeVia.Deployment;
using DaldeVia.Deployment.Media;
using DaldeVia.Deployment.Driver.Native;
using DaldeVia.Deployment.Installers.DreamWorker;
using DaldeVia.Deployment.Wizards;
using DaldeVia.Deployment.Wizards.Workflow;
using DaldeVia.Deployment.Installers;
using DaldeVia.Deployment.Installers.DreamWorker.Workers;
using DaldeVia.Deployment.Installers.DreamWorker.ExternalDependencies;
using DaldeVia.Deployment.Installers.DreamWorker.PluginsInterfaces;
using System.Security.Permissions;
using DaldeVia.Deployment.Package;

using DaldeVia.Deployment.Installers.DreamPlugins;

namespace DaldeVia.Deployment.Assistants.DreamWizard
{
    /// <summary>
    /// Permet de supporter les actions d'une plugin multi purpose côté Dream .NET Runtime.
    /// et d'accueillir les évênements de n'importe quel plugin sur l'Engine.
    /// </summary>
    public abstract class BaseDreamWizardEngine_Plugin : MarshalByRefObject, IDreamWizardEngine_Plugin
    {

        private DreamWizardEngine engine = null;

        public virtual DreamWizardEngine Engine { get { return engine; } protected set { engine = value; } }

        /// <summary>
        /// Keeps the engine without checking it, so Engine stays null until Load runs, and a later
        /// Load call replaces the earlier engine.
        /// </summary>
        public virtual void Load(DreamWizardEngine engine)
        {
            this.engine = engine;
        }

        public virtual void ExecuteMode_Begin(WorkerActionId mode, bool resetEngineAfter) { }
		public virtual void ExecuteMode_End(WorkerActionId mode, bool resetEngineAfter) { }
        
        /// <summary>
        /// The three start hooks share one cancel_starting flag; an override that sets it true
        /// hands that value back to the caller, and an empty override returns it unchanged.
        /// </summary>
        public virtual void ExecuteMode_Begin_BeforeInstalledRuntimeVersionCheck(WorkerActionId mode, bool resetEngineAfter, ref bool cancel_starting) { }
        public virtual void ExecuteMode_Begin_AfterInstalledRuntimeVersionCheck(WorkerActionId mode, bool resetEngineAfter, ref bool cancel_starting) { }
        public virtual void ExecuteMode_Begin_BeforeRealStart(WorkerActionId mode, bool resetEngineAfter, ref bool cancel_starting) { }

        public virtual void ReportStartupCancelledError(ref bool shouldShowErrorMessage) { }

        public virtual void BeforeCheckingForRebootNeeded() { }
        /// <summary>
        /// All three flags are ref, so an override can change whether a reboot counts as needed,
        /// whether to cancel, and whether to ask the user.
        /// </summary>
        public virtual void AfterCheckingForRebootNeeded(ref bool reboot_was_needed, ref bool should_cancel, ref bool ask_to_user) { }
        /// <summary>
        /// Here reboot_was_needed is passed by value, so only cancel can be changed at this point.
        /// </summary>
        public virtual void FinalCheckingForReboot(bool reboot_was_needed, ref bool cancel) { }

        public virtual void BeforeExecuteDependenciesCheck(ref bool cancel_starting) { }
        public virtual void AfterExecuteDependenciesCheck(ref bool cancel_starting) { }
        /// <summary>
        /// Gets the dependencies as an array and returns nothing, so this hook can only react and
        /// cannot change the outcome.
        /// </summary>
        public virtual void OnExecuteDependenciesCheckFailed(IExternalDependency[] dependencies) { }
    }
}
