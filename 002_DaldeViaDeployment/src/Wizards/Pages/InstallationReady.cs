/*
 * Wizard page shown just before the requested install or uninstall runs. On install, starting the
 * page with no target directory warns the user and finishes the page with a GoBack result. On
 * uninstall, Next requires a Yes to a confirmation box that names the product. When the language
 * loads, the label text is replaced by the localized Ready_Title string.
 */
using System;
using DaldeVia.Deployment.Package;
using DaldeVia.Deployment.Wizards;
using System.Windows.Forms;
using DaldeVia.Deployment.Installers;
using DaldeVia.Deployment.Helpers;
using DaldeVia.Deployment.Installers.DreamWorker;

namespace DaldeVia.Deployment.Wizards.Pages
{
    public partial class InstallationReady : BaseWizardPage
    {
        private PackageInstallerProvider installerProvider;
        private WorkerActionId mode;

        /// <summary>
        /// mode selects which of the install or uninstall checks below apply.
        /// </summary>
        public InstallationReady(PackageInstallerProvider installerProvider, WorkerActionId mode)
            : base(installerProvider.Package.ProductName)
        {
            this.installerProvider = installerProvider;
            this.mode = mode;
            ArgumentsHelper.CheckNullArg(installerProvider, "installerProvider");
            InitializeComponent();
        }

        #region BaseWizardPage Membres

        /// <summary>
        /// Returns false only when the base page refuses to start. When the target directory is
        /// missing, it still returns true but marks the page finished with GoBack.
        /// </summary>
        public override bool StartPage()
        {
            if (!base.StartPage())
            {
                return false;
            }

            if (mode == WorkerActionId.Install)
            {
                // A null and an empty target directory both count as missing.
                if(InstallerProvider.TargetDir == "" ||InstallerProvider.TargetDir == null)
                {
                    Utils.TraceMessageBox(InstallerProvider.GlobalizationService.GetString("Ready_NoTargetDir"), 
                        MessageBoxIcon.Warning);
                    // The box's answer is not read; the page goes back either way.
                    InfoBox.InformationBox.Show(InstallerProvider.GlobalizationService.GetString("Ready_NoTargetDir"),
                        InstallerProvider.GlobalizationService.Error, InfoBox.InformationBoxButtons.OKCancel,
                        InfoBox.InformationBoxIcon.Warning);
                    PageResult = WizardPageResult.GoBack;
                    Finished = true;
                }
            }
            return true;
        }


        public virtual WorkerActionId Mode
        {
            get { return mode; }
        }

        public virtual PackageInstallerProvider InstallerProvider
        {
            get { return installerProvider; }
        }
        public override void LoadLanguage(InstallerGlobalizationService g_svc)
        {
            base.LoadLanguage(g_svc);
            InstallReadyLb.Text = g_svc.GetString("Ready_Title");
        }

        /// <summary>
        /// Any answer other than Yes keeps the user on this page. Install mode goes straight to the
        /// base check.
        /// </summary>
        public override bool AcceptNext()
        {
            if (mode == WorkerActionId.Uninstall)
            {
                string mess = InstallerProvider.GlobalizationService.GetStringFmt("Ready_ConfirmUninstall", false,
                       InstallerProvider.Package.ProductName);

                Utils.TraceMessageBox(mess, MessageBoxIcon.Warning);
                if (InfoBox.InformationBox.Show(mess, InstallerProvider.GlobalizationService.GetString("Uninstallation"),
                    InfoBox.InformationBoxButtons.YesNo, InfoBox.InformationBoxIcon.Warning) != InfoBox.InformationBoxResult.Yes)
                {
                    return false;
                }

            }
            return base.AcceptNext();
        }

        #endregion

    }
}
