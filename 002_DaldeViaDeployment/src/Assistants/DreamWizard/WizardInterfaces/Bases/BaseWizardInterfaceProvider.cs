/*
 * Links a wizard engine to the worker that does the installation work, and turns the worker's
 * activity into user-facing notifications. ExecuteWizard subscribes to step events of the main and
 * rollback workflows. It registers this object as a worker callback for the duration of the work,
 * reports any exception as a failure, and may reboot afterwards. Downloader events from the media
 * manager become web and custom progress calls. Step totals kept in MaxCounts give each progress
 * call its maximum. The Cancelled flag is shared by the workflow and download handlers: setting it
 * stops main-workflow steps and downloads at their next report. The notification methods are empty
 * or trace-only hooks for subclasses.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

using DaldeVia.Deployment.Installers;
using DaldeVia.Deployment.Package;
using DaldeVia.Deployment.Wizards;
using DaldeVia.Deployment.Wizards.Workflow;
using System.IO;
using DaldeVia.Deployment.Installers.DreamPlugins;
using DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces.WizardUtils;
using System.Threading;
using DaldeVia.Deployment.Installers.DreamWorker;
using DaldeVia.Deployment.Installers.DreamWorker.PluginsInterfaces;
using DaldeVia.Deployment.Driver.Native;
using DaldeVia.Deployment.Installers.DreamWorker.ExternalDependencies;
namespace DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces.Bases
{
    /// <summary>
    /// A minimal base for wizard UIs.
    /// </summary>
    public class BaseWizardInterfaceProvider<T> : DreamPluggableObject<T>, IDreamWizardInterfaceProvider, IDreamWorkerCallBack
        where T:IDaldeVia_Plugin
    {
        private DreamWizardEngine engine = null;
        private bool cancelled = false;
        /// <summary>
        /// Step totals keyed by sequencer; they supply the max argument of each workflow progress
        /// notification.
        /// </summary>
        private Dictionary<WorkflowSequencer, int> maxCounts = new Dictionary<WorkflowSequencer, int>();
        private WebDownloadHelper downloadHelper;
        private string progressTitle="";


        public virtual DreamWizardEngine Engine
        {
            get { return engine; }
            protected set { engine = value; }
        }

        /// <summary>
        /// InstallerProvider and Package resolve through Engine on every read rather than being
        /// cached.
        /// </summary>
        public virtual PackageInstallerProvider InstallerProvider
        {
            get { return Engine.InstallerProvider; }
        }

        public virtual InstallationPackage Package
        {
            get { return Engine.Package; }
        }

        public BaseWizardInterfaceProvider(DreamWizardEngine engine)
	    {
            this.engine = engine;
            ArgumentsHelper.CheckNullArg(engine, "engine");
            // Active-worker changes update the step total used for progress, so the maximum
            // follows the worker in use.
            Engine.WorkerEngine.OnChangedActiveWorker += new DreamWorkerEngine.ChangedActiveWorker(WorkerEngine_OnChangedActiveWorker);

            // Wraps the media manager's downloader; the four handlers turn its events into
            // progress, failure reports and cancellation.
            downloadHelper = new WebDownloadHelper(engine.InstallerProvider.MediasManager.Downloader);
            DownloadHelper.OnDownloadStart += new DaldeVia.Deployment.DreamFromTheWeb.WebDownloader.DownloadStart(DownloadHelper_OnDownloadStart);
            DownloadHelper.OnDownloadProgress += new DaldeVia.Deployment.DreamFromTheWeb.WebDownloader.DownloadProgress(DownloadHelper_OnDownloadProgress);
            DownloadHelper.OnDownloadFinished += new DaldeVia.Deployment.DreamFromTheWeb.WebDownloader.DownloadFinished(DownloadHelper_OnDownloadFinished);
            DownloadHelper.OnDownloadError += new DaldeVia.Deployment.DreamFromTheWeb.WebDownloader.DownloadError(DownloadHelper_OnDownloadError);
	    }
        
        #region Max Counts
        /// <summary>
        /// The count is stored under the main workflow's key, not the new sequencer's. For example,
        /// switching to a worker with 12 steps makes later main-workflow progress report a maximum
        /// of 12.
        /// </summary>
        protected virtual void WorkerEngine_OnChangedActiveWorker(WorkflowSequencer newSequencer)
        {
            this.MaxCounts[this.Engine.WorkerEngine.WorkerWorkflow] = newSequencer.StepCount;
        }

        /// <summary>
        /// ExecuteWizard accepts only the engine given to the constructor, since every subscription
        /// here was made on that engine.
        /// </summary>
        protected virtual void CheckEngineIntegrity(DreamWizardEngine n_engine)
        {
            if (this.Engine != n_engine)
                throw new InvalidOperationException("Le provider a été appellé avec un engine différent de celui avec lequel il a été crée");
        }
        #endregion

        #region Download Handling
        public virtual WebDownloadHelper DownloadHelper
        {
            get
            {
                return downloadHelper;
            }
        }
        protected virtual void DownloadHelper_OnDownloadError(Exception ex)
        {
            // Every provider made on the engine listens to its one downloader; only the one in use reports.
            if (Engine.WizardInterface != this) return;
            Engine.WorkerEngine.ReportWorkerFailure(
                InstallerProvider.GlobalizationService.GetString("Configuration_DownloadErrorTitle"),
                InstallerProvider.GlobalizationService.GetStringFmt("Configuration_DownloadError", false, ex.Message), ex);
        }

        protected virtual void DownloadHelper_OnDownloadStart(string url, string temporary_file)
        {
            NotifyCustomProgress(InstallerProvider.GlobalizationService.GetString("Configuration_DownloadingFiles"), url);
        }

        /// <summary>
        /// cancel is overwritten on every progress event with Cancelled, so setting Cancelled stops
        /// the download at its next report.
        /// </summary>
        protected virtual void DownloadHelper_OnDownloadProgress(string url, long pos, long count, ref bool cancel)
        {
            NotifyWebProgress(url, pos, count);
            cancel = Cancelled;
        }

        /// <summary>
        /// Called when a download is progressing. When current File is null, informs that nothing is downloading anymore.
        /// </summary>
        /// <param name="url">Null if nothing is downloading, else give the file's url.</param>
        /// <param name="pos"></param>
        /// <param name="count"></param>
        protected virtual void NotifyWebProgress(string url, long pos, long count)
        {
            //Do nothing here
        }

        protected void DownloadHelper_OnDownloadFinished(string url)
        {
            // A null url with zero position and count tells NotifyWebProgress that nothing is
            // downloading any more.
            NotifyWebProgress(null, 0, 0);
        }
        #endregion

        #region Generic Enable/Disable Message handling
        /// <summary>
        /// Register all message handlers to the given engine.
        /// </summary>
        /// <param name="engine"></param>
        protected virtual void RegisterMessageHandlers(DreamWizardEngine engine)
        {
            // ExecuteWizard removes the provider again in a finally block, so registration lasts
            // for one execution.
            engine.WorkerEngine.CallBacks.Add(this);
        }

        /// <summary>
        /// The opposite method for RegisterMessageHandlers.
        /// </summary>
        /// <param name="engine"></param>
        protected virtual void UnRegisterMessageHandlers(DreamWizardEngine engine)
        {
            // Errors on removal are ignored so this cleanup, run from a finally block, cannot
            // replace the execution's own outcome.
            try
            {
                engine.WorkerEngine.CallBacks.Remove(this);
            }
            catch
            {
            }
        }
        #endregion

        #region AutomaticRebootIfNeeded
        /// <summary>
        /// Should the wizard ask for reboot immediatly, if it is needed after executing everything. 
        /// Default implementation returns false
        /// </summary>
        public virtual bool AutomaticRebootIfNeeded
        {
            get
            {
                return false;
            }
        }
        #endregion

        #region Cancel Handling
        /// <summary>
        /// Reset to false at the start of each ExecuteWizard; read on every main-workflow step and
        /// every download progress event.
        /// </summary>
        public virtual bool Cancelled
        {
            get { return cancelled; }
            set { cancelled = value; }
        }
        #endregion

        #region IDreamWizardInterfaceProvider Members

        /// <summary>
        /// Is the information passed at this level to call the workflows
        /// </summary>
        /// <param name="engine"></param>
        /// <param name="actionId"></param>
        /// <param name="worker"></param>
        /// <returns></returns>
        public virtual bool ExecuteWizard(DreamWizardEngine engine, WorkerActionId actionId, IDreamWizardWorker worker)
        {
            CheckEngineIntegrity(engine);

            this.Cancelled = false;//Lets reset cancelled when a new wizard calls us.
            bool execution_result = false;
            
            // Rollback steps report progress but cannot be cancelled; main-workflow steps go
            // through the cancellable handler.
            engine.WorkerEngine.WorkerRollBack.OnWorkflowGlobalStepExecuted +=new WorkflowGlobalStepExecution(OnWorkflowProgress);
            engine.WorkerEngine.WorkerWorkflow.OnWorkflowGlobalStepExecuted += new WorkflowGlobalStepExecution(OnWorkflowProgressCancellable);
            try
            {
                try
                {
                    RegisterMessageHandlers(engine);
                    // If this throws, the exception is passed to ReportWorkerFailure and
                    // execution_result stays false.
                    execution_result=WizardWorkerExecute(engine, actionId, worker);
                }
                catch (Exception execEx)
                {
                    //We have throum a handled exception here.
                    engine.WorkerEngine.ReportWorkerFailure(InstallerProvider.GlobalizationService.GetString("ExecuteWizard_Failed"), execEx.Message, execEx);
                }
                finally
                {
                    UnRegisterMessageHandlers(engine);
                }
                // A reboot needs all three conditions; AutomaticRebootIfNeeded is false here, so
                // only a subclass that returns true reboots.
                if (Engine.WorkerEngine.ContextNeedReboot && Engine.WorkerEngine.AllowReboot && AutomaticRebootIfNeeded)
                {
                    ExecuteReboot(actionId);//if asked, it will exit the current process otherwise, the following will go on execution.
                }
            }
            finally
            {
                // Detaching runs even if the failure report or the reboot throws. Removing a new
                // delegate with the same target and method detaches the earlier subscription.
                engine.WorkerEngine.WorkerRollBack.OnWorkflowGlobalStepExecuted -= new WorkflowGlobalStepExecution(OnWorkflowProgress);
                engine.WorkerEngine.WorkerWorkflow.OnWorkflowGlobalStepExecuted -= new WorkflowGlobalStepExecution(OnWorkflowProgressCancellable);
            }
            return execution_result;
        }

        protected virtual void ExecuteReboot(WorkerActionId actionId)
        {
            RebootReason reason=RebootReason.InstallApplication;
            // Custom and any unlisted action id are treated as an install.
            switch (actionId)
            {
                default:
                case WorkerActionId.Custom:
                case WorkerActionId.Install:
                    reason = RebootReason.InstallApplication;
                    break;
                case WorkerActionId.Uninstall:
                    reason = RebootReason.UnInstallApplication;
                    break;
                case WorkerActionId.Update:
                    reason = RebootReason.UpdateApplication;
                    break;
            }
            System.Threading.Thread.Sleep(100);
            PlatformProvider_Loader.CurrentProvider.Reboot(reason);
        }

        protected virtual bool WizardWorkerExecute(DreamWizardEngine engine, WorkerActionId actionId, IDreamWizardWorker worker)
        {
            return worker.ExecuteWork(this);
        }

        /// <summary>
        /// Empty progress hooks; a subclass that shows progress overrides these.
        /// </summary>
        public virtual void NotifyCustomProgress(string title, string message, int pos, int max)
        {
            
        }

        public virtual void NotifyCustomProgress(string title, string message)
        {
        }

        public virtual void OnReportWorkerFailure(string title, string message, Exception ex)
        {
			// The message and the full exception text are traced and then shown in a modal error
			// box titled with the given title.
			Utils.TraceMessageBox(message + "\n" + ex.ToString(), MessageBoxIcon.Error);
			InfoBox.InformationBox.Show(message + "\n" + ex.ToString(), title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public virtual void OnReportWorkerWarning(string title, string message, Exception optionnalException)
        {
            // Warnings and messages are only traced; their titles and any exception are not used.
            Utils._sTraceWarning(message);
        }

        public virtual void OnReportWorkerMessage(string title, string message)
        {
            Utils._sTraceMessage(message);
        }

        public virtual Dictionary<WorkflowSequencer,int> MaxCounts
        {
            get { return maxCounts; }
        }

        /// <summary>
        /// The first request for a sequencer caches its StepCount. Later calls return that cached
        /// value unless OnChangedActiveWorker has overwritten it.
        /// </summary>
        protected int GetMaxCount(WorkflowSequencer sequencer)
        {
            int max_count=0;
            if (!MaxCounts.TryGetValue(sequencer, out max_count))
                MaxCounts[sequencer] = max_count = sequencer.StepCount;
            return max_count;
        }
        #endregion

        public virtual string ProgressTitle
        {
            get { return progressTitle; }
            set { progressTitle = value; }
        }

        /// <summary>
        /// Déclarée explicitement pour permettre de s'inserer au dessus de l'interface normale.
        /// Définit, le traitement supplémentaires asssurant la possibilité de cancell.
        /// </summary>
        /// <param name="rootCaller"></param>
        /// <param name="caller"></param>
        /// <param name="item"></param>
        /// <param name="result"></param>
        /// <param name="currentIndex"></param>
        /// <param name="cancel"></param>
        protected virtual void OnWorkflowProgressCancellable(WorkflowSequencer rootCaller, WorkflowSequencer caller, IWorkflowSingleton item, WizardPageResult result, int currentIndex, ref bool cancel)
        {
            // A cancel already set by OnWorkflowProgress is kept; otherwise the Cancelled flag
            // decides.
            OnWorkflowProgress(rootCaller, caller, item, result, currentIndex, ref cancel);
            if (!cancel)
                cancel = Cancelled;
        }

        protected virtual void OnWorkflowProgress(WorkflowSequencer rootCaller, WorkflowSequencer caller, IWorkflowSingleton item, WizardPageResult result, int currentIndex, ref bool cancel)
        {
            string progressText = GetWorkflowProgressDescription(item);
            // currentIndex is passed as is, and the maximum comes from the root sequencer, not the
            // nested caller.
            NotifyCustomProgress(ProgressTitle, progressText, currentIndex, GetMaxCount(rootCaller));
        }

        protected virtual string GetWorkflowProgressDescription(IWorkflowSingleton item)
        {
            // Prefers the item's Description. For example, "Copying files" wins over the Title,
            // but a null or empty Description, or an item without that interface, falls back to
            // Title.
            IFullyDescriptedWorkflowItem full = item as IFullyDescriptedWorkflowItem;
            string progressText = full != null ? full.Description : item.Title;
            if (progressText == null || progressText == "")
                progressText = item.Title;
            return progressText;
        }


        #region IDreamPluggable Members

        public override Guid PluginsGuid
        {
            get { return Guid.Empty; }
        }

        #endregion

        #region IDreamWorkerCallBack Members


        public virtual void StartCheckingDependencies()
        {
            // The dependency-check hooks only trace here; the GUI subclass adds its progress
            // window on top of them.
            Utils._sTraceMessage("StartCheckingDependencies");
        }

        public virtual void UpdateCheckingDependencies(IExternalDependency dependency)
        {
            if (dependency != null)
            {
                Utils._sTraceMessage(String.Format("Vérification de la dépendence : {0}", dependency.DependencyName));
            }
        }

        public virtual void EndCheckingDependencies()
        {
            Utils._sTraceMessage("EndCheckingDependencies");
        }

        #endregion
    }
}
