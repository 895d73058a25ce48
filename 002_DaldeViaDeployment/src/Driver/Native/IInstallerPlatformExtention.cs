using System;

namespace DaldeVia.Deployment.Driver.Native
{
    public interface IInstallerPlatformExtention
    {
        /// <summary>
        /// Returns a boolean indicating whether the provider works
        /// in the operating that called the Initialize method
        /// </summary>
        /// <returns>True if the provider knows how to support the OS; else, false</returns>
        bool SupportCurrentPlatform { get; }

        String ProviderName { get;  }
        PlatformProviderPriority ProviderPriority { get; }
        /// <summary>
        /// The provider itself. SupportCurrentPlatform says whether it works on the running system.
        /// </summary>
        IInstallerPlatformProvider Provider { get;  }
    }
}
