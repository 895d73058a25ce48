/*
 * Holds splash-screen settings with built-in defaults, then overrides them from the "Splash"
 * section of an INI file when that file exists. Each lookup passes the current default as the
 * fallback, so a missing key keeps its default.
 */
namespace StdSetupUtils {
    using System.IO;
    using Solnedor.Dotnet.Configuration;

    public class StdSetupConfiguration {

        private IniFile m_configfile;

        protected virtual IniFile ConfigFile {
            get { return m_configfile; }
            set { m_configfile = value; }
        }

        public StdSetupConfiguration(string configFile) {
            // Defaults are set before the existence check, so they stand when there is no file.
            ShowSplash = true;
            SplashTitle = "Chargement de l'environnement d'exécution";
            SplashSubTitle = "Veuillez patienter ...";
            SplashBitmap = "";
            if (File.Exists(configFile)) {
                // ConfigFile stays null when the file does not exist.
                ConfigFile = new IniFile(configFile);
                // bool.Parse accepts only "True" or "False", ignoring case, so a value such as
                // "yes" makes the constructor throw FormatException.
                ShowSplash =        bool.Parse(ConfigFile.GetValue("Splash", "Show", ShowSplash.ToString()) );
                SplashTitle =                  ConfigFile.GetValue("Splash", "Title", SplashTitle);
                SplashSubTitle =               ConfigFile.GetValue("Splash", "SubTitle", SplashSubTitle);
                SplashBitmap =                 ConfigFile.GetValue("Splash", "Bitmap", SplashBitmap);
            }
        }

        private bool m_showsplash;
        private string m_splashtitle;
        private string m_splashsubtitle;
        private string m_splashbitmap;

        public virtual bool ShowSplash {
            get { return m_showsplash; }
	        set { m_showsplash = value; }
        }

        public virtual string SplashTitle {
            get { return m_splashtitle; }
	        set { m_splashtitle = value; }
        }

        public virtual string SplashSubTitle {
            get { return m_splashsubtitle; }
	        set { m_splashsubtitle = value; }
        }

        public virtual string SplashBitmap {
            get { return m_splashbitmap; }
	        set { m_splashbitmap = value; }
        }

    }

}
