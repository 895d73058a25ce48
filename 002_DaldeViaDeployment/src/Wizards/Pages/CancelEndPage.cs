/*
 * Final wizard page shown after the configuration has been cancelled. Two docked labels show a
 * title and a message carrying the product name, and the Next button is relabelled as the quit
 * button. LoadLanguage replaces both texts and the button label from the globalization service.
 * StartPage then fills in the product name and applies the button text. Back and Cancel are turned
 * off, so Next is the only way out, and it records a Cancel result.
 */
using System;
using System.Drawing;
using System.Text;
using System.Drawing.Design;
using DaldeVia.Deployment.Helpers;

namespace DaldeVia.Deployment.Wizards.Pages
{
    /// <summary>
    /// Page finale affichée lorsque la configuration a été annulée
    /// </summary>
    public class CancelEndPage : BaseWizardPage
    {
        public System.Windows.Forms.Label FinalLabelDescription;
        public System.Windows.Forms.Label FinalLabel;

        #region Designer
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Nettoyage des ressources utilisées.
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
            this.FinalLabelDescription = new System.Windows.Forms.Label();
            this.FinalLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // FinalLabelDescription
            // 
            this.FinalLabelDescription.Dock = System.Windows.Forms.DockStyle.Top;
            this.FinalLabelDescription.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FinalLabelDescription.Location = new System.Drawing.Point(0, 47);
            this.FinalLabelDescription.Name = "FinalLabelDescription";
            this.FinalLabelDescription.Size = new System.Drawing.Size(488, 47);
            this.FinalLabelDescription.TabIndex = 6;
            this.FinalLabelDescription.Text = "La configuration de {0} n\'a pas pu se passer correctement et a été annulée.\r\nPour" +
                " quitter l\'installation, appuyez sur \"Terminer\"";
            this.FinalLabelDescription.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // FinalLabel
            // 
            this.FinalLabel.Dock = System.Windows.Forms.DockStyle.Top;
            this.FinalLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FinalLabel.Location = new System.Drawing.Point(0, 0);
            this.FinalLabel.Name = "FinalLabel";
            this.FinalLabel.Size = new System.Drawing.Size(488, 47);
            this.FinalLabel.TabIndex = 5;
            this.FinalLabel.Text = "Configuration annulée";
            this.FinalLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // CancelEndPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.FinalLabelDescription);
            this.Controls.Add(this.FinalLabel);
            this.Name = "CancelEndPage";
            this.ResumeLayout(false);

        }
        #endregion
        #endregion

        /// <summary>
        /// Get the form associated with this page
        /// </summary>
        public virtual IBaseWizardForm Form
        {
            get { return form; }
        }

        /// <summary>
        /// The form is set once in the constructor, and StartPage uses it to relabel the Next
        /// button.
        /// </summary>
        private IBaseWizardForm form;

        /// <summary>
        /// This default button text holds until LoadLanguage replaces it with the Final_Quit
        /// string.
        /// </summary>
        private string finalBtnText="Quit";

        public CancelEndPage(string productName, IBaseWizardForm form)
            : base(productName)
        {
            // This builds the page's own two labels; the base constructor has already run its own
            // layout setup.
            InitializeComponent();
            this.form = form;
            ArgumentsHelper.CheckNullArg(form, "form");
        }

        public override bool StartPage()
        {
            // string.Format replaces a {0} left in the current text with the product name. Text
            // without a placeholder comes out unchanged, for example after LoadLanguage has
            // already formatted it.
            FinalLabelDescription.Text = string.Format(FinalLabelDescription.Text, PackageProductName);
            // Form is this page's IBaseWizardForm, not a WinForms Form; setting NextBtnText turns
            // the Next button into the quit button.
            Form.NextBtnText = finalBtnText;
            return base.StartPage();
        }

        public override void LoadLanguage(InstallerGlobalizationService g_svc)
        {
            base.LoadLanguage(g_svc);
            FinalLabel.Text=g_svc.GetString("Final_Fail_Title");
            FinalLabelDescription.Text = g_svc.GetStringFmt("Final_Fail_End", false, PackageProductName);
            finalBtnText = g_svc.GetString("Final_Quit");
        }

        /// <summary>
        /// The base AcceptNext returns true with GoNext. This override instead records Cancel and
        /// Finished, returns false, and raises no OnAcceptNext event.
        /// </summary>
        public override bool AcceptNext()
        {
            PageResult = WizardPageResult.Cancel;
            Finished = true;
            return false;
        }

        /// <summary>
        /// With Back and Cancel both false, the page offers only Next.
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
        /// The base returns false here; this override returns true for this page.
        /// </summary>
        public override bool CanShowForCancel
        {
            get { return true; }
        }

        /// <summary>
        /// This sets the same PageResult and Finished state as AcceptNext, without returning a
        /// value.
        /// </summary>
        private void FinalActionButton_Click(object sender, EventArgs e)
        {
            PageResult = WizardPageResult.Cancel;
            Finished = true;
        }
    }
}
