/*
 * Finds, picks and caches the single installer platform provider for the running OS.
 * CurrentProvider loads lazily on first access and keeps the result in the static provider field.
 * Discovery first registers the extensions of this assembly, then those of the platform runtime
 * DLL next to it if that file exists. It then gathers every platform extension under
 * PlatformPluginId and sorts them into default and user tiers. A lone user provider wins.
 * Otherwise exactly one default provider is required, and any other count throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DaldeVia.Extentions;
using System.IO;
using System.Reflection;
using System.Xml.XPath;

namespace DaldeVia.Deployment.Driver.Native
{
    public static class PlatformProvider_Loader
    {
        public static void EnsurePlatformProviderLoaded()
        {
            // The getter throws when no provider can be set, so reading it here mainly forces the
            // lazy load and surfaces its errors.
            if (CurrentProvider == null)
                throw new InvalidOperationException("Aucun provider de platforme n'a pu être chargé");
        }

        /// <summary>
        /// Set only through LoadPlatformProvider(IInstallerPlatformProvider). It stays null until a
        /// load succeeds.
        /// </summary>
        static IInstallerPlatformProvider provider = null;
        public static IInstallerPlatformProvider CurrentProvider
        {
            get
            {
                if (provider == null)
                    LoadPlatformProvider();
                // Guards against a load that returns without setting a provider.
                if (provider == null)
                    throw new InvalidOperationException("Aucun provider de platforme n'a pu être chargé");
                
                return provider;
            }
        }

        public const string PlatformPluginId = "{DFE8817D-5140-4ea3-A31E-828614078540}";
        public static void LoadPlatformProvider()
        {
            // Registering this assembly first makes built-in providers candidates even when no
            // runtime DLL is present.
            ExtentionsMem.DefaultExtentionsMem.LoadAssembly(Assembly.GetExecutingAssembly());

            string u_path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Assembly current_runtime;
            // On Windows this looks for DaldeVia.Runtimes.Windows.dll in this assembly's folder. A
            // missing file is not an error. An unsupported OS, however, throws inside
            // GetExtendedRuntimeDllName before any file check.
            if(File.Exists(Path.Combine(u_path, GetExtendedRuntimeDllName())))
            {
                current_runtime = Assembly.LoadFile(Path.Combine(u_path, GetExtendedRuntimeDllName()));
                ExtentionsMem.DefaultExtentionsMem.LoadAssembly(current_runtime);    
            }
            
            var first_try = new List<IInstallerPlatformExtention>();
            var second_try = new List<IInstallerPlatformExtention>();

            foreach (ExtentionModel item in ExtentionsMem.DefaultExtentionsMem.getExtentions(PlatformPluginId).Values)
            {
                // Null entries and extensions not implementing IInstallerPlatformExtention are
                // skipped. Any priority other than the two known values throws.
                if (item != null && typeof(IInstallerPlatformExtention).IsAssignableFrom(item.GetType()))
                {
                    var casted = (IInstallerPlatformExtention)item;
                    switch (casted.ProviderPriority)
                    {
                        case PlatformProviderPriority.DefaultProvider:
                            first_try.Add(casted);
                            break;
                        case PlatformProviderPriority.UserProvider:
                            second_try.Add(casted);
                            break;
                        default:
                            throw new NotSupportedException(casted.ProviderPriority.ToString());
                    }
                }
            }

            // Example: with two default providers and one user provider, the user one is loaded
            // and the defaults are ignored. With no user provider and zero or two defaults, it
            // throws.
            switch (second_try.Count)
            {
                case 0:
                    switch (first_try.Count)
                    {
                        case 0:
                            throw new NotSupportedException("Aucun provider n'a pu être trouvé pour la plateforme en cours");
                        case 1:
                            // The boolean overload returns false when the extension rejects the
                            // current platform or has no provider, and that is turned into an
                            // exception here.
                            if(!LoadPlatformProvider(first_try[0]))
                                throw new NotSupportedException("Le provider trouvé pour la plateforme en cours n'a pas pu être chargé");
                            break;
                        default:
                            throw new InvalidOperationException("Plusieurs providers ont été trouvés pour la plateforme en cours");
                    }
                    break;
                case 1:
                    if(!LoadPlatformProvider(second_try[0]))
                        throw new NotSupportedException("Le provider [user] trouvé pour la plateforme en cours n'a pas pu être chargé");
                    break;
                default:
                    throw new InvalidOperationException("Plusieurs providers [user] ont été trouvés pour la plateforme en cours");
            }
        }

        public static bool LoadPlatformProvider(IInstallerPlatformProvider n_provider)
        {
            // Lets a provider be set directly, bypassing discovery. Null is refused and leaves any
            // previous provider in place.
            if (n_provider != null)
            {
                provider = n_provider;
                return true;
            }
            return false;
        }

        public static bool LoadPlatformProvider(IInstallerPlatformExtention n_provider)
        {
            // Accepted only if the extension supports the current platform and exposes a non-null
            // provider.
            if (n_provider != null && n_provider.SupportCurrentPlatform && n_provider.Provider != null)
            {
                return LoadPlatformProvider(n_provider.Provider);
            }
            else
            {
                return false;
            }
        }

        public static string GetExtendedRuntimeDllName()
        {
            PlatformID id = Environment.OSVersion.Platform;
            // Win32NT and Win32Windows both map to "Windows". Win32S and any unlisted value throw.
            switch (id)
            {
                case PlatformID.Unix:
                    return GetRuntimeDllNameForPlatform("Unix");
                case PlatformID.Win32NT:
                case PlatformID.Win32Windows:
                    return GetRuntimeDllNameForPlatform("Windows");
                case PlatformID.WinCE:
                    return GetRuntimeDllNameForPlatform("WindowsCE");
                case PlatformID.Win32S:
                default:
                    throw new NotSupportedException(id.ToString());
            }
        }

        public static string[] GetAllPossiblesPlatforms()
        {
            // The same names GetExtendedRuntimeDllName can pass to GetRuntimeDllNameForPlatform.
            return new string[] { "Unix", "Windows", "WindowsCE" };
        }

        /// <summary>
        /// "Windows" gives "DaldeVia.Runtimes.Windows.dll".
        /// </summary>
        public static string GetRuntimeDllNameForPlatform(string platform)
        {
            return string.Format("DaldeVia.Runtimes.{0}.dll", platform);
        }

    }
}
