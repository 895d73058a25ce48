/*
 * String identifiers for the standard wizard pages. Each value equals its own field name, so
 * callers can refer to a page through a constant instead of a literal.
 */
namespace DaldeVia.Deployment.Wizards
{
    public class StdWizardPageID
    {
        public const string WelcomePage = "WelcomePage";
        public const string InstallationVersionOverwrite  = "InstallationVersionOverwrite";
        public const string InstallationReady  = "InstallationReady";
        public const string InstallationProgressPage  = "InstallationProgressPage";
        public const string InstallationModePage  = "InstallationModePage";
        public const string InstallationDirSelect = "InstallationDirSelect";
        
        public const string InstallationComponentsSelectPage = "InstallationComponentsSelectPage";
        public const string FinalEndPage  = "FinalEndPage";
        public const string CancelEndPage = "CancelEndPage";
        /// <summary>
        /// This value is separate from InstallationProgressPage, so the two identifiers refer to
        /// different pages.
        /// </summary>
        public const string Install_ProgressPage = "Install_ProgressPage";
        public const string Config_Progress = "Config_Progress";
        public const string UninstallerModePage = "UninstallerModePage";
        
        public const string UnInstallationComponentsSelectPage = "UnInstallationComponentsSelectPage";
    }
}
