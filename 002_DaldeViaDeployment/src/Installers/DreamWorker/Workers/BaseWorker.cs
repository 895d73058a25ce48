using System;
using DaldeVia;
using DaldeVia.IO.Utils;
using DaldeVia.IO.Utils.VFS;
using DaldeVia.Deployment.Wizards.Workflow;
using DaldeVia.Deployment.Package;
using DaldeVia.Deployment.Installers.DreamPlugins;
using DaldeVia.Deployment.Installers.DreamWorker.PluginsInterfaces;

namespace DaldeVia.Deployment.Installers.DreamWorker.Workers
{
	/// <summary>
	/// Base for installation workers: every stage runs each plugin's Before hook, then the worker's
	/// own internal step, then each plugin's After hook. DerivedType is the concrete worker handed
	/// to plugins on load; if the instance does not derive from it, plugins receive null.
	/// </summary>
	public abstract class BaseWorker<PluginsType, DerivedType> : MarshalByRefObject, DaldeVia.Deployment.Installers.DreamWorker.IDreamWorkerActionProvider
		where PluginsType : DaldeVia.Deployment.Installers.DreamWorker.Workers.IBaseWorker_Plugin<DerivedType>
		where DerivedType : class
	{
		// On déclare un container pour les sous-plugins
		private DaldeVia.Deployment.Installers.DreamPlugins.DreamPluggableContainer<PluginsType> plugins;
		public abstract int GetActionPriority(DaldeVia.Deployment.Installers.DreamWorker.DreamWorkerEngine target, WorkerActionId ActionId);
		public abstract int GetRollBackActionPriority(DaldeVia.Deployment.Installers.DreamWorker.DreamWorkerEngine target);

		public virtual DaldeVia.Deployment.Installers.DreamPlugins.DreamPluggableContainer<PluginsType> Plugins
		{
			get { return plugins; }
		}
		
		public virtual DaldeVia.Deployment.Installers.DreamWorker.DreamWorkerEngine Engine
		{
			get { return this.engine;  }
		}
		private DaldeVia.Deployment.Installers.DreamWorker.DreamWorkerEngine engine = null;
		
		public BaseWorker(DaldeVia.Deployment.Installers.DreamWorker.DreamWorkerEngine engine, Guid pluginsGuid) 
		{
			this.engine = engine;
			// The engine is stored before the null check, but the check still runs before any use
			// of Engine, so a null engine throws here rather than in LoadFromEngine.
			System.ArgumentsHelper.CheckNullArg(engine, "engine");
			plugins = new DreamPluggableContainer<PluginsType>(pluginsGuid);
			// Plugins must be loaded from the engine before Load is called on them; with no
			// matching models the container stays empty and every hook below does nothing.
			plugins.LoadFromEngine(Engine.Plugins);
			plugins.ExecuteForEachPlugins(delegate(PluginsType actual)
			                              {
			                              	// "as" yields null when this instance is not a
			                              	// DerivedType, so plugins would get null instead of
			                              	// the worker.
			                              	actual.Load(this as DerivedType);
			                              });
		}
		
		public virtual void ReportMessage(string title, string message)
		{
			// The trace is always written, even when a plugin later suppresses the message.
			Utils._sTraceMessage(title + " :: " + message);
			// Any plugin can set pass to false to stop the message reaching the engine. Every
			// plugin still runs, and a later plugin can set pass back to true.
			bool pass = true;
			plugins.ExecuteForEachPlugins(delegate(PluginsType actual)
			                              {
			                              	actual.ReportMessage(title, message, ref pass);
			                              });
			if(pass)
			 	Engine.ReportWorkerMessage(title, message);
		}
		
		public virtual void ReportWarning(string title, string message, Exception optionnalException)
		{
			// A null exception adds nothing to the trace text, so the warning is still logged
			// without it.
			Utils._sTraceWarning(title + " :: " + message + (optionnalException == null ? "" : "\n" + optionnalException.ToString()));
			// Same suppression rule as ReportMessage: the engine is notified only if pass is still
			// true after all plugins.
			bool pass = true;
			plugins.ExecuteForEachPlugins(delegate(PluginsType actual)
			                              {
			                              	actual.ReportWarning(title, message, optionnalException, ref pass);
			                              });
			if(pass)
				Engine.ReportWorkerWarning(title, message, optionnalException);
		}
		
		public virtual void ReportFailure(string title, string message, Exception ex)
		{
			Utils._sTraceError(title + " :: " + message + (ex == null ? "" : "\n" + ex.ToString()));
			// Same suppression rule: a plugin may swallow the failure so that the engine never
			// sees it, but the trace has already recorded it.
			bool pass = true;
			plugins.ExecuteForEachPlugins(delegate(PluginsType actual)
			                              {
			                              	actual.ReportFailure(title, message, ex, ref pass);
			                              });
			if(pass)
				Engine.ReportWorkerFailure(title, message, ex);
		}

		// L'équivalent de la méthode Execute mais pour faire le rollback
		public virtual void Generate_RollBack(DreamWorkerEngine target, DaldeVia.Deployment.Wizards.Workflow.WorkflowSequencer packageFlow)
		{
			// First, execute plugin's methods
			plugins.ExecuteForEachPlugins(delegate(PluginsType actual)
			                              {
			                              	// Before hooks run in the container's list order. An
			                              	// exception from any hook stops the sequence, so
			                              	// neither the internal step nor the After hooks run.
			                              	actual.BeforeGenerate_RollBack(target, packageFlow);
			                              });
			// Then, execute the worker's internal method
			internalGenerate_RollBack(target, packageFlow);

			// Finally, plugins post method
			plugins.ExecuteForEachPlugins(delegate(PluginsType actual)
			                              {
			                              	actual.AfterGenerate_RollBack(target, packageFlow);
			                              });
		}
		
		// L'équivalent de la méthode Execute mais pour faire le rollback
		protected virtual void internalGenerate_RollBack(DreamWorkerEngine target, DaldeVia.Deployment.Wizards.Workflow.WorkflowSequencer packageFlow) { }

		// L'équivalent de la méthode Execute mais pour exécuter les actions d'un composant
		public virtual void Generate_ExecuteComponent(DaldeVia.Deployment.Installers.DreamWorker.DreamWorkerEngine target, WorkerActionId ActionId, DaldeVia.Deployment.Wizards.Workflow.WorkflowSequencer componentFlow, DaldeVia.Deployment.Package.PackageComponent component)
		{
			// First, execute plugin's methods
			plugins.ExecuteForEachPlugins(delegate(PluginsType actual)
			                              {
			                              	// Same Before, internal, After order as the rollback
			                              	// stage; subclasses override only the internal method
			                              	// so the plugin hooks always surround it.
			                              	actual.BeforeGenerate_ExecuteComponent(target, ActionId, componentFlow, component);
			                              });
			// Then, execute the worker's internal method
			internalGenerate_ExecuteComponent(target, ActionId, componentFlow, component);

			// Finally, plugins post method
			plugins.ExecuteForEachPlugins(delegate(PluginsType actual)
			                              {
			                              	actual.AfterGenerate_ExecuteComponent(target, ActionId, componentFlow, component);
			                              });
		}
		
		// L'équivalent de la méthode Execute mais pour exécuter les actions d'un composant
		protected virtual void internalGenerate_ExecuteComponent(DaldeVia.Deployment.Installers.DreamWorker.DreamWorkerEngine target, WorkerActionId ActionId, DaldeVia.Deployment.Wizards.Workflow.WorkflowSequencer componentFlow, DaldeVia.Deployment.Package.PackageComponent component) { }

		// L'équivalent de la méthode Execute mais pour exécuter les actions pre-composant d'une installation
		public virtual void Generate_ExecuteInstallation_BeforeComponents(DaldeVia.Deployment.Installers.DreamWorker.DreamWorkerEngine target, WorkerActionId ActionId, DaldeVia.Deployment.Wizards.Workflow.WorkflowSequencer packageFlow)
		{
			// First, execute plugin's methods
			plugins.ExecuteForEachPlugins(delegate(PluginsType actual)
			                              {
			                              	// Runs once per installation before any component
			                              	// stage, with the same hook ordering.
			                              	actual.BeforeGenerate_ExecuteInstallation_BeforeComponents(target, ActionId, packageFlow);
			                              });
			// Then, execute the worker's internal method
			internalGenerate_ExecuteInstallation_BeforeComponents(target, ActionId, packageFlow);

			// Finally, plugins post method
			plugins.ExecuteForEachPlugins(delegate(PluginsType actual)
			                              {
			                              	actual.AfterGenerate_ExecuteInstallation_BeforeComponents(target, ActionId, packageFlow);
			                              });
		}
		
		// L'équivalent de la méthode Execute mais pour exécuter les actions d'une installation
		protected virtual void internalGenerate_ExecuteInstallation_BeforeComponents(DaldeVia.Deployment.Installers.DreamWorker.DreamWorkerEngine target, WorkerActionId ActionId, DaldeVia.Deployment.Wizards.Workflow.WorkflowSequencer packageFlow) { }
		
		// L'équivalent de la méthode Execute mais pour exécuter les actions post-composant d'une installation
		public virtual void Generate_ExecuteInstallation_AfterComponents(DaldeVia.Deployment.Installers.DreamWorker.DreamWorkerEngine target, WorkerActionId ActionId, DaldeVia.Deployment.Wizards.Workflow.WorkflowSequencer packageFlow)
		{
			// First, execute plugin's methods
			plugins.ExecuteForEachPlugins(delegate(PluginsType actual)
			                              {
			                              	// Runs once per installation after the component
			                              	// stages, with the same hook ordering.
			                              	actual.BeforeGenerate_ExecuteInstallation_AfterComponents(target, ActionId, packageFlow);
			                              });
			// Then, execute the worker's internal method
			internalGenerate_ExecuteInstallation_AfterComponents(target, ActionId, packageFlow);

			// Finally, plugins post method
			plugins.ExecuteForEachPlugins(delegate(PluginsType actual)
			                              {
			                              	actual.AfterGenerate_ExecuteInstallation_AfterComponents(target, ActionId, packageFlow);
			                              });
		}
		
		// L'équivalent de la méthode Execute mais pour exécuter les actions d'une installation
		protected virtual void internalGenerate_ExecuteInstallation_AfterComponents(DaldeVia.Deployment.Installers.DreamWorker.DreamWorkerEngine target, WorkerActionId ActionId, DaldeVia.Deployment.Wizards.Workflow.WorkflowSequencer packageFlow) { }
	}
	
	/// <summary>
	/// Useful implementation that include conditional execution depending on the target element meta field Condition.
	/// This can be used for components, files, installation and even choices for dynamic configuration options
	/// </summary>
	public abstract class BaseConditionalCapableWorker<PluginsType, DerivedType> : DaldeVia.Deployment.Installers.DreamWorker.Workers.BaseWorker<PluginsType, DerivedType>
		where PluginsType : IBaseIODatasWorker_Plugin<DerivedType>
		where DerivedType : class
	{
		public BaseConditionalCapableWorker(DaldeVia.Deployment.Installers.DreamWorker.DreamWorkerEngine engine, Guid pluginsGuid)
			: base(engine, pluginsGuid)
		{
		}
		
		/// <summary>
		/// Parse meta field Condition to know if the action must be executed as well as the exact name of the action.
		/// 
		/// This method should detect if an action as a condition and launch it. As a security, messages are reported when a
		/// condition isn't matched, and errors are reported when an exception is thrown.
		/// </summary>
		/// <param name="elem"> The element's entry. For the InstallFolder element wich has no VFS entry, we
		/// share a const DatabaseBrush (Data.GetDefaultInstance())</param>
		/// <param name="actionName"> The name of the action entry that was specidied by the user in the package
		/// configuration. Note : This method will extract the game action name from this entry to
		/// be sure to have the good value for action, in theory the exact same name.</param>
		/// <param name="target_path"> The element's virtual file system path. For the InstallFolder element we
		/// share the CurrentExtraInfos.GetExtraInfo(SystemMacros.SelectedInstallationFolderPathKey)</param>
		/// <param name="target"> The associated DreamWorkerEngine </param>
		/// <param name="execute"> set to true if the action must be executed, else false; must be set by this method</param>
		/// <param name="realAction"> set to the real action name wich is in entry or equal to the action entry name;
		/// must be set by this method</param>
		protected virtual void PreParseEffectiveAction(DreamWorkerEngine target, IVFSElement elem, string target_path, string actionName, out bool execute, out string realAction)
		{
			// Defaults to execute when the action has no Condition field or the field is null.
			execute = true;
			// Assumes elem.Meta has an Actions child holding an entry named actionName.
			DaldeVia.Data.IDataEntry ActionEntry = elem.Meta.Child("Actions").Child(actionName);
				
			// Verify conditions
			if (ActionEntry.FieldExists("Condition") && !ActionEntry["Condition"].IsNullValue) {
				DaldeVia.Data.Models.StorableMethodRef ActionCondition = ActionEntry["Condition"].getValue<DaldeVia.Data.Models.StorableMethodRef>();
				try {
					// The condition method must return a bool; any other return value fails the
					// cast and is rethrown below.
					execute = PreParseEffectiveAction_InvokeConditionMethod(target, elem, target_path, ActionCondition);
					
					// A skipped action is reported as a message, not a warning or failure, so
					// installation carries on.
					if(!execute)
						this.ReportMessage("Annulation", string.Format("{0} {1} : annulé par une condition", actionName, target_path));
				} catch (Exception e) {
					// Any exception from the condition is wrapped with the target path and
					// rethrown, so the action is neither run nor skipped silently.
					throw new InvalidOperationException(string.Format("La condition pour {0} a généré une exception : \n{1}", target_path, e.Message), e);
				}
			}
			
			// The entry's value names the real action and falls back to actionName; the result is
			// lowercased, so comparisons on it must use lowercase. For example, "Copy" becomes
			// "copy".
			realAction = DaldeVia.Data.DatabaseUtils.SafeGetValue<string>(ActionEntry.ValueField, actionName).ToLower();
			// An empty stored value also falls back to the lowercased actionName.
			if(realAction == null || realAction == "")
				realAction = actionName.ToLower();
		}
		
		protected virtual bool PreParseEffectiveAction_InvokeConditionMethod(DreamWorkerEngine target, IVFSElement elem, string target_path, DaldeVia.Data.Models.StorableMethodRef ActionCondition)
		{
			// Overriding this method lets a subclass change how the condition is evaluated while
			// keeping the parsing above.
			return (bool)ActionCondition.Invoke(target, elem, target_path);
		}
	}
}
