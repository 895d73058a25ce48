/*
 * Shows a progress dialog while dependencies are checked. The constructor locks resizing, hides
 * the window buttons and sets the French title, and UpdateCaptions lets callers replace the title
 * and the current-item text.
 */
using System.Windows.Forms;
using DaldeVia.Windows.Themes.Forms;
using DaldeVia.Windows.Themes.Gui;

namespace DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces.Bases
{
    public partial class BasicDependencyCheckDialog : SForm
    {
        const string Checking_Title = "Vérification des dépendences";
        

        public BasicDependencyCheckDialog()
        {
            InitializeComponent();

            this.CanResize = this.MaximizeBox = this.MinimizeBox = CloseBtn.Visible = false;
            UpdateCaptions(Checking_Title, "");
        }

        /// <summary>
        /// Callers pass the name of the item being checked; passing an empty string clears that
        /// line.
        /// </summary>
        public virtual void UpdateCaptions(string title, string current)
        {
            this.checkingTitle.Text = title;
            this.checkingCurrent.Text = current;
        }
    }
}
