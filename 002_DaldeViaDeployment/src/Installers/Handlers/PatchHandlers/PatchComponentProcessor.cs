/*
 * Handles component patch items for a PatchInstaller. HandleKey returns at once for the modes
 * C_ADD, C_MOD and C_DEL and throws for any other mode. The caption and description methods supply
 * fixed French progress text for each item.
 */
using System;
using DaldeVia.Data.Models;
using DaldeVia.Data;
using DaldeVia.Deployment;
using DaldeVia.Deployment.Listers;
using DaldeVia.IO.Utils;
using DaldeVia.IO.Utils.VFS;
using DaldeVia.Deployment.Package;
using DaldeVia.Deployment.Package.Patch;
using DaldeVia.Data.Collections;

namespace DaldeVia.Deployment.Installers.Handlers.PatchHandlers
{
	public class PatchComponentProcessor: PatchInstallHandler
	{
		private PatchInstaller installer = null;
		public PatchComponentProcessor(PatchInstaller installer)
		{
			this.installer = installer;
		}

		public void HandleKey(PatchItem item)
		{
			// ToUpper makes the mode match case-insensitive, so "c_mod" is handled like "C_MOD".
			switch(item.ItemData["Mode"].Value.ToUpper())
			{
				case "C_ADD": return;
				case "C_MOD": return;
				case "C_DEL": return;
				// Any other mode raises NotSupportedException carrying the raw mode text, not the
				// upper-cased one.
				default: throw new NotSupportedException(item.ItemData["Mode"].Value);
			}
		}

		public virtual PatchInstaller Installer
		{
			get
			{
				return this.installer;
			}
		}

		public string GetItemCaption(PatchItem patchItem)
		{
			return "Mise à jour ...";
		}

		public string GetItemDescription(PatchItem patchItem)
		{
			// The description uses the name of the item's Parent.
			return string.Format("Mise à jour du composant {0}", patchItem.Parent.Name);
		}
	}
}
