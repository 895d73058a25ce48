/*
 * Registers the file patch handler. When a PatchInstaller loads this extension, InstallHandler
 * creates a PatchFileProcessor bound to that installer and stores it in the installer's Handlers
 * under the "_file" action key.
 */
namespace DaldeVia.Deployment.Installers.Handlers.PatchHandlers
{
	using DaldeVia.Extentions;

	using DaldeVia.Deployment.Package;
	using DaldeVia.Deployment.Package.Patch;

	[ExtentionAttribute("{F71D803C-62FF-49a8-89BE-D5533B38E802}", "PatchInstallHandlerId_FileHandler")]
	public class PatchFileHandler : DefaultExtention, PatchInstallHandlerPlugin
	{
		/// <summary>
		/// Key under which the processor is placed in caller.Handlers.
		/// </summary>
		public const string	PatchFileAction = "_file";
				
		public void InstallHandler(PatchInstaller caller)
		{
			PatchFileProcessor fileProccessor = new PatchFileProcessor(caller);
			
			caller.Handlers[PatchFileAction]
				= fileProccessor;
		}
	}

}
