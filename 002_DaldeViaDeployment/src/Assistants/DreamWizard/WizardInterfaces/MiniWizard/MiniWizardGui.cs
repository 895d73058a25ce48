/*
 * Compact themed progress window with a logo, status labels, a progress bar and a cancel button.
 * After the designer layout is built, the constructor removes the title-bar controls, and worker
 * threads drive the form through the IThreadedSupport marshalling and the SupportCancel switch.
 */
using System;
using System.Windows.Forms;
using DaldeVia.Windows.Themes.Gui;
using DaldeVia.Windows.Themes.Forms;
using DaldeVia.Windows.Themes;
using DaldeVia.Deployment.Wizards;

namespace DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces.MiniWizard
{
    public partial class MiniWizardGui : SForm, ICancellationSupportHandler, IThreadedSupport
    {
        public MiniWizardGui()
        {
            InitializeComponent();

            // Runs after InitializeComponent, so it overrides the designer's MaximizeBox = true.
            // It also hides the close button and blocks resizing.
            CloseBtn.Visible =  MaximizeBox = MaximizeBox = CanResize = false;

            progressBar.AnimationSideWidth = 100F;
        }
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            this.Activate();
        }

        /// <summary>
        /// Forwards to Control.Invoke, which runs the delegate on the form's UI thread.
        /// </summary>
        object IThreadedSupport.Invoke(Delegate a) => this.Invoke(a);

        private void ClientPanel_Paint(object sender, PaintEventArgs e)
        {
            CommonThemeManager.DrawStdPane(sender, e);
        }

        public virtual bool SupportCancel
        {
            // Cancel availability is the cancel button's Enabled state.
            get { return cancelBtn.Enabled; }
            set { cancelBtn.Enabled = value; }
        }
    }
}
