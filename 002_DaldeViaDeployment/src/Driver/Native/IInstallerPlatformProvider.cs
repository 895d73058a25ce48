/*
 * Abstracts operating system services the installer needs. These include special directories,
 * explorer icons, uninstall registration, shortcuts, reboot requests and delayed file moves, file
 * versions, drives and free disk space. It also covers system path expansion, a packets registry
 * index and Windows Forms control checks. Feature flags such as Support_UITransparency and
 * SupportDiskSpaceCalculation are exposed beside the related methods.
 */
using System;
using DaldeVia.Deployment.Driver.Indexer;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

namespace DaldeVia.Deployment.Driver.Native
{
    public interface IInstallerPlatformProvider
    {
        String GetInstallerSpecialDirectory(InstallerSpecialDirectory directory);
        void UpdateExplorerIcons();
        Icon GetIconForFile(String FilePath, int iconIndex);
        void RegisterApplicationUninstall(Guid ProductGuid, UninstallInformations Infos);
        void UnRegisterApplicationUninstall(Guid ProductGuid);
        bool IsRegisteredApplicationUninstall(Guid ProductGuid, out UninstallInformations Infos);
        void CreatePlatformShortcut(String LinkFile, ShortcutInfo Infos);
        /// <summary>
        /// OutInfos is not an out parameter, so the caller supplies the object to fill; an error
        /// comes back through ex.
        /// </summary>
        bool GetPlatformShortcut(String LinkFile, ShortcutInfo OutInfos, out Exception ex);
        String ProviderDisplayName { get; }
        bool Reboot(RebootReason reason);
        void MoveFileOnReboot(String src, String dst);
        Version GetFileVersion(String path);
        void SetRebootNeeded(bool newValue);
        bool GetRebootNeeded();
        String GetOSName();
        void UIDoEvents();
        DriveInfo[] GetAccessibleDrives();
        IPacketsRegistryIndex PacketsRegistryIndexManager { get; }
        String ParseGlobalSystemPaths(String path);
        String[] GlobalSystemPathNames { get; }
        bool Support_ControlStyles { get; }
        bool Support_UITransparency { get; }
        /// <summary>
        /// Takes a System.Drawing Color to use when a transparent color is replaced.
        /// </summary>
        void Check_UIControl(Control control, Color defaultTransparentReplacement);
        bool SupportDiskSpaceCalculation { get; }
        long GetDiskFreeSpace(String dir);
    }
}
