/*
 * Runs a wizard worker action on a background thread while a small progress window is shown, and
 * lets IMiniWizardProvider_Plugin plugins hook in before, around and after the work.
 * WizardWorkerExecute shows the window, starts miniWorkingThread, and pumps UI events on the
 * calling thread until that thread ends. Progress calls from the worker reach the window through
 * NotifyCustomProgress, which moves them onto the window's thread. The cancel button asks for
 * confirmation and pauses miniWorkingThread while the box is open; it cancels only Install
 * actions. The stored worker and miniWorkingThread are the state these paths share.
 */
using System;
using System.Text;
using System.Windows.Forms;
using DaldeVia.Deployment.Installers.DreamWorker;
using DaldeVia.Deployment.Installers.DreamPlugins;
using DaldeVia.Deployment.Helpers;
using DaldeVia.Deployment.Driver.Native;
using System.Threading;
using InfoBox;//Message Boxes.
using DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces.Bases;

namespace DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces.MiniWizard
{
    public class MiniWizardProvider : BaseGUICapableWizardInterfaceProvider<IMiniWizardProvider_Plugin>
    {

        private IDreamWizardWorker worker = null;
        private MiniWizardGui gui = new MiniWizardGui();
        private Thread miniWorkingThread = null;

        /// <summary>
        /// Builds a new Guid from the same fixed string on each read, so every read gives an equal
        /// value; PluginsGuid returns it.
        /// </summary>
        public static Guid MiniWizardProvider_PluginsGuid
        {
            get
            {
                return new Guid("{3C447C82-8695-42b5-8C43-BF6F56CA31B6}");
            }
        }

        public override Guid PluginsGuid
        {
            get
            {
                return MiniWizardProvider_PluginsGuid;
            }
        }


        public MiniWizardProvider(DreamWizardEngine engine)
            : base(engine)
        {

            GuiThreadContext = Gui;
            Gui.cancelBtn.Click += new EventHandler(cancelBtn_Click);
            
            // Plugins are first taken from the worker engine's plugin list, and only then is each
            // one handed this provider through Load, so every loaded plugin can reach the provider
            // and its Gui.
            this.LoadFromEngine(Engine.WorkerEngine.Plugins);

            ExecuteForEachPlugins(delegate(IMiniWizardProvider_Plugin actual)
            {
                    actual.Load(this);
            });
        }

        public virtual IDreamWizardWorker Worker
        {
            get
            {
                return worker;
            }
            protected set
            {
                worker = value;
            }
        }

        /// <summary>
        /// Cancels only when a worker is set, the user answers Yes and the worker is in Install
        /// mode. The button is then disabled, so the cancellation runs once. The question is asked
        /// before the mode is checked.
        /// </summary>
        void cancelBtn_Click(object sender, EventArgs e)
        {
            if (Worker == null)
                return;

            if (!AcceptCancelBox())
                return;

            if (Worker.WorkerMode != WorkerActionId.Install)
                return;

            Worker.RedefineCustomMode(null);
            this.Cancelled = true;
            Gui.cancelBtn.Enabled = false;

        }
        public virtual MiniWizardGui Gui
        {
            get 
            {
                return gui;
            }
        }

        protected virtual Thread MiniWorkingThread
        {
            get
            {
                return miniWorkingThread;
            }
        }

        protected virtual bool AcceptCancelBox()
        {
            // The texts come from the package and the trace is locked: both are read before the
            // working thread is paused, which may hold the package's or the trace's lock.
            String s = InstallerProvider.GlobalizationService.GetStringFmt("Configure_ConfirmCancel", false, Package.ProductName);
            String title = InstallerProvider.GlobalizationService.GetString("Configure_ConfirmCancelTitle");
            Utils.TraceMessageBox(s, MessageBoxIcon.Warning);

            // Returns true only for Yes. Any working thread stays suspended while the box is open,
            // and the finally block resumes it even if showing the box throws.
            if (miniWorkingThread != null)
                miniWorkingThread.Suspend();

            try
            {
                return InformationBox.Show(s, title, InformationBoxButtons.YesNo, InformationBoxIcon.Warning) == InformationBoxResult.Yes;
            }
            finally
            {
                if (miniWorkingThread != null)
                    miniWorkingThread.Resume();
            }
        }

        protected override bool WizardWorkerExecute(DreamWizardEngine engine, WorkerActionId actionId, IDreamWizardWorker worker)
        {

            ExecuteForEachPlugins(delegate(IMiniWizardProvider_Plugin actual)
            {
                actual.WizardWorkerExecute_Begin(engine, actionId, worker);
            }
            );
            this.worker = worker;
            
            // Cancelling is possible only during Install; for any other action the button is
            // disabled.
            this.Gui.cancelBtn.Enabled = actionId == WorkerActionId.Install;
            
            if (actionId == WorkerActionId.Uninstall)
            {

                //Demande confirmation de désinstallation
                String s = InstallerProvider.GlobalizationService.GetStringFmt("Ready_ConfirmUninstall", false, InstallerProvider.Package.ProductName);

                Utils.TraceMessageBox(s, MessageBoxIcon.Warning);
                // If the answer to the uninstall question is anything but Yes, the method returns
                // false here: the window is not shown and no thread starts.
                if (InformationBox.Show(s, InstallerProvider.GlobalizationService.GetString("Uninstallation"), InformationBoxButtons.YesNo, InformationBoxIcon.Warning) != InformationBoxResult.Yes)
                {
                    return false;
                }
            }

            MaxCounts.Clear();
            Gui.MainLb.Text = InstallerProvider.GlobalizationService.GetString("Progress_DefaultTitle");
            Gui.Text = InstallerProvider.GlobalizationService.GetStringFmt("DaldeVia_MiniTitle", false, Package.ProductName);

            Gui.Show();

            // The working thread writes result, and it is read here only after IsAlive is false,
            // that is, after the thread has finished.
            bool result = false;

            // The thread runs the plugins' ThreadBegin hooks, then the work through
            // BaseWizardWorkerExecute, then the ThreadEnd hooks. If the work throws, the ThreadEnd
            // hooks do not run.
            miniWorkingThread = new Thread(delegate()
                {
                    ExecuteForEachPlugins(delegate(IMiniWizardProvider_Plugin actual)
                    {
                        actual.BaseWizardWorkerExecute_ThreadBegin(engine, actionId, worker);
                   });

                    result = BaseWizardWorkerExecute(engine, actionId, worker);

                    ExecuteForEachPlugins(delegate(IMiniWizardProvider_Plugin actual)
                    {
                        actual.BaseWizardWorkerExecute_ThreadEnd(engine, actionId, worker);
                    });
                }
            );
            miniWorkingThread.Name = "MiniWizardProvider Mini Working Thread";
            try
            {
                
                miniWorkingThread.Start();
                System.Threading.Thread.Sleep(200);
                // Polling with UIDoEvents keeps the window shown on this thread responsive.
                // Progress updates posted with BeginInvoke and cancel clicks are therefore handled
                // while the work runs.
                while (miniWorkingThread.IsAlive)
                {
                    System.Threading.Thread.Sleep(1);
                    PlatformProvider_Loader.CurrentProvider.UIDoEvents();
                }
            }
            finally
            {
                // Clearing the field in finally stops a later cancel click from suspending or
                // resuming a thread that has already finished.
                miniWorkingThread = null;
            }

            Gui.Hide();

            ExecuteForEachPlugins(delegate(IMiniWizardProvider_Plugin actual)
            {
                actual.WizardWorkerExecute_End(engine, actionId, worker);
            }
            );

            return result;
        }

        /// <summary>
        /// An overridable wrapper around the base class's execution. The working thread calls it,
        /// so a subclass can change the work itself while keeping the window, the thread and the
        /// plugin hooks.
        /// </summary>
        protected virtual bool BaseWizardWorkerExecute(DreamWizardEngine engine, WorkerActionId actionId, IDreamWizardWorker worker)
        {
            return base.WizardWorkerExecute(engine, actionId, worker);
        }

        public override void NotifyCustomProgress(string title, string message)
        {

            // When called from the working thread, the call is posted to the window's thread with
            // BeginInvoke and returns without waiting. The reposted call then finds InvokeRequired
            // false and sets the label. Only message is displayed.
            if (Gui.InvokeRequired)
                Gui.BeginInvoke((MethodInvoker)delegate() { NotifyCustomProgress(title, message); });
            else
            {
                Gui.progressLb.Text = message;
            }
        }


        public override void NotifyCustomProgress(string title, string message, int pos, int max)
        {
            if (Gui.InvokeRequired)
                Gui.BeginInvoke((MethodInvoker)delegate() { NotifyCustomProgress(title, message, pos, max); });
            else
            {
                Gui.progressLb.Text = message;
                // Maximum is set before Value because ProgressBar throws
                // ArgumentOutOfRangeException when Value lies outside Minimum..Maximum. For
                // example, pos 50 with max 100 after an earlier max of 10 would fail if Value were
                // set first.
                Gui.progressBar.Maximum = max;
                Gui.progressBar.Value = pos;
            }
        }
    }
}
