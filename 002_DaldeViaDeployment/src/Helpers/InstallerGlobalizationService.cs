using System.Security.Permissions;

namespace DaldeVia.Deployment.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Globalization;
    using System.Reflection;
    using System.Windows.Forms;
    using System.Resources;
    using System.IO;
    using System.Threading;
    using InfoBox;

    /// <summary>
    /// Reads installer texts from file-based .resources files in one directory. The culture is kept
    /// per instance, so the thread's CurrentUICulture is never changed. It starts as the UI culture
    /// of the thread that constructs the service.
    /// </summary>
    public class InstallerGlobalizationService
    {
        public virtual String ResourcesDirectory
        {
            get
            {
                return resourcesDirectory;
            }
        }

        private string resourcesDirectory = null;

        private CultureInfo[] validCultures = null;

        /// <summary>
        /// A resources manager to handle language
        /// </summary>
        private ResourceManager currentManager = null;
        /// <summary>
        /// We mustn't change CurrentUICulture of whole application -> private field should be used instead
        /// </summary>
        private CultureInfo currentCulture = Thread.CurrentThread.CurrentUICulture;

        /// <summary>
        /// Create a new instance of <see>InstallerGlobalizationService</see> using a specific resources folder
        /// </summary>
        /// <param name="resourcesDirectory">directory containing all available languages</param>
        public InstallerGlobalizationService(String resourcesDirectory)
        {
            this.resourcesDirectory = resourcesDirectory;

            // The base name is the executing assembly's file name without extension, so files are
            // named like "<name>.<culture>.resources". For "Setup.exe" the French file is
            // "Setup.fr.resources".
            this.currentManager = ResourceManager.CreateFileBasedResourceManager(Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location), resourcesDirectory, null);
        }

        /// <summary>
        /// Get valid cultures of current <see>InstallerGlobalizationService</see>
        /// </summary>
        public virtual CultureInfo[] ValidCultures
        {
            get
            {
                // Scanned once on first read. Files added later are not seen unless a subclass
                // assigns ValidCultures.
                if (this.validCultures == null)
                {
                    this.validCultures = LoadValidCultures();
                }
                return validCultures;
            }
            protected set
            {
                validCultures = value;
            }
        }

        /// <summary>
        /// Load valid cultures of this installation
        /// It reads resources directories and search for resource files with specefic names
        /// </summary>
        /// <returns>list of valid cultures (may be empty if there is no valid resources file found)</returns>
        protected virtual CultureInfo[] LoadValidCultures()
        {
            DirectoryInfo resDir = new DirectoryInfo(this.ResourcesDirectory);
            if (resDir.Exists)
            {
                List<CultureInfo> result = new List<CultureInfo>();
                string[] splitted = null;
                foreach (FileInfo file in resDir.GetFiles("*.resources"))
                {
                    // The culture is the second-to-last dot segment, so "Setup.fr-FR.resources"
                    // gives "fr-FR". A two-segment neutral file such as "Setup.resources" is
                    // skipped. Two files with the same segment add that culture twice.
                    splitted = file.Name.Split('.');
                    if(splitted.Length >= 3)
                    {
                        string culName = splitted[splitted.Length - 2];
                        try
                        {
                            if(culName != null && culName != "")
                            {
                                if (!culName.Equals("deployment", StringComparison.OrdinalIgnoreCase))
                                {
                                    // An unknown culture name makes this constructor throw. The
                                    // exception is traced and only that file is skipped.
                                    CultureInfo tmp = new CultureInfo(culName);
                                    result.Add(tmp);
                                }
                                else
                                {
                                    // "DaldeVia.Deployment.resources" holds the strings of the assembly's neutral language.
                                    result.Add(new CultureInfo(((NeutralResourcesLanguageAttribute)Attribute.GetCustomAttribute(typeof(InstallerGlobalizationService).Assembly, typeof(NeutralResourcesLanguageAttribute))).CultureName));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Utils.TraceException(ex, true);
                        }
                    }
                }
                return result.ToArray();
            }
            else
            {
                return new CultureInfo[0];
            }
        }

        /// <summary>
        /// Gets the resource manager currently used
        /// </summary>
        public virtual ResourceManager CurrentManager
        {
            get
            {
                return currentManager;
            }
            protected set
            {
                currentManager = value;
            }
        }

        public virtual string Warning
        {
            get { return GetString("Common_Warning"); }
        }

        public virtual string Error
        {
            get { return GetString("Common_Error"); }
        }

        public virtual string Information
        {
            get { return GetString("Common_Information"); }
        }

        /// <summary>
        /// Get formatted resource string 
        /// </summary>
        public virtual String GetString(String id)
        {
            return GetStringFmt(id, false);
        }        

        /// <summary>
        /// Get formatted resource using {0} notation, args parameter can be used to set the arguments
        /// </summary>
        /// <param name="id">the resource key</param>
        /// <param name="args">formatting arguments</param>
        /// <returns>the fomatted resource text</returns>
        public virtual String GetStringFmtS(String id, params object[] args)
        {
            return GetStringFmtParam(id, false, args);
        }

        /// <summary>
        /// Get formatted resource using {0} notation, args parameter can be used to set the arguments
        /// </summary>
        /// <param name="id">the resource key</param>
        /// <param name="throwOnError">throw exception if resource is not found</param>
        /// <param name="args">formatting arguments</param>
        /// <returns>the fomatted resource text</returns>
        public virtual String GetStringFmt(String id, Boolean throwOnError, params object[] args)
        {
            return GetStringFmtParam(id, throwOnError, args);
        }

        /// <summary>
        /// Get formatted resource using {0} notation, args parameter can be used to set the arguments
        /// </summary>
        /// <param name="id">the resource key</param>
        /// <param name="throwOnError">throw exception if resource is not found</param>
        /// <param name="args">formatting arguments</param>
        /// <returns>the fomatted resource text</returns>
        public virtual String GetStringFmtParam(String id, Boolean throwOnError, Object[] args)
        {
            ResourceManager manager = CurrentManager;
            String result = null;
            try
            {                
                // A key missing from every fallback returns null without throwing. So throwOnError
                // only covers failures such as no resource file being found at all.
                result = manager.GetString(id, CurrentCulture);
            }
            catch (Exception ex)
            {
                Utils._sTraceWarning(String.Format("Pas de resources pour {0}", id));
                Utils.TraceException(ex, true);
                if (throwOnError)
                    throw new MissingManifestResourceException(id, ex);
            }
            // Missing text falls back to the key with the arguments appended: "Err_Copy" with (3,
            // null) gives "Err_Copy 3 empty".
            if (result == null)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    id += " " + (args[i] != null ? args[i].ToString() : "empty");
                }
                return id;
            }
            else
            {
                for (int i = 0; i < args.Length; i++)
                {
                    // Only literal "{i}" tokens are replaced, not String.Format, so "{0:N2}" stays
                    // as it is. A null argument removes its token. args must not be null;
                    // GetString passes an empty array.
                    result = result.Replace("{" + i + "}", args[i] != null ? args[i].ToString() : null);
                }
                return result;                
            }
        }
        protected virtual String GetMsgBoxString(String key, String def)
        {
            String ret = GetString(key);            
            // A missing key already returns the key itself, so the default is used only when the
            // stored value is empty.
            if (String.IsNullOrEmpty(ret)) return def;
            return ret;
        }


        /// <summary>
        /// Gets or sets the current UI culture
        /// </summary>
        public virtual CultureInfo CurrentCulture
        {
            get { return currentCulture; }
            // The field is set first because GetMsgBoxString reads CurrentCulture.
            // InformationBoxLangs is static, so the button texts change for every InfoBox dialog
            // in the process.
            set
            {
                currentCulture = value;
                InfoBox.InformationBoxLangs.String_Abort = GetMsgBoxString("Abort", "Abort");
                InfoBox.InformationBoxLangs.String_Cancel = GetMsgBoxString("Cancel", "Cancel");
                InfoBox.InformationBoxLangs.String_Help = GetMsgBoxString("Help", "Help");
                InfoBox.InformationBoxLangs.String_Ignore = GetMsgBoxString("Ignore", "Ignore");
                InfoBox.InformationBoxLangs.String_No = GetMsgBoxString("No", "No");
                InfoBox.InformationBoxLangs.String_OK = GetMsgBoxString("OK", "OK");
                InfoBox.InformationBoxLangs.String_Retry = GetMsgBoxString("Retry", "Retry");
                InfoBox.InformationBoxLangs.String_Yes = GetMsgBoxString("Yes", "Yes");
            }
        }
    }
}
