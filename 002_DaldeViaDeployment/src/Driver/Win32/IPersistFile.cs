/*
 * Declares the COM IPersistFile interface for use from managed code. ComImport and
 * InterfaceIsIUnknown bind it to the native IUnknown-based vtable. The methods must therefore stay
 * in this exact order, and the string parameters are marshalled as wide strings.
 */
namespace DaldeVia.Deployment.Driver.Win32 {
    using System.Runtime.InteropServices;

    [ComImport, GuidAttribute("0000010B-0000-0000-C000-000000000046"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPersistFile {
        void GetClassID(out System.Guid pClassID);
        /// <summary>
        /// PreserveSig returns IsDirty's raw HRESULT as an int, so a not-dirty result does not
        /// raise an exception.
        /// </summary>
        [PreserveSig]
        int IsDirty();
        void Load([MarshalAs(UnmanagedType.LPWStr)]
            string pszFileName, int dwMode);
        void Save([MarshalAs(UnmanagedType.LPWStr)]
            string pszFileName, [MarshalAs(UnmanagedType.Bool)]
            bool fRemember);
        void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)]
            string pszFileName);
        void GetCurFile(out System.IntPtr ppszFileName);
    }
}
