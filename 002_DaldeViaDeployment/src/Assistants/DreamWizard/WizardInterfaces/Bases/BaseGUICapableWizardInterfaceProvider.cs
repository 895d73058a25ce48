/*
 * Provides the Windows Forms layer of the wizard interface on top of the base provider. It shows a
 * dependency-check window while dependencies are checked. It answers the media manager's
 * missing-CD and missing-file events with dialogs, routing them through GuiThreadContext when
 * called from another thread. It asks the user for a language before running a wizard, and asks
 * before rebooting. The constructor attaches the media and mini-progress handlers once.
 * ExecuteWizard runs InitializeGlobalization and only then defers to the base execution. The
 * globalization service is stored on the shared InstallerProvider rather than on this object.
 */
using System;
using System.Text;
using System.IO;
using System.Windows.Forms;

using DaldeVia.Deployment.Media;
using DaldeVia.Deployment.Wizards;
using DaldeVia.Deployment.Helpers;
using DaldeVia.Deployment.Wizards.Workflow;
using System.Threading;
using InfoBox;
using DaldeVia.Deployment.Installers.DreamPlugins;
using DaldeVia.Deployment.Installers.DreamWorker;
using DaldeVia.Deployment.Installers.DreamWorker.PluginsInterfaces;
using DaldeVia.Deployment.Installers.DreamWorker.ExternalDependencies;
using DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces.WizardUtils;

namespace DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces.Bases
{
    /// <summary>
    /// A minimal base for wizard UIs.
    /// </summary>
    public class BaseGUICapableWizardInterfaceProvider<T> : BaseWizardInterfaceProvider<T>, IBaseGUICapableWizardInterfaceProvider
        where T:IDaldeVia_Plugin
    {
        /// <summary>
        /// The base constructor runs first, so Engine and InstallerProvider are already set when
        /// InitializeDialogHandlers reads the media manager; the handlers stay attached for the
        /// provider's lifetime.
        /// </summary>
        public BaseGUICapableWizardInterfaceProvider(DreamWizardEngine engine)
            :base(engine)
        {
            InitializeDialogHandlers(engine);

            engine.WorkerEngine.OnWorkerMiniProgress += new WorkerMiniProgress(WorkerEngine_OnWorkerMiniProgress);
        }

        /// <summary>
        /// Forwards worker mini progress to the two-argument NotifyCustomProgress, which is empty
        /// in the base class until a subclass overrides it.
        /// </summary>
        protected virtual void WorkerEngine_OnWorkerMiniProgress(string title, string message)
        {
            this.NotifyCustomProgress(title, message);
        }

        #region Manage Initial Download Dependencies
        /// <summary>
        /// Holds the window shown between StartCheckingDependencies and EndCheckingDependencies; it
        /// stays null until the first start.
        /// </summary>
        BasicDependencyCheckDialog dependency_check_dlg = null;

        public virtual BasicDependencyCheckDialog DependencyCheckDlg
        {
            get { return dependency_check_dlg; }
            protected set { dependency_check_dlg = value; }
        }

        /// <summary>
        /// Used for every caption update, so only the second caption line changes from one
        /// dependency to the next.
        /// </summary>
        public virtual string DependencyCheckDlgTitle
        {
            get
            {
                return "Vérification des dépendances du produit ...";
            }
        }


        /// <summary>
        /// A new dialog is created on each start; Update paints it at once instead of waiting for
        /// the message loop to draw it.
        /// </summary>
        public override void StartCheckingDependencies()
        {
            base.StartCheckingDependencies();
            DependencyCheckDlg = new BasicDependencyCheckDialog();
            DependencyCheckDlg.UpdateCaptions(DependencyCheckDlgTitle, "");
            DependencyCheckDlg.Show();
            DependencyCheckDlg.Update();
        }

        /// <summary>
        /// Errors while updating captions are swallowed so the dialog cannot interrupt the check; a
        /// null dependency blanks the second line.
        /// </summary>
        public override void UpdateCheckingDependencies(IExternalDependency dependency)
        {
            base.UpdateCheckingDependencies(dependency);
            if (this.DependencyCheckDlg != null)
            {
                try
                {
                    this.DependencyCheckDlg.UpdateCaptions(DependencyCheckDlgTitle, (dependency != null) ? dependency.DependencyName : "");
                }
                catch
                {
                    //Not revelevant
                }
            }
        }

        /// <summary>
        /// Closes the window by disposing it after the base tracing has run.
        /// </summary>
        public override void EndCheckingDependencies()
        {
            base.EndCheckingDependencies();
            if (this.DependencyCheckDlg != null)
            {
                this.DependencyCheckDlg.Dispose();
            }
        }
        #endregion
        #region Threaded compatibility
        /// <summary>
        /// When set and InvokeRequired is true, the media prompts below run their dialogs through
        /// it; when null, the dialogs open on whichever thread raised the event.
        /// </summary>
        IThreadedSupport guiThreadContext = null;

        public virtual IThreadedSupport GuiThreadContext
        {
            get { return guiThreadContext; }
            set { guiThreadContext = value; }
        }
        #endregion
        #region Interface handling
        /// <summary>
        /// Called only from the constructor, against the media manager of the engine's installer
        /// provider.
        /// </summary>
        private void InitializeDialogHandlers(DreamWizardEngine engine)
        {
            InstallerProvider.MediasManager.OnMissingMediaFile += new MissingMediaFileHandler(MediasManager_OnMissingMediaFile);
            InstallerProvider.MediasManager.OnMissingCDPrompt += new MissingCDPromptHandler(MediasManager_OnMissingCDPrompt);
        }


        protected virtual void MediasManager_OnMissingCDPrompt(InstallationCDDescriptor descriptor, ref DialogResult result_dlg)
        {
            // An anonymous method cannot capture a ref parameter, so the value is copied to a
            // local. The method then re-enters itself on the GUI thread, where InvokeRequired is
            // false and the prompt is shown, and the local is copied back before returning.
            if (GuiThreadContext != null && GuiThreadContext.InvokeRequired)
            {
                DialogResult res = result_dlg;
                GuiThreadContext.Invoke(new MethodInvoker(delegate()
                {
                    MediasManager_OnMissingCDPrompt(descriptor, ref res);
                }));
                result_dlg = res;
                return;
            }
            string message = GlobalizationService.GetStringFmt("MediasManager_PleaseInsertCD", false, descriptor.DisplayedName);
            Utils.TraceMessageBox(message, MessageBoxIcon.None);
            InformationBoxResult btn_clicked;
            // Each InformationBox result is mapped to the DialogResult of the same name. IgnoreAll
            // or any unlisted value throws NotSupportedException carrying the button name back to
            // whoever raised the event.
            switch (btn_clicked=InfoBox.InformationBox.Show(message, GlobalizationService.GetString("MediasManager_AskForCD"), InformationBoxButtons.AbortRetryIgnore))
            {
                case InformationBoxResult.Abort:
                    result_dlg = DialogResult.Abort;
                    break;
                case InformationBoxResult.Cancel:
                    result_dlg = DialogResult.Cancel;
                    break;
                case InformationBoxResult.Ignore:
                    result_dlg = DialogResult.Ignore;
                    break;
                case InformationBoxResult.No:
                    result_dlg = DialogResult.No;
                    break;
                case InformationBoxResult.None:
                    result_dlg = DialogResult.None;
                    break;
                case InformationBoxResult.OK:
                    result_dlg = DialogResult.OK;
                    break;
                case InformationBoxResult.Retry:
                    result_dlg = DialogResult.Retry;
                    break;
                case InformationBoxResult.Yes:
                    result_dlg = DialogResult.Yes;
                    break;

                default:
                case InformationBoxResult.IgnoreAll:
                    throw new NotSupportedException(btn_clicked.ToString());
            }
        }


        protected virtual void MediasManager_OnMissingMediaFile(string mediaName, string mediaDescription, ref string file, ref string relative_mediadir_template, Guid mediaGuid, bool shouldShowUserDialog, ref bool success)
        {
            // This uses the same marshalling as the CD prompt: all three ref values are copied
            // out, the call is repeated on the GUI thread, and the results are copied back.
            if (GuiThreadContext != null && GuiThreadContext.InvokeRequired)
            {
                string file_copy = file;
                string template_copy = relative_mediadir_template;
                bool success_copy = success;
                GuiThreadContext.Invoke(new MethodInvoker(delegate()
                {
                    MediasManager_OnMissingMediaFile(mediaName, mediaDescription, ref file_copy, ref template_copy, mediaGuid, shouldShowUserDialog, ref success_copy);
                }));
                file = file_copy;
                relative_mediadir_template = template_copy;
                success = success_copy;
                return;
            }

            // Captions are set before the check below, so they are filled in even when the dialog
            // is never shown.
            using (DaldeVia.Deployment.Wizards.Dialogs.MissingMediaDialog dlg = new DaldeVia.Deployment.Wizards.Dialogs.MissingMediaDialog())
            {
                dlg.MessageLb.Text = GlobalizationService.GetString("MediasManager_MissingMediaTitle");
                dlg.MediaBrowseLb.Text = GlobalizationService.GetString("MediasManager_MissingMediaSelectPath");
                dlg.BrowseBtn.Text = GlobalizationService.GetString("MediasManager_MissingMediaBrowse");
                dlg.OKBtn.Text = GlobalizationService.GetString("OK");
                dlg.CancelBtn.Text = GlobalizationService.GetString("Cancel");
                // The dialog opens only when the lookup has already failed and the caller allows
                // UI; otherwise file, template and success return exactly as received.
                if (!success && shouldShowUserDialog)
                {
                    dlg.MessageLb.Text = GlobalizationService.GetStringFmt("MediasManager_MediaNotFound_Ask", false, mediaName);
                    // A rooted path is cut to its file name. For example, C:\media\disk1.cab is
                    // shown and filtered as disk1.cab, so the browser accepts only that archive
                    // name in any folder.
                    string file_local = Path.IsPathRooted(file) ? Path.GetFileName(file) : file;
                    dlg.MediaFileBrowse.Text = file_local;
                    dlg.MediaFileOpen.FileName = file_local;
                    dlg.MediaFileOpen.Filter = "Archive|" + file_local;
                    // Cancel ends the loop with success unchanged. OK with a path that does not
                    // exist shows a warning and reopens the dialog.
                    while (dlg.ShowDialog() == DialogResult.OK)
                    {
                        if (!File.Exists(dlg.MediaFileBrowse.Text))
                        {
                            string message = GlobalizationService.GetStringFmt("Common_FileNotFound", false, dlg.MediaFileBrowse.Text);
                            Utils.TraceMessageBox(message, MessageBoxIcon.None);
                            InfoBox.InformationBox.Show(message, GlobalizationService.Warning, InformationBoxButtons.Ok, InformationBoxIcon.Warning);
                            continue;
                        }
                        file = dlg.MediaFileBrowse.Text;
                        // The template becomes relative to the folder the user picked. For
                        // example, choosing D:\copy\disk1.cab with the template "data" gives
                        // D:\copy\data.
                        relative_mediadir_template = Path.GetDirectoryName(file) + Path.DirectorySeparatorChar + relative_mediadir_template;
                        success = true;
                        break;
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Returns the nonnull, valid, globalization service for the installer. 
        /// </summary>
        public virtual InstallerGlobalizationService GlobalizationService
        {
            // Reads and writes go straight to InstallerProvider, so every provider on the same
            // installer shares one service.
            get { return InstallerProvider.GlobalizationService; }
            protected set { InstallerProvider.GlobalizationService = value; }
        }

        /// <summary>
        /// If global service is null, will automatically generate a new version of it. If null, it will create one.
        /// </summary>
        public virtual InstallerGlobalizationService AutomaticGlobbalizationService
        {
            get
            {
                // Generates a service without forcing, and only when none exists; the forced
                // regeneration is left to SelectInstallerGlobalization_Lang.
                if (GlobalizationService == null)
                    GenerateGlobalizationService(false);
                return GlobalizationService;
            }
        }
        #region AutomaticRebootIfNeeded
        /// <summary>
        /// Should the wizard ask for reboot immediatly, if it is needed after executing everything. 
        /// This implementation returns true
        /// </summary>
        public override bool AutomaticRebootIfNeeded
        {
            get
            {
                return true;
            }
        }
        /// <summary>
        /// Execute a reboot after prompting the user.
        /// </summary>
        /// <param name="actionId"></param>
        protected override void ExecuteReboot(WorkerActionId actionId)
        {
            // If the user declines, the process keeps running and ExecuteWizard returns normally.
            // If the user accepts, the base maps the action id to a reboot reason and reboots.
            if (AskForReboot())
            {
                base.ExecuteReboot(actionId);
            }
        }

        protected virtual bool AskForReboot()
        {
            string question = InstallerProvider.GlobalizationService.GetStringFmt("PromptForRebootYesNo", false, Package.ProductName);
            Utils.TraceMessageBox(question, MessageBoxIcon.None);
            // Only a Yes answer counts as consent; closing the box any other way returns false.
            return InfoBox.InformationBox.Show(question, InstallerProvider.GlobalizationService.GetString("PromptForRebootTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == InformationBoxResult.Yes;
        }
        #endregion
        public override bool ExecuteWizard(DreamWizardEngine engine, WorkerActionId actionId, IDreamWizardWorker worker)
        {
            //Handle global intialization
            bool cancelled = false;
            // Language selection comes before base.ExecuteWizard. When the user aborts, no worker
            // runs, no callbacks are registered and Cancelled keeps its previous value.
            InitializeGlobalization(out cancelled);
            if (cancelled)
                return false;

            return base.ExecuteWizard(engine, actionId, worker);
        }


        #region Use Globalization Service info

        public virtual void GenerateGlobalizationService(bool forceCreate)
        {
            InstallerProvider.GenerateGlobalizationService(forceCreate);
        }
        /// <summary>
        /// Shoulld we automatically prompt the user for a language selection if we need one ? 
        /// Derived class can change this by overriding this property and returning false
        /// </summary>
        protected virtual bool AutomaticPromptForLang
        {
            get {
                return true; 
            }
        }

        public virtual void InitializeGlobalization(out bool cancelled)
        {
            cancelled = false;
            // With prompting turned off, no service is generated here and
            // LoadInstallerGlobalization runs directly.
            if (AutomaticPromptForLang)
            {
                if (!SelectInstallerGlobalization_Lang())
                {
                    cancelled = true;
                    return;
                }
            }

            LoadInstallerGlobalization();
        }


        protected virtual bool SelectInstallerGlobalization_Lang()
        {
            string abortMsg = null;


            // Forces a new service, replacing any existing one, before its cultures are read.
            GenerateGlobalizationService(true);
            bool result = true;
            // With zero cultures nothing is chosen and the result stays true. With exactly one,
            // the thread UI culture and the service culture are set without asking. With several,
            // the language dialog decides.
            if (GlobalizationService.ValidCultures.Length > 0)
            {
                if (GlobalizationService.ValidCultures.Length == 1)
                {
                    Thread.CurrentThread.CurrentUICulture = GlobalizationService.ValidCultures[0];
                    GlobalizationService.CurrentCulture = GlobalizationService.ValidCultures[0];
                }
                else
                {
                    DaldeVia.Deployment.Wizards.Dialogs.SelectLangageDialog dlg = new DaldeVia.Deployment.Wizards.Dialogs.SelectLangageDialog(this);
                    // Any dialog result other than OK sets the abort message.
                    if (dlg.ShowDialog() != DialogResult.OK)
                        abortMsg = GlobalizationService.GetString("Init_Installation_Aborted_User"); ;
                }
            }
            // The abort is reported as a warning, and the false result becomes cancelled in
            // InitializeGlobalization.
            if (abortMsg != null)
            {
                Utils.TraceMessageBox(abortMsg, MessageBoxIcon.None);
                InfoBox.InformationBox.Show(abortMsg, GlobalizationService.GetString("Init_Installation_Aborted"), InformationBoxButtons.Ok, InformationBoxIcon.Warning);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Empty virtual hook run at the end of InitializeGlobalization, after any language choice.
        /// </summary>
        protected virtual void LoadInstallerGlobalization( )
        {
        }

        #endregion
    }
}
