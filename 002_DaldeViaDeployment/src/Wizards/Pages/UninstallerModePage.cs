/*
 * Wizard page that asks how setup should proceed on an installed package: modify, uninstall or
 * repair. The choice is stored in the installer provider's shared context under "UninstallMode".
 * At construction the package's component tree is searched once for a selectable component.
 * StartPage then enables the modify button only if one exists, and seeds Uninstall as the default
 * mode when none is set yet. The page offers no Next button of its own: each mode button records
 * its mode and ends the page.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using DaldeVia.Deployment.Installers;
using DaldeVia.Deployment.Package;
using DaldeVia.Windows.Themes;
using DaldeVia.Windows.Themes.Gui;

namespace DaldeVia.Deployment.Wizards.Pages
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public class UninstallerModePage : BaseWizardPage 
    {
        private PackageInstallerProvider installerProvider;
        public Panel ModeContainer;
        public ThemedButton ModeUninstallButton;
        public ThemedButton ModeModifyButton;
        public Label InstallModeLb;
        public ThemedButton ModeReinstall;
        public virtual InstallationPackage Package
        {
            get { return InstallerProvider.Package; }
        }
        public virtual PackageInstallerProvider InstallerProvider
        {
            get { return installerProvider; }
        }

        public UninstallerModePage(PackageInstallerProvider installerProvider) : base(installerProvider.Package.ProductName)
        {
            this.installerProvider = installerProvider;
            ArgumentsHelper.CheckNullArg(installerProvider, "installerProvider");
            InitializeComponent();
            // Computed once here, so StartPage reuses the cached answer instead of walking the
            // tree each time the page is shown.
            haveSelectableComponents = HaveSelectableComponents(); 

        }

        protected bool haveSelectableComponents = false;


        protected virtual bool HaveSelectableComponents()
        {
            PackageComponent root = this.Package.PackageComponents.FindComponent(this.Package.PackageComponents.RootComponentGuid);
            return HaveSelectableComponents(root);
        }
        /// <summary>
        /// Depth-first search that returns true at the first selectable component. Example: root
        /// not selectable, child A not selectable, A's child B selectable gives true; a tree with
        /// nothing selectable is fully visited and gives false.
        /// </summary>
        private bool HaveSelectableComponents(PackageComponent root)
        {
            if (root.ComponentSelectable)
                return true;
            foreach (Guid guid in root.ChildComponents)
            {
                if (HaveSelectableComponents(this.Package.PackageComponents.FindComponent(guid)))
                    return true;
            }
            return false;
        }

        public override void LoadLanguage(Helpers.InstallerGlobalizationService g_svc)
        {
            base.LoadLanguage(g_svc);
            // These localized strings replace the French default texts set in InitializeComponent.
            InstallModeLb.Text = g_svc.GetString("UninstallMode_Title");
            ModeModifyButton.Text = g_svc.GetString("UninstallMode_Modify");
            ModeUninstallButton.Text = g_svc.GetString("UninstallMode_Delete");
            ModeReinstall.Text = g_svc.GetString("UninstallMode_ReInstall");
        }
        public override bool StartPage()
        {
            object mode;
            // A mode already in the context, for example from an earlier visit to this page, is
            // kept; Uninstall is written only when the key is absent.
            if (!InstallerProvider.GetContextProperty("UninstallMode", out mode))
            {
                InstallerProvider.ContextProperties["UninstallMode"] = WizardUninstallationMode.Uninstall;
            }
            // Modify is pointless when no component can be chosen, so the button is disabled in
            // that case.
            this.ModeModifyButton.Enabled = haveSelectableComponents;
            return base.StartPage();
        }
        public override bool CanNext
        {
            get
            {
                // Always false, so the page can only be left through the three mode buttons, which
                // set PageResult and Finished themselves.
                return false;
            }
        }
        private void ModeContainer_Paint(object sender, PaintEventArgs e)
        {
            CommonThemeManager.DrawBoxControl(sender, e, true);
        }
        private IContainer components = null;

        private void ModeModifyButton_Click(object sender, EventArgs e)
        {
            // The mode is stored before the page is marked finished, so it is already in the
            // context when the wizard moves on.
            InstallerProvider.ContextProperties["UninstallMode"] = WizardUninstallationMode.Modify;
            PageResult = WizardPageResult.GoNext;
            Finished = true;
        }

        private void ModeUninstallButton_Click(object sender, EventArgs e)
        {
            InstallerProvider.ContextProperties["UninstallMode"] = WizardUninstallationMode.Uninstall;
            PageResult = WizardPageResult.GoNext;
            Finished = true; 
        }

        private void ModeReinstall_Click(object sender, EventArgs e)
        {
            InstallerProvider.ContextProperties["UninstallMode"] = WizardUninstallationMode.Repair;
            PageResult = WizardPageResult.GoNext;
            Finished = true; 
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

        #region Code généré par le Concepteur de composants
        /// <summary>
        /// Méthode requise pour la prise en charge du concepteur - ne modifiez pas
        /// le contenu de cette méthode avec l'éditeur de code.
        /// </summary>
        private void InitializeComponent()
        {
            ModeContainer = new System.Windows.Forms.Panel();
            ModeReinstall = new DaldeVia.Windows.Themes.Gui.ThemedButton();
            ModeUninstallButton = new DaldeVia.Windows.Themes.Gui.ThemedButton();
            ModeModifyButton = new DaldeVia.Windows.Themes.Gui.ThemedButton();
            InstallModeLb = new System.Windows.Forms.Label();
            ModeContainer.SuspendLayout();
            SuspendLayout();
            // 
            // ModeContainer
            // 
            ModeContainer.Controls.Add(ModeReinstall);
            ModeContainer.Controls.Add(ModeUninstallButton);
            ModeContainer.Controls.Add(ModeModifyButton);
            ModeContainer.Location = new System.Drawing.Point(119, 47);
            ModeContainer.Name = "ModeContainer";
            ModeContainer.Size = new System.Drawing.Size(254, 215);
            ModeContainer.TabIndex = 9;
            ModeContainer.Paint += new PaintEventHandler(ModeContainer_Paint);
            //
            //ModeReinstall
            //
            ModeReinstall.ForceThemeColors = true;
            ModeReinstall.Location = new System.Drawing.Point(52, 75);
            ModeReinstall.Name = "ModeReinstall";
            ModeReinstall.OuterBorderColor = System.Drawing.Color.Black;
            ModeReinstall.Size = new System.Drawing.Size(145, 57);
            ModeReinstall.TabIndex = 7;
            ModeReinstall.Text = "Réinstaller / Réparer l'application";
            ModeReinstall.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            ModeReinstall.Click += new EventHandler(ModeReinstall_Click);
            // 
            // ModeUninstallButton
            // 
            ModeUninstallButton.ForceThemeColors = true;
            ModeUninstallButton.Location = new System.Drawing.Point(52, 138);
            ModeUninstallButton.Name = "ModeUninstallButton";
            ModeUninstallButton.OuterBorderColor = System.Drawing.Color.Black;
            ModeUninstallButton.Size = new System.Drawing.Size(145, 57);
            ModeUninstallButton.TabIndex = 6;
            ModeUninstallButton.Text = "Désinstaller";
            ModeUninstallButton.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            ModeUninstallButton.Click += new EventHandler(ModeUninstallButton_Click);
            // 
            // ModeModifyButton
            // 
            ModeModifyButton.ForceThemeColors = true;
            ModeModifyButton.Location = new System.Drawing.Point(52, 12);
            ModeModifyButton.Name = "ModeModifyButton";
            ModeModifyButton.OuterBorderColor = System.Drawing.Color.Black;
            ModeModifyButton.Size = new System.Drawing.Size(145, 57);
            ModeModifyButton.TabIndex = 5;
            ModeModifyButton.Text = "Modifier l'installation";
            ModeModifyButton.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            ModeModifyButton.Click += new EventHandler(ModeModifyButton_Click);
            // 
            // InstallModeLb
            // 
            InstallModeLb.Dock = System.Windows.Forms.DockStyle.Top;
            InstallModeLb.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            InstallModeLb.Location = new System.Drawing.Point(0, 0);
            InstallModeLb.Name = "InstallModeLb";
            InstallModeLb.Size = new System.Drawing.Size(488, 56);
            InstallModeLb.TabIndex = 8;
            InstallModeLb.Text = "Mode à utiliser pour l\'assistant de configuration";
            InstallModeLb.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // UninstallerModePage
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            Controls.Add(ModeContainer);
            Controls.Add(InstallModeLb);
            Name = "UninstallerModePage";
            ModeContainer.ResumeLayout(false);
            ResumeLayout(false);

        }
        #endregion
 
    }
}
