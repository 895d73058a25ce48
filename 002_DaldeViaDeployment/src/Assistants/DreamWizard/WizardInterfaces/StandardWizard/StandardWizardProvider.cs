/*
 * Drives a graphical install, update or uninstall wizard for a package. The constructor creates
 * the wizard form, hooks engine and installer events, registers a static reload entry point and
 * loads plugins, which then get a call at each stage. When the engine asks for a worker action,
 * WizardWorkerExecute builds a page workflow on the GUI thread, shows the form, runs it and
 * returns true only on a Success result. The progress page in that workflow starts the real work
 * through ProgressPageStart, which runs the base worker on a background thread while pumping UI
 * events. Progress, download and message notifications go first to every plugin and then to the
 * progress page or a dialog. Worker, ProgressPage and InstallerForm are shared state set during a
 * build and read by later callbacks.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Windows.Forms;

using System.Threading;

using DaldeVia.Deployment.Wizards;
using DaldeVia.Deployment.Wizards.Workflow;
using DaldeVia.Deployment.Wizards.Pages;
using DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces.Bases;
using DaldeVia.Deployment.Helpers;
using DaldeVia.Deployment.Installers;
using DaldeVia.Deployment.Installers.DreamWorker;

using DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces.StandardWizard;

namespace DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces.StandardWizard
{
    /// <summary>
    /// -------------------------------------------------------<br/>
    ///  Provides the standard Wizard And Installer Provider<br/>
    /// -------------------------------------------------------<br/>
    /// </summary>
    public class StandardWizardProvider : BaseGUICapableWizardInterfaceProvider<IStandardWizardProvider_Plugin>
    {
        #region Declarations

        /// <summary>
        ///  Returns a Self plugins Guid for the provider, and the plugins loaded.
        /// </summary>
        public static Guid StandardWizardProvider_PluginsGuid
        {
            // A new Guid is built from the same constant text on every call, so callers get equal
            // values but not the same object; compare them by value.
            get { return new Guid("{AE84D65C-A7A7-49f0-8C42-9307D7350A2D}"); }
        }

        /// <summary>
        ///  Returns a Self plugins Guid for the provider, and the plugins loaded.
        /// </summary>
        public override Guid PluginsGuid
        {
            // Returns the static value, so the instance property and the static property always
            // agree.
            get { return StandardWizardProvider_PluginsGuid; }
        }

        #endregion

        /// <summary>
        /// Backing field; assign it through InstallerForm so that GuiThreadContext stays in step.
        /// </summary>
        IBaseWizardForm installerForm;

        /// <summary>
        /// -----------------------------------------------------------<br/>
        /// Get/Set the Form where the wizards are being displayed<br/>
        /// -----------------------------------------------------------<br/>
        /// </summary>
        public virtual IBaseWizardForm InstallerForm
        {
            get { return installerForm; }
            set
            {
                installerForm = value;
                // The form also becomes the GUI thread context, which BuildWizard uses to marshal
                // page creation onto the form's thread through Invoke. Assigning a different form
                // therefore also changes where wizards are built.
                GuiThreadContext = value;
            }
        }

        /// <summary>
        /// Null until BuildInstallWizard or BuildUninstallWizard creates it. Each notification
        /// handler checks for null because engine callbacks can arrive before any wizard has been
        /// built.
        /// </summary>
        StandardWizardProgressPage progressPage;

        /// <summary>
        /// -------------------------<br/>
        /// Progress Page Interface<br/>
        /// -------------------------<br/>
        /// </summary>
        public virtual StandardWizardProgressPage ProgressPage
        {
            get { return progressPage; }
            protected set { progressPage = value; }
        }

        /// <summary>
        /// Written directly by WizardWorkerExecute on each run. ProgressPageStart, the build
        /// methods and the cancel handler read Worker without a null check, so they rely on that
        /// assignment having happened first.
        /// </summary>
        IDreamWizardWorker worker = null;

        /// <summary>
        /// --------------------<br/>
        /// Acrual ProcessWorker<br/>
        /// --------------------<br/>
        /// </summary>
        public virtual IDreamWizardWorker Worker
        {
            get { return worker; }
            protected set { worker = value; }
        }

        /// <summary>
        /// -------------------------------<br/>
        ///  Prepare Package Installation<br/>
        /// -------------------------------<br/>
        /// </summary>
        /// <param name="engine"></param>
        public StandardWizardProvider(DreamWizardEngine engine)
            : base(engine)
        {
            // The form is created first so that GuiThreadContext already exists when plugins load
            // and when BuildWizard later needs to marshal.
            InstallerForm = new BaseWizardForm();

            // Lets the provider turn off cancelling on the progress page once the worker engine
            // raises its failed-start rollback event.
            Engine.WorkerEngine.OnFailedStartRollBack += new EventHandler(WorkerEngine_OnFailedStartRollBack);

            // Stores a reflective description of how the engine can start this wizard again. It
            // names the static StartConfiguredWizard on this type, allows private access, and
            // stores the product guid and the Uninstall action as arguments.
            Engine.WorkerEngine.EngineReloadMethod = new Data.Models.StorableMethodRef()
            {
                TargetClassType = typeof(StandardWizardProvider),
                IsConstructor = false,
                MethodName = "StartConfiguredWizard",
                Arguments = { 
                    this.Package.ProductGuid, 
                    WorkerActionId.Uninstall
                },
                ArgumentTypes = { 
                    typeof(Guid),
                    typeof(WorkerActionId), 
                    typeof(String[]),
                },
                CanAccessPrivateMethods = true
            };
          
            // Plugins have to be loaded from the engine before the loop below, otherwise no plugin
            // would receive Load.
            LoadFromEngine(Engine.WorkerEngine.Plugins);

            ExecuteForEachPlugins(actual =>
            {
                // Each plugin gets a reference to this provider; from then on it receives a hook
                // call at each stage of the wizard.
                actual.Load(this);
            });

            // Route sub message to upper methods interface
            Engine.InstallerProvider.OnSubMessage += new PackageInstallerProvider.SubMessageDelegateHandler(InstallerProvider_OnSubMessage);
        }

        /// <summary>
        ///  Handling SubMessages
        /// </summary>
        /// <param name="sub_message"></param>
        private void InstallerProvider_OnSubMessage(string sub_message, int sub_progress_max, int sub_progress_current)
        {
            // Negative progress values mean "leave the bar alone". For example, (null, -1, -1)
            // changes nothing, while ("Copying", 10, 3) sets the sub text and draws the sub bar at
            // 3 of 10. Nothing is shown before a progress page exists.
            if (ProgressPage != null)
            {
                if (sub_message != null)
                {
                    ProgressPage.SetSubText(sub_message);
                }

                // The sub bar is updated only when both values are zero or more. A null message
                // still allows the bar to change, and a negative value still allows the text to
                // change.
                if (sub_progress_max >= 0 && sub_progress_current >= 0) {
                    ProgressPage.SetSubProgress(sub_progress_max, sub_progress_current);
                }
            }
        }

        /// <summary>
        /// -------------------------------------------------<br/>
        /// Generic Wizard Starter<br/>
        /// -------------------------------------------------<br/>
        /// </summary>
        /// <param name="productGuid"></param>
        /// <param name="actionId"></param>
        public static void StartConfiguredWizard(Guid productGuid, WorkerActionId actionId, String[] args)
        {
            // Static entry point, also the target of the stored reload reference. It builds a
            // starter for the product and attaches a new provider to the starter's engine before
            // starting, so this GUI drives the action. Any exception is traced and shown in a
            // dialog and is not rethrown, so the caller never sees the failure.
            try
            {
                var wizardStarter = new DreamWizardStarter(productGuid);
                wizardStarter.WizardEngine.WizardInterface = new StandardWizardProvider(wizardStarter.WizardEngine);
                wizardStarter.StartWizard(actionId);
            }
            catch (Exception exp)
            {
                Utils.TraceException(exp, false);
                Utils.TraceMessageBox("-- Reporting Last Exception", MessageBoxIcon.Exclamation);
                // The full exception text, stack included, is shown to the user in an error box;
                // its caption string is kept as written.
                InfoBox.InformationBox.Show(exp.ToString(), @"Erreur dans le programme", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// -----------------------------------------------------------------------------------------------------------------------<br/>
        /// Handling the engine Failed starting handler<br/>
        /// Disabling support cancel if any of the current working status have started ok
        /// 
        /// This is Disabling cancellation as we are beginning with installing (installer side new behaviors) from 14.2014.2905 
        /// Hence to cancel will have effectively launch rollback of all completed tasks, and so this would be more than 
        /// reasonnable to disable it. --- Why not completely removing stop method ?? -> Utomation or other applications might
        /// be using stop for other purposes.
        /// 
        /// -----------------------------------------------------------------------------------------------------------------------<br/>
        /// </summary>
        protected virtual void WorkerEngine_OnFailedStartRollBack(object sender, EventArgs e)
        {
            // After a failed-start rollback, the user can no longer cancel from the progress page.
            // Does nothing if no wizard has been built yet.
            if (ProgressPage != null) (ProgressPage).SupportCancel = false;
        }

        /// <summary>
        /// -----------------------------------------------------------<br/>
        /// Starting the wizard, and ask for restart if needed ....<br/>
        /// -----------------------------------------------------------<br/>
        /// </summary>
        protected override Boolean AskForReboot()
        {
            // Always answers true; the base class decides what to do with that answer.
            return true;
        }

        /// <summary>
        /// ---------------------------------------------------<br/>
        /// Worker Execute Redirection to the BASE GUI WORKER<br/>
        /// ---------------------------------------------------<br/>
        /// </summary>
        protected override bool WizardWorkerExecute(DreamWizardEngine engine, WorkerActionId actionId, IDreamWizardWorker worker)
        {
            // Stored in the field so that ProgressPageStart, the build methods and the cancel
            // handler can read it through Worker.
            this.worker = worker;

            // Post all plugins
            ExecuteForEachPlugins(actual => actual.WizardWorkerExecute_Begin(engine, actionId, worker));
            // The try/finally makes sure every plugin gets WizardWorkerExecute_End even if
            // building, showing or running the wizard throws.
            try
            {
                // Pages are built first, so the form's sequencer holds the new workflow before the
                // language, title and visibility are applied.
                BuildWizard(actionId);
                InstallerForm.LoadLanguage(InstallerProvider.GlobalizationService);
                SetDefaultProgressTitle(actionId);
                InstallerForm.Text = InstallerProvider.GlobalizationService.GetStringFmt("DaldeVia_MiniTitle", false, this.Package.ProductName);
                InstallerForm.Show();
                // DoWizard runs the page workflow. When it reaches the progress page,
                // ProgressPageStart runs the worker, so this call blocks until the whole action
                // and its end page are done.
                WizardPageResult result = InstallerForm.DoWizard();
                InstallerForm.Hide();

                // Only Success counts as success; cancel, error and any other result give false.
                return (result == WizardPageResult.Success);
            }
            finally
            {
                ExecuteForEachPlugins(actual => actual.WizardWorkerExecute_End(engine, actionId, worker));
            }
        }

        /// <summary>
        /// ---------------------------------------------<br/>
        /// Overridable for notifying custom progressing<br/>
        /// ---------------------------------------------<br/>
        /// To override this method take actual current's installation progress and notify an output ...
        /// </summary>
        public override void NotifyCustomProgress(string title, string message)
        {
            // Post all plugins
            ExecuteForEachPlugins(actual => actual.NotifyCustomProgress(title, message));

            // Reads the current title back so that only the message line changes; here the title
            // argument reaches the plugins only.
            if (ProgressPage != null)
            {
                String actualTitle;
                String actualText;
                ProgressPage.GetProgressText(out actualTitle, out actualText);
                ProgressPage.SetProgressText(actualTitle, message);
            }
        }

        /// <summary>
        /// ---------------------------------------------<br/>
        /// Overridable for notifying web progressing<br/>
        /// ---------------------------------------------<br/>
        /// To override this method take actual current's installation progress and notify an output ...
        /// </summary>
        protected override void NotifyWebProgress(string url, long pos, long count)
        {
            // Post all plugins
            ExecuteForEachPlugins(actual => actual.NotifyWebProgress(url, pos, count));

            if (ProgressPage != null)
            {
                // DownloadHelper.TimeLeft is read as seconds, so a value of 90 is displayed by
                // TimeSpan as 00:01:30.
                TimeSpan left_time = TimeSpan.FromSeconds(DownloadHelper.TimeLeft);

                // The sub bar is set before the checks below, so it also updates when pos or count
                // is zero or when the url is null.
                ProgressPage.SetSubProgress((int)count, (int)pos);
                // If any of position, total or url is missing, the three-line download text is
                // cleared instead of showing stale figures.
                if (pos > 0 && count > 0 && url != null)
                {

                    // Builds three localized lines from DownloadHelper's shared figures: current
                    // speed, time left, and two formatted sizes. The resource keys must match the
                    // globalization resources exactly as they are written here.
                    ProgressPage.SetSubText(

                        InstallerProvider.GlobalizationService.GetStringFmt("Configuration_DownloadingSpeed", false,

                        System.IO.StringIO.GetFormattedSizeText((long)DownloadHelper.FCurrentDownloadSpeed)) + "\n" +

                        InstallerProvider.GlobalizationService.GetStringFmt("Confirugation_DownloadingTimeLeft", false,
                        left_time.ToString()) + "\n" +

                        InstallerProvider.GlobalizationService.GetStringFmt("Confirugation_DownloadingProgress", false,
                        System.IO.StringIO.GetFormattedSizeText(DownloadHelper.TotalDownloadedSize),
                        System.IO.StringIO.GetFormattedSizeText(DownloadHelper.CurrentDownloadSize))

                        );
                }
                else
                {
                    // An empty string clears the text, unlike the sub-message handler, which skips
                    // null.
                    ProgressPage.SetSubText("");
                }
            }
        }

        /// <summary>
        /// ---------------------------------------------<br/>
        /// Overridable for notifying custom progressing<br/>
        /// ---------------------------------------------<br/>
        /// To override this method take actual current's installation progress and notify an output ...
        /// </summary>
        public override void NotifyCustomProgress(string title, string message, int pos, int max)
        {
            // Post all plugins
            ExecuteForEachPlugins(actual => actual.NotifyCustomProgress(title,message,pos,max));

            // SetGlobalProgress takes max before pos. Unlike the two-argument overload, this one
            // replaces both the title and the message.
            if (ProgressPage != null) { ProgressPage.SetGlobalProgress(max, pos); ProgressPage.SetProgressText(title, message); }
        }

        /// <summary>
        /// ---------------------------------------------------------------------------------------------<br/>
        /// Set the default title for an installation time, you could customize it into your own class<br/>
        /// ---------------------------------------------------------------------------------------------<br/>
        /// </summary>
        /// <param name="actionId"></param>
        protected virtual void SetDefaultProgressTitle(WorkerActionId actionId)
        {
            // Custom is the title used by the repair and modify flows. Any other action throws
            // NotSupportedException, which WizardWorkerExecute does not catch, so the exception
            // reaches its caller after the plugins' End hook has run.
            switch (actionId)
            {
                case WorkerActionId.Install: ProgressTitle = InstallerProvider.GlobalizationService.GetString("InstallInProgress"); break;
                case WorkerActionId.Uninstall: ProgressTitle = InstallerProvider.GlobalizationService.GetString("UnInstallInProgress"); break;
                case WorkerActionId.Update: ProgressTitle = InstallerProvider.GlobalizationService.GetString("UpdateInProgress"); break;
                case WorkerActionId.Custom: ProgressTitle = InstallerProvider.GlobalizationService.GetString("ConfigInProgress"); break;
                default: throw new NotSupportedException(actionId.ToString());
            }
        }

        /// <summary>
        /// ---------------------------------------------------------------------<br/>
        /// Work on notification to processing core notification for user<br/>
        /// ---------------------------------------------------------------------<br/>
        /// </summary>
        public override void OnReportWorkerMessage(string title, string message)
        {
            // Post all plugins
            ExecuteForEachPlugins(actual => actual.OnReportWorkerMessage(title, message));

            // The message is traced and also shown in a modal box, which blocks the calling thread
            // until the user presses OK.
            Utils.TraceMessageBox(message, MessageBoxIcon.Exclamation);
            InfoBox.InformationBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// -------------------------------------------------------------------------------<br/>
        /// Work on notification to processing core notification warnings for user<br/>
        /// -------------------------------------------------------------------------------<br/>
        /// </summary>
        public override void OnReportWorkerWarning(string title, string message, Exception optionnalException)
        {
            // Post all plugins
            ExecuteForEachPlugins(actual => actual.OnReportWorkerWarning(title, message, optionnalException));

            // The optional exception reaches the plugins only; the dialog shows just the message
            // and title with a warning icon.
            Utils.TraceMessageBox(message, MessageBoxIcon.Exclamation);
            InfoBox.InformationBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// -----------------------------------------------------<br/>
        /// Acrual threads ref for background work of installer<br/>
        /// -----------------------------------------------------<br/>
        /// </summary>
        protected virtual Thread ActualWorkingThread
        {
            get { return this.actualWorkingThread; }
            set { this.actualWorkingThread = value; }
        }
        /// <summary>
        /// Holds the background thread only while ProcessWizardWorkerExecute is running; it is null
        /// at other times.
        /// </summary>
        Thread actualWorkingThread = null;

        /// <summary>
        /// -----------------------------------------------------------------------------------------<br/>
        /// Using the process wizard (effective) handler (linked to progress page cancel and such)<br/>
        /// -----------------------------------------------------------------------------------------<br/>
        /// </summary>
        protected virtual bool ProcessWizardWorkerExecute(DreamWizardEngine engine, WorkerActionId actionId, IDreamWizardWorker worker)
        {
            // Clears the cancel flag and the recorded maximum counts left over from a previous run
            // before new work starts.
            this.Cancelled = false;
            this.MaxCounts.Clear();
            
            // Captured by the delegate: it is written on the worker thread and read here only
            // after the polling loop has seen that thread end.
            Boolean result = false;

            ActualWorkingThread = new Thread(
                  new ThreadStart
                  (
                     delegate
                     {
                         // Goes through BaseWizardWorkerExecute to reach the base implementation.
                         // Calling this class's WizardWorkerExecute instead would build and show
                         // the wizard again.
                         result = this.BaseWizardWorkerExecute(engine, actionId, worker);
                     }
                  )
            );

            ActualWorkingThread.Name = "StandardWizardProvider Working Thread";

            // The progress page gets the thread before it starts, so it already holds the
            // reference while the work is running. After starting it, the caller waits at least
            // 200 ms before polling.
            ProgressPage.EmbeddedThread = ActualWorkingThread;
            ActualWorkingThread.Start();

            // Min wait time
            Thread.Sleep(200);

            // Updating the pages untill the working thread ends
            while (ActualWorkingThread.IsAlive)
            {
                // This method runs on the GUI thread, so it pumps UI events between 1 ms sleeps.
                // That keeps the form repainting and cancel clicks working until the worker thread
                // ends.
                Driver.Native.PlatformProvider_Loader.CurrentProvider.UIDoEvents();
                Thread.Sleep(1);
            }

            // Cleared once the thread has ended, so the property refers only to a live run.
            ActualWorkingThread = null;
            return result;
        }

        /// <summary>
        /// ----------------------------------<br/>
        /// Direct call for auto layering<br/>
        /// ----------------------------------<br/>
        /// </summary>
        protected virtual bool BaseWizardWorkerExecute(DreamWizardEngine engine, WorkerActionId actionId, IDreamWizardWorker worker)
        {
            // The explicit base call skips this class's override, which is what
            // ProcessWizardWorkerExecute needs in order to run the work without rebuilding the
            // wizard.
            return base.WizardWorkerExecute(engine, actionId, worker);
        }

        /// <summary>
        /// -----------------------<br/>
        /// Overridable WorkFlow<br/>
        /// -----------------------<br/>
        /// Plugins can receive back this call on a time progression
        /// </summary>
        protected override void OnWorkflowProgress(WorkflowSequencer rootCaller, WorkflowSequencer caller, IWorkflowSingleton item, WizardPageResult result, int currentIndex, ref bool cancel)
        {
            // Post all plugins
            ExecuteForEachPlugins(actual => actual.NotifyWorkflowProgress(rootCaller, item, currentIndex));

            // Plugins are notified first and see only the root sequencer, the item and the index.
            // The caller, the result and the cancel flag go only to the base implementation.
            base.OnWorkflowProgress(rootCaller, caller, item, result, currentIndex, ref cancel);
        }

        /// <summary>
        /// -------------------------<br/>
        /// Installer Creation Page<br/>
        /// -------------------------<br/>
        /// </summary>
        /// <param name="actionId"></param>
        protected virtual void BuildWizard(WorkerActionId actionId)
        {
            // False means the caller may not be on the GUI thread, so the two-argument overload
            // may marshal there.
            BuildWizard(actionId, false);
        }

        /// <summary>
        /// -------------------------<br/>
        /// Installer Creation Page<br/>
        /// -------------------------<br/>
        /// </summary>
        /// <param name="actionId"></param>
        /// <param name="calledFromGuiContext"></param>
        protected virtual void BuildWizard(WorkerActionId actionId, Boolean calledFromGuiContext)
        {
            // Post all plugins
            ExecuteForEachPlugins(actual => actual.BuildWizard_ContextSwitch(actionId));

            // When called off the GUI thread, the method calls itself again with true through
            // Invoke and returns, so pages are created on the form's thread. In that case the
            // ContextSwitch hook fires twice, once on each thread, while Begin and End fire once.
            // With no GUI context, everything runs once on the caller's thread.
            if (!calledFromGuiContext && GuiThreadContext != null)
            {
                GuiThreadContext.Invoke( new MethodInvoker( ()=> this.BuildWizard(actionId, true) ));
                return;
            }

            // Post all plugins
            ExecuteForEachPlugins(actual => actual.BuildWizard_Begin(actionId));

            try
            {
                // Install and Update share the install wizard. Custom throws here, even though
                // SetDefaultProgressTitle accepts it, because it is reached only inside the
                // uninstall wizard's flows.
                switch (actionId)
                {
                    case WorkerActionId.Install:
                    case WorkerActionId.Update: BuildInstallWizard(); break;
                    case WorkerActionId.Uninstall: BuildUninstallWizard(); break;
                    default: throw new NotSupportedException(actionId.ToString());
                }
            }
            finally
            {
                // End is sent to the plugins in the finally, so it fires even when the build
                // throws, including for an unsupported action.
                ExecuteForEachPlugins(actual => actual.BuildWizard_End(actionId));
            }
        }

        /// <summary>
        /// Start a new working thread for the main application process
        /// </summary>
        protected virtual void ProgressPageStart()
        {
            // Uses Worker.WorkerMode as it is when the progress page starts. The uninstall flow
            // steps may have redefined it after WizardWorkerExecute began. A true result moves the
            // wizard on, and false sends it through the error path.
            if (ProcessWizardWorkerExecute(Engine, Worker.WorkerMode, Worker))
            {
                ProgressPage.EndPageWith(WizardPageResult.GoNext);
            }
            else
            {
                ProgressPage.EndPageWith(WizardPageResult.Error);
            }
        }

        /// <summary>
        /// Do the wizard for the install mode
        /// </summary>
        protected virtual void BuildInstallWizard()
        {
            // Only the standard worker type can report version-overwrite mode. When it does,
            // VERSION_OVERWRITE is set in the installer's context properties; otherwise an earlier
            // value under that key is left as it is.
            if (Worker is DreamWizardEngine.DreamWizardStandardWorker && (Worker as DreamWizardEngine.DreamWizardStandardWorker).InVersionOverwriteMode)
            {
                InstallerProvider.ContextProperties["VERSION_OVERWRITE"] = true;
            }

            // Clearing the sequencer keeps a rebuild from stacking a second workflow behind the
            // first.
            InstallerForm.GuiPagesSequencer.Flows.Clear();
            WorkflowSequencer wf = new WorkflowSequencer("Installer");

            // The delegate to ProgressPageStart is the only path in this class by which the worker
            // actually runs; the page calls it when it is reached.
            ProgressPage = new StandardWizardProgressPage(
                new MethodInvoker(
                    delegate
                    {
                        this.ProgressPageStart();
                    }),
                true, Engine.ProductName);


            // During install, cancelling is offered, but ProgressPage_OnAcceptCancel decides
            // whether a cancel request is accepted.
            ProgressPage.SupportCancel = true;
            ProgressPage.OnAcceptCancel += new AcceptPageResultEvent(ProgressPage_OnAcceptCancel);
            // The worker uses the progress page as its cancellation handler.
            Worker.CancellationHandler = ProgressPage;

            // A fresh install goes through the full page sequence. Update mode goes only through
            // Welcome, Ready and Progress.
            if (!Worker.IsInUpdateMode)
            {
                // The directory page is created first because the space-requirements page, which
                // comes before it in the flow, takes it as an argument.
                var page_2_1 = new InstallationDirSelect(InstallerProvider);

                wf.Flows.AddRange(
                    new IWorkflowSingleton[]{
                        CreateStandardPageFlow(HandlePageCreation(new WelcomePage(WorkerActionId.Install, InstallerProvider.Package.ProductName))),
                        CreateStandardPageFlow(HandlePageCreation(new InstallationVersionOverwrite(InstallerProvider))),
                        CreateStandardPageFlow(HandlePageCreation(new InstallationModePage(InstallerProvider))),
                        CreateStandardPageFlow(HandlePageCreation(new InstallationComponentsSelectPage(InstallerProvider))),
                        CreateStandardPageFlow(HandlePageCreation(  new InstallationComputingSpaceRequirements(InstallerProvider, page_2_1) )),
                        CreateStandardPageFlow(HandlePageCreation(page_2_1)),
                        CreateStandardPageFlow(HandlePageCreation(new InstallationReady(InstallerProvider, WorkerActionId.Install))),              
                        CreateStandardPageFlow(HandlePageCreation(ProgressPage)),             
                    }
                 );
            }
            else
            {
                // Update mode still passes the Install action to InstallationReady; only the
                // welcome page receives Update.
                wf.Flows.AddRange(
                    new IWorkflowSingleton[]{
                        CreateStandardPageFlow(HandlePageCreation(new WelcomePage(WorkerActionId.Update, InstallerProvider.Package.ProductName))),
                        CreateStandardPageFlow(HandlePageCreation(new InstallationReady(InstallerProvider, WorkerActionId.Install))),
                        CreateStandardPageFlow(HandlePageCreation(ProgressPage)),
                    }
                 );
            }

            // Success Handler
            wf.SuccessHandler = CreateStandardPageFlow(
                HandlePageCreation(new FinalEndPage(Engine.WorkerEngine, InstallerProvider.Package.ProductName, InstallerForm))
                 );

            // Fallback Handler
            wf.ErrorHandler = wf.CancelHandler = CreateStandardPageFlow(
                HandlePageCreation(new CancelEndPage(InstallerProvider.Package.ProductName, InstallerForm))
                 );

            // Success leads to FinalEndPage, while error and cancel share one CancelEndPage flow.
            // The workflow becomes the form's only flow.
            InstallerForm.GuiPagesSequencer.Flows.Add(wf);
        }

        /// <summary>
        ///  Big Part of Definition has Been done, could notify cancelation to the engine to enter in rollback mode
        /// </summary>
        protected virtual void ProgressPage_OnAcceptCancel(ref bool accept)
        {
            // Cancel accept and force roll back unified rollback
            if (accept)
            {
                // Runs only when the page proposes to accept the cancel. In Install or Update mode
                // it marks the run cancelled, clears the worker's custom mode and disables further
                // cancelling. In any other mode it refuses the cancel by setting accept to false.
                if (Worker.WorkerMode == WorkerActionId.Install || Worker.WorkerMode == WorkerActionId.Update)
                {
                    // Passes null as the custom action, whereas the repair and modify flows pass a
                    // delegate here.
                    Worker.RedefineCustomMode(null);

                    Cancelled = true;

                    (ProgressPage).SupportCancel = false;
                    // Refreshes the form's buttons so the cancel button reflects that cancelling
                    // is no longer supported.
                    this.InstallerForm.BtnStateUpdate(ProgressPage);
                }
                else
                {
                    accept = false;
                }
            }
        }

        /// <summary>
        /// Do the wizard for the uninstall mode
        /// </summary>
        protected virtual void BuildUninstallWizard()
        {
            // Clears previous flows, as the install build does, before building the uninstall
            // workflow.
            InstallerForm.GuiPagesSequencer.Flows.Clear();
            WorkflowSequencer wf = new WorkflowSequencer("UnInstaller");

            ProgressPage = new StandardWizardProgressPage(
                new MethodInvoker(
                    delegate
                    {
                        this.ProgressPageStart();
                    }),
                 true, Engine.ProductName ); 

            // Uninstall never offers cancel, and no OnAcceptCancel handler is attached here.
            ProgressPage.SupportCancel = false;
            Worker.CancellationHandler = ProgressPage;

            // Initial Flow
            wf.Flows.AddRange(
                new IWorkflowSingleton[]{
                CreateStandardPageFlow(HandlePageCreation(new WelcomePage(WorkerActionId.Uninstall, InstallerProvider.Package.ProductName))),
                CreateStandardPageFlow(HandlePageCreation(new UninstallerModePage(InstallerProvider))),
                }
             );

            // Uninstall Flow
            var uninstallFlow = new WorkflowSequencer("Uninstall Effective");
            // The plain uninstall path: a ready page, a method step that sets the title and worker
            // mode, then the shared progress page.
            uninstallFlow.Flows.AddRange(
                new IWorkflowSingleton[]{
                CreateStandardPageFlow(HandlePageCreation(new InstallationReady(InstallerProvider, WorkerActionId.Uninstall))), 
                new WorkflowSingleMethod("Create CurrentProgress Uninstall", 
                    new WorkflowHandlerMethod(
                        delegate(WizardPageResult lastWay)
                        {
                            // The mode is set in this step because the worker may be in a
                            // different mode at this point. Setting it before the progress page is
                            // reached means ProgressPageStart passes Uninstall to the worker.
                            this.SetDefaultProgressTitle(WorkerActionId.Uninstall);  
                            Worker.RedefineWorkerMode(WorkerActionId.Uninstall);
                            return WizardPageResult.GoNext;
                        }
                    )
                ),
                CreateStandardPageFlow(HandlePageCreation(ProgressPage)),
               }
            );

            // Reinstall Flow
            var reinstallFlow = new WorkflowSequencer("Repair Effective");
            // The repair path, which has the same shape as the uninstall path but uses the Custom
            // action.
            reinstallFlow.Flows.AddRange(
                new IWorkflowSingleton[]{
                CreateStandardPageFlow(HandlePageCreation(new InstallationReady(InstallerProvider, WorkerActionId.Custom))), 
                new WorkflowSingleMethod("Create RepairProgress Repair", 
                    new WorkflowHandlerMethod(
                        delegate(WizardPageResult lastWay)
                        {
                            // The delegate is only handed to the worker here. The title change and
                            // the reinstall generation happen whenever the worker runs it.
                            Worker.RedefineCustomMode( () => { 
                                this.SetDefaultProgressTitle(WorkerActionId.Custom);
                                Engine.WorkerManagement.Generate_ApplicationReinstall();
                            } );
                            return WizardPageResult.GoNext;
                        }
                    )
                ),
                CreateStandardPageFlow(HandlePageCreation(ProgressPage)),
               }
            );

            // Modify Flow
            var modifyFlow = new WorkflowSequencer("Configure Product");
            // The modify path: a component selection page and a ready page, then a confirmation
            // step before the progress page.
            modifyFlow.Flows.AddRange(
                new IWorkflowSingleton[]{
                CreateStandardPageFlow(HandlePageCreation(new UnInstallationComponentsSelectPage(InstallerProvider))), 
                CreateStandardPageFlow(HandlePageCreation(new InstallationReady(InstallerProvider, WorkerActionId.Custom))), 
                new WorkflowSingleMethod("Confirm Configure", 
                    new WorkflowHandlerMethod(
                        delegate(WizardPageResult lastWay)
                        {
                            // A Yes answer returns GoNext; any other answer returns GoBack, which
                            // sends the user back instead of starting changes that cannot be
                            // cancelled.
                            String mess = GlobalizationService.GetString("Modify_CannotCancel_Warning");
                            Utils.TraceMessageBox(mess, MessageBoxIcon.Exclamation);

                            return (
                                InfoBox.InformationBox.Show(
                                    mess,
                                    GlobalizationService.Warning, 
                                    InfoBox.InformationBoxButtons.YesNo, 
                                    InfoBox.InformationBoxIcon.Question
                                ) == InfoBox.InformationBoxResult.Yes
                                ? WizardPageResult.GoNext
                                : WizardPageResult.GoBack
                            );
                        }
                    )
                ),
                new WorkflowSingleMethod("Create CurrentProgress Configure", 
                    new WorkflowHandlerMethod(
                        delegate(WizardPageResult lastWay)
                        {
                            // As in the repair path, the title change and the install reform are
                            // deferred into a custom action for the worker.
                            Worker.RedefineCustomMode( () => { 
                                this.SetDefaultProgressTitle(WorkerActionId.Custom);
                                Engine.WorkerManagement.Reform_ApplicationInstall();
                            } );

                            return WizardPageResult.GoNext;
                        }
                    )
                ),
                CreateStandardPageFlow(HandlePageCreation(ProgressPage)) 
               }
            );

            // Custom Main Mode Selector
            wf.Flows.Add(
                new WorkflowConditionnalChoice(
                   new WorkflowBooleanMethod(
                       delegate()
                       {
                           // Chooses Modify first, then Repair, and otherwise uninstall. If the
                           // UninstallMode context property is missing, both tests fail and the
                           // uninstall flow runs.
                           Object mode; 
                           return (InstallerProvider.GetContextProperty("UninstallMode", out mode) && ((WizardUninstallationMode)mode) == WizardUninstallationMode.Modify);
                       }
                    ),
                    modifyFlow,
                    new WorkflowConditionnalChoice(
                        new WorkflowBooleanMethod(
                            delegate()
                            {
                                Object mode;
                                // Checked only when the Modify test above has failed.
                                return (InstallerProvider.GetContextProperty("UninstallMode", out mode) && ((WizardUninstallationMode)mode) == WizardUninstallationMode.Repair);
                            }
                        ),
                        reinstallFlow,
                        uninstallFlow
                    )
                 )
             );

            // Success Handler
            wf.SuccessHandler = CreateStandardPageFlow(
                HandlePageCreation(new FinalEndPage(Engine.WorkerEngine, InstallerProvider.Package.ProductName, InstallerForm))
                 );

            // Fallback Handler
            wf.ErrorHandler = wf.CancelHandler = CreateStandardPageFlow(
                HandlePageCreation(new CancelEndPage(InstallerProvider.Package.ProductName, InstallerForm))
                 );

            // The success and fallback handlers are set up as in the install build before the
            // workflow is added as the form's only flow.
            InstallerForm.GuiPagesSequencer.Flows.Add(wf);
        }

        /// <summary>
        /// --------------------------<br/>
        /// Helping Page Workflowing<br/>
        /// --------------------------<br/>
        /// </summary>
        protected virtual IWorkflowSingleton CreateStandardPageFlow(IWizardPage page)
        {
            // Each page is wrapped in a flow step bound to the form and keyed by the page's Id.
            // Plugins then see both the page and its wrapper and may adjust them before the
            // wrapper is returned.
            var result = new WorkflowBasicPageSequence(InstallerForm, page, page.Id);
            ExecuteForEachPlugins(actual => actual.CreateStandardPageFlow(page,result));
            return result;
        }

        /// <summary>
        /// -----------------------------------------<br/>
        /// Another event handler on page creation<br/>
        /// -----------------------------------------<br/>
        /// Useful for controling
        /// </summary>
        protected virtual IWizardPage HandlePageCreation(IWizardPage Page)
        {
            // Plugins see every page before it is wrapped, and the same page instance is returned.
            ExecuteForEachPlugins(actual => actual.HandlePageCreation(Page));
            return Page;
        }
    }
}
