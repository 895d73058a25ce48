/*
 * Opens an InstallationPackage, either from the local product index by GUID or from a package
 * file, and exposes its product GUID, merge-module flag and installed status. Call Close last,
 * since the other members read the package it clears.
 */
using System;

using DaldeVia.Extentions;


using System.IO;
using DaldeVia.Deployment.Driver.Indexer;
using DaldeVia.Deployment.Package;

namespace DaldeVia.Deployment.Helpers {
    public class ApplicationPackageInfo : MarshalByRefObject
	{
		private InstallationPackage package	=	null;

		public ApplicationPackageInfo(System.Guid InstalledPackage)
		{
			// An empty GUID is rejected before any index lookup is made.
			if (InstalledPackage == System.Guid.Empty)
				throw new ArgumentNullException("productGuid");

			this.package = new InstallationPackage(LocalProductIndexEntry.FindProductIndex(InstalledPackage), false, false);
		}

		public ApplicationPackageInfo(string FileName)
		{
			if (!File.Exists(FileName))
				throw new FileNotFoundException("Fichier introvable", FileName);

			this.package	=	new InstallationPackage(FileName, false, false);
		}

		public virtual bool Installed
		{
			get	{
				// Queried from the local index on each read, so it reflects the current state
				// rather than construction time.
				return LocalProductIndexEntry.IsProductInstalled(this.ProductGuid);
			}
		}

		public virtual InstallationPackage Package {
			get { return this.package; }
		}

		public virtual System.Guid ProductGuid {
			get { return this.Package.ProductGuid; }
		}

		public virtual bool IsMergeModule
		{
			get { return this.Package.CompiledForMergeModule; }
		}

		public virtual void Close()
		{
			if (this.Package != null)
			{
				// A second Close finds the package already null and does nothing.
				this.Package.Close();
				this.package = null;
			}
		}

		public virtual ApplicationInstallService CreateInstallService() {
			return new ApplicationInstallService(this.ProductGuid);
		}
	}
}
