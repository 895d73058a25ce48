/*
 * Base class for installer plugins, with both hooks empty. At the end of InitForPackage,
 * BaseBootstrapper calls BootstrapperLoad on each installer plugin, so a subclass overrides it to
 * act once the bootstrapper exists.
 */
namespace DaldeVia.Deployment.Installers.Interfaces
{
	using DaldeVia.Extentions;
	
	using Bootstrappers;
	
	public class BaseInstallerPlugin : DefaultExtention, IInstallerPlugin
	{
		public virtual void AfterExtentionLoad(PackageInstallerProvider provider)
		{
		}
		
		public virtual void BootstrapperLoad(Bootstrappers.BaseBootstrapper baseBootstrapper)
		{
		}
		// PLUGINS MANAGER
		public const string InstallerPluginGuid = "{02A2B8E6-3C5E-437b-BBF2-1A15BCA7B05E}";
	}
}
