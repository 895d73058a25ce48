/*
 * Wizard page that asks the user to pick a standard or a custom installation and stores the choice
 * under "InstallMode" in the installer provider's context properties. The page is shown only while
 * that key is missing, so once a mode is stored it is skipped on later passes. Either button
 * stores its mode and ends the page with GoNext, while the plain Next path stores the standard
 * mode. LoadLanguage swaps the fixed designer texts for localized strings.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Text;
using System.Windows.Forms;
using DaldeVia.Deployment.Package;
using DaldeVia.Windows.Themes;
using DaldeVia.Deployment.Wizards.Pages;
using DaldeVia.Deployment.Wizards.Workflow;
using DaldeVia.Deployment.Installers;
using DaldeVia.Deployment.Helpers;
using DaldeVia.Windows.Themes.Gui;

namespace DaldeVia.Deployment.Wizards.Pages
{
    public class InstallationModePage : BaseWizardPage
    {
        public ThemedButton ModeStdButton;
        public Label InstallModeLb;
        public ThemedButton ModeCustomButton;
        public Panel ModeContainer;
        private IContainer components = null;

        /// <summary>
        /// Shared with the rest of the wizard; its context properties carry the chosen mode to
        /// later steps.
        /// </summary>
        private PackageInstallerProvider installerProvider;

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
            this.ModeStdButton = new DaldeVia.Windows.Themes.Gui.ThemedButton();
            this.InstallModeLb = new System.Windows.Forms.Label();
            this.ModeCustomButton = new DaldeVia.Windows.Themes.Gui.ThemedButton();
            this.ModeContainer = new System.Windows.Forms.Panel();
            this.ModeContainer.SuspendLayout();
            this.SuspendLayout();
            // 
            // ModeStdButton
            // 
            this.ModeStdButton.BackColor = System.Drawing.Color.FromArgb(0, 223, 223, 223);
            this.ModeStdButton.DialogResult = System.Windows.Forms.DialogResult.None;
            this.ModeStdButton.FlatAppearance.BorderSize = 0;
            this.ModeStdButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.ModeStdButton.Location = new System.Drawing.Point(52, 16);
            this.ModeStdButton.Name = "ModeStdButton";
            this.ModeStdButton.Size = new System.Drawing.Size(145, 57);
            this.ModeStdButton.TabIndex = 5;
            this.ModeStdButton.Text = "Installation standard";
            this.ModeStdButton.UseVisualStyleBackColor = false;
            this.ModeStdButton.Click += new System.EventHandler(this.ModeStdButton_Click);
            // 
            // InstallModeLb
            // 
            this.InstallModeLb.Dock = System.Windows.Forms.DockStyle.Top;
            this.InstallModeLb.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.InstallModeLb.Location = new System.Drawing.Point(0, 0);
            this.InstallModeLb.Name = "InstallModeLb";
            this.InstallModeLb.Size = new System.Drawing.Size(488, 56);
            this.InstallModeLb.TabIndex = 4;
            this.InstallModeLb.Text = "Mode à utiliser pour l\'assistant d\'installation";
            this.InstallModeLb.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // ModeCustomButton
            // 
            this.ModeCustomButton.BackColor = System.Drawing.Color.FromArgb(0, 223, 223, 223);
            this.ModeCustomButton.DialogResult = System.Windows.Forms.DialogResult.None;
            this.ModeCustomButton.FlatAppearance.BorderSize = 0;
            this.ModeCustomButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.ModeCustomButton.Location = new System.Drawing.Point(52, 115);
            this.ModeCustomButton.Name = "ModeCustomButton";
            this.ModeCustomButton.Size = new System.Drawing.Size(145, 57);
            this.ModeCustomButton.TabIndex = 6;
            this.ModeCustomButton.Text = "Installation personnalisée";
            this.ModeCustomButton.UseVisualStyleBackColor = false;
            this.ModeCustomButton.Click += new System.EventHandler(this.ModeCustomButton_Click);
            // 
            // ModeContainer
            // 
            this.ModeContainer.Controls.Add(this.ModeCustomButton);
            this.ModeContainer.Controls.Add(this.ModeStdButton);
            this.ModeContainer.Location = new System.Drawing.Point(119, 59);
            this.ModeContainer.Name = "ModeContainer";
            this.ModeContainer.Size = new System.Drawing.Size(254, 192);
            this.ModeContainer.TabIndex = 7;
            this.ModeContainer.Paint += new System.Windows.Forms.PaintEventHandler(this.ModeContainer_Paint);
            // 
            // InstallationModePage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.ModeContainer);
            this.Controls.Add(this.InstallModeLb);
            this.Name = "InstallationModePage";
            this.ModeContainer.ResumeLayout(false);
            this.ResumeLayout(false);

        }



        public virtual PackageInstallerProvider InstallerProvider
        {
            get
            {
                return installerProvider;
            }
        }



        /// <summary>
        /// Initialise une nouvelle instance de la 'InstallationModePage'
        /// </summary>
        public InstallationModePage(PackageInstallerProvider installerProvider)
            : base(installerProvider.Package.ProductName)
        {
            // InitializeComponent must run before InitializeDefaultButton, which uses
            // ModeStdButton created there.
            this.installerProvider = installerProvider;
            ArgumentsHelper.CheckNullArg(installerProvider, "installerProvider");
            InitializeComponent();
            InitializeDefaultButton();
        }


        /// <summary>
        /// Marks the standard button as the one shown as default.
        /// </summary>
        public virtual void InitializeDefaultButton()
        {
            ModeStdButton.ShowAsDefaultButton = true;
        }

        /// <summary>
        /// Runs the base loading first, then overwrites the designer's texts on the title label and
        /// both buttons.
        /// </summary>
        public override void LoadLanguage(InstallerGlobalizationService g_svc)
        {
            base.LoadLanguage(g_svc);
            InstallModeLb.Text = g_svc.GetString("ModeSelect_Title");
            ModeStdButton.Text = g_svc.GetString("ModeSelect_Standard");
            ModeCustomButton.Text = g_svc.GetString("ModeSelect_Custom");
        }

        /// <summary>
        /// Indique si l'utilisateur peut passer à la page suivante de l'assistant d'installation
        /// </summary>
        public override bool CanNext
        {
            get { return true; }
        }

        public override bool CanShow
        {
            get
            {
                // Any stored value hides the page, whether set here or elsewhere before the wizard
                // reached it.
                return !installerProvider.ContextProperties.ContainsKey("InstallMode");
            }
        }

        /// <summary>
        /// When Next is used without a button, the standard mode is recorded so "InstallMode" is
        /// always set after this page.
        /// </summary>
        public override bool AcceptNext()
        {
            if (CanShow)
            {
                installerProvider.ContextProperties["InstallMode"] = WizardInstallationMode.Default;
            }
            return base.AcceptNext();
        }

        private void ModeContainer_Paint(object sender, PaintEventArgs e)
        {
            CommonThemeManager.DrawBoxControl(sender, e, true);
        }

        private void ModeStdButton_Click(object sender, EventArgs e)
        {
            installerProvider.ContextProperties["InstallMode"] = WizardInstallationMode.Default;
            // Setting PageResult before Finished lets the wizard read the result when the page
            // completes.
            PageResult = WizardPageResult.GoNext;
            Finished = true;
        }

        private void ModeCustomButton_Click(object sender, EventArgs e)
        {
            installerProvider.ContextProperties["InstallMode"] = WizardInstallationMode.Custom;
            PageResult = WizardPageResult.GoNext;
            Finished = true;
        }
    }
}
