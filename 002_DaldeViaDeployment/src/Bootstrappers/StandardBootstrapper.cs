/*
 * Runs the interactive install and uninstall of a DaldeVia package through a Windows Forms wizard.
 * A bootstrapper is built either from an installed product's GUID or from a package. In the
 * package case, an existing installation is compared by version with the package, and the verdict
 * is kept in AlreadyInstalledOpt. StartInstaller picks a UI language and applies that verdict,
 * then runs Install for a new product or Uninstall for an installed one. Each of those builds a
 * WorkflowSequencer of wizard pages, wraps the run in a BackupEntry that it later commits or
 * deletes, and points CurrentProgress at the active progress page so the progress callbacks reach
 * it.
 */
namespace DaldeVia.Deployment.Bootstrappers {
    using DaldeVia.Deployment.Bootstrappers.SpecializedPages;
    
    using DaldeVia.Deployment.Wizards.Dialogs;
    
    using System;
    
    using System.Collections.Generic;
    
    using System.Windows.Forms;
    
    using DaldeVia.Deployment;
    
    using System.IO;
    
    using DaldeVia.Deployment.Helpers;
    
    using DaldeVia.Deployment.Media;
    
    using DaldeVia.Deployment.Driver.Indexer;
    
    using DaldeVia.Deployment.Driver;
    
    using DaldeVia.IO.Utils.BackupStorage;
    
    using DaldeVia.Deployment.Installers.Interfaces;
    
    using DaldeVia.Deployment.Installers;
    
    using DaldeVia.Data.Models;
    
    using DaldeVia.Data;
    
    using DaldeVia.Deployment.Sequencers;
    
    
    using DaldeVia.Deployment.Wizards.Workflow;
    
    using DaldeVia.Deployment.Wizards.Pages;
    
    using System.Threading;
    
    using DaldeVia.Deployment.Wizards;
    
    using DaldeVia.Deployment.Package;
    
    using DaldeVia.Deployment.Assistants.DreamWizard;
    
    using DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces.Bases;
    
    using DaldeVia.Deployment.Installers.DreamWorker;
    
    public class StandardBootstrapper : BaseBootstrapper, IBaseGUICapableWizardInterfaceProvider {
        
        /// <summary>
        /// The form that hosts every page sequence. Install and Uninstall clear its
        /// GuiPagesSequencer and refill it on each run, so one form is reused across runs.
        /// </summary>
        protected IBaseWizardForm installerForm = new BaseWizardForm();
        
        /// <summary>
        /// The version verdict. It stays NotInstalled unless ReLoadFromRegistry runs, which only
        /// the package constructor calls and only when the product is installed.
        /// </summary>
        protected StandardBootstrapper.AlreadyInstalledOptions AlreadyInstalledOpt = StandardBootstrapper.AlreadyInstalledOptions.NotInstalled;
        
        /// <summary>
        /// Progress page that receives OnEnterStep, OnLeaveStep, OnMoveIndex and GetCurrentIndex.
        /// It is null until a flow assigns it, so those callbacks need a flow to have set it first.
        /// </summary>
        protected Install_ProgressPage CurrentProgress = null;
        
        /// <summary>
        /// Set only by the configure branch of the uninstall flow. Uninstall reads it to keep the
        /// backup after a modification instead of deleting it.
        /// </summary>
        private bool wasConfigurationMode = false;
        
        /// <summary>
        /// Cleared at the start of Install and set by SetCancelled. Uninstall does not reset it, so
        /// an uninstall run sees whatever value is already there.
        /// </summary>
        private bool cancelled = false;
        
        /// <summary>
        /// Builds a bootstrapper for a product that is already installed, loading its package from
        /// the local product index. It throws ProductNotFoundException when the GUID is not
        /// installed.
        /// </summary>
        public StandardBootstrapper(Guid productGuid) : 
                base(null, true) {
            if (!LocalProductIndexEntry.IsProductInstalled(productGuid)) {
                throw new ProductNotFoundException(productGuid.ToString());
            }
            // The package is created here and passed to InitForPackage, because the base
            // constructor received null.
            this.InitForPackage(new InstallationPackage(LocalProductIndexEntry.FindProductIndex(productGuid), false, true));
        }
        
        public StandardBootstrapper(InstallationPackage package, bool canReLoadFromRegistry) : 
                base(package, true) {
            // For an installed product, the version verdict is worked out before the form and the
            // media handlers are set up.
            if (this.Installed) {
                this.ReLoadFromRegistry();
            }
            this.InitForPackage(package);
        }
        
        public virtual IBaseWizardForm InstallerForm {
            get {
                return this.installerForm;
            }
            set {
                this.installerForm = value;
            }
        }
        
        public virtual InstallerGlobalizationService GlobalizationService {
            get {
                return this.InstallerProvider.GlobalizationService;
            }
            protected set {
                this.InstallerProvider.GlobalizationService = value;
            }
        }
        
        /// <summary>
        /// Lazy accessor: it creates the service without forcing recreation only when none exists
        /// yet. PrepareInstallForGlobalization_Select, by contrast, always forces a new one.
        /// </summary>
        public virtual InstallerGlobalizationService AutomaticGlobbalizationService {
            get {
                if ((this.GlobalizationService == null)) {
                    this.GenerateGlobalizationService(false);
                }
                return this.GlobalizationService;
            }
        }
        
        public virtual void GenerateGlobalizationService(bool forceCreate) {
            this.InstallerProvider.GenerateGlobalizationService(forceCreate);
        }
        
        /// <summary>
        /// The out value is the inverse of the language selection result, so a dialog the user
        /// dismissed or an existing Cancel_init message reports cancelled as true.
        /// </summary>
        public virtual void InitializeGlobalization(out bool cancelled) {
            cancelled = !this.PrepareInstallForGlobalization_Select();
        }
        
        /// <summary>
        /// This wizard runs its own flows: an uninstall action opens the uninstall wizard, any
        /// other the install wizard.
        /// </summary>
        public virtual bool ExecuteWizard(DreamWizardEngine engine, WorkerActionId actionId, IDreamWizardWorker worker) {
            if (actionId == WorkerActionId.Uninstall) {
                this.Uninstall();
            }
            else {
                this.Install();
            }
            // The return value depends only on the cancelled flag. For an uninstall action, a flag
            // set by an earlier run is still in force.
            return !this.cancelled;
        }
        
        public virtual void StartInstaller() {
            // Language selection comes first so that the version warnings below are shown in the
            // chosen culture.
            if ((this.PrepareInstallForGlobalization_Select() == false)) {
                return;
            }
            if ((this.AlreadyInstalledOpt != StandardBootstrapper.AlreadyInstalledOptions.NotInstalled)) {
                switch (this.AlreadyInstalledOpt) {
                    // Same version takes the normal path below. Because the product is installed,
                    // that path leads to Uninstall, which offers uninstall or modify.
                    case StandardBootstrapper.AlreadyInstalledOptions.Installed_SameVersion:
                        break;
                    case StandardBootstrapper.AlreadyInstalledOptions.Installed_SuperiorVersion:
                        MessageBox.Show(this.GlobalizationService.GetStringFmt("CannotInstall_AlreadySuperiorInstalled", false, this.Package.ProductName), GlobalizationService.Warning, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    case StandardBootstrapper.AlreadyInstalledOptions.Installed_InferiorVersion:
                        // An older installed version is overwritten only if the package allows it.
                        // The VERSION_OVERWRITE context property is set before the wizard starts
                        // so that its pages can see it. This branch goes straight to Install
                        // without calling PrepareInstallForGlobalization_Init.
                        if (this.Package.CanOverwritePreviousInstallation) {
                            this.InstallerProvider.ContextProperties["VERSION_OVERWRITE"] = true;
                            this.Install();
                            return;
                        }
                        MessageBox.Show(this.GlobalizationService.GetStringFmt("CannotInstall_AlreadyInferiorVersion", false, this.Package.ProductName), GlobalizationService.Warning, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                }
            }
            this.PrepareInstallForGlobalization_Init();
            // Installed comes from the base class. An installed product always gets the uninstall
            // and configure wizard here, never a second install.
            if (this.Installed) {
                this.Uninstall();
            }
            else {
                this.Install();
            }
        }
        
        /// <summary>
        /// Pushes the chosen language's strings into the form. StartInstaller calls it after the
        /// culture has been picked by PrepareInstallForGlobalization_Select.
        /// </summary>
        public virtual void PrepareInstallForGlobalization_Init() {
            if ((this.InstallerForm != null)) {
                this.InstallerForm.LoadLanguage(this.GlobalizationService);
            }
        }
        
        /// <summary>
        /// Returns false when installation should stop. With one valid culture it is applied
        /// without asking. With several, the user picks one in a dialog. With none, the culture is
        /// left as it is. A cancelled dialog stores an abort message in Cancel_init, and any
        /// non-null Cancel_init, wherever it was set, is shown and yields false.
        /// </summary>
        public virtual bool PrepareInstallForGlobalization_Select() {
            this.GenerateGlobalizationService(true);
            bool result = true;
            if ((this.GlobalizationService.ValidCultures.Length > 0)) {
                if ((this.GlobalizationService.ValidCultures.Length == 1)) {
                    Thread.CurrentThread.CurrentUICulture = this.GlobalizationService.ValidCultures[0];
                }
                else {
                    SelectLangageDialog languageDialog = new SelectLangageDialog(this);
                    if ((languageDialog.ShowDialog() != DialogResult.OK)) {
                        Cancel_init = this.GlobalizationService.GetString("Init_Installation_Aborted_User");
                    }
                }
            }
            if ((Cancel_init != null)) {
                MessageBox.Show(Cancel_init, this.GlobalizationService.GetString("Init_Installation_Aborted"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                result = false;
            }
            return result;
        }
        
        private void ReLoadFromRegistry() {
            IDatabase database = null;
            database = DatabasesManager.Manager.GetDatabase(LocalProductIndexEntry.FindProductIndex(this.Package.ProductGuid), false, true);
            DoubleVersion installedVersion = DatabaseUtils.SafeGetValue<DoubleVersion>(database.RootKey.Child("Package/Properties")["Version"], new DoubleVersion(0, 0, 0, 0));
            // Version equality: 1.2.0.0 installed against 1.2.0.0 packaged is the same version, while
            // 1.2.0.0 against 1.3.0.0 gives Installed_InferiorVersion.
            if (installedVersion.Equals(this.Package.ProductVersion)) {
                this.AlreadyInstalledOpt = StandardBootstrapper.AlreadyInstalledOptions.Installed_SameVersion;
            }
            else {
                database.Close();
                // The database is closed before the superior and inferior checks, and both of
                // those cases return without reloading the package.
                if ((installedVersion.CompareTo(this.Package.ProductVersion) > 0)) {
                    this.AlreadyInstalledOpt = StandardBootstrapper.AlreadyInstalledOptions.Installed_SuperiorVersion;
                    return;
                }
                else if ((installedVersion.CompareTo(this.Package.ProductVersion) < 0)) {
                    this.AlreadyInstalledOpt = StandardBootstrapper.AlreadyInstalledOptions.Installed_InferiorVersion;
                    return;
                }
            }
            this.Package.ReLoad(database, LocalProductIndexEntry.FindProductIndex(this.Package.ProductGuid));
        }
        
        /// <summary>
        /// After the base initialization, titles the form with the product name, finishes reading
        /// the package source, and hooks the media manager events. These events ask the user for
        /// missing CDs or media files.
        /// </summary>
        protected override void InitForPackage(InstallationPackage package) {
            base.InitForPackage(package);
            this.InstallerForm.Text = string.Format("{0} - DaldeVia", package.ProductName);
            this.Package.Database.ReadSourceComplete();
            this.InstallerProvider.MediasManager.OnMissingMediaFile += new MissingMediaFileHandler(this.MediasManager_OnMissingMediaFile);
            this.InstallerProvider.MediasManager.OnMissingCDPrompt += new MissingCDPromptHandler(this.MediasManager_OnMissingCDPrompt);
        }
        
        /// <summary>
        /// The user's Abort, Retry or Ignore choice is returned through result_dlg for the media
        /// manager to act on.
        /// </summary>
        protected virtual void MediasManager_OnMissingCDPrompt(InstallationCDDescriptor descriptor, ref DialogResult result_dlg) {
            result_dlg = MessageBox.Show(this.GlobalizationService.GetStringFmt("MediasManager_PleaseInsertCD", false, descriptor.DisplayedName), this.GlobalizationService.GetString("MediasManager_AskForCD"), MessageBoxButtons.AbortRetryIgnore);
        }
        
        /// <summary>
        /// Lets the user point to a missing media archive. The dialog is shown only when the file
        /// has not been found yet and the caller allows a dialog. If the user cancels, file, the
        /// template and success are left unchanged.
        /// </summary>
        protected virtual void MediasManager_OnMissingMediaFile(string mediaName, string mediaDescription, ref string file, ref string relative_mediadir_template, Guid mediaGuid, bool shouldShowUserDialog, ref bool success) {
            using (MissingMediaDialog dialog = new MissingMediaDialog()) {
                dialog.MessageLb.Text = this.GlobalizationService.GetString("MediasManager_MissingMediaTitle");
                dialog.MediaBrowseLb.Text = this.GlobalizationService.GetString("MediasManager_MissingMediaSelectPath");
                dialog.BrowseBtn.Text = this.GlobalizationService.GetString("MediasManager_MissingMediaBrowse");
                dialog.OKBtn.Text = this.GlobalizationService.GetString("OK");
                dialog.CancelBtn.Text = this.GlobalizationService.GetString("Cancel");
                if ((!success && shouldShowUserDialog)) {
                    dialog.MessageLb.Text = this.GlobalizationService.GetStringFmt("MediasManager_MediaNotFound_Ask", false, mediaName);
                    // Only the file name is offered and used as the file filter. For example, a
                    // rooted C:\media\disk1.cab becomes disk1.cab, so the open dialog lists only
                    // files with that name.
                    string fileName = (Path.IsPathRooted(file) ? Path.GetFileName(file) : file);
                    dialog.MediaFileBrowse.Text = fileName;
                    dialog.MediaFileOpen.FileName = fileName;
                    dialog.MediaFileOpen.Filter = "Archive|" + fileName;
                    // The dialog repeats until the user cancels or enters a path that exists. A
                    // path that does not exist shows a warning and reopens the dialog.
                    while ((dialog.ShowDialog() == DialogResult.OK)) {
                        if (File.Exists(dialog.MediaFileBrowse.Text)) {
                            file = dialog.MediaFileBrowse.Text;
                            // The template is made absolute using the chosen file's folder. For
                            // example, choosing D:\src\disk1.cab with template data gives D:\src
                            // plus the separator plus data.
                            relative_mediadir_template = string.Concat(Path.GetDirectoryName(file), Path.DirectorySeparatorChar, relative_mediadir_template);
                            success = true;
                            break;
                        }
                        MessageBox.Show(this.GlobalizationService.GetStringFmt("Common_FileNotFound", false, dialog.MediaFileBrowse.Text), this.GlobalizationService.Warning, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }
                }
            }
        }
        
        /// <summary>
        /// Runs the install wizard. A backup entry is created before any page runs. Extensions are
        /// notified before the flow is built and again after it is added, so they can add pages or
        /// change the flow. The backup is committed only if the wizard does not end in Cancel.
        /// </summary>
        public override void Install() {
            this.cancelled = false;
            BackupEntry backup = BackupsManager.CreateEntry(DatabasesManager.Manager);
            this.InstallerForm.GuiPagesSequencer.Flows.Clear();
            this.InstallerProvider.InstallerEventsObjects.OnExtendedEvent(InstallerHandler_ExtendedEvent.BuildUIFlow, this.InstallerForm, SchemaMode.Install);
            WorkflowSequencer flow = this.BuildInstallFlow(backup);
            this.InstallerForm.GuiPagesSequencer.Flows.Add(flow);
            this.InstallerProvider.InstallerEventsObjects.OnExtendedEvent(InstallerHandler_ExtendedEvent.AfterBuildUIFlow, this.InstallerForm, flow);
            this.InstallerForm.Show();
            WizardPageResult wizardResult = this.InstallerForm.DoWizard();
            this.InstallerForm.Hide();
            if ((wizardResult == WizardPageResult.Cancel)) {
                try {
                    // On cancel the backup record is deleted. A failure here is reported to the
                    // user instead of being thrown out of Install.
                    backup.Delete();
                }
                catch (Exception ex) {
                    this.CannotDeleteBackupRecord(ex);
                }
            }
            else {
                backup.Commit();
                backup.Close();
            }
        }
        
        /// <summary>
        /// Traces the exception and shows a localized warning containing it.
        /// </summary>
        protected virtual void CannotDeleteBackupRecord(Exception ex) {
            Utils.TraceException(ex, true);
            MessageBox.Show(this.GlobalizationService.GetStringFmt("BackupManager_CannotDeleteRecord", false, ex), GlobalizationService.Warning, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }
        
        /// <summary>
        /// Page order is: welcome, version overwrite, mode, components, folder, ready, then
        /// progress. The progress page is stored in CurrentProgress as it is built, so install
        /// progress callbacks reach it. Success leads to FinalEndPage, which carries a
        /// DreamWorkerEngine over the same backup. Error and cancel share a single CancelEndPage.
        /// </summary>
        private WorkflowSequencer BuildInstallFlow(BackupEntry backup) {
            WorkflowSequencer sequencer = new WorkflowSequencer("Install");
            sequencer.Flows.AddRange(new IWorkflowSingleton[] {
                        this.CreateStandardPageFlow(this.HandlePageCreation(new WelcomePage(WorkerActionId.Install, this.InstallerProvider.Package.ProductName))),
                        this.CreateStandardPageFlow(this.HandlePageCreation(new InstallationVersionOverwrite(this.InstallerProvider))),
                        this.CreateStandardPageFlow(this.HandlePageCreation(new InstallationModePage(this.InstallerProvider))),
                        this.CreateStandardPageFlow(this.HandlePageCreation(new InstallationComponentsSelectPage(this.InstallerProvider))),
                        this.CreateStandardPageFlow(this.HandlePageCreation(new InstallationDirSelect(this.InstallerProvider))),
                        this.CreateStandardPageFlow(this.HandlePageCreation(new InstallationReady(this.InstallerProvider, WorkerActionId.Install))),
                        this.CreateStandardPageFlow(this.HandlePageCreation(this.CurrentProgress = new Install_ProgressPage(this, backup, SchemaMode.Install)))});
            sequencer.SuccessHandler = this.CreateStandardPageFlow(this.HandlePageCreation(new FinalEndPage(new DreamWorkerEngine(this.InstallerProvider, backup), this.InstallerProvider.Package.ProductName, this.InstallerForm)));
            sequencer.ErrorHandler = sequencer.CancelHandler = this.CreateStandardPageFlow(this.HandlePageCreation(new CancelEndPage(this.InstallerProvider.Package.ProductName, this.InstallerForm)));
            return sequencer;
        }
        
        /// <summary>
        /// Wraps one page in a single-page sequence keyed by the page's Id.
        /// </summary>
        private IWorkflowSingleton CreateStandardPageFlow(IWizardPage page) {
            return new WorkflowBasicPageSequence(this.InstallerForm, page, page.Id);
        }
        
        /// <summary>
        /// Raises OnAddWizardPage for each page before it is wrapped. It returns the same page so
        /// that the calls can be nested inline.
        /// </summary>
        private IWizardPage HandlePageCreation(IWizardPage Page) {
            this.InstallerProvider.InstallerEventsObjects.OnExtendedEvent(InstallerHandler_ExtendedEvent.OnAddWizardPage, Page);
            return Page;
        }
        
        /// <summary>
        /// Reuses the backup recorded at install time when one exists. Otherwise it creates a new
        /// one. The flow is then built and run the same way as in Install.
        /// </summary>
        public override void Uninstall() {
            BackupEntry backup = null;
            bool installBackup = LocalProductIndexEntry.BackupExists(this.Package.ProductGuid);
            if (installBackup) {
                backup = BackupsManager.Entry(LocalProductIndexEntry.GetBackupForPackage(this.Package.ProductGuid), true, DatabasesManager.Manager);
            }
            else {
                backup = BackupsManager.CreateEntry(DatabasesManager.Manager);
            }
            this.InstallerForm.GuiPagesSequencer.Flows.Clear();
            this.InstallerProvider.InstallerEventsObjects.OnExtendedEvent(InstallerHandler_ExtendedEvent.BuildUIFlow, this.InstallerForm, SchemaMode.Delete);
            WorkflowSequencer flow = this.BuildUnInstallFlow(backup);
            this.InstallerForm.GuiPagesSequencer.Flows.Add(flow);
            this.InstallerProvider.InstallerEventsObjects.OnExtendedEvent(InstallerHandler_ExtendedEvent.AfterBuildUIFlow, this.InstallerForm, flow);
            this.InstallerForm.Show();
            WizardPageResult wizardResult = this.InstallerForm.DoWizard();
            this.InstallerForm.Hide();
            // The backup is deleted after a plain uninstall, but the install-time one is kept after
            // a cancelled wizard, and any one after a configuration change, because the product is
            // still installed.
            if (!this.wasConfigurationMode && (wizardResult != WizardPageResult.Cancel || !installBackup)) {
                try {
                    backup.Delete();
                }
                catch (Exception ex) {
                    this.CannotDeleteBackupRecord(ex);
                }
            }
            else {
                backup.Commit();
                backup.Close();
            }
        }
        
        /// <summary>
        /// Welcome and mode selection are followed by a conditional branch: uninstall (ready page,
        /// then progress) or modify (component selection, ready page, confirmation, then
        /// configuration progress). Both progress pages exist from the start. A step placed just
        /// before each one assigns CurrentProgress, so only the branch that actually runs receives
        /// progress callbacks.
        /// </summary>
        private WorkflowSequencer BuildUnInstallFlow(BackupEntry backup) {
            // Reset on every build so that a modify in a previous run does not make a later plain
            // uninstall keep its backup.
            this.wasConfigurationMode = false;
            WorkflowSequencer sequencer = new WorkflowSequencer("UnInstall");
            sequencer.Flows.AddRange(new IWorkflowSingleton[] {
                        this.CreateStandardPageFlow(this.HandlePageCreation(new WelcomePage(WorkerActionId.Uninstall, this.InstallerProvider.Package.ProductName))),
                        this.CreateStandardPageFlow(this.HandlePageCreation(new UninstallerModePage(this.InstallerProvider)))});
            Install_ProgressPage uninstall_page = new Install_ProgressPage(this, backup, SchemaMode.Delete);
            Config_Progress configure_page = new Config_Progress(this, backup, SchemaMode.Repair);
            WorkflowSequencer uninstall_ = new WorkflowSequencer("Uninstall Effective");
            uninstall_.Flows.AddRange(new IWorkflowSingleton[] {this.CreateStandardPageFlow(this.HandlePageCreation(new InstallationReady(this.installerProvider, WorkerActionId.Uninstall))),
                        new WorkflowSingleMethod("Create CurrentProgress Uninstall", delegate (WizardPageResult lastWay) {
                                this.CurrentProgress = uninstall_page;
                                return WizardPageResult.GoNext;
                            }),
                        this.CreateStandardPageFlow(this.HandlePageCreation(uninstall_page))});
            WorkflowSequencer modify_ = new WorkflowSequencer("Configure Product");
            modify_.Flows.AddRange(new IWorkflowSingleton[] {
                        this.CreateStandardPageFlow(this.HandlePageCreation(new UnInstallationComponentsSelectPage(this.InstallerProvider))),
                        this.CreateStandardPageFlow(this.HandlePageCreation(new InstallationReady(this.installerProvider, WorkerActionId.Custom))),
                        new WorkflowSingleMethod("Confirm Configure", delegate (WizardPageResult lastWay) {
                                // Asks for confirmation, because a configuration change cannot be
                                // cancelled once it starts. Answering No returns GoBack instead of
                                // advancing to the configuration progress.
                                if ((MessageBox.Show(this.GlobalizationService.GetString("Modify_CannotCancel_Warning"), GlobalizationService.Warning, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)) {
                                    return WizardPageResult.GoNext;
                                }
                                return WizardPageResult.GoBack;
                            }),
                        new WorkflowSingleMethod("Create CurrentProgress Configure", delegate (WizardPageResult lastWay) {
                                this.wasConfigurationMode = true;
                                this.CurrentProgress = configure_page;
                                return WizardPageResult.GoNext;
                            }),
                        this.CreateStandardPageFlow(this.HandlePageCreation(configure_page))});
            // Yields true only when the UninstallMode context property exists and equals Modify. A
            // missing property yields false. A stored value of another type fails the unboxing
            // cast. modify_ is passed first and uninstall_ second.
            WorkflowConditionnalChoice modeChoice = new WorkflowConditionnalChoice(delegate {
                        object uninstallMode;
                        if ((this.InstallerProvider.GetContextProperty("UninstallMode", out uninstallMode) == false)) {
                            return false;
                        }
                        return ((WizardUninstallationMode)(uninstallMode) == WizardUninstallationMode.Modify);
                    }, modify_, uninstall_);
            sequencer.Flows.Add(modeChoice);
            sequencer.SuccessHandler = this.CreateStandardPageFlow(this.HandlePageCreation(new FinalEndPage(new DreamWorkerEngine(this.InstallerProvider, backup), this.InstallerProvider.Package.ProductName, this.InstallerForm)));
            sequencer.ErrorHandler = sequencer.CancelHandler = this.CreateStandardPageFlow(this.HandlePageCreation(new CancelEndPage(this.InstallerProvider.Package.ProductName, this.InstallerForm)));
            return sequencer;
        }
        
        /// <summary>
        /// Shows only the caption and text. The exception is not displayed.
        /// </summary>
        public override void OnReportError(string MessageCaption, string MessageText, Exception ex) {
            MessageBox.Show(MessageText, MessageCaption, MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
        
        public override void OnEnterStep(string MessageCaption, string MessageDescription, int Index, int MaxIndex) {
            // Arguments are forwarded with MaxIndex before Index, the reverse of this method's
            // parameter order.
            this.CurrentProgress.SetAsyncProgressInfo(MessageCaption, MessageDescription, MaxIndex, Index);
        }
        
        public override void OnLeaveStep(int Index, int MaxIndex) {
            // Sends null caption and description together with the current indices.
            this.CurrentProgress.SetAsyncProgressInfo(null, null, MaxIndex, Index);
        }
        
        public override void OnMoveIndex(int Index, int MaxIndex) {
            this.CurrentProgress.SetAsyncProgressInfo(null, null, MaxIndex, Index);
        }
        
        /// <summary>
        /// Reads the indices back from the current progress page, so it needs CurrentProgress to be
        /// set.
        /// </summary>
        public override void GetCurrentIndex(out int Index, out int MaxIndex) {
            this.CurrentProgress.GetAsyncProgressInfo(out Index, out MaxIndex);
        }
        
        public override bool Cancelled {
            get {
                return this.cancelled;
            }
        }
        
        public virtual void SetCancelled() {
            this.cancelled = true;
        }
        
        /// <summary>
        /// Entry point for a runtime reload. It builds a bootstrapper from the installed product
        /// and, for Delete mode only, selects a language, loads it into the form and runs
        /// Uninstall. Any other mode shows an error box. Any exception, including
        /// ProductNotFoundException from the constructor, is traced and shown instead of being
        /// thrown.
        /// </summary>
        private static void ReloadRuntimeInit(SchemaMode mode, Guid product_guid, string[] args) {
            try {
                StandardBootstrapper bootstrapper = new StandardBootstrapper(product_guid);
                switch (mode) {
                    case SchemaMode.Delete:
                        bootstrapper.PrepareInstallForGlobalization_Select();
                        bootstrapper.PrepareInstallForGlobalization_Init();
                        bootstrapper.Uninstall();
                        break;
                    default:
                        MessageBox.Show(string.Format("Mode de package non supporté : {0}", mode), "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        break;
                }
            }
            catch (Exception ex) {
                Utils.TraceException(ex, true);
                MessageBox.Show(string.Format("Une érreur est survenue. Arret du programme.\n{0}", ex), "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }
        
        /// <summary>
        /// Verdict from comparing the installed version with the package version. StartInstaller
        /// blocks Installed_SuperiorVersion, and blocks Installed_InferiorVersion unless the
        /// package allows overwriting.
        /// </summary>
        protected enum AlreadyInstalledOptions {
            
            NotInstalled = 0,
            
            Installed_SameVersion = 1,
            
            Installed_SuperiorVersion = 2,
            
            Installed_InferiorVersion = 3,
        }
    }
}
