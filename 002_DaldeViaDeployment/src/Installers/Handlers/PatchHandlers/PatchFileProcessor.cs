/*
 * Handles file items of a patch for one PatchInstaller. HandleKey checks the item's Mode value.
 * The caption method returns fixed text, and the description method builds its message from the
 * item's ElemName.
 */
namespace DaldeVia.Deployment.Installers.Handlers.PatchHandlers
{
	using System;
	
	using DaldeVia.Data;
	
	using DaldeVia.IO.Utils.VFS;
	
	using DaldeVia.Deployment.Package;
	using DaldeVia.Deployment.Package.Patch;
	
	public class PatchFileProcessor : PatchInstallHandler
	{
		private PatchInstaller installer = null;
		
		public PatchFileProcessor(PatchInstaller installer)
		{
			this.installer = installer;
		}
		
		public virtual PatchInstaller Installer
		{
			get
			{
				return installer;
			}
		}
		
		public void HandleKey(PatchItem item)
		{
			string key = item.Parent.Name;
			// Mode is upper-cased, so "add", "Add" and "ADD" are treated alike. ADD jumps to SET,
			// and REM and SET are both accepted. Any other value throws NotSupportedException
			// carrying the value in its original case.
			string mode = item.ItemData["Mode"].Value.ToUpper();
			
			switch (mode)
			{
				case "ADD": goto case "SET";
				case "REM": break;
				case "SET": break;
				default:
					throw new NotSupportedException(item.ItemData["Mode"].Value);
			}
		}

		public string GetItemCaption(PatchItem patchItem)
		{
			return "Mise à jour ...";
		}

		public string GetItemDescription(PatchItem patchItem)
		{
			// ElemName is read from the item's data and inserted into a fixed message.
			return String.Format("Mise à jour du fichier {0}", patchItem.ItemData["ElemName"].Value);
		}
	}
}
