using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace StdSetupUtils {

    /// <summary>
    /// The setup program: its package and product name are in the trailer of its own file, its
    /// splash settings in the ini file of the same name beside it (StdSetup.ini).
    /// </summary>
    static class Program {

        [STAThread]
        static int Main(string[] args) {
            string setupFile = Assembly.GetEntryAssembly().Location;
            string package, product;
            try {
                StdSetupHeader.GetPEStartupHeader(setupFile, out package, out product);
            } catch (Exception ex) when (ex is InvalidDataException || ex is IOException) {
                MessageBox.Show(string.Format("Ce programme d'installation ne désigne aucun package : {0}", setupFile), "Installation", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            package = Path.Combine(Path.GetDirectoryName(setupFile), package);
            StdSetupConfiguration config = new StdSetupConfiguration(Path.ChangeExtension(setupFile, ".ini"));
            SplashForm splash = config.ShowSplash ? SplashForm.ShowOnOwnThread(config) : null;
            try {
                StdSetupStarter.StartSetup(splash, args, package, product);
            } finally {
                if (splash != null) splash.CloseFromAnyThread();
            }
            return 0;
        }
    }
}
