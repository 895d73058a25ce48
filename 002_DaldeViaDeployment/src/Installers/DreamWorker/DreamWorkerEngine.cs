/*
 * Builds and runs the installation, uninstallation and roll-back workflows for one package. The
 * constructor stores the installer provider and backup entry, loads the plugins and registers the
 * standard workers as action providers. The Generate_* methods sort those providers by priority
 * for an action and ask each to append steps to WorkflowSequencer trees under WorkerWorkflow.
 * ExecuteWorker then runs that tree and the queued AdditionnalWorkflows, rolls back on failure
 * when asked, and always ends with ExecuteFinalizer. Plugins are notified around almost every
 * step, and registered callbacks receive the warnings, messages and failures.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;
using System.Xml.Serialization;
using InfoBox;
using System.Windows.Forms;
using System.Security;
using DaldeVia.Deployment.Installers.DreamPlugins;
using DaldeVia.Deployment.Wizards.Workflow;
using DaldeVia.Deployment.Installers.DreamWorker.Workers;
using DaldeVia.Deployment.Package;
using DaldeVia.Deployment.Installers.DreamWorker.PluginsInterfaces;
using DaldeVia.Deployment.Wizards;
using DaldeVia.Deployment.Driver.Native;
using DaldeVia.Deployment.Installers.DreamWorker.Workers.Registry;
using DaldeVia.Deployment.Driver.Indexer;
using DaldeVia.IO.Utils;
using DaldeVia.Data.Models;
using DaldeVia.Deployment.Assistants.DreamWizard;

namespace DaldeVia.Deployment.Installers.DreamWorker
{
    /// <summary>
    /// Assume to bring workers-tasks capabilities to <see cref="DreamWizardEngine"/>
    /// </summary>
    public class DreamWorkerEngine : DreamPluggableObject<IDreamWorkerEngine_Plugin>
    {
        #region DreamSetups inter-operations
        private PackageInstallerProvider provider;

        public static Guid DreamWorkerEngine_PluginGuid
        {
            // A new Guid is parsed from the same constant on every read, so all reads compare
            // equal.
            get { return new Guid("{60A125D8-EC0D-4243-9585-D42088915B8D}"); }
        }

        /// <summary>
        /// The pluggable base uses this to select the plugins that apply to this engine.
        /// </summary>
        public override Guid PluginsGuid
        {
            get { return DreamWorkerEngine_PluginGuid; }
        }

        /// <summary>
        /// Represents the <see cref="PackageInstallerProvider"/> given at construction
        /// </summary>
        public virtual PackageInstallerProvider InstallerProvider
        {
            get { return provider; }
        }

        private DaldeVia.IO.Utils.BackupStorage.BackupEntry backupRecordEntry;

        /// <summary>
        /// Represents the backup entry given at construction
        /// </summary>
        public virtual DaldeVia.IO.Utils.BackupStorage.BackupEntry BackupEntry
        {
            get { return backupRecordEntry; }
        }

        /// <summary>
        /// Some plugins extensions which are defined for this <see cref="DreamWorkerEngine"/>
        /// </summary>
        public virtual DreamPluginsEngine Plugins
        {
            get
            {
                // Read through InstallerProvider on every access with no caching, so it only works
                // once the provider field is set.
                return InstallerProvider.Plugins;
            }
        }

        #endregion

        #region Worker Plugins functions
        /// <summary>
        /// RaiseWorkerMiniProgress notifies every plugin first and then the event subscribers, each
        /// with the same title and message.
        /// </summary>
        private event WorkerMiniProgress workerMiniProgress; public event WorkerMiniProgress OnWorkerMiniProgress { add { workerMiniProgress += value; } remove { workerMiniProgress -= value; } } public virtual void RaiseWorkerMiniProgress(string title, string message) { ExecuteForEachPlugins(delegate(IDreamWorkerEngine_Plugin actual) { actual.WorkerMiniProgress(title, message); }); if (workerMiniProgress != null) workerMiniProgress(title, message); }
        #endregion

        #region Properties

        /// <summary>
        /// The count of this list changes failure handling: ReportWorkerFailure throws when it is
        /// empty instead of notifying anyone.
        /// </summary>
        private List<IDreamWorkerCallBack> callBacks = new List<IDreamWorkerCallBack>();

        /// <summary>
        /// List of <see cref="IDreamWorkerCallBack"/> to use during the execution of <see cref="DreamWorkerEngine.ExecuteWorker(bool, bool)"/>
        /// </summary>
        public virtual List<IDreamWorkerCallBack> CallBacks
        {
            get { return callBacks; }
        }

        private bool enableUninstallationRollBack = false;

        /// <summary>
		/// Enable the unistallation to roll back automatically on unstall to failing process.
        /// </summary>
        public virtual bool EnableUninstallationRollBack
        {
            get { return enableUninstallationRollBack; }
            set { enableUninstallationRollBack = value; }
        }


        /// <summary>
        /// Represents <see cref="PackageInstallerProvider.Package"/> for this <see cref="DreamWorkerEngine"/>
        /// </summary>
        public virtual InstallationPackage Package
        {
            get { return InstallerProvider.Package; }
        }

        /// <summary>
        /// When true at the end of ExecuteWorker, the current platform provider is told that a
        /// reboot is needed.
        /// </summary>
        private bool needReboot = false;

        /// <summary>
        /// True if a worker engine task has requested a reboot of the computer
        /// </summary>
        public virtual bool ContextNeedReboot
        {
            get { return needReboot; }
            set { needReboot = value; }
        }

        private bool allowReboot = true;

        /// <summary>
        /// Represents if this <see cref="DreamWorkerEngine"/> (by default, all the wizard's workers) allow a reboot of the system when needed.
        /// </summary>
        public virtual bool AllowReboot
        {
            get { return allowReboot; }
            set { allowReboot = value; }
        }

        /// <summary>
        /// This field and the four worker fields below are filled by LoadStandardWorkers. Replacing
        /// one through its setter does not touch ActionProviders, so the instance created at
        /// construction still generates steps.
        /// </summary>
        private DaldeVia.Deployment.Installers.DreamWorker.Workers.FileWorker actualFileWorker = null;

        /// <summary>
        /// Represents the last <see cref="FileWorker"/> used or null.
        /// </summary>
        public virtual DaldeVia.Deployment.Installers.DreamWorker.Workers.FileWorker ActualFileWorker
        {
            get { return actualFileWorker; }
            set { actualFileWorker = value; }
        }

        private DaldeVia.Deployment.Installers.DreamWorker.Workers.DirectoryWorker actualDirectoryWorker = null;

        /// <summary>
        /// Represents the last <see cref="DirectoryWorker"/> used or null.
        /// </summary>
        public virtual DaldeVia.Deployment.Installers.DreamWorker.Workers.DirectoryWorker ActualDirectoryWorker
        {
            get { return actualDirectoryWorker; }
            set { actualDirectoryWorker = value; }
        }

        private DaldeVia.Deployment.Installers.DreamWorker.Workers.ComponentWorker actualComponentWorker = null;

        /// <summary>
        /// Represents the last <see cref="ComponentWorker"/> used or null.
        /// </summary>
        public virtual DaldeVia.Deployment.Installers.DreamWorker.Workers.ComponentWorker ActualComponentWorker
        {
            get { return actualComponentWorker; }
            set { actualComponentWorker = value; }
        }

        private DaldeVia.Deployment.Installers.DreamWorker.Workers.PackageWorker actualPackageWorker = null;

        /// <summary>
        /// Represents the last <see cref="PackageWorker"/> used or null.
        /// </summary>
        public virtual DaldeVia.Deployment.Installers.DreamWorker.Workers.PackageWorker ActualPackageWorker
        {
            get { return actualPackageWorker; }
            set { actualPackageWorker = value; }
        }


        private DaldeVia.Deployment.Installers.DreamWorker.Workers.Registry.RegistryWorker actualRegistryWorker = null;

        /// <summary>
        /// Represents the last <see cref="RegistryWorker"/> used or null.
        /// </summary>
        public virtual DaldeVia.Deployment.Installers.DreamWorker.Workers.Registry.RegistryWorker ActualRegistryWorker
        {
            get { return actualRegistryWorker; }
            set { actualRegistryWorker = value; }
        }

        #endregion

        #region Loaders

        /// <summary>
        /// Create each standard worker needed by the <see cref="DreamWorkerEngine"/>
        /// </summary>
        protected virtual void LoadStandardWorkers()
        {
            // Plugins get this hook before any standard worker exists, so the Actual*Worker
            // properties are still null during it.
            ExecuteForEachPlugins(delegate(IDreamWorkerEngine_Plugin actual)
            {
                actual.LoadStandardWorkers_Before();
            });

            // The directory worker is created first because the FileWorker constructor receives
            // it.
            actualDirectoryWorker = new DaldeVia.Deployment.Installers.DreamWorker.Workers.DirectoryWorker(this);
            AppendProvider(actualDirectoryWorker);

            // Append order only sets the starting order of ActionProviders; every Sort call below
            // reorders the list in place by priority.
            AppendProvider(actualFileWorker = new DaldeVia.Deployment.Installers.DreamWorker.Workers.FileWorker(this, actualDirectoryWorker));
            AppendProvider(actualComponentWorker = new DaldeVia.Deployment.Installers.DreamWorker.Workers.ComponentWorker(this));
            AppendProvider(actualPackageWorker = new DaldeVia.Deployment.Installers.DreamWorker.Workers.PackageWorker(this));
            AppendProvider(actualRegistryWorker = new RegistryWorker(this));

            // The After hook runs once all five standard workers are registered, so plugins can
            // read or adjust them.
            ExecuteForEachPlugins(delegate(IDreamWorkerEngine_Plugin actual)
            {
                actual.LoadStandardWorkers_After();
            });
        }



        #endregion

        #region Constructors

        /// <summary>
        /// Runs once for the type, before the first engine is built, so the deleter is started
        /// before any worker can need it.
        /// </summary>
        static DreamWorkerEngine()
        {
            DaldeVia.IO.Utils.DeletionUtils.EnsureDeleterRunning();
        }

        /// <summary>
        /// Builds the essential properties for this class and his dependencies like plugins.
        /// </summary>
        /// <param name="provider">Source provider instance, would be merged entirely at each minimum.</param>
        public DreamWorkerEngine(PackageInstallerProvider provider, DaldeVia.IO.Utils.BackupStorage.BackupEntry backupManager)
        {
            // The fields are assigned before anything else because Plugins, used just below, reads
            // the provider through InstallerProvider.
            this.provider = provider; this.backupRecordEntry = backupManager;

            System.ArgumentsHelper.CheckNullArg(provider, "provider");
            System.ArgumentsHelper.CheckNullArg(backupManager, "backupManager");

            // The three root sequencers are field initializers and exist before this body runs.
            // Silent errors from the roll-back and main workflows are routed to plugins and then
            // reported as warnings.
            WorkerRollBack.OnWorkflowSilentError += new WorkflowSilentError(WorkerRollBack_OnWorkflowSilentError);
            WorkerWorkflow.OnWorkflowSilentError += new WorkflowSilentError(WorkerWorkflow_OnWorkflowSilentError);

            // Plugins are attached and given Load before the standard workers are created, and
            // AfterEngineBuilt runs only after that. A plugin can therefore register extra
            // providers either before or after the standard ones.
            LoadFromEngine(Plugins);
            ExecuteForEachPlugins(delegate(IDreamWorkerEngine_Plugin actual) { actual.Load(this); });

            LoadStandardWorkers();

            ExecuteForEachPlugins(delegate(IDreamWorkerEngine_Plugin actual) { actual.AfterEngineBuilt(this); });

        }

        /// <summary>
        /// Plugins see the exception first; it is then passed on as a warning, not as a failure, so
        /// it never throws when CallBacks is empty.
        /// </summary>
        protected virtual void WorkerWorkflow_OnWorkflowSilentError(Exception ex)
        {
            ExecuteForEachPlugins(delegate(IDreamWorkerEngine_Plugin actual) { actual.WorkerWorkflow_OnWorkflowSilentError(ex); });
            ReportWorkerSilentError(ex);
        }

        protected virtual void WorkerRollBack_OnWorkflowSilentError(Exception ex)
        {
            ExecuteForEachPlugins(delegate(IDreamWorkerEngine_Plugin actual) { actual.WorkerRollBack_OnWorkflowSilentError(ex); });
            ReportWorkerSilentError(ex);
        }

        protected virtual void ReportWorkerSilentError(Exception ex)
        {
            // The caption is fixed and the text is the exception message, so the exception itself
            // must not be null here.
            ReportWorkerWarning("Silent Worker Error", ex.Message, ex);
        }

        #endregion

        #region Generation functions

        /// <summary>
        /// Generation iterates this list in order, and both sort methods reorder it in place. The
        /// sorted order therefore decides the order of the generated steps.
        /// </summary>
        private List<IDreamWorkerActionProvider> actionProviders = new List<IDreamWorkerActionProvider>();

        /// <summary>
        /// List of action which need to be processed (installed, or uninstalled...)
        /// </summary>
        public virtual List<IDreamWorkerActionProvider> ActionProviders
        {
            get
            {
                return actionProviders;
            }
        }

        /// <summary>
        /// Append an <see cref="IDreamWorkerActionProvider"/>
        /// </summary>
        /// <param name="actionProvider"></param>
        public virtual void AppendProvider(IDreamWorkerActionProvider actionProvider)
        {
            // No duplicate check is made. A provider appended twice is asked twice for steps on
            // every generation pass.
            System.ArgumentsHelper.CheckNullArg(actionProvider, "actionProvider");

            this.ActionProviders.Add(actionProvider);
            ExecuteForEachPlugins(delegate(IDreamWorkerEngine_Plugin actual) { actual.AppendProvider(actionProvider); });
        }

        /// <summary>
        /// Sort actions in an appropriate way depending on third parties providers.
        /// </summary>
        /// <param name="actionId"></param>
        public virtual void SortProvidersForAction(WorkerActionId actionId)
        {
            ExecuteForEachPlugins(delegate(IDreamWorkerEngine_Plugin actual) { actual.Before_SortProvidersForAction(actionId); });
            // Null entries sort first, then providers in ascending priority. Example: priorities
            // 10 and 5 put the provider with 5 ahead. List.Sort is not stable, so providers with
            // equal priority may swap places between passes.
            ActionProviders.Sort(delegate(IDreamWorkerActionProvider a, IDreamWorkerActionProvider b)
            {
                if (a == null) return (b == null) ? 0 : -1;
                else
                {
                    if (b == null) return 1; else
                        return a.GetActionPriority(this, actionId).CompareTo(b.GetActionPriority(this, actionId));
                }
            });
            ExecuteForEachPlugins(delegate(IDreamWorkerEngine_Plugin actual) { actual.After_SortProvidersForAction(actionId); });
        }

        /// <summary>
        /// Sort actions in an appropriate way depending on third parties providers to execute roll back.
        /// </summary>
        public virtual void SortProvidersForRollBack()
        {
            ExecuteForEachPlugins(delegate(IDreamWorkerEngine_Plugin actual) { actual.Before_SortProvidersForRollBack(); });
            // Same ordering rule as SortProvidersForAction, but using the roll-back priority.
            // ExecuteRollBack later reverses the generated flows, which makes the execution order
            // differ from this sorted order.
            ActionProviders.Sort(delegate(IDreamWorkerActionProvider a, IDreamWorkerActionProvider b)
            {
                if (a == null) return (b == null) ? 0 : -1;
                else
                {
                    if (b == null) return 1; else
                        return a.GetRollBackActionPriority(this).CompareTo(b.GetRollBackActionPriority(this));
                }
            });
            ExecuteForEachPlugins(delegate(IDreamWorkerEngine_Plugin actual) { actual.After_SortProvidersForRollBack(); });

        }
        #endregion

        /// <summary>
        /// Raised in ExecuteWorker just before ExecuteRollBack, only when the run failed and
        /// roll-back was requested.
        /// </summary>
        public event EventHandler OnFailedStartRollBack;
        
        /// <summary>
        /// Prompt the user for confirmation from UI front-ends.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="title"></param>
        /// <returns></returns>
        public virtual bool AskForConfirmation(string id, string text, string title)
        {
            // Defaults to confirmed. Plugins receive both flags by reference, so they can answer
            // in advance and suppress the dialog. Example: a plugin sets result to false and
            // should_show_messagebox to false, and the call returns false unless an End hook
            // changes it.
            bool result = true;
            bool should_show_messagebox = true;

            ExecuteForEachPlugins(delegate(IDreamWorkerEngine_Plugin actual) { actual.AskForConfirmation_Begin(ref result, ref should_show_messagebox, id, text, title); });
            if (should_show_messagebox)
            {
                // When the box is shown, only a Yes answer gives true, and it overwrites whatever
                // plugins set in the Begin hooks.
                Utils.TraceMessageBox(text, MessageBoxIcon.Exclamation);
                result = InformationBox.Show(text, new object[]{
                            title, 
                            InformationBoxButtons.YesNo, 
                            InformationBoxIcon.Question
                            }) == InformationBoxResult.Yes;
            }
            // End hooks see the final answer and can still change it, but they get the display
            // flag by value only.
            ExecuteForEachPlugins(delegate(IDreamWorkerEngine_Plugin actual) { actual.AskForConfirmation_End(ref result, should_show_messagebox, id, text, title); });
            return result;
        }

        /// <summary>
        /// Print a basic text
        /// </summary>
        /// <param name="text"></param>
        public virtual void BasicPrintMessage(string text, string caption)
        {
            // The text is traced and then shown in a box with the caption and an OK button. The
            // user's choice is not returned.
            Utils.TraceMessageBox(text, MessageBoxIcon.None);
            InformationBox.Show(text, new object[]{
                            caption, 
                            MessageBoxButtons.OK, 
                            MessageBoxIcon.None
                            });
        }

        /// <summary>
        /// Handles errors, reports to <see cref="CallBacks"/>
        /// </summary>
        /// <param name="caption"></param>
        /// <param name="text"></param>
        /// <param name="optionnalException"></param>
        public virtual void ReportWorkerWarning(string caption, string text, Exception optionnalException)
        {
            // The warning is traced as "caption :: text" along with the optional exception. Null
            // callbacks are skipped, and a throwing callback is ignored, so one bad callback
            // cannot stop the others or the worker.
            Utils._sTraceWarning(caption +" :: " + text); Utils.TraceException(optionnalException, true);
            ExecuteForEachPlugins(delegate(IDreamWorkerEngine_Plugin actual) { actual.ReportWorkerWarning(caption, text, optionnalException); });
            foreach (IDreamWorkerCallBack callback in CallBacks) if (callback != null) try { callback.OnReportWorkerWarning(caption, text, optionnalException); }catch { }
        }

        /// <summary>
        /// Handles messages, reports to <see cref="CallBacks"/>
        /// </summary>
        /// <param name="caption"></param>
        /// <param name="text"></param>
        public virtual void ReportWorkerMessage(string caption, string text)
        {
            // Same delivery as warnings: plugins first, then every non-null callback, with
            // callback exceptions discarded.
            ExecuteForEachPlugins(delegate(IDreamWorkerEngine_Plugin actual) { actual.ReportWorkerMessage(caption, text); });
            foreach (IDreamWorkerCallBack callback in CallBacks) if (callback != null) try { callback.OnReportWorkerMessage(caption, text); }catch { }
        }

        /// <summary>
        /// Handles errors that are catched from <see cref="DreamWorkerEngine.WorkerWorkflow"/>, reports to <see cref="CallBacks"/>
        /// </summary>
        /// <param name="caption"></param>
        /// <param name="text"></param>
        /// <param name="ex"></param>
        public virtual void ReportWorkerFailure(string caption, string text, Exception ex)
        {
            // Plugins are notified before the empty-list check, so they see the failure even when
            // it is then thrown.
            Utils.TraceException(ex, false);
            ExecuteForEachPlugins(delegate(IDreamWorkerEngine_Plugin actual) { actual.ReportWorkerFailure(caption, text, ex); });
            // With no callbacks registered the failure becomes a DreamWorkerFailException that
            // wraps ex. When called from a catch block in ExecuteWorker, ExecuteRollBack or
            // ExecuteFinalizer, the exception leaves that method after its finally blocks run.
            if (CallBacks.Count == 0) throw new DreamWorkerFailException("ReportingWorkerFailure:" + caption + "\n" + text + "\n" + "Error:" + (ex != null ? ex.ToString() : ""), (ex != null ? ex : null));
            foreach (IDreamWorkerCallBack callback in CallBacks) if (callback != null) try { callback.OnReportWorkerFailure(caption, text, ex); }catch { }
        }

        /// <summary>
        /// This root and the two below are built per engine with no parent. Steps are only added to
        /// them by generation code or by outside callers.
        /// </summary>
        private DaldeVia.Deployment.Wizards.Workflow.WorkflowSequencer finalizingWorkflow = new WorkflowSequencer("FinalizingRoot", null);

        /// <summary>
        /// Represents the finalizing workflow, only executed via outer external call by <see cref="DreamWorkerEngine.ExecuteFinalizer()"/>.
        /// </summary>
        public virtual WorkflowSequencer FinalizingWorkflow
        {
            get
            {
                return finalizingWorkflow;
            }
        }


        private DaldeVia.Deployment.Wizards.Workflow.WorkflowSequencer workerRollBack = new WorkflowSequencer("RollBackRoot", null);

        /// <summary>
        /// Represents the roll-back workflow, only executed via <see cref="DreamWorkerEngine.ExecuteWorker(bool, bool)"/>.
        /// </summary>
        public virtual WorkflowSequencer WorkerRollBack
        {
            get
            {
                return workerRollBack;
            }
        }



        private DaldeVia.Deployment.Wizards.Workflow.WorkflowSequencer workerWorkflow = new WorkflowSequencer("Root", null);

        /// <summary>
        /// Represents the main workflow, only executed via <see cref="DreamWorkerEngine.ExecuteWorker(bool, bool)"/>.
        /// </summary>
        public virtual WorkflowSequencer WorkerWorkflow
        {
            get
            {
                return workerWorkflow;
            }
        }

        /// <summary>
        /// Used as a FIFO queue by ExecuteWorker. Each entry is re-parented under WorkerWorkflow,
        /// run, and then removed.
        /// </summary>
        private List<DaldeVia.Deployment.Wizards.Workflow.WorkflowSequencer> additionnalWorkflows = new List<WorkflowSequencer>();

        /// <summary>
        /// List of additionnal workflowsequencer to execute after the <see cref="DreamWorkerEngine.WorkerWorkflow"/>.
        /// </summary>
        public virtual List<WorkflowSequencer> AdditionnalWorkflows
        {
            get
            {
                return additionnalWorkflows;
            }
        }

        /// <summary>
        /// On the redirected path these events fire when FinalizeRedirector runs the added steps,
        /// not when ExecuteFinalizer is called.
        /// </summary>
        public event EventHandler OnBeforeFinalize;
        public event EventHandler OnAfterFinalize;

        /// <summary>
        /// When this is set and redirection is not ignored, ExecuteFinalizer only appends the
        /// finalizing steps to this sequencer and returns without running anything.
        /// </summary>
        private WorkflowSequencer finalizeRedirector = null;

        /// <summary>
        /// Represents the <see cref="DreamWorkerEngine.FinalizingWorkflow"/> redirected. Be carful, the <see cref="WorkflowSequencer.Title"/> is the same.
        /// </summary>
        public virtual WorkflowSequencer FinalizeRedirector
        {
            get { return finalizeRedirector; }
            set { finalizeRedirector = value; }
        }

        public virtual void ExecuteFinalizer()
        {
            ExecuteFinalizer(false);
        }

        /// <summary>
        /// Execute once the last workflow which is <see cref="DreamWorkerEngine.FinalizingWorkflow"/>.
        /// </summary>
        public virtual void ExecuteFinalizer(bool ignoreRedirection)
        {
            // Locks on the engine instance, so concurrent finalizer calls on one engine run one at
            // a time.
            lock (this)
            {
                bool redirected = false;
                try
                {
                    if (!ignoreRedirection && FinalizeRedirector != null)
                    {
                        // Three flows are appended to the redirector: a begin step that raises
                        // OnBeforeFinalize and the plugin Begin hooks, a copy of
                        // FinalizingWorkflow, and an end step. Each redirected call appends
                        // another set of three.
                        FinalizeRedirector.Flows.Add(new WorkflowSingleMethod("ExecuteFinalizer", delegate(WizardPageResult last)
                        {
                            if (OnBeforeFinalize != null) OnBeforeFinalize(this, EventArgs.Empty);

                            ExecuteForEachPlugins(delegate(IDreamWorkerEngine_Plugin actual) { actual.ExecuteFinalizer_Begin(); });
                            return last;
                        }));

                        // The copy gets the same title, the redirector as parent, and the current
                        // handlers. It takes a snapshot of the flows as they are now, so steps
                        // added to FinalizingWorkflow after this call are not included.
                        WorkflowSequencer specialized = new WorkflowSequencer(FinalizingWorkflow.Title, FinalizeRedirector);
                        specialized.Flows.AddRange(FinalizingWorkflow.Flows.ToArray());
                        specialized.CancelHandler = FinalizingWorkflow.CancelHandler;
                        specialized.SuccessHandler = FinalizingWorkflow.SuccessHandler;
                        specialized.ErrorHandler = FinalizingWorkflow.ErrorHandler;
                        FinalizeRedirector.Flows.Add(specialized);

                        FinalizeRedirector.Flows.Add(new WorkflowSingleMethod("ExecuteFinalizer", delegate(WizardPageResult last)
                        {
                            try
                            {
                                // The plugin End hooks run in try, so OnAfterFinalize is still
                                // raised if a plugin throws.
                                ExecuteForEachPlugins(delegate(IDreamWorkerEngine_Plugin actual) { actual.ExecuteFinalizer_End(); });
                            }
                            finally
                            {
                                if (OnAfterFinalize != null) OnAfterFinalize(this, EventArgs.Empty);
                            }
                            return last;
                        }));

                        // Marks the redirection so the outer finally does not raise
                        // OnAfterFinalize now; the appended end step raises it later.
                        redirected = true;
                        return;
                    }


                    // This also resets WorkerWorkflow's step counter before listeners are told
                    // that the finalizer is the active sequencer.
                    RaiseChangedActiveWorker(FinalizingWorkflow);
                    if (OnBeforeFinalize != null) OnBeforeFinalize(this, EventArgs.Empty);
                    // Finalizing reads true only on this direct path, and the outer finally always
                    // clears it.
                    finalizing = true;
                    try
                    {
                        ExecuteForEachPlugins(delegate(IDreamWorkerEngine_Plugin actual) { actual.ExecuteFinalizer_Begin(); });
                        try
                        {
                            // The second argument, which ExecuteWorker fills from its
                            // onErrorResumeNext parameter, is true here, so the finalizer always
                            // runs in resume-on-error mode.
                            FinalizingWorkflow.Execute(WizardPageResult.GoNext, true);
                        }
                        catch (Exception ex)
                        {
                            // Exceptions from the steps become a worker failure. This rethrows as
                            // DreamWorkerFailException when CallBacks is empty, but the End hooks
                            // and OnAfterFinalize still run.
                            ReportWorkerFailure("Internal Error Finalizer", ex.Message, ex);
                        }
                    }
                    finally
                    {
                        ExecuteForEachPlugins(delegate(IDreamWorkerEngine_Plugin actual) { actual.ExecuteFinalizer_End(); });
                    }
                }
                finally
                {
                    finalizing = false;
                    // On the direct path, subscribers are told finalization ended even when it
                    // threw.
                    if (!redirected && OnAfterFinalize != null) OnAfterFinalize(this, EventArgs.Empty);
                }
            }

        }

        /// <summary>
        /// Generates roll-back steps only now, at failure time, from every provider sorted by
        /// roll-back priority. Generated steps are added after any flows already in WorkerRollBack.
        /// </summary>
        protected virtual void ExecuteRollBack()
        {
            try
            {
                ExecuteForEachPlugins(delegate(IDreamWorkerEngine_Plugin actual) { actual.ExecuteRollBack_Begin(); });
                SortProvidersForRollBack();
                foreach (IDreamWorkerActionProvider worker in ActionProviders)
                {
                    worker.Generate_RollBack(this, WorkerRollBack);
                }
                // Reversing in place makes the flow added last run first. Example: existing flows
                // A and B plus generated C and D run in the order D, C, B, A.
                WorkerRollBack.Flows.Reverse();

                try
                {
                    // Roll-back always resumes past failing steps, whatever the main run used.
                    WorkerRollBack.Execute(WizardPageResult.GoNext, true);
                }
                catch (Exception ex)
                {
                    ReportWorkerFailure("Internal Error", ex.Message, ex);
                }
            }
            finally
            {
                // Plugins always receive the End hook, even when ReportWorkerFailure throws.
                ExecuteForEachPlugins(delegate(IDreamWorkerEngine_Plugin actual) { actual.ExecuteRollBack_End(); });
            }
        }

        #region Workflow Sequencer

        public delegate void ChangedActiveWorker(WorkflowSequencer newSequencer);

        private event ChangedActiveWorker changedActiveWorker; public event ChangedActiveWorker OnChangedActiveWorker { add { changedActiveWorker += value; } remove { changedActiveWorker -= value; } }

        public virtual void RaiseChangedActiveWorker(WorkflowSequencer newSequencer)
        {
            // The counter of the main workflow is reset no matter which sequencer becomes active.
            // ExecuteWorker also resets the counter of each queued workflow itself.
            this.WorkerWorkflow.GlobalStepCounter = 0;
            if (changedActiveWorker!=null) changedActiveWorker(newSequencer);
        }

        private bool finalizing = false;

        /// <summary>
        /// Tell to the outer world, if we are between the start and the end of <see cref="DreamWorkerEngine.ExecuteFinalizer()"/>.
        /// </summary>
        public virtual bool Finalizing
        {
            get
            {
                return finalizing;
            }
        }

        #endregion

        #region Execution functions

        public virtual bool CanExecuteAsMergeModuleMode(WorkerActionId workerActionId)
        {
            // Starts from the package flag. Plugins are consulted only when it is true, so they
            // can veto merge-module mode but cannot enable it for a package not compiled for it.
            bool result = Package.CompiledForMergeModule;
            if (result) ExecuteForEachPlugins(delegate(IDreamWorkerEngine_Plugin actual) { actual.CanExecuteAsMergeModuleMode(workerActionId, ref result); });
            return result;
        }

        private DaldeVia.Data.Models.StorableMethodRef engineReloadMethod = null;

        /// <summary>
        /// Represents the method used to reload the engine.
        /// </summary>
        public virtual StorableMethodRef EngineReloadMethod
        {
            get
            {
                return engineReloadMethod;
            }
            set
            {
                engineReloadMethod = value;
            }
        }

        /// <summary>
        /// Safely retrieve <see cref="DreamWorkerEngine.EngineReloadMethod"/> or build the default uninstallation method.
        /// </summary>
        /// <returns></returns>
        public virtual StorableMethodRef SafeGetEngineReloadMethod()
        {
            // The default is built once and stored back into EngineReloadMethod, so later calls
            // return the same instance. It points to DreamWizardStarter.StartConfiguredWizard with
            // the product guid and the Uninstall action.
            if (EngineReloadMethod != null) return EngineReloadMethod; else
            {
                StorableMethodRef result = new StorableMethodRef();
                result.Arguments.Add(this.Package.ProductGuid);
                result.Arguments.Add(WorkerActionId.Uninstall);
                result.ArgumentTypes.Add(typeof(Guid));
                result.ArgumentTypes.Add(typeof(WorkerActionId));
                result.ArgumentTypes.Add(typeof(string[]));
                result.CanAccessPrivateMethods = true;
                result.IsConstructor = false;
                result.MethodName = "StartConfiguredWizard";
                result.TargetClassType = typeof(DreamWizardStarter);
                return (EngineReloadMethod=result);
            }
        }

        /// <summary>
        /// Execute <see cref="WorkerWorkflow"/>, and optionnaly <see cref="WorkerRollBack"/> if needed.
        /// </summary>
        /// <param name="onErrorResumeNext"></param>
        /// <param name="rollBackOnFailure"></param>
        /// <returns></returns>
        public virtual bool ExecuteWorker(bool onErrorResumeNext, bool rollBackOnFailure)
        {
            Utils._sTraceMessage("Executing Engine");
            // Listeners are told the main workflow is active, and its step counter is reset.
            RaiseChangedActiveWorker(WorkerWorkflow);
            bool result = false;
            try
            {
                try
                {
                    ExecuteForEachPlugins(delegate(IDreamWorkerEngine_Plugin actual) { actual.ExecuteWorker_Begin(onErrorResumeNext, rollBackOnFailure); });
                    try
                    {
                        try
                        {
                            // GoNext, Success and None count as success. Error and any other
                            // result leave result unchanged.
                            switch (workerWorkflow.Execute(WizardPageResult.GoNext, onErrorResumeNext))
                            {
                                case WizardPageResult.GoNext:
                                case WizardPageResult.Success:
                                case WizardPageResult.None: result = true; break;
                                case WizardPageResult.Error: break;
                            }

                            // Count is checked on every pass, so workflows queued while others run
                            // are also executed.
                            while (AdditionnalWorkflows.Count > 0)
                            {
                                WorkerWorkflow.GlobalStepCounter = 0;
                                AdditionnalWorkflows[0].GlobalStepCounter = 0;
                                RaiseChangedActiveWorker(AdditionnalWorkflows[0]);
                                try
                                {
                                    // Each queued workflow is attached under WorkerWorkflow before
                                    // it runs. A success here sets result to true even if the main
                                    // workflow failed, and a later Error does not set it back.
                                    // Example: main Error then queued Success returns true and
                                    // skips roll-back.
                                    AdditionnalWorkflows[0].Parent = WorkerWorkflow;
                                    switch (AdditionnalWorkflows[0].Execute(WizardPageResult.GoNext, onErrorResumeNext))
                                    {
                                        case WizardPageResult.GoNext:
                                        case WizardPageResult.Success:
                                        case WizardPageResult.None: result = true; break;
                                        case WizardPageResult.Error: break;
                                    }
                                }
                                finally
                                {
                                    // The entry is removed even when it throws. The exception
                                    // still leaves the loop, so any later queued workflows stay
                                    // for a future call.
                                    AdditionnalWorkflows.RemoveAt(0);
                                }
                            }
                        }
                        catch (DeploymentCancelledEventException) { }
                        catch (Exception ex)
                        {
                            ReportWorkerFailure("Internal Error", ex.Message, ex);
                        }
                    }
                    finally
                    {
                        // Runs even when ReportWorkerFailure threw, so roll-back happens before
                        // that exception leaves the method.
                        if (!result)
                        {
                            if (rollBackOnFailure)
                            {
                                if (OnFailedStartRollBack != null) OnFailedStartRollBack(this, EventArgs.Empty);
                                ExecuteRollBack();
                            }
                        }
                    }
                }
                finally
                {
                    // Reported after roll-back, so a reboot requested by a roll-back step is also
                    // forwarded.
                    if (ContextNeedReboot) PlatformProvider_Loader.CurrentProvider.SetRebootNeeded(true);
                    ExecuteForEachPlugins(delegate(IDreamWorkerEngine_Plugin actual) { actual.ExecuteWorker_End(onErrorResumeNext, rollBackOnFailure); });
                }
            }
            finally
            {
                Utils._sTraceMessage("Finalizing Engine");
                // The finalizer runs on every exit, including exceptions. Because redirection is
                // not ignored here, a set FinalizeRedirector only defers it.
                ExecuteFinalizer();
            }
            return result;
        }

        /// <summary>
        /// Install a component to <see cref="DreamWorkerEngine.WorkerWorkflow"/>
        /// </summary>
        /// <param name="packageComponent"></param>
        public virtual void Generate_InstallComponent(PackageComponent packageComponent)
        {
            // The component ends up two levels deep: a "StandaloneComponent" sequencer holding the
            // "InstallComponent:<guid>" sequencer built by the overload.
            WorkflowSequencer specialized = new WorkflowSequencer("StandaloneComponent", WorkerWorkflow);
            Generate_InstallComponent(packageComponent, specialized);
            WorkerWorkflow.Flows.Add(specialized);
        }

        /// <summary>
        /// Install a component to <paramref name="productWorkflow"/>
        /// </summary>
        /// <param name="packageComponent"></param>
        /// <param name="productWorkflow"></param>
        public virtual void Generate_InstallComponent(PackageComponent packageComponent, WorkflowSequencer productWorkflow)
        {
            // Providers are re-sorted for every component, and each one may add steps to the
            // component's sequencer. The sequencer is appended to productWorkflow even when no
            // provider added anything.
            WorkflowSequencer specialized = new WorkflowSequencer("InstallComponent:" + packageComponent.ComponentGuid, productWorkflow);
            SortProvidersForAction(WorkerActionId.Install);
            foreach (IDreamWorkerActionProvider worker in ActionProviders)
            {
                worker.Generate_ExecuteComponent(this, WorkerActionId.Install, specialized, packageComponent);
            }

            productWorkflow.Flows.Add(specialized);
        }


        /// <summary>
        /// Uninstall a component to <see cref="DreamWorkerEngine.WorkerWorkflow"/>
        /// </summary>
        /// <param name="packageComponent"></param>
        public virtual void Generate_UninstallComponent(PackageComponent packageComponent)
        {
            // Same nesting as the install variant: a "StandaloneComponent" wrapper around the
            // "UninstallComponent:<guid>" sequencer.
            WorkflowSequencer specialized = new WorkflowSequencer("StandaloneComponent", WorkerWorkflow);
            Generate_UninstallComponent(packageComponent, specialized);
            WorkerWorkflow.Flows.Add(specialized);
        }

        /// <summary>
        /// Uninstall a component to <paramref name="productWorkflow"/>
        /// </summary>
        /// <param name="packageComponent"></param>
        public virtual void Generate_UninstallComponent(PackageComponent packageComponent, WorkflowSequencer productWorkflow)
        {
            // Providers are sorted for the Uninstall action before each one adds its steps for
            // this component.
            WorkflowSequencer specialized = new WorkflowSequencer("UninstallComponent:" + packageComponent.ComponentGuid, productWorkflow);
            SortProvidersForAction(WorkerActionId.Uninstall);
            foreach (IDreamWorkerActionProvider worker in ActionProviders)
            {
                worker.Generate_ExecuteComponent(this, WorkerActionId.Uninstall, specialized, packageComponent);
            }
            productWorkflow.Flows.Add(specialized);
        }

        /// <summary>
        /// Pre-order walk: a parent's steps come before its children's. A child that is not
        /// runtime-selected is skipped with its whole subtree. Example: root R, selected A,
        /// unselected B with selected child C gives steps for R and A only.
        /// </summary>
        protected virtual void Generate_ProductInstallation_ComponentRecursive(PackageComponent actual, WorkflowSequencer productWorkflow)
        {
            Generate_InstallComponent(actual, productWorkflow);
            PackageComponent currentPackageComponent;
            foreach (Guid childPackComp in actual.ChildComponents)
            {
                currentPackageComponent = actual.Component(childPackComp, false);
                if (currentPackageComponent.ComponentRuntimeSelected)
                {
                    Generate_ProductInstallation_ComponentRecursive(currentPackageComponent, productWorkflow);
                }
            }
        }


        /// <summary>
        /// Push the actions for the installation of a product to <see cref="DreamWorkerEngine.WorkerWorkflow"/>
        /// </summary>
        public virtual void Generate_ProductInstallation()
        {
            // Wraps the product in a sequencer titled "InstallProduct:<name> <guid>" under the
            // main workflow.
            WorkflowSequencer specialized = new WorkflowSequencer("InstallProduct:" + InstallerProvider.Package.ProductName + " " + InstallerProvider.Package.ProductGuid.ToString(), WorkerWorkflow);
            Generate_ProductInstallation(specialized);
            WorkerWorkflow.Flows.Add(specialized);
        }


        public virtual void Generate_ProductInstallation(WorkflowSequencer productWorkflow)
        {
            SortProvidersForAction(WorkerActionId.Install);
            // Providers are sorted once and copied, so the Before and After hooks go to the same
            // set of providers even if the live list changes. Component generation re-sorts and
            // uses the live list.
            IDreamWorkerActionProvider[] actions = ActionProviders.ToArray();
            foreach (IDreamWorkerActionProvider worker in actions)
            {
                worker.Generate_ExecuteInstallation_BeforeComponents(this, WorkerActionId.Install, productWorkflow);
            }
            // recursive call on components
            PackageComponent currentPackageComponent = InstallerProvider.Package.PackageComponents.FindComponent(InstallerProvider.Package.PackageComponents.RootComponentGuid);

            // Starts from the package's root component, so the root is always installed and only
            // its descendants depend on runtime selection.
            Generate_ProductInstallation_ComponentRecursive(currentPackageComponent, productWorkflow);

            foreach (IDreamWorkerActionProvider worker in actions)
            {
                worker.Generate_ExecuteInstallation_AfterComponents(this, WorkerActionId.Install, productWorkflow);
            }
        }


        public virtual void Generate_ProductUninstallation()
        {
            // Wraps the product in a sequencer titled "UnInstallProduct:<name> <guid>" under the
            // main workflow.
            WorkflowSequencer specialized = new WorkflowSequencer("UnInstallProduct:" + InstallerProvider.Package.ProductName + " " + InstallerProvider.Package.ProductGuid.ToString(), WorkerWorkflow);
            Generate_ProductUninstallation(specialized);
            WorkerWorkflow.Flows.Add(specialized);
        }

        public virtual void Generate_ProductUninstallation(WorkflowSequencer productWorkflow)
        {
            SortProvidersForAction(WorkerActionId.Uninstall);
            IDreamWorkerActionProvider[] actions = ActionProviders.ToArray();
            foreach (IDreamWorkerActionProvider worker in actions)
            {
                worker.Generate_ExecuteInstallation_BeforeComponents(this, WorkerActionId.Uninstall, productWorkflow);
            }
            // recursive call on components
            PackageComponentGuidContainer components = RetrieveInstalledComponents();
            // When the root is not installed, the method returns here. The Before steps are
            // already appended, but no component or After steps are generated.
            if (components == null) return;
            PackageComponent currentPackageComponent = InstallerProvider.Package.PackageComponents.FindComponent(InstallerProvider.Package.PackageComponents.RootComponentGuid);

            Generate_ProductUninstallation_ComponentRecursive(components, currentPackageComponent, productWorkflow);

            foreach (IDreamWorkerActionProvider worker in actions)
            {
                worker.Generate_ExecuteInstallation_AfterComponents(this, WorkerActionId.Uninstall, productWorkflow);
            }
        }

        /// <summary>
        /// Post-order walk over the installed tree, not the runtime selection: children are
        /// uninstalled before their parent. Example: installed R containing A containing C gives
        /// uninstall steps C, A, R.
        /// </summary>
        protected virtual void Generate_ProductUninstallation_ComponentRecursive(PackageComponentGuidContainer components, PackageComponent actual, WorkflowSequencer productWorkflow)
        {
            foreach (PackageComponentGuidContainer childPackComp in components.Childs)
            {
                Generate_ProductUninstallation_ComponentRecursive(childPackComp, actual.Component(childPackComp.ComponentGuid, false), productWorkflow);
            }
            Generate_UninstallComponent(actual, productWorkflow);
        }


        /// <summary>
        /// Reset both <see cref="WorkerRollBack"/> and <see cref="WorkerWorkflow"/>
        /// </summary>
        public virtual void Reset()
        {
            // Only the main and roll-back flows are cleared. FinalizingWorkflow,
            // AdditionnalWorkflows and ActionProviders keep their contents.
            WorkerRollBack.Flows.Clear(); WorkerWorkflow.Flows.Clear();
        }

        /// <summary>
        /// Push the action to commit the package to <see cref="DreamWorkerEngine.WorkerWorkflow"/>
        /// </summary>
        /// <param name="targetPath"></param>
        public virtual void Generate_CommitPackage(string targetPath)
        {
            Generate_CommitPackage(WorkerWorkflow, targetPath);
        }

        /// <summary>
        /// Push the action to commit the package to <paramref name="flow"/>
        /// </summary>
        /// <param name="flow"></param>
        /// <param name="targetPath"></param>
        public virtual void Generate_CommitPackage(WorkflowSequencer flow, string targetPath)
        {
            // The step title is the localized "CommitPackage" string formatted with the product
            // name. targetPath is captured now, and the step passes the previous result through
            // unchanged.
            flow.Flows.Add(new WorkflowSingleMethod(InstallerProvider.GlobalizationService.GetStringFmt("CommitPackage", false, Package.ProductName), delegate(WizardPageResult last)
            {
                CommitPackage(targetPath);
                return last;
            }));
        }
        #endregion

        #region DreamUnInstall freature support

        public static DateTime GetLastProductTimeStamp(Guid productGuid)
        {
            // Reads the stored stamp whether or not the product is installed, unlike
            // LastTimeStamp.
            return LocalProductIndexEntry.GetProductTimeStamp(productGuid);
        }

        /// <summary>
        /// Represents the DateTime stamp from the last generated uninstallation for <see cref="Package.ProductGuid"/>
        /// </summary>
        public virtual DateTime LastTimeStamp
        {
            get
            {
                // An uninstalled package reports DateTime.MinValue instead of reading the index.
                if (Package.Installed)
                {
                    return LocalProductIndexEntry.GetProductTimeStamp(Package.ProductGuid);
                }
                else return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Set the date of the uninstallation
        /// </summary>
        public virtual void CommitLastTimeStamp()
        {
            if (Package.Installed)
            {
                // Stores the local time, and only for installed packages.
                LocalProductIndexEntry.SetProductTimeStamp(Package.ProductGuid, DateTime.Now);
            }
        }

        /// <summary>
        /// Perform an action to commit the package, then commit the <see cref="BackupEntry"/>.
        /// </summary>
        /// <param name="targetPath"></param>
        public virtual void CommitPackage(string targetPath)
        {
            // If the package commit throws, neither the backup nor the timestamp is committed.
            Package.Commit(targetPath);
            try
            {
                // A backup entry that is already closed is left alone.
                if (BackupEntry != null && !BackupEntry.Closed) BackupEntry.Commit();
            }
            finally
            {
                // The timestamp is written even when the backup commit throws.
                CommitLastTimeStamp();
            }
        }

        public virtual string GetStandardVerb(WorkerActionId id)
        {
            switch (id)
            {
                case WorkerActionId.Install: return "Install";
                case WorkerActionId.Uninstall: return "Uninstall";
                case WorkerActionId.Update: return "Update";
                // Any other action value throws, with the value's name as the message.
                default: throw new NotSupportedException(id.ToString());
            }
        }

        /// <summary>
        /// Retrieve a tree of instance <see cref="PackageComponentGuidContainer"/> corresponding to the list of components installed.
        /// </summary>
        /// <returns></returns>
        public virtual PackageComponentGuidContainer RetrieveInstalledComponents()
        {
            // Starts from the package's root component.
            return RetrieveInstalledComponents(InstallerProvider.Package.PackageComponents.FindComponent(InstallerProvider.Package.PackageComponents.RootComponentGuid));
        }

        /// <summary>
        /// Retrieve a tree of instance <see cref="PackageComponentGuidContainer"/> corresponding to the list of components installed from <paramref name="root"/> package component.
        /// </summary>
        /// <param name="root"></param>
        /// <returns></returns>
        public virtual PackageComponentGuidContainer RetrieveInstalledComponents(PackageComponent root)
        {
            // Returns null when root is not installed. A child that is not installed is dropped
            // with its whole subtree, even if deeper components are installed. Example: R
            // installed, A not installed, A's child C installed gives a tree with R only.
            System.ArgumentsHelper.CheckNullArg(root, "root");

            if (root.Installed)
            {
                PackageComponentGuidContainer result = new PackageComponentGuidContainer(root.ComponentGuid);

                PackageComponentGuidContainer childEntry;
                foreach (Guid guidChild in root.ChildComponents)
                {
                    // The child lookup result goes straight into the recursive call, whose null
                    // check covers a missing child.
                    if ((childEntry = RetrieveInstalledComponents(root.Component(guidChild, false))) != null) result.Childs.Add(childEntry);
                }
                return result;
            }
            else return null;
        }
        #endregion

    }
}
