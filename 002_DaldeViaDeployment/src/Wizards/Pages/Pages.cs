/*
 * Three installer wizard pages built on BaseWizardPage, each laid out in its own
 * InitializeComponent and relabelled through LoadLanguage. WelcomePage picks its title from the
 * WorkerActionId passed to it and disables going back. InstallationVersionOverwrite is shown only
 * when the installer provider's context carries a true VERSION_OVERWRITE flag, and it cancels
 * unless its checkbox is ticked. InstallationDirSelect keeps the provider's TargetDir and its text
 * box in step, then on Next normalizes the path, checks free space and test-creates the folder.
 * RequiredSpace stays -1 until ComputeSpaceRequirements is called, so that call has to come before
 * CanShow or StartPage can use a real figure.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.IO;
using InfoBox;
using DaldeVia.Deployment.Driver.Native;
using DaldeVia.Windows.Themes.Gui;
using DaldeVia.Data;
using DaldeVia.Deployment.Installers;
using DaldeVia.Deployment.Installers.DreamWorker;
using DaldeVia.Deployment.Helpers;

namespace DaldeVia.Deployment.Wizards.Pages
{
    public class WelcomePage : BaseWizardPage
    {
        /// <summary>
        /// Set once by the constructor and read by Mode and LoadLanguage.
        /// </summary>
        private WorkerActionId mode;
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SetupPicture = new System.Windows.Forms.PictureBox();
            this.SetupTitle = new System.Windows.Forms.Panel();
            this.SetupTitleLabel = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.SetupPicture)).BeginInit();
            this.SetupTitle.SuspendLayout();
            this.SuspendLayout();
            // 
            // SetupPicture
            // 
            this.SetupPicture.Dock = System.Windows.Forms.DockStyle.Fill;
            this.SetupPicture.Image = global::DaldeVia.Deployment.Properties.Resources.ecran1;
            this.SetupPicture.Location = new System.Drawing.Point(0, 0);
            this.SetupPicture.Name = "SetupPicture";
            this.SetupPicture.Size = new System.Drawing.Size(488, 250);
            this.SetupPicture.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.SetupPicture.TabIndex = 0;
            this.SetupPicture.TabStop = false;
            // 
            // SetupTitle
            // 
            this.SetupTitle.Controls.Add(this.SetupTitleLabel);
            this.SetupTitle.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.SetupTitle.Location = new System.Drawing.Point(0, 250);
            this.SetupTitle.Name = "SetupTitle";
            this.SetupTitle.Size = new System.Drawing.Size(488, 33);
            this.SetupTitle.TabIndex = 1;
            // 
            // SetupTitleLabel
            // 
            this.SetupTitleLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.SetupTitleLabel.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.SetupTitleLabel.ForeColor = System.Drawing.Color.Gray;
            this.SetupTitleLabel.Location = new System.Drawing.Point(0, 0);
            this.SetupTitleLabel.Name = "SetupTitleLabel";
            this.SetupTitleLabel.Size = new System.Drawing.Size(488, 33);
            this.SetupTitleLabel.TabIndex = 0;
            this.SetupTitleLabel.Text = "Assistant d\'installation DaldeVia";
            this.SetupTitleLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // WelcomePage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.SetupPicture);
            this.Controls.Add(this.SetupTitle);
            this.Name = "WelcomePage";
            ((System.ComponentModel.ISupportInitialize)(this.SetupPicture)).EndInit();
            this.SetupTitle.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #region Contrôles

        public System.Windows.Forms.Label SetupTitleLabel;
        public System.Windows.Forms.PictureBox SetupPicture;
        public System.Windows.Forms.Panel SetupTitle;
        #endregion

        public virtual WorkerActionId Mode
        {
            get { return mode; }
        }

        private System.ComponentModel.IContainer components = null;

        public WelcomePage(WorkerActionId mode, string productName)
            :base(productName)
        {
            // The mode is stored before the controls are built; the designer title stays on screen
            // until LoadLanguage replaces it.
            this.mode = mode;
            InitializeComponent();
        }

        /// <summary>
        /// Always false, so the wizard cannot go back from this page.
        /// </summary>
        public override bool CanBack
        {
            get
            {
                return false;
            }
        }

        public override void LoadLanguage(InstallerGlobalizationService g_svc)
        {
            base.LoadLanguage(g_svc);

            // There is no default branch, so any other WorkerActionId value leaves the label's
            // earlier text in place.
            switch (mode)
            {
                case WorkerActionId.Install:
                    // The product name fills the format arguments of the localized string, e.g.
                    // the install message with PackageProductName in its placeholder.
                    SetupTitleLabel.Text = g_svc.GetStringFmt("Welcome_Install", false, this.PackageProductName);
                    break;
                case WorkerActionId.Uninstall:
                    SetupTitleLabel.Text = g_svc.GetStringFmt("Welcome_Delete", false, this.PackageProductName);
                    break;
                case WorkerActionId.Update:
                    SetupTitleLabel.Text = g_svc.GetStringFmt("Welcome_Update", false, this.PackageProductName);
                    break;
           }
        }
    }

    public class InstallationVersionOverwrite : BaseWizardPage
    {
        #region Champs, contrôles

        /// <summary>
        /// The provider whose Package supplies the product name and whose ContextProperties decide
        /// whether this page is shown.
        /// </summary>
        private PackageInstallerProvider installerProvider;

        private System.ComponentModel.IContainer components = null;

        public System.Windows.Forms.Label VersionOverwriteLb;

        public System.Windows.Forms.Label VersionOverwriteSubLb;

        public System.Windows.Forms.CheckBox AutomaticUpdateBox;
        #endregion

        public virtual PackageInstallerProvider InstallerProvider
        {
            get { return installerProvider; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:InstallationVersionOverwrite"/> class.
        /// </summary>
        public InstallationVersionOverwrite(PackageInstallerProvider installerProvider)
            : base(installerProvider.Package.ProductName)
        {
            this.installerProvider = installerProvider;
            ArgumentsHelper.CheckNullArg(installerProvider, "installerProvider");

            InitializeComponent();

            // The designer text has a {0} placeholder, so the product name shows before any
            // language is loaded; LoadLanguage later overwrites the whole text.
            VersionOverwriteLb.Text = String.Format(VersionOverwriteLb.Text, this.PackageProductName);
        }

        public override void LoadLanguage(InstallerGlobalizationService g_svc)
        {
            base.LoadLanguage(g_svc);

            VersionOverwriteLb.Text = g_svc.GetStringFmt("InstallationOverwrite_MainTitle", false, PackageProductName);
            VersionOverwriteSubLb.Text = g_svc.GetString("InstallationOverwrite_SubTitle");
            AutomaticUpdateBox.Text = g_svc.GetString("InstallationOverwrite_DeleteOldVersion");
        }

        public override bool CanShow
        {
            get
            {
                // A missing VERSION_OVERWRITE key hides the page. A present key is cast to bool,
                // so a non-bool value throws InvalidCastException instead of returning false.
                if(!base.CanShow)
                    return false;
                else
                    return InstallerProvider.ContextProperties.ContainsKey("VERSION_OVERWRITE") &&
                        (bool)InstallerProvider.ContextProperties["VERSION_OVERWRITE"];
            }
        }

        public override bool AcceptNext()
        {
            // Only a ticked box lets the wizard advance. Otherwise AcceptCancel is called and
            // false is returned, which matches the sub-label saying the installation is cancelled.
            if (AutomaticUpdateBox.Checked)
                return base.AcceptNext();
            else
            {
                AcceptCancel();
                return false;
            }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Code généré par le Concepteur de composant

        /// <summary> 
        /// Méthode requise pour la prise en charge du Concepteur - ne modifiez pas 
        /// le contenu de cette méthode avec l'éditeur de code.
        /// </summary>
        private void InitializeComponent()
        {
            this.VersionOverwriteLb = new System.Windows.Forms.Label();
            this.VersionOverwriteSubLb = new System.Windows.Forms.Label();
            this.AutomaticUpdateBox = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // VersionOverwriteLb
            // 
            this.VersionOverwriteLb.BackColor = System.Drawing.Color.Transparent;
            this.VersionOverwriteLb.Dock = System.Windows.Forms.DockStyle.Top;
            this.VersionOverwriteLb.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.VersionOverwriteLb.Location = new System.Drawing.Point(0, 0);
            this.VersionOverwriteLb.Name = "VersionOverwriteLb";
            this.VersionOverwriteLb.Size = new System.Drawing.Size(488, 55);
            this.VersionOverwriteLb.TabIndex = 6;
            this.VersionOverwriteLb.Text = "Une version plus ancienne de {0} est déjà installée.\r\nVoulez-vous que l\'installeu" +
                "r la désinstalle automatiquement avant \r\nd\'installer la version plus récente ?";
            this.VersionOverwriteLb.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // VersionOverwriteSubLb
            // 
            this.VersionOverwriteSubLb.BackColor = System.Drawing.Color.Transparent;
            this.VersionOverwriteSubLb.Dock = System.Windows.Forms.DockStyle.Top;
            this.VersionOverwriteSubLb.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.VersionOverwriteSubLb.Location = new System.Drawing.Point(0, 55);
            this.VersionOverwriteSubLb.Name = "VersionOverwriteSubLb";
            this.VersionOverwriteSubLb.Size = new System.Drawing.Size(488, 16);
            this.VersionOverwriteSubLb.TabIndex = 7;
            this.VersionOverwriteSubLb.Text = "( Si vous ne le voulez pas, l\'installation sera annulée )";
            this.VersionOverwriteSubLb.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // AutomaticUpdateBox
            // 
            this.AutomaticUpdateBox.AutoSize = true;
            this.AutomaticUpdateBox.BackColor = System.Drawing.Color.Transparent;
            this.AutomaticUpdateBox.Location = new System.Drawing.Point(67, 123);
            this.AutomaticUpdateBox.Name = "AutomaticUpdateBox";
            this.AutomaticUpdateBox.Size = new System.Drawing.Size(252, 17);
            this.AutomaticUpdateBox.TabIndex = 8;
            this.AutomaticUpdateBox.Text = "Désinstaller automatiquement l\'ancienne version";
            this.AutomaticUpdateBox.UseVisualStyleBackColor = false;
            // 
            // InstallationVersionOverwrite
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.AutomaticUpdateBox);
            this.Controls.Add(this.VersionOverwriteSubLb);
            this.Controls.Add(this.VersionOverwriteLb);
            this.Name = "InstallationVersionOverwrite";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }

    public class InstallationDirSelect : BaseWizardPage
    {
        #region Contrôles

        public System.Windows.Forms.Label DirCaptionLb;


        public ThemedButton BrowseBtn;

        public System.Windows.Forms.FolderBrowserDialog FolderBrowseDlg;

        public System.Windows.Forms.Panel DirShowPanel;

        public System.Windows.Forms.Label RequiredSpaceLb;

        public System.Windows.Forms.Label AvailableDiskSpaceLb;

        public System.Windows.Forms.TextBox DirEditBox;
        #endregion

        #region Champs

        /// <summary>
        /// Shared by every member of the page: TargetDir is read and written by the text box,
        /// browse button, paint handler and AcceptNext.
        /// </summary>
        private PackageInstallerProvider installerProvider = null;
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.DirCaptionLb = new System.Windows.Forms.Label();
            this.BrowseBtn = new DaldeVia.Windows.Themes.Gui.ThemedButton();
            this.FolderBrowseDlg = new System.Windows.Forms.FolderBrowserDialog();
            this.DirShowPanel = new System.Windows.Forms.Panel();
            this.DirEditBox = new System.Windows.Forms.TextBox();
            this.RequiredSpaceLb = new System.Windows.Forms.Label();
            this.AvailableDiskSpaceLb = new System.Windows.Forms.Label();
            this.DirShowPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // DirCaptionLb
            // 
            this.DirCaptionLb.Dock = System.Windows.Forms.DockStyle.Top;
            this.DirCaptionLb.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.DirCaptionLb.Location = new System.Drawing.Point(0, 0);
            this.DirCaptionLb.Name = "DirCaptionLb";
            this.DirCaptionLb.Size = new System.Drawing.Size(488, 56);
            this.DirCaptionLb.TabIndex = 5;
            this.DirCaptionLb.Text = "Sélection d\'un dossier d\'installation";
            this.DirCaptionLb.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // BrowseBtn
            // 
            this.BrowseBtn.AutoSizeImage = true;
            this.BrowseBtn.ForceThemeColors = true;
            this.BrowseBtn.Location = new System.Drawing.Point(3, 137);
            this.BrowseBtn.Name = "BrowseBtn";
            this.BrowseBtn.OuterBorderColor = System.Drawing.Color.Black;
            this.BrowseBtn.ShowAsDefaultButton = false;
            this.BrowseBtn.Size = new System.Drawing.Size(76, 24);
            this.BrowseBtn.TabIndex = 7;
            this.BrowseBtn.Text = "Parcourir";
            this.BrowseBtn.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.BrowseBtn.Click += new System.EventHandler(this.BrowseBtn_Click);
            // 
            // DirShowPanel
            // 
            this.DirShowPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.DirShowPanel.BackColor = System.Drawing.Color.White;
            this.DirShowPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.DirShowPanel.Controls.Add(this.DirEditBox);
            this.DirShowPanel.Location = new System.Drawing.Point(3, 113);
            this.DirShowPanel.Name = "DirShowPanel";
            this.DirShowPanel.Size = new System.Drawing.Size(482, 18);
            this.DirShowPanel.TabIndex = 9;
            this.DirShowPanel.Paint += new System.Windows.Forms.PaintEventHandler(this.DirShowPanel_Paint);
            // 
            // DirEditBox
            // 
            this.DirEditBox.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.Suggest;
            this.DirEditBox.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.FileSystemDirectories;
            this.DirEditBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.DirEditBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.DirEditBox.Location = new System.Drawing.Point(0, 0);
            this.DirEditBox.Name = "DirEditBox";
            this.DirEditBox.Size = new System.Drawing.Size(480, 13);
            this.DirEditBox.TabIndex = 0;
            this.DirEditBox.TextChanged += new System.EventHandler(this.DirEditBox_TextChanged);
            // 
            // RequiredSpaceLb
            // 
            this.RequiredSpaceLb.BackColor = System.Drawing.Color.Transparent;
            this.RequiredSpaceLb.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.RequiredSpaceLb.Location = new System.Drawing.Point(3, 178);
            this.RequiredSpaceLb.Name = "RequiredSpaceLb";
            this.RequiredSpaceLb.Size = new System.Drawing.Size(482, 16);
            this.RequiredSpaceLb.TabIndex = 10;
            this.RequiredSpaceLb.Text = "size required";
            // 
            // AvailableDiskSpaceLb
            // 
            this.AvailableDiskSpaceLb.BackColor = System.Drawing.Color.Transparent;
            this.AvailableDiskSpaceLb.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.AvailableDiskSpaceLb.Location = new System.Drawing.Point(3, 194);
            this.AvailableDiskSpaceLb.Name = "AvailableDiskSpaceLb";
            this.AvailableDiskSpaceLb.Size = new System.Drawing.Size(482, 16);
            this.AvailableDiskSpaceLb.TabIndex = 11;
            this.AvailableDiskSpaceLb.Text = "size disp";
            // 
            // InstallationDirSelect
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.AvailableDiskSpaceLb);
            this.Controls.Add(this.RequiredSpaceLb);
            this.Controls.Add(this.DirShowPanel);
            this.Controls.Add(this.BrowseBtn);
            this.Controls.Add(this.DirCaptionLb);
            this.Name = "InstallationDirSelect";
            this.DirShowPanel.ResumeLayout(false);
            this.DirShowPanel.PerformLayout();
            this.ResumeLayout(false);
        }

        public virtual PackageInstallerProvider InstallerProvider
        {
            get { return installerProvider; }
        }

        private System.ComponentModel.IContainer components = null;

        protected StringFormat dirShowFormat = new StringFormat();

        /// <summary>
        /// -1 means not computed yet; ComputeSpaceRequirements replaces it with the provider's
        /// calculated size.
        /// </summary>
        private long requiredSpace = -1;

        public InstallationDirSelect(PackageInstallerProvider installerProvider)
            :base(installerProvider.Package.ProductName)
        {
            this.installerProvider = installerProvider;
            ArgumentsHelper.CheckNullArg(installerProvider, "installerProvider");

            InitializeComponent();

            // Near-aligned, vertically centred, single-line text trimmed with a path-style
            // ellipsis.
            dirShowFormat.Alignment = StringAlignment.Near;
            dirShowFormat.LineAlignment = StringAlignment.Center;
            dirShowFormat.Trimming = StringTrimming.EllipsisPath;
            dirShowFormat.FormatFlags = StringFormatFlags.NoWrap;
        }

        public override void LoadLanguage(InstallerGlobalizationService g_svc)
        {
            base.LoadLanguage(g_svc);
            DirCaptionLb.Text = g_svc.GetString("DirSelect_Title");
            BrowseBtn.Text = g_svc.GetString("DirSelect_Browse");
        }

        public override bool CanShow
        {
            get
            {
                object val;
                // The page is forced on in Custom install mode or when disk space is short. With
                // RequiredSpace still -1 the space test can never be true, because AvailableSpace
                // is at least -1. If AvailableSpace fails and returns -1 while 500 is required, -1
                // < 500 shows the page.
                bool showPage =
                    (installerProvider.GetContextProperty("InstallMode", out val) && (WizardInstallationMode)val == WizardInstallationMode.Custom) ||
                    (PlatformProvider_Loader.CurrentProvider.SupportDiskSpaceCalculation && AvailableSpace < RequiredSpace);

                // The trailing true is the default handed to SafeGetValue for the
                // CanModifyTargetPath restriction; a false value hides the page even when space is
                // short.
                bool canModifyTargetDir = DatabaseUtils.SafeGetValue<bool>(installerProvider.Package.AdditionnalsEntry.Child("Restrictions")["CanModifyTargetPath"], true);

                return showPage && canModifyTargetDir;
            }
        }

        public override bool AcceptNext()
        {
            // On remplace les % par leur répertoire de substitution.
            try
            {
                // Per the original comment, % tokens are replaced by their directories. Any
                // exception is swallowed and the unnormalized TargetDir is kept. Writing the text
                // box raises TextChanged, which copies the text back into TargetDir.
                this.InstallerProvider.TargetDir = DSPathParser.NormalizePath(this.InstallerProvider.TargetDir, true);
                this.DirEditBox.Text = this.InstallerProvider.TargetDir;
            }
            catch
            {
            }
            
            // Vérifier la taille de l'espace disponible
            long availableSpace = 0;
            // When the platform cannot compute disk space, availableSpace stays 0 and both space
            // checks below are skipped.
            if( PlatformProvider_Loader.CurrentProvider.SupportDiskSpaceCalculation )
            {
                availableSpace = this.AvailableSpace;
                // -1 is the value AvailableSpace returns when GetDiskFreeSpace throws, so it is
                // reported as an invalid directory. The message is both traced and shown to the
                // user.
                if (availableSpace < 0)
                {
                    string msg = InstallerProvider.GlobalizationService.GetStringFmt("DirSelect_InvalidDir", false, InstallerProvider.TargetDir);
                    Utils.TraceMessageBox(msg, MessageBoxIcon.Warning);
                    InfoBox.InformationBox.Show(msg, InstallerProvider.GlobalizationService.Warning, InformationBoxButtons.OK, InformationBoxIcon.Shield);
                    return false;
                }
            }

            // Vérifier si le dossier d'installation existe
            if (!Directory.Exists(InstallerProvider.TargetDir))
            {
                try
                {
                    // The list of missing directories is taken before Create, so it names the
                    // folders this page is about to create.
                    List<string> toDelete = Utils.GetNonExistantDirectories(InstallerProvider.TargetDir);

                    DirectoryInfo info = new DirectoryInfo(InstallerProvider.TargetDir);
                    info.Create();

                    // Each created directory is removed again, so only the ability to create the
                    // path is tested. Directory.Delete fails on a non-empty directory and that
                    // failure is ignored, so whether everything is removed depends on the order of
                    // the returned list.
                    for (int i = 0; i < toDelete.Count; i++)
                    {
                        try
                        {
                            Directory.Delete(toDelete[i]);
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure from listing or creating lands here, and the message includes
                    // the exception text.
                    string msg = InstallerProvider.GlobalizationService.GetStringFmt("DirSelect_CannotCreateTarget", false, InstallerProvider.TargetDir, ex.Message);
                    Utils.TraceMessageBox(msg, MessageBoxIcon.Warning);
                    InfoBox.InformationBox.Show(msg, InstallerProvider.GlobalizationService.Warning, InformationBoxButtons.OK, InformationBoxIcon.Shield);
                    return false;
                }
            }

            // Vérifier si le dossier a assez d'espace
            if (PlatformProvider_Loader.CurrentProvider.SupportDiskSpaceCalculation)
            {
                // Uses the figure captured before creation. For example, 1,500,000 bytes free
                // against 2,000,000 required rejects the page.
                if (availableSpace < RequiredSpace)
                {
                    string msg = InstallerProvider.GlobalizationService.GetStringFmt("DirSelect_DriveToShort", false, InstallerProvider.TargetDir);
                    Utils.TraceMessageBox(msg, MessageBoxIcon.Warning);
                    InfoBox.InformationBox.Show(msg, InstallerProvider.GlobalizationService.Warning, InformationBoxButtons.OK, InformationBoxIcon.Shield);
                    return false;
                }

                return base.AcceptNext();
            }

        // Reached only when disk space is not computed; both paths finish with base.AcceptNext.
        return base.AcceptNext();
        }

        public virtual void ComputeSpaceRequirements()
        {
            requiredSpace = InstallerProvider.CalculateRequiredSpace();
        }

        public virtual long RequiredSpace
        {
            get { return requiredSpace; }
        }

        /// <summary>
        /// Not cached: every read queries the platform provider for TargetDir's drive, and any
        /// exception becomes -1.
        /// </summary>
        public virtual long AvailableSpace
        {
            get 
            {
                string testDir = InstallerProvider.TargetDir;

                try
                {
                    return PlatformProvider_Loader.CurrentProvider.GetDiskFreeSpace(testDir);
                }
                catch
                {
                    return -1;
                }
            }
        }

        public override bool StartPage()
        {
            if (!base.StartPage())
                return false;

            // If ComputeSpaceRequirements has not run yet, this formats the -1 sentinel.
            RequiredSpaceLb.Text = InstallerProvider.GlobalizationService.GetStringFmt(
                "DirSelect_SizeRequired",
                false,
                StringIO.GetFormattedSizeText(RequiredSpace));

            UpdateAvailableSpaceLb();

            // Assigning the text raises TextChanged, which writes TargetDir back and refreshes the
            // available-space label.
            DirEditBox.Text = InstallerProvider.TargetDir;
            return true;
        }

        private void UpdateAvailableSpaceLb()
        {
            if (PlatformProvider_Loader.CurrentProvider.SupportDiskSpaceCalculation)
            {
                long freeSpace = AvailableSpace;
                // A value above -1, including 0, is shown as a size. The formatted branch reads
                // AvailableSpace again, so the disk is queried twice.
                AvailableDiskSpaceLb.Text = (freeSpace > -1) ?
                    InstallerProvider.GlobalizationService.GetStringFmt("DirSelect_SizeAvailable", false, StringIO.GetFormattedSizeText(AvailableSpace)) :
                    InstallerProvider.GlobalizationService.GetString("DirSelect_NoSizeAvailable");
            }
            else
            {
                // Blank when free space cannot be computed, matching the skipped checks in
                // AcceptNext.
                AvailableDiskSpaceLb.Text = "";
            }
        }

        #region Implementations listeners Themed*, Gui*

        private void BrowseBtn_Click(object sender, EventArgs e)
        {
            if (FolderBrowseDlg.ShowDialog() == DialogResult.OK)
            {
                // Only an OK result changes TargetDir; the text box is then updated to show it.
                InstallerProvider.TargetDir = FolderBrowseDlg.SelectedPath;
                DirEditBox.Text = InstallerProvider.TargetDir;
            }
        }

        private void DirShowPanel_Paint(object sender, PaintEventArgs e)
        {
            // Each repaint of the panel reloads the text box from TargetDir, so the box shows the
            // provider's value whenever the panel redraws.
            DirEditBox.Text = InstallerProvider.TargetDir;
        }

        private void DirEditBox_TextChanged(object sender, EventArgs e)
        {
            // Every edit, including each keystroke, updates TargetDir and queries the disk again
            // for the label.
            InstallerProvider.TargetDir = DirEditBox.Text;
            UpdateAvailableSpaceLb();
        }
        #endregion
    }
}
