using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using DaldeVia.Deployment.Driver.Native;
using System.Windows.Forms.Design;
using System.ComponentModel;
using DaldeVia.IO;
using System.Security.Permissions;
using InfoBox;
using DaldeVia.Deployment.Helpers;

namespace DaldeVia.Deployment.Wizards
{
    //Page de l'assistant de configuration
    //Implémente IWizardPage
    public class BaseWizardPage : UserControl, IWizardPage, IGlobalizableItem
    {
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #region Designer
        private System.ComponentModel.IContainer components = null;
        private string packageProductName = "";

        /// <summary>
        /// Format template: {0} receives PackageProductName in AcceptCancel. A localized
        /// replacement must keep the {0} slot, and any other braces would make string.Format throw.
        /// </summary>
        private string confirmCancelText="Voulez-vous vraiment annuler la configuration de {0} ?";
        private string confirmCancelTitle="Annuler";


        WizardPageResult pageResult = WizardPageResult.GoNext;
        private bool finished = false;

        IBaseWizardForm parentWizard = null;

        /// <summary>
        /// This constructor skips the ControlStyles setup and the transparent BackColor of the
        /// public constructor.
        /// </summary>
        private BaseWizardPage()
        {
            InitializeComponent();
        }

        public BaseWizardPage(string productName)
        {
            this.packageProductName = productName;
            InitializeComponent();

            //if we have to disable BackgroundPaint override
            if (PlatformProvider_Loader.CurrentProvider.Support_ControlStyles)
            {
                DisableBackgroundPaintOverride = false;
                this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
                this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
                this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
                this.SetStyle(ControlStyles.UserPaint, true);//We want to paint the control on our own
            }
            else
            {
                DisableBackgroundPaintOverride = true;
            }


            BackColor = Color.Transparent;
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            //
            // BaseWizardPage
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "BaseWizardPage";
            this.Size = new System.Drawing.Size(488, 283);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Obtient ou définit le nom du produit à installer
        /// </summary>
        public virtual string PackageProductName
        {
            get
            {
                return packageProductName;
            }
            set
            {
                packageProductName = value;
            }
        }

        #endregion


        #region designer handling

        private bool disableBackgroundPaintOverride = false;

        public event EventHandler OnBeforeCheckUITransparency;
        public event EventHandler OnAfterCheckUITransparency;

        /// <summary>
        /// Checks the transparency of the all controls of a form and replace "transparent" colors by actual color.
        /// </summary>
        /// <param name="transparentReplacementColor"></param>
        public virtual void CheckUI(Color transparentReplacementColor)
        {
            // The events bracket the platform provider's replacement of transparent colours, so
            // handlers can act before and after it.
            if (OnBeforeCheckUITransparency != null) OnBeforeCheckUITransparency(this, EventArgs.Empty);

            PlatformProvider_Loader.CurrentProvider.Check_UIControl(this, transparentReplacementColor);

            if (OnAfterCheckUITransparency != null) OnAfterCheckUITransparency(this, EventArgs.Empty);
        }

        /// <summary>
        /// Check available native platform ControlStyles and do a "managed" rendering if necesarry
        /// </summary>
        /// <param name="e"></param>
        /// <remarks></remarks>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (DisableBackgroundPaintOverride)
            {
                base.OnPaintBackground(e);
            }
            else
            {
                // Draws the parent behind the page, which gives the transparent look while
                // UserPaint is on.
                ButtonRenderer.DrawParentBackground(e.Graphics, e.ClipRectangle, this);
            }
        }

        /// <summary>
        /// Get or set a flag value indicating if we disable override to OnPaintBackground because the platform doesn't provide the full support of ControlStyles.UserPaint
        /// </summary>
        public virtual bool DisableBackgroundPaintOverride { get => disableBackgroundPaintOverride; set => disableBackgroundPaintOverride = value; }

        #endregion designer handling

        /// <summary>
        /// Obtient le nom du type Page en tant qu'ID Unique
        /// </summary>
        public virtual string Id
        {
            get
            {
                return GetType().Name;
            }
        }

        public event AcceptPageResultEvent OnAcceptCancel;
        public event AcceptPageResultEvent OnAcceptNext;
        public event AcceptPageResultEvent OnAcceptBack;

        /// <summary>
        /// Allows each page to check AcceptCancel method.
        /// Parameter accept correspond to the accept flag default value which have to be changed by the user event handler.
        /// </summary>
        /// <param name="accept"></param>
        protected virtual void RaiseOnAcceptCancel(ref bool accept)
        {
            if (OnAcceptCancel != null) OnAcceptCancel(ref accept);
        }

        /// <summary>
        /// Allows each page to check AcceptNext method.
        /// Parameter accept correspond to the accept flag default value which have to be changed by the user event handler.
        /// </summary>
        /// <param name="accept"></param>
        protected virtual void RaiseOnAcceptNext(ref bool accept)
        {
            if (OnAcceptNext != null) OnAcceptNext(ref accept);
        }

        /// <summary>
        /// Allows each page to check AcceptBack method.
        /// Parameter accept correspond to the accept flag default value which have to be changed by the user event handler.
        /// </summary>
        /// <param name="accept"></param>
        protected virtual void RaiseOnAcceptBack(ref bool accept)
        {
            if (OnAcceptBack != null) OnAcceptBack(ref accept);
        }

        /// <summary>
        /// Autorisation de l'annulation
        /// </summary>
        /// <returns>True pour vrai, False pour faux</returns>
        public virtual bool AcceptCancel()
        {
            // The user's Yes or No only sets the default. OnAcceptCancel handlers can reverse it
            // either way. Only an accepted cancel marks the page finished with a Cancel result.
            bool accept = true;

            if (InformationBox.Show(string.Format(confirmCancelText, PackageProductName), confirmCancelTitle, InformationBoxButtons.YesNo, InformationBoxIcon.Warning)
                != InformationBoxResult.Yes) accept = false;

            RaiseOnAcceptCancel(ref accept);

            if (!accept) return false;

            Finished = true;
            pageResult = WizardPageResult.Cancel;

            return true;
        }

        /// <summary>
        /// Autorisation du prochain panel
        /// </summary>
        /// <returns>True pour vrai, False pour faux</returns>
        public virtual bool AcceptNext()
        {
            // A handler vetoes by setting accept to false; on a veto, Finished and PageResult are
            // left unchanged.
            bool accept = true;
            RaiseOnAcceptNext(ref accept);
            if (!accept) return false;
            Finished = true;
            pageResult = WizardPageResult.GoNext;
            return true;
        }

        /// <summary>
        /// Autorisation du précédent panel
        /// </summary>
        /// <returns>True pour vrai, False pour faux</returns>
        public virtual bool AcceptBack()
        {
            bool accept = true;
            RaiseOnAcceptBack(ref accept);
            if (!accept) return false;
            Finished = true;
            pageResult = WizardPageResult.GoBack;
            return true;
        }

        public virtual bool CanShow
        {
            get { return true; }
        }

        public virtual bool CanCancel
        {
            get { return true; }
        }

        public virtual bool CanNext
        {
            get { return true; }
        }

        public virtual bool CanBack
        {
            get { return true; }
        }

        /// <summary>
        /// Defaults to false; CancelEndPage returns true.
        /// </summary>
        public virtual bool CanShowForCancel
        {
            get { return false; }
        }

        public virtual WizardPageResult PageResult
        {
            get
            {
                return pageResult;
            }
            set
            {
                pageResult = value;
            }
        }

        /// <summary>
        /// Obtient la page de l'assistant
        /// </summary>
        public virtual Control PageControl { get { return this; } }

        public virtual bool Finished
        {
            get
            {
                return finished;
            }
            protected set
            {
                finished = value;
            }
        }

        /// <summary>
        /// Clears Finished each time the page is entered, so a page shown again starts unfinished.
        /// </summary>
        public virtual bool StartPage()
        {
            Finished = false;
            return true;
        }

        /// <summary>
        /// Load a new language
        /// </summary>
        /// <param name="g_svc"></param>
        public virtual void LoadLanguage(InstallerGlobalizationService g_svc)
        {
            // Replaces the built-in French texts; the confirm text must still contain {0}.
            confirmCancelText = g_svc.GetString("Configure_ConfirmCancel");
            confirmCancelTitle = g_svc.GetString("Configure_ConfirmCancelTitle");
        }

        /// <summary>
        /// Obtient la fenêtre parent si défini
        /// </summary>
        /// <remarks>
        /// Cette valeur ne peut être définie que par l'appel à SetParent
        /// </remarks>
        public virtual IBaseWizardForm ParentWizard
        {
            get { return parentWizard; }
            protected set { parentWizard = value; }
        }

        /// <summary>
        /// The form must not be null, because CheckUI runs at once with the form's replacement
        /// colour.
        /// </summary>
        public virtual void SetParent(IBaseWizardForm baseWizardForm)
        {
            ParentWizard = baseWizardForm;
            CheckUI(ParentWizard.TransparentReplacementColor);
        }

        public virtual void ActualizeButtonStates()
        {
            // Does nothing until SetParent has been called.
            if (ParentWizard != null) ParentWizard.BtnStateUpdate(this);
        }

        public virtual bool PreExecutePage(ref WizardPageResult defaultVal)
        {
            return true;
        }

        /// <summary>
        /// Routes IWizardPage.Invoke to Control.Invoke, which runs the delegate on the page's UI
        /// thread.
        /// </summary>
        object IWizardPage.Invoke(Delegate a)
        {
            return Invoke(a);
        }
    }
}
