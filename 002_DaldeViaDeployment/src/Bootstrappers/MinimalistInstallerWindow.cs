/*
 * Themed progress window that the minimalist bootstrapper shows while it installs or uninstalls.
 */
using System.Windows.Forms;

namespace DaldeVia.Deployment.Bootstrappers
{
    public partial class MinimalistInstallerWindow : DaldeVia.Windows.Themes.Forms.SForm
    {
        public MinimalistInstallerWindow()
        {
            InitializeComponent();

            SetFormIcon();

            // Overrides the designer's true values and hides both buttons.
            MinimizeBox = MaximizeBox = false;
        }

        private void ClientPanel_Paint(object sender, PaintEventArgs e)
        {

        }
    }
}
