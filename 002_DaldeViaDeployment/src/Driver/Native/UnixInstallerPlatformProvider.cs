using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using DaldeVia.Deployment.Driver.Indexer;
using DaldeVia.Deployment.Driver.Win32;
using DaldeVia.Extentions;

namespace DaldeVia.Deployment.Driver.Native
{
    /// <summary>
    /// Built-in platform provider for Unix under Mono. The installer's data (products index, logs,
    /// backups, reboot flag) lives under the first writable folder of DataRoots; the uninstall
    /// entry goes through WindowsUninstallRegistry, which Mono's registry serves; shortcuts are
    /// freedesktop ".desktop" files.
    /// </summary>
    [Extention(PlatformProvider_Loader.PlatformPluginId, "DaldeVia.Deployment.Driver.Native.UnixInstallerPlatformProvider")]
    public class UnixInstallerPlatformProvider : DefaultExtention, IInstallerPlatformExtention, IInstallerPlatformProvider
    {
        /// <summary>
        /// Linux's identifier of the running boot, which changes at each boot.
        /// </summary>
        private const string BootIdFile = "/proc/sys/kernel/random/boot_id";

        public UnixInstallerPlatformProvider()
        {
            providerName = "Unix";
            extentionName = "UnixInstallerPlatformProvider";
            extentionDescription = "Fournisseur de plateforme intégré pour Unix (Mono)";
        }

        #region IInstallerPlatformExtention

        public virtual bool SupportCurrentPlatform
        {
            get { return Environment.OSVersion.Platform == PlatformID.Unix; }
        }

        public virtual PlatformProviderPriority ProviderPriority
        {
            get { return PlatformProviderPriority.DefaultProvider; }
        }

        public virtual IInstallerPlatformProvider Provider
        {
            get { return this; }
        }

        #endregion

        #region Special directories

        /// <summary>
        /// Folders that may hold the installer's data, in the order they are tried (the same as
        /// the runtime driver store's).
        /// </summary>
        public static string[] DataRoots
        {
            get { return DriversManager.DataRoots; }
        }

        private string dataRoot = null;

        /// <summary>
        /// The first folder of DataRoots that this process may write to, chosen once and created.
        /// </summary>
        public virtual string DataRoot
        {
            get
            {
                if (dataRoot == null)
                {
                    foreach (string root in DataRoots)
                    {
                        if (IsWritableDirectory(root))
                        {
                            dataRoot = root;
                            break;
                        }
                    }
                    if (dataRoot == null)
                        throw new DeploymentBaseException("Aucun dossier de données de l'installeur n'est accessible en écriture");
                }
                return dataRoot;
            }
        }

        private static bool IsWritableDirectory(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                string probe = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".tmp");
                using (new FileStream(probe, FileMode.CreateNew)) { }
                File.Delete(probe);
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// "Index", "Logs" and "Backups" under DataRoot. The folders themselves are created by
        /// their users.
        /// </summary>
        public virtual string GetInstallerSpecialDirectory(InstallerSpecialDirectory directory)
        {
            switch (directory)
            {
                case InstallerSpecialDirectory.ProductsIndexDirectory:
                    return Path.Combine(DataRoot, "Index");
                case InstallerSpecialDirectory.LogsDirectory:
                    return Path.Combine(DataRoot, "Logs");
                case InstallerSpecialDirectory.BackupsDirectory:
                    return Path.Combine(DataRoot, "Backups");
                default:
                    throw new ArgumentOutOfRangeException("directory", directory.ToString());
            }
        }

        private IPacketsRegistryIndex packetsRegistryIndex = null;

        public virtual IPacketsRegistryIndex PacketsRegistryIndexManager
        {
            get
            {
                if (packetsRegistryIndex == null)
                    packetsRegistryIndex = new FilePacketsRegistryIndex(GetInstallerSpecialDirectory(InstallerSpecialDirectory.ProductsIndexDirectory));
                return packetsRegistryIndex;
            }
        }

        /// <summary>
        /// Utils.ParsePath: the %name% of Environment.SpecialFolder, then environment variables.
        /// </summary>
        public virtual string ParseGlobalSystemPaths(string path)
        {
            return Utils.ParsePath(path, null);
        }

        public virtual string[] GlobalSystemPathNames
        {
            get { return Enum.GetNames(typeof(Environment.SpecialFolder)); }
        }

        #endregion

        #region Uninstall entry

        /// <summary>
        /// WindowsUninstallRegistry has its own information class: DisplayIcon is not kept, and
        /// Version becomes the double Major + Minor / 10000, so Major.Minor reads back (Minor below
        /// 10000), not Build and Revision. Its key is under HKEY_LOCAL_MACHINE, which Mono keeps in
        /// /etc/mono/registry: a setup run by another user than root installs without the entry, and
        /// says so in the trace.
        /// </summary>
        public virtual void RegisterApplicationUninstall(Guid ProductGuid, UninstallInformations Infos)
        {
            ArgumentsHelper.CheckNullArg(Infos, "Infos");
            WindowsUninstallRegistry.UninstallInformations entry = new WindowsUninstallRegistry.UninstallInformations();
            entry.Comments = Infos.Comments;
            entry.Contact = Infos.Contact;
            entry.DisplayName = Infos.DisplayName;
            entry.DisplayVersion = Infos.DisplayVersion;
            entry.EstimatedSize = Infos.EstimatedSize;
            entry.InstallDate = Infos.InstallDate;
            entry.InstallLocation = Infos.InstallLocation;
            entry.InstallSource = Infos.InstallSource;
            entry.Publisher = Infos.Publisher;
            entry.URLInfoAbout = Infos.URLInfoAbout;
            entry.URLUpdateInfo = Infos.URLUpdateInfo;
            entry.UninstallString = Infos.UninstallString;
            if (Infos.Version != null)
                entry.Version = Infos.Version.Major + Infos.Version.Minor / 10000.0;
            try
            {
                WindowsUninstallRegistry.RegisterApplicationUninstall(ProductGuid, entry);
            }
            catch (System.Security.SecurityException ex)
            {
                Utils._sTraceWarning(string.Format("Entrée de désinstallation de {0} non enregistrée : {1}", ProductGuid, ex.Message));
            }
            catch (UnauthorizedAccessException ex)
            {
                Utils._sTraceWarning(string.Format("Entrée de désinstallation de {0} non enregistrée : {1}", ProductGuid, ex.Message));
            }
        }

        public virtual void UnRegisterApplicationUninstall(Guid ProductGuid)
        {
            WindowsUninstallRegistry.UnRegisterApplicationUninstall(ProductGuid);
        }

        public virtual bool IsRegisteredApplicationUninstall(Guid ProductGuid, out UninstallInformations Infos)
        {
            Infos = null;
            WindowsUninstallRegistry.UninstallInformations entry;
            if (!WindowsUninstallRegistry.IsRegisteredApplicationUninstall(ProductGuid, out entry))
                return false;
            Infos = new UninstallInformations();
            Infos.Comments = entry.Comments;
            Infos.Contact = entry.Contact;
            Infos.DisplayName = entry.DisplayName;
            Infos.DisplayVersion = entry.DisplayVersion;
            Infos.EstimatedSize = entry.EstimatedSize;
            Infos.InstallDate = entry.InstallDate;
            Infos.InstallLocation = entry.InstallLocation;
            Infos.InstallSource = entry.InstallSource;
            Infos.Publisher = entry.Publisher;
            Infos.URLInfoAbout = entry.URLInfoAbout;
            Infos.URLUpdateInfo = entry.URLUpdateInfo;
            Infos.UninstallString = entry.UninstallString;
            int major = (int)Math.Floor(entry.Version);
            Infos.Version = new Version(major, (int)Math.Round((entry.Version - major) * 10000), 0, 0);
            return true;
        }

        #endregion

        #region Shortcuts

        /// <summary>
        /// Writes LinkFile, under the name given, as a freedesktop desktop entry: Exec starts the
        /// target (through mono for an .exe), Path is the working directory, Comment the description,
        /// Icon the icon file. The X-DaldeVia-* keys keep the target, arguments and icon index as
        /// given, for GetPlatformShortcut.
        /// </summary>
        public virtual void CreatePlatformShortcut(string LinkFile, ShortcutInfo Infos)
        {
            ArgumentsHelper.CheckNullString(LinkFile, "LinkFile");
            ArgumentsHelper.CheckNullArg(Infos, "Infos");
            ArgumentsHelper.CheckNullString(Infos.Path, "Infos.Path");

            // Exec quoting: inside double quotes \ " ` $ are escaped; % is doubled everywhere.
            string exec = "\"" + Infos.Path.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("`", "\\`").Replace("$", "\\$") + "\"";
            if (string.Equals(Path.GetExtension(Infos.Path), ".exe", StringComparison.OrdinalIgnoreCase))
                exec = "mono " + exec;
            if (!string.IsNullOrEmpty(Infos.Arguments))
                exec += " " + Infos.Arguments;

            StringBuilder text = new StringBuilder("[Desktop Entry]\n");
            AppendDesktopValue(text, "Type", "Application");
            AppendDesktopValue(text, "Version", "1.0");
            AppendDesktopValue(text, "Name", Path.GetFileNameWithoutExtension(LinkFile));
            AppendDesktopValue(text, "Comment", Infos.Description);
            AppendDesktopValue(text, "Exec", exec.Replace("%", "%%"));
            AppendDesktopValue(text, "Path", Infos.WorkingDirectory);
            AppendDesktopValue(text, "Icon", Infos.IconPath);
            AppendDesktopValue(text, "X-DaldeVia-Target", Infos.Path);
            AppendDesktopValue(text, "X-DaldeVia-Arguments", Infos.Arguments);
            AppendDesktopValue(text, "X-DaldeVia-IconIndex", Infos.IconIndex.ToString(CultureInfo.InvariantCulture));
            File.WriteAllText(LinkFile, text.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Reads the [Desktop Entry] group of LinkFile. For an entry not written by
        /// CreatePlatformShortcut, Path receives the whole Exec command line.
        /// </summary>
        public virtual bool GetPlatformShortcut(string LinkFile, ShortcutInfo OutInfos, out Exception ex)
        {
            ex = null;
            try
            {
                ArgumentsHelper.CheckNullArg(OutInfos, "OutInfos");
                Dictionary<string, string> values = new Dictionary<string, string>();
                bool inEntry = false, found = false;
                foreach (string line in File.ReadAllLines(LinkFile, Encoding.UTF8))
                {
                    string trimmed = line.Trim();
                    if (trimmed.StartsWith("["))
                    {
                        inEntry = trimmed == "[Desktop Entry]";
                        found |= inEntry;
                    }
                    else if (inEntry && !trimmed.StartsWith("#"))
                    {
                        int i = line.IndexOf('=');
                        if (i > 0) values[line.Substring(0, i).Trim()] = UnescapeDesktopValue(line.Substring(i + 1).TrimStart());
                    }
                }
                if (!found)
                    throw new InvalidDataException(string.Format("{0} n'est pas un fichier .desktop", LinkFile));

                OutInfos.Description = DesktopValue(values, "Comment");
                OutInfos.WorkingDirectory = DesktopValue(values, "Path");
                OutInfos.IconPath = DesktopValue(values, "Icon");
                if (values.ContainsKey("X-DaldeVia-Target"))
                {
                    OutInfos.Path = values["X-DaldeVia-Target"];
                    OutInfos.Arguments = DesktopValue(values, "X-DaldeVia-Arguments");
                }
                else
                {
                    OutInfos.Path = DesktopValue(values, "Exec");
                    OutInfos.Arguments = "";
                }
                int iconIndex;
                OutInfos.IconIndex = int.TryParse(DesktopValue(values, "X-DaldeVia-IconIndex"), NumberStyles.Integer, CultureInfo.InvariantCulture, out iconIndex) ? iconIndex : 0;
                return true;
            }
            catch (Exception e)
            {
                ex = e;
                return false;
            }
        }

        /// <summary>
        /// An empty value writes no line. Escapes as the desktop entry format: \\ \n \t \r, and \s
        /// for a leading space.
        /// </summary>
        private static void AppendDesktopValue(StringBuilder text, string key, string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            value = value.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\t", "\\t").Replace("\r", "\\r");
            if (value.StartsWith(" ")) value = "\\s" + value.Substring(1);
            text.Append(key).Append('=').Append(value).Append('\n');
        }

        private static string UnescapeDesktopValue(string value)
        {
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && i + 1 < value.Length)
                {
                    i++;
                    switch (value[i])
                    {
                        case 's': result.Append(' '); break;
                        case 'n': result.Append('\n'); break;
                        case 't': result.Append('\t'); break;
                        case 'r': result.Append('\r'); break;
                        default: result.Append(value[i]); break;
                    }
                }
                else
                {
                    result.Append(value[i]);
                }
            }
            return result.ToString();
        }

        private static string DesktopValue(Dictionary<string, string> values, string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : "";
        }

        /// <summary>
        /// Desktop environments watch their application folders themselves; shell32's
        /// SHChangeNotify does not exist here, so there is nothing to call.
        /// </summary>
        public virtual void UpdateExplorerIcons()
        {
        }

        /// <summary>
        /// An .ico file is loaded itself (iconIndex is not used); for other files, Mono's
        /// associated icon.
        /// </summary>
        public virtual Icon GetIconForFile(string FilePath, int iconIndex)
        {
            if (string.Equals(Path.GetExtension(FilePath), ".ico", StringComparison.OrdinalIgnoreCase))
                return new Icon(FilePath);
            return Icon.ExtractAssociatedIcon(FilePath);
        }

        #endregion

        #region Reboot

        /// <summary>
        /// The setup cannot reboot the system here: it returns false, and the user reboots.
        /// </summary>
        public virtual bool Reboot(RebootReason reason)
        {
            Utils._sTraceWarning(string.Format("Redémarrage demandé ({0}) : le système doit être redémarré par l'utilisateur", reason));
            return false;
        }

        /// <summary>
        /// Unix has no move at boot, and lets a file in use be replaced or removed, so the move is
        /// done now: src replaces dst, or src is deleted when dst is null. A failure is traced and
        /// the file left as it is.
        /// </summary>
        public virtual void MoveFileOnReboot(string src, string dst)
        {
            try
            {
                if (dst == null)
                {
                    if (File.Exists(src)) File.Delete(src);
                }
                else if (File.Exists(dst))
                {
                    File.Replace(src, dst, null);
                }
                else
                {
                    File.Move(src, dst);
                }
            }
            catch (Exception ex)
            {
                Utils._sTraceWarning(string.Format("Impossible de déplacer {0} vers {1}\n{2}", src, dst, ex));
            }
        }

        private string RebootFlagFile
        {
            get { return Path.Combine(DataRoot, "RebootNeeded"); }
        }

        private static string CurrentBootId()
        {
            return File.Exists(BootIdFile) ? File.ReadAllText(BootIdFile).Trim() : "";
        }

        /// <summary>
        /// The flag is a file holding the boot id of when it was set, so it ends with the next boot
        /// (on a system without /proc's boot_id, only when set to false).
        /// </summary>
        public virtual void SetRebootNeeded(bool newValue)
        {
            if (newValue)
                File.WriteAllText(RebootFlagFile, CurrentBootId());
            else if (File.Exists(RebootFlagFile))
                File.Delete(RebootFlagFile);
        }

        public virtual bool GetRebootNeeded()
        {
            return File.Exists(RebootFlagFile) && File.ReadAllText(RebootFlagFile).Trim() == CurrentBootId();
        }

        #endregion

        #region System

        public virtual string ProviderDisplayName
        {
            get { return "Unix (Mono)"; }
        }

        /// <summary>
        /// The file's version resource (Mono reads it from PE files); 0.0.0.0 for other files.
        /// </summary>
        public virtual Version GetFileVersion(string path)
        {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }

        /// <summary>
        /// PRETTY_NAME of /etc/os-release, else Environment.OSVersion.
        /// </summary>
        public virtual string GetOSName()
        {
            const string osRelease = "/etc/os-release";
            if (File.Exists(osRelease))
            {
                foreach (string line in File.ReadAllLines(osRelease))
                {
                    if (line.StartsWith("PRETTY_NAME="))
                        return line.Substring("PRETTY_NAME=".Length).Trim('"');
                }
            }
            return Environment.OSVersion.VersionString;
        }

        public virtual void UIDoEvents()
        {
            Application.DoEvents();
        }

        public virtual bool Support_ControlStyles
        {
            get { return false; }
        }

        public virtual bool Support_UITransparency
        {
            get { return false; }
        }

        /// <summary>
        /// No transparency here: a control and its children with a transparent back color get the
        /// first opaque one of their parents, else defaultTransparentReplacement.
        /// </summary>
        public virtual void Check_UIControl(Control control, Color defaultTransparentReplacement)
        {
            if (control == null) return;
            if (control.BackColor.A < 255)
            {
                Color replacement = defaultTransparentReplacement;
                for (Control parent = control.Parent; parent != null; parent = parent.Parent)
                {
                    if (parent.BackColor.A == 255)
                    {
                        replacement = parent.BackColor;
                        break;
                    }
                }
                control.BackColor = replacement;
            }
            foreach (Control child in control.Controls)
                Check_UIControl(child, defaultTransparentReplacement);
        }

        #endregion

        #region Drives

        /// <summary>
        /// The mounted drives that are ready.
        /// </summary>
        public virtual DriveInfo[] GetAccessibleDrives()
        {
            List<DriveInfo> drives = new List<DriveInfo>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (drive.IsReady) drives.Add(drive);
                }
                catch (IOException)
                {
                }
            }
            return drives.ToArray();
        }

        public virtual bool SupportDiskSpaceCalculation
        {
            get { return true; }
        }

        /// <summary>
        /// Free space for the user on the mount that holds dir, or its nearest existing parent when
        /// dir is not created yet.
        /// </summary>
        public virtual long GetDiskFreeSpace(string dir)
        {
            ArgumentsHelper.CheckNullString(dir, "dir");
            string path = Path.GetFullPath(dir);
            while (!Directory.Exists(path) && Path.GetDirectoryName(path) != null)
                path = Path.GetDirectoryName(path);

            DriveInfo best = null;
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                string root = drive.RootDirectory.FullName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if ((path + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.Ordinal)
                    && (best == null || root.Length > best.RootDirectory.FullName.TrimEnd(Path.DirectorySeparatorChar).Length + 1))
                    best = drive;
            }
            if (best == null)
                throw new DriveNotFoundException(dir);
            return best.AvailableFreeSpace;
        }

        #endregion
    }
}
