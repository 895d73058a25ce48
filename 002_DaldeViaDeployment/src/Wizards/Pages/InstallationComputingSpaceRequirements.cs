/*
 * Wizard page that shows a label and a themed progress bar while the required disk space is
 * computed in the background. The page offers no back, next or cancel. StartPage starts
 * ComputeSpaceRequirements through a delegate's BeginInvoke, which runs it on a thread-pool
 * thread, and then returns the base StartPage result without waiting. When the work ends, the page
 * sets Finished. It sets PageResult to GoNext only if the computation succeeded.
 */
using System;
using System.Drawing;

using DaldeVia.Deployment.Wizards;
using DaldeVia.Deployment.Helpers;
using DaldeVia.Deployment.Driver.Native;
using DaldeVia.Deployment.Installers;

using DaldeVia.Windows.Themes.Gui;
using DaldeVia.IO.Utils;

namespace DaldeVia.Deployment.Wizards.Pages
{
    public class InstallationComputingSpaceRequirements : BaseWizardPage
    {
        private PackageInstallerProvider installerProvider;
        private InstallationDirSelect ins_dir_select;
        public virtual PackageInstallerProvider InstallerProvider
        {
            get { return installerProvider; }
        }
        public virtual InstallationDirSelect InsDirSelect
        {
            get { return ins_dir_select; }
        }
        private System.ComponentModel.IContainer components = null;

        public System.Windows.Forms.Label CalculatingTitle_Lb1;
        public ThemedProgressBar Progress_Bar;

        /// <summary>
        /// The base constructor reads installerProvider.Package.ProductName before the null checks
        /// run, so a null installerProvider throws NullReferenceException there.
        /// </summary>
        public InstallationComputingSpaceRequirements(PackageInstallerProvider installerProvider, InstallationDirSelect ins_dir_select)
            :
            base(installerProvider.Package.ProductName)
        {
            this.installerProvider = installerProvider;
            this.ins_dir_select = ins_dir_select;

            ArgumentsHelper.CheckNullArg(installerProvider, "installerProvider");
            ArgumentsHelper.CheckNullArg(ins_dir_select, "ins_dir_select");

            InitializeComponent();

        }

        public override void LoadLanguage(InstallerGlobalizationService g_svc)
        {
            base.LoadLanguage(g_svc);

            CalculatingTitle_Lb1.Text = g_svc.GetString("ComputingSpaceRequirements");
        }

        #region Méthodes

        #region APIS
        public override bool CanNext
        {
            get
            {
                return false;
            }
        }
        public override bool CanCancel
        {
            get
            {
                return false;
            }
        }
        public override bool CanBack
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// Returns true only if the base accepts and the result it leaves in defaultVal is GoNext;
        /// any other result makes the page decline.
        /// </summary>
        public override bool PreExecutePage(ref WizardPageResult defaultVal)
        {
            if (base.PreExecutePage(ref defaultVal))
            {

                return defaultVal == WizardPageResult.GoNext;
            }
            return false;
        }
        /// <summary>
        /// The worker runs on another thread, so ComputeSpaceRequirements and the PageResult and
        /// Finished setters run off the UI thread.
        /// </summary>
        public override bool StartPage()
        {
            // On demarre le calcul :
            new System.Windows.Forms.MethodInvoker(delegate
            {
                try
                {
                    ins_dir_select.ComputeSpaceRequirements();
                    // PageResult is set before Finished, so anything watching Finished already
                    // sees the result. If the computation throws, this line is skipped and
                    // PageResult stays as it was.
                    this.PageResult = WizardPageResult.GoNext;
                }
                finally
                {
                    this.Finished = true;
                }
            }).BeginInvoke(null, null);

            return base.StartPage();
        }
        #endregion
        #endregion

        #region Composants
        /// <summary>
        /// Disposes the designer container only when called with disposing true, and then always
        /// lets the base dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the label and progress bar, suspending layout while their properties are set and
        /// resuming it after both are added.
        /// </summary>
        private void InitializeComponent()
        {
            this.CalculatingTitle_Lb1 = new System.Windows.Forms.Label();
            this.Progress_Bar = new ThemedProgressBar();
            this.SuspendLayout();

            this.CalculatingTitle_Lb1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.CalculatingTitle_Lb1.Location = new System.Drawing.Point(3, 110);
            this.CalculatingTitle_Lb1.Name = "CalculatingTitle_Lb1";
            this.CalculatingTitle_Lb1.Size = new System.Drawing.Size(482, 23);
            this.CalculatingTitle_Lb1.TabIndex = 4;
            this.CalculatingTitle_Lb1.Text = "Calcul de l'espace nécéssaire";
            this.CalculatingTitle_Lb1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;

            this.Progress_Bar.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.Progress_Bar.AnimationSideWidth = 180F;
            this.Progress_Bar.AnimationSpeedFactor = 1F;
            this.Progress_Bar.Cache = null;
            this.Progress_Bar.CustomPaint = false;
            this.Progress_Bar.EnableNormalAnimation = true;
            this.Progress_Bar.GradientBottom = System.Drawing.Color.Black;
            this.Progress_Bar.GradientTop = System.Drawing.Color.Silver;
            this.Progress_Bar.Location = new System.Drawing.Point(0, 136);
            this.Progress_Bar.Maximum = 10;
            this.Progress_Bar.Name = "Progress_Bar";
            this.Progress_Bar.ShowBorders = true;
            this.Progress_Bar.SideAnimationColor = System.Drawing.Color.Black;
            this.Progress_Bar.Size = new System.Drawing.Size(482, 10);
            this.Progress_Bar.TabIndex = 3;
            this.Progress_Bar.Value = -1;

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.CalculatingTitle_Lb1);
            this.Controls.Add(this.Progress_Bar);
            this.Name = "InstallationComputingSpaceRequirements";
            this.ResumeLayout(false);
        }
        #endregion
    }
}
