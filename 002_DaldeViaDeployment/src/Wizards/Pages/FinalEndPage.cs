/*
 * Closing wizard page that shows the end message and, when the engine reports that a reboot is
 * needed, offers a reboot-now or reboot-later choice. LoadLanguage fills the title, the normal and
 * reboot texts and the quit caption from the globalization service, with the product name
 * formatted in. StartPage then picks one of those texts from engine.ContextNeedReboot and puts the
 * quit caption on the form's next button, so LoadLanguage has to run first or the description is
 * left empty. Back and cancel are disabled, and pressing next stores the reboot choice on the
 * engine and ends the wizard page with success.
 */
using System;
using System.Text;
using System.Windows.Forms;


using DaldeVia.Deployment.Helpers;

namespace DaldeVia.Deployment.Wizards.Pages
{
    using Installers.DreamWorker;
    
    public class FinalEndPage : BaseWizardPage
    {
        DreamWorkerEngine engine = null;
        IBaseWizardForm form = null;

        private System.ComponentModel.IContainer components = null;

        // texts

        public Label FinalLabel;
        public Label FinalLabelDescription;

        /// <summary>
        /// Stay empty until LoadLanguage runs, and StartPage copies one of them into the
        /// description label.
        /// </summary>
        private string final_normal_text = "";
        private string final_reboot_text = "";
        private RadioButton RebootNow;
        private RadioButton RebootLater;
        private string finalBtnText = "Quit";

        public FinalEndPage( DreamWorkerEngine engine, string productName, IBaseWizardForm form )
            : base( productName )
        {
            InitializeComponent();

            this.engine = engine;
            this.form = form;

            ArgumentsHelper.CheckNullArg( form, "form" );
            ArgumentsHelper.CheckNullArg( engine, "engine" );
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Form Designer

        private void InitializeComponent()
        {
            this.FinalLabel = new System.Windows.Forms.Label();
            this.FinalLabelDescription = new System.Windows.Forms.Label();
            this.RebootNow = new System.Windows.Forms.RadioButton();
            this.RebootLater = new System.Windows.Forms.RadioButton();
            this.SuspendLayout();
            // 
            // FinalLabel
            // 
            this.FinalLabel.Dock = System.Windows.Forms.DockStyle.Top;
            this.FinalLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FinalLabel.Location = new System.Drawing.Point(0, 0);
            this.FinalLabel.Name = "FinalLabel";
            this.FinalLabel.Size = new System.Drawing.Size(488, 47);
            this.FinalLabel.TabIndex = 2;
            this.FinalLabel.Text = "Configuration terminée";
            this.FinalLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // FinalLabelDescription
            // 
            this.FinalLabelDescription.Dock = System.Windows.Forms.DockStyle.Top;
            this.FinalLabelDescription.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FinalLabelDescription.Location = new System.Drawing.Point(0, 47);
            this.FinalLabelDescription.Name = "FinalLabelDescription";
            this.FinalLabelDescription.Size = new System.Drawing.Size(488, 47);
            this.FinalLabelDescription.TabIndex = 4;
            this.FinalLabelDescription.Text = "La configuration de {0} est terminée.\r\nPour quitter l'installation, appuyez sur \"Terminer\"";
            this.FinalLabelDescription.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // RebootNow
            // 
            this.RebootNow.AutoSize = true;
            this.RebootNow.Checked = true;
            this.RebootNow.Location = new System.Drawing.Point(81, 125);
            this.RebootNow.Name = "RebootNow";
            this.RebootNow.Size = new System.Drawing.Size(83, 17);
            this.RebootNow.TabIndex = 5;
            this.RebootNow.TabStop = true;
            this.RebootNow.Text = "Reboot now";
            this.RebootNow.UseVisualStyleBackColor = true;
            // 
            // RebootLater
            // 
            this.RebootLater.AutoSize = true;
            this.RebootLater.Location = new System.Drawing.Point(81, 148);
            this.RebootLater.Name = "RebootLater";
            this.RebootLater.Size = new System.Drawing.Size(83, 17);
            this.RebootLater.TabIndex = 6;
            this.RebootLater.Text = "Reboot later";
            this.RebootLater.UseVisualStyleBackColor = true;
            // 
            // FinalEndPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.RebootLater);
            this.Controls.Add(this.RebootNow);
            this.Controls.Add(this.FinalLabelDescription);
            this.Controls.Add(this.FinalLabel);
            this.Name = "FinalEndPage";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion


        public override bool StartPage()
        {
            // set texts
            FinalLabelDescription.Text = string.Format( FinalLabelDescription.Text, PackageProductName );

            Form.NextBtnText = finalBtnText;

            // The radio buttons are visible only when a reboot is needed, and both are set from
            // the same flag.
            RebootLater.Visible = RebootNow.Visible = engine.ContextNeedReboot;


            // This replaces the text formatted just above, so the label always ends up showing one
            // of the texts that LoadLanguage loaded.
            FinalLabelDescription.Text = engine.ContextNeedReboot
                ? final_reboot_text
                : final_normal_text;

            return base.StartPage();
        }

        public override void LoadLanguage(InstallerGlobalizationService g_svc)
        {
            base.LoadLanguage(g_svc);

            // load global texts
            FinalLabel.Text = g_svc.GetString("Final_Normal_Title");


            final_normal_text = g_svc.GetStringFmt("Final_Normal_End", false, PackageProductName);

            final_reboot_text = g_svc.GetStringFmt("Final_Reboot_End", false, PackageProductName);

            finalBtnText = g_svc.GetString("Final_Quit");

            RebootNow.Text = g_svc.GetString("RebootNow");
            RebootLater.Text = g_svc.GetString("RebootLater");
        }

        /// <summary>
        /// Back and cancel are both off, so next, which carries the quit caption, is the only way
        /// out of this page.
        /// </summary>
        public override bool CanBack
        {
            get { return false; }
        }

        public override bool CanCancel
        {
            get { return false; }
        }

        public override bool CanNext
        {
            get { return true; }
        }

        /// <summary>
        /// RebootNow keeps its designer default of checked even while hidden, so AllowReboot
        /// becomes true unless the user picked RebootLater. The page is then marked finished with
        /// Success, and the method returns false.
        /// </summary>
        public override bool AcceptNext()
        {
            engine.AllowReboot = RebootNow.Checked;
            
            PageResult = WizardPageResult.Success;
            Finished = true;

            return false;
        }

        public virtual IBaseWizardForm Form
        {
            get { return form; }
        }

    }
}
