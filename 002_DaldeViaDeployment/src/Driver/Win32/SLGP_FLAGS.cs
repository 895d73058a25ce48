/*
 * Bit flags choosing which form of a shell link's target path to return.
 */
namespace DaldeVia.Deployment.Driver.Win32
{
    using System;

    [Flags]
    public enum SLGP_FLAGS
    {
        SLGP_SHORTPATH = 1,
        SLGP_UNCPRIORITY = 2,
        SLGP_RAWPATH = 4
    }
}
