/*
 * Dialog asking for the path of a missing archive: the user types it into the combo box or picks
 * it through a file dialog, then closes with OK or Cancel, whose results are set on the buttons.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using DaldeVia.Windows.Themes;
using DaldeVia.Windows.Themes.Forms;

namespace DaldeVia.Deployment.Wizards.Dialogs
{
    public partial class MissingMediaDialog : SForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public MissingMediaDialog()
        {
            InitializeComponent();

            // The designer sets both boxes to true, so they are turned off after
            // InitializeComponent.
            MaximizeBox = MinimizeBox = false;
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void ClientPanel_Paint(object sender, PaintEventArgs e)
        {
            // Background is drawn by the theme manager's standard pane painter.
            CommonThemeManager.DrawStdPane(sender, e);
        }

        private void BrowseBtn_Click(object sender, EventArgs e)
        {
            if (MediaFileOpen.ShowDialog() == DialogResult.OK)
            {
                // Only an OK from the file dialog replaces the typed path.
                MediaFileBrowse.Text = MediaFileOpen.FileName;
            }
        }
    }
}
