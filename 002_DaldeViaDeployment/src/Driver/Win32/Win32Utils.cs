/*
 * Wraps the shell SHChangeNotify call so callers can tell Explorer that file associations changed
 * and have it refresh association icons.
 */
using System;
using System.Runtime.InteropServices;

namespace DaldeVia.Deployment.Driver.Win32
{
    public static class Win32Utils
    {
        /* for SHChangeNotify */
        public const long SHCNE_ASSOCCHANGED = 0x08000000;
        public const uint SHCNF_IDLIST = 0x0000;

        /* API functions */
        [DllImport("Shell32.dll", EntryPoint = "SHChangeNotify")]
        private static extern void SHChangeNotifyNative
            (int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        public static void SHChangeNotify
            (long wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2)
        {
            // The event id is taken as long to fit the 0x08000000 constant. It is narrowed without
            // overflow checking to the int the native signature expects.
            SHChangeNotifyNative(unchecked((int)wEventId), uFlags, dwItem1, dwItem2);
        }


        public static void UpdateExplorerAssocIcons()
        {
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
        }

    }
}
