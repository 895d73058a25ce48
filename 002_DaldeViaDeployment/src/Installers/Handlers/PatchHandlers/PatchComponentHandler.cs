/*
 * Registers a PatchComponentProcessor in the calling PatchInstaller's Handlers table under the
 * "_comp" key, so patch items for that action reach it; the attribute gives the extension its
 * identity and name.
 */
namespace DaldeVia.Deployment.Installers.Handlers.PatchHandlers
{
	using DaldeVia.Extentions;
	using DaldeVia.Deployment;
	using DaldeVia.Deployment.Installers;
	using DaldeVia.Data.Models;
	using DaldeVia.IO.Utils;

	[ExtentionAttribute("{F71D803C-62FF-49a8-89BE-D5533B38E802}", "PatchInstallHandlerId_ComponentHandler")]
	public class PatchComponentHandler : DefaultExtention, PatchInstallHandlerPlugin
	{
		/// <summary>
		/// Key under which the processor is stored in the installer's Handlers table.
		/// </summary>
		public const string PatchComponentAction = "_comp";

		public void InstallHandler(PatchInstaller caller)
		{
			PatchComponentProcessor processor = new PatchComponentProcessor(caller);
			caller.Handlers[PatchComponentAction] = processor;
		}
	}
}
