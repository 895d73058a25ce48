/*
 * Runs a package install or uninstall behind a small progress window that asks the user nothing.
 * Install and Uninstall take the same path: create a backup entry from the database manager, show
 * the window, build a DefaultSequencer over the installer provider and that backup, create schemas
 * in the requested mode, then execute them with this bootstrapper passed as the callback target.
 * The step overrides copy the index and maximum onto the window's progress bar and pump messages
 * so the window repaints during long work.
 */
using System;
using System.Windows.Forms;
using DaldeVia.Data.Models;
using DaldeVia.Deployment.Driver;
using DaldeVia.Deployment.Package;
using DaldeVia.Deployment.Sequencers;
using DaldeVia.IO.Utils.BackupStorage;

namespace DaldeVia.Deployment.Bootstrappers
{
    public class MinimalistBootstrapper : BaseBootstrapper
    {
        protected MinimalistInstallerWindow InstallerWindow = new MinimalistInstallerWindow();

        public MinimalistBootstrapper(InstallationPackage package)
            : base(package, false)
        {
        }

        public override void Install()
        {
            BackupEntry Backup = BackupsManager.CreateEntry(DatabasesManager.Manager);
            InstallerWindow.Show();
            // Lets the window paint before the sequencer work starts on this same thread.
            Application.DoEvents();
            try
            {
                DefaultSequencer seq = new DefaultSequencer(installerProvider, Backup);

                seq.CreateSchemas(SchemaMode.Install, null);
                seq.ExecuteShemas(this);
            }
            finally
            {
                // Runs whether execution succeeded or threw, so the backup entry is always deleted
                // and the window hidden.
                Backup.Delete();
                InstallerWindow.Hide();
            }
        }

        public override void Uninstall()
        {
            BackupEntry Backup = BackupsManager.CreateEntry(DatabasesManager.Manager);
            InstallerWindow.Show();
            Application.DoEvents();
            try
            {
                DefaultSequencer seq = new DefaultSequencer(installerProvider, Backup);

                seq.CreateSchemas(SchemaMode.Delete, null);
                seq.ExecuteShemas(this);
            }
            finally
            {
                Backup.Delete();
                InstallerWindow.Hide();
            }
        }

        public override void OnEnterStep(string MessageCaption, string MessageDescription, int Index, int MaxIndex)
        {
            // Maximum is set before Value so the new range is in place when the index is applied;
            // for example, index 3 of 8 sets Maximum 8 and then Value 3.
            InstallerWindow.ProgressBarIndicator.Maximum = MaxIndex;
            InstallerWindow.ProgressBarIndicator.Value = Index;
            Application.DoEvents();
        }

        public override void OnLeaveStep(int Index, int MaxIndex)
        {
            InstallerWindow.ProgressBarIndicator.Maximum = MaxIndex;
            InstallerWindow.ProgressBarIndicator.Value = Index;
            Application.DoEvents();
        }

        public override void OnMoveIndex(int Index, int MaxIndex)
        {
            InstallerWindow.ProgressBarIndicator.Maximum = MaxIndex;
            InstallerWindow.ProgressBarIndicator.Value = Index;
            Application.DoEvents();
        }

        /// <summary>
        /// Warnings are not shown in this window.
        /// </summary>
        public override void OnReportWarning(string MessageCaption, string MessageText)
        {

        }

        public override void OnReportError(string MessageCaption, string MessageText, Exception ex)
        {
            MessageBox.Show(MessageText, MessageCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Always false, so this bootstrapper never reports a cancellation.
        /// </summary>
        public override bool Cancelled
        {
            get { return false; }
        }
    }
}
