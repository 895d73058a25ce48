using System;
using DaldeVia.Data;
using DaldeVia.Data.Implementations.Luna;
using DaldeVia.Deployment.Driver;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Serialization;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using InfoBox;
using DaldeVia.Extentions;
using DaldeVia.Data.Models;
using System.Security;
using DaldeVia.Deployment.Media;
using DaldeVia.IO.Utils.Runtime;
using DaldeVia.Deployment.Driver.Indexer;

namespace DaldeVia.Deployment.Package
{
	/// <summary>
	/// Represent an exception that product installation is already running
	/// </summary>
	[Serializable]
	public class ProductInstallationAlreadyRunningException : Exception
	{
		//
		// For guidelines regarding the creation of new exception types, see
		//    http://msdn.microsoft.com/library/default.asp?url=/library/en-us/cpgenref/html/cpconerrorraisinghandlingguidelines.asp
		// and
		//    http://msdn.microsoft.com/library/default.asp?url=/library/en-us/dncscol/html/csharp07192001.asp
		//

		public ProductInstallationAlreadyRunningException()
		{
		}
		/// <summary>
		/// Standard exception constructors, so the type can be thrown with a message, wrapped, or
		/// serialized across boundaries.
		/// </summary>
		public ProductInstallationAlreadyRunningException(string message) : base(message)
		{
		}
		public ProductInstallationAlreadyRunningException(string message, Exception inner) : base(message, inner)
		{
		}
		/// <summary>
		/// Needed for deserialization, for example when the exception crosses the
		/// MarshalByRefObject boundary this library uses.
		/// </summary>
		protected ProductInstallationAlreadyRunningException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}

	/// <summary>
	/// Represent an installation package instance
	/// </summary>
	public class InstallationPackage
		: MarshalByRefObject
	{
		IDatabase database;
		IDataEntry properties;
		IDataEntry packageRoot;
		PackageComponentsContainer componentsContainer;
		IDataEntry additionnals;
		IDataEntry pluginsKey;
		IDataEntry assembliesKey;
		InstallationCDCollection installationCDs;

		private AssembliesRuntimePackage runtimePackage = null;
		private string packageLoadedFile = "";

		/// <summary>
		/// Get this installation package database handler
		/// </summary>
		public virtual IDatabase Database
		{
			get
			{
				return database;
			}
		}

		/// <summary>
		/// Get this installation package properties
		/// </summary>
		protected virtual IDataEntry Properties
		{
			get
			{
				return properties;
			}
		}

		/// <summary>
		/// Get the root package key
		/// </summary>
		protected virtual IDataEntry PackageRoot
		{
			get
			{
				return packageRoot;
			}
		}

		/// <summary>
		/// Get the containing installable packege components
		/// </summary>
		public virtual PackageComponentsContainer PackageComponents
		{
			get
			{
				return componentsContainer;
			}
		}

		/// <summary>
		/// Get this installation pakage globalization resources container, where are stored localizable strings and othe resources
		/// </summary>
		public virtual IDataEntry GlobalizationResourcesKey
		{
			get
			{
				return AdditionnalsEntry.Child("Globalization");
			}
		}

		/// <summary>
		/// Get the additionnals entry root
		/// </summary>
		public virtual IDataEntry AdditionnalsEntry
		{
			get
			{
				return additionnals;
			}
		}


		/// <summary>
		/// Get the installed updates entry
		/// </summary>
		public virtual IDataEntry InstalledUpdatesEntry
		{
			get
			{
				return AdditionnalsEntry.Child("Updates");
			}
		}

		/// <summary>
		/// Get the plugins root key
		/// </summary>
		public virtual IDataEntry PluginsKey
		{
			get
			{
				return pluginsKey;
			}
		}

		/// <summary>
		/// Get the assemblies plugins root key
		/// </summary>
		public virtual IDataEntry AssembliesKey
		{
			get
			{
				return assembliesKey;
			}
		}

		/// <summary>
		/// Get the installation cds collection
		/// </summary>
		public virtual InstallationCDCollection InstallationCDs
		{
			get
			{
				return installationCDs;
			}
		}

		/// <summary>
		/// Keys are compared ordinal and case-insensitive, so names differing only in case refer to
		/// the same variable.
		/// </summary>
		public virtual Dictionary<string, object> InstanceVariables { get; protected set; }

		public virtual InstallationPackage InstanceParentPackage { get; set; }


		#region CONSTRUCTORS

		/// <summary>
		/// Construct a installation package using the specified database
		/// </summary>
		/// <param name="packageLoadedFile">File name of the loaded package</param>
		public InstallationPackage(IDatabase database, string packageLoadedFile)
		{
			// The dictionary is created before the null check, but a null database still throws
			// before LoadPackageObjects runs.
			this.InstanceVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			this.database = database;
			this.packageLoadedFile = packageLoadedFile;
			ArgumentsHelper.CheckNullArg(database, "database");
			LoadPackageObjects();
		}

		/// <summary>
		/// Construct a installation using the specified file name and a boolean parameter you if to create if not exists
		/// </summary>
		public InstallationPackage(string FileName, bool canCreate, bool canModify)
			: this(FileName, canCreate, canModify, false)
		{

		}

		/// <summary>
		/// Construct a installation using the specified file name and a boolean parameter you if to create if not exists
		/// </summary>
		public InstallationPackage(string FileName, bool canCreate, bool canModify, string tempDirectory)
			: this(FileName, canCreate, canModify, false, tempDirectory)
		{

		}

		/// <summary>
		/// Construct a installation using the specified file name and a boolean parameter you if to create if not exists
		/// </summary>
		public InstallationPackage(string FileName, bool canCreate, bool canModify, bool strictReadOnly)
			: this(FileName, canCreate, canModify, strictReadOnly, null)
		{

		}

		/// <summary>
		/// Construct a installation using the specified file name and a boolean parameter you if to create if not exists
		/// </summary>
		public InstallationPackage(string FileName, bool canCreate, bool canModify, bool strictReadOnly, string tempDirectory)
		{
			// Fields are reset first so the path stored below is the only one recorded, even when
			// creating the temporary directory fails.
			runtimePackage = null;
			packageLoadedFile = "";

			if (string.IsNullOrEmpty(tempDirectory) == false)
			{
				if (Directory.Exists(tempDirectory) == false)
				{
					// Checking existence again after creating the directory turns a silent
					// creation failure into a DirectoryNotFoundException.
					Directory.CreateDirectory(tempDirectory);

					if (Directory.Exists(tempDirectory) == false)
						throw new DirectoryNotFoundException(tempDirectory);
				}
			}

			InstanceVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

			packageLoadedFile = FileName;


			// A package that cannot be modified cannot be created either, so a missing file is an
			// error at once; with canModify true, whether it is created depends on canCreate.
			if (!canModify && !File.Exists(FileName))
				throw new FileNotFoundException(FileName);

			// Strict read-only only applies when modification is also refused; with canModify true
			// this flag is ignored and the normal path below is used.
			if (strictReadOnly && !canModify)
			{

				if (string.IsNullOrEmpty(tempDirectory))
				{
					database = DatabasesManager.Manager.GetDatabaseRef(FileName, canModify, true, true);
				}
				else
				{
					// With a temporary directory the database is opened inside a cached factory
					// context, so opening it goes through that directory; the delegate sets the
					// field before the call returns.
					DatabasesManager.Manager.ExecuteInFactoryContext(LunaDatabaseFactory.CreateCachedFactory(tempDirectory), delegate
					{
						database = DatabasesManager.Manager.GetDatabaseRef(FileName, canModify, true, true);
					});
				}
			}
			else
			{
				if (string.IsNullOrEmpty(tempDirectory))
				{
					// Read-only here is just the inverse of canModify.
					database = DatabasesManager.Manager.GetDatabaseRef(FileName, canCreate, !canModify);
				}
				else
				{
					DatabasesManager.Manager.ExecuteInFactoryContext(LunaDatabaseFactory.CreateCachedFactory(tempDirectory), delegate
					{
						database = DatabasesManager.Manager.GetDatabaseRef(FileName, canCreate, !canModify);
					});
				}
			}
			// Every path has to end here; the properties, components and CDs all come from the
			// database just opened.
			LoadPackageObjects();
		}

		public virtual bool Installed
		{
			get
			{
				return LocalProductIndexEntry.IsProductInstalled(this.ProductGuid);
			}
		}

		

		void LoadPackageObjects()
		{
			// Every package key lives under "Package"; the Child calls below are assumed to hand
			// back entries even in a new database, or later property access fails.
			IDataEntry entry = database.RootKey.Child("Package");

			properties = entry.Child("Properties");
			packageRoot = entry.Child("Root");
			additionnals = entry.Child("Additionals");

			pluginsKey = entry.Child("Plugins");
			// A path with a slash reaches the nested Plugins entry under Assemblies, which is
			// separate from the top-level Plugins key above.
			assembliesKey = entry.Child("Assemblies/Plugins");

			componentsContainer = new PackageComponentsContainer(packageRoot.Child("ComponentsRoot"), this);

			installationCDs = new InstallationCDCollection(packageRoot.Child("CDs"));

		}

		#endregion

		/// <summary>
		/// Ensures that all operations executed on this instance will be flushed to the storage. Also release minner system locks on files
		/// </summary>
		~InstallationPackage()
		{
			// The finalizer calls Close so that, if Close is never called, the database is still
			// closed and its file locks released when the object is collected.
			Close();
		}

		#region GENERIC SERVICES

		/// <summary>
		/// Force to flush all changes on the storage and release the handled database objects on disk
		/// </summary>
		public virtual void Close()
		{
			// Close is idempotent: database becomes null after the first call, and Closed reports
			// exactly that state.
			if (!Closed)
			{
				database.Close();
				database = null;
			}
		}

		/// <summary>
		/// Get a boolean value indicating whether the package has been closed. If the package is colsed, ned to reload again
		/// </summary>
		public virtual bool Closed
		{
			get { return database == null; }
		}

		/// <summary>
		/// Force to flush all chnages to disk, or to the specified file when it is not null
		/// </summary>
		public virtual void Commit(string FileName)
		{
			Utils._sTraceMessage(String.Format("Enregistrement du package chargé à {0} vers {1}", PackageLoadedFile, FileName));
			// The full stack trace is logged with every save to record what triggered the commit.
			Utils._sTraceMessage(Environment.StackTrace);

			// Every commit stamps the package with the major.minor of the assembly doing the save,
			// so any value set earlier is overwritten.
			MinimalRequiredRuntimeVersion = new Version(Assembly.GetExecutingAssembly().GetName().Version.Major, Assembly.GetExecutingAssembly().GetName().Version.Minor);

			// A null file name saves in place; otherwise the database is written to the given
			// file, with true passed to Commit.
			if (FileName == null)
				database.Commit();
			else
				database.Commit(FileName, true);
		}

		/// <summary>
		/// Get or set the version of the minimal runtime required
		/// </summary>
		public virtual Version MinimalRequiredRuntimeVersion { get { return properties["MinimalRequiredRuntimeVersion"].SafeGetValue(new Version(Assembly.GetExecutingAssembly().GetName().Version.Major, Assembly.GetExecutingAssembly().GetName().Version.Minor, 0, 0)); } set { properties["MinimalRequiredRuntimeVersion"].setValue(value); } }

		/// <summary>
		/// Get the registration identifier GUID of the package
		/// </summary>
		public virtual Guid RegistrationID { get { return properties["RegistrationID"].getValue<Guid>(); } }

		/// <summary>
		/// Generate a new RegistrationID ID
		/// </summary>
		public virtual void GenerateNewRegistrationID()
		{
			properties["RegistrationID"].setValue(Guid.NewGuid());
		}

		/// <summary>
		/// Get or set a boolean value indicating that this package was compiled for update. Means that dependencied will be disabled (Such as required CD)
		/// </summary>
		public virtual bool CompiledForUpdate { get { return properties["CompiledForUpdate"].getValue<bool>(); } set { properties["CompiledForUpdate"].setValue(value); } }

		/// <summary>
		/// Get or set a boolean value indicating that this package was compiled for merge module. Means that dependencied will be disabled (Such as required CD). And will not preform software installation
		/// </summary>
		public virtual bool CompiledForMergeModule
		{

			get { return properties["CompiledForMergeModule"].getValue<bool>(); }
			set { properties["CompiledForMergeModule"].setValue(value); }
		}

		/// <summary>
		/// Get or set a boolean value indicating that this package is external as merge module in another installer
		/// </summary>
		public virtual bool IsExternalMergeModule
		{
			get
			{
				// The external flag only counts for merge-module packages; otherwise false is
				// returned whatever is stored.
				if (!CompiledForMergeModule)
					return false;

				// A missing field reads as false without creating the entry.
				if (properties.FieldExists("IsExternalMergeModule"))
				{
					return properties["IsExternalMergeModule"].SafeGetBool(false);
				}
				else
					return false;
			}
			set
			{
				properties["IsExternalMergeModule"].setValue(value);
			}
		}




		/// <summary>
		/// Get or set the package default target directory when user want to install
		/// </summary>
		public virtual string PackageDefaultTargetDir { get { return properties["DefaultTargetDir"].Value; } set { properties["DefaultTargetDir"].Value = value; } }

		/// <summary>
		/// Get or set the resolved package target directory
		/// </summary>
		public virtual string PackageTargetDir { get { return properties["TargetDir"].Value; } set { properties["TargetDir"].Value = value; } }

		/// <summary>
		/// Get or set the package name
		/// </summary>
		public virtual string PackageName { get { return properties["Name"].Value; } set { properties["Name"].Value = value; } }

		/// <summary>
		/// Get or set the package product name like Windows Server 2003 Entreprise
		/// </summary>
		public virtual string ProductName { get { return properties["Product"].Value; } set { properties["Product"].Value = value; } }

		/// <summary>
		/// Get or set the product key words, like ASPX,DOT NET,MVC
		/// </summary>
		public virtual string ProductKeywords { get { return properties["Keywords"].Value; } set { properties["Keywords"].Value = value; } }

		/// <summary>
		/// Get or set the product identifier propery containing its guid
		/// </summary>
		public virtual Guid ProductGuid { get { return properties["Guid"].SafeGetValue(Guid.Empty); } set { properties["Guid"].setValue(value); } }

		/// <summary>
		/// Get or set the update identifier guid. NO THIS IS NOT THE PRODUCT GUID
		/// </summary>
		public virtual Guid UpdateGuid { get { return properties["UpdateGuid"].SafeGetValue(Guid.Empty); } set { properties["UpdateGuid"].setValue(value); } }

		/// <summary>
		/// Get or set the 'Update' Product Identity (VERSION=DoubleVersion{MAJOR,MINOR,BUILD})
		/// </summary>
		public virtual DoubleVersion UpdateTargetProductVersion { get { return properties["UpdateTargetProductVersion"].SafeGetValue(new DoubleVersion(0, 0, 0, 0)); } set { properties["UpdateTargetProductVersion"].setValue(value); } }

		/// <summary>
		/// Get or set the product description string
		/// </summary>
		public virtual string ProductDescription { get { return properties["Description"].Value; } set { properties["Description"].Value = value; } }

		/// <summary>
		/// Get or set the product author name
		/// </summary>
		public virtual string ProductAuthor { get { return properties["Author"].Value; } set { properties["Author"].Value = value; } }

		/// <summary>
		/// Get or set the product company name
		/// </summary>
		public virtual string ProductCompany { get { return properties["Company"].Value; } set { properties["Company"].Value = value; } }

		/// <summary>
		/// Get or set the product manufacturer url
		/// </summary>
		public virtual string ProductUrl { get { return properties["Url"].Value; } set { properties["Url"].Value = value; } }

		/// <summary>
		/// Get or set the Product Identity (VERSION=DoubleVersion{MAJOR,MINOR,BUILD,REVISION})
		/// </summary>
		public virtual DoubleVersion ProductVersion { get { return properties["Version"].SafeGetValue(new DoubleVersion(0, 0, 0, 0)); } set { properties["Version"].setValue(value); } }

		/// <summary>
		/// Get or set the product minor version, matched by patch sequences together with ProductVersion
		/// </summary>
		public virtual double ProductMinorVersion { get { return properties["ProductMinorVersion"].SafeGetValue(0D); } set { properties["ProductMinorVersion"].setValue(value); } }

		/// <summary>
		/// Get or set a boolean value indicating whether to check for valide CD for thies product. If the CD is not the valide one, will prompts the user to insert another CD or adpat changes
		/// </summary>
		public virtual bool EnableCDCheck { get { return properties["EnableCDCheck"].SafeGetBool(true); } set { properties["EnableCDCheck"].setValue(value); } }

		/// <summary>
		/// Get or set a boolean value indicating, even if the caller software authorize to search in drives, this will prevent to search in accessible drives to find the required file for compoent, to avoid big senetive operations
		/// </summary>
		public virtual bool EnablePrimaryFind_SearchDrives { get { return properties["EnablePrimaryFind_SearchDrives"].SafeGetBool(true); } set { properties["EnablePrimaryFind_SearchDrives"].setValue(value); } }

		/// <summary>
		/// Get or set a boolean value indicating that software comptaible only with file in the current CD can search files. Else, indicating whether to search in any accessible disk
		/// </summary>
		public virtual bool PrimaryFind_OnlyCDs { get { return properties["PrimaryFind_OnlyCDs"].SafeGetBool(false); } set { properties["PrimaryFind_OnlyCDs"].setValue(value); } }

		/// <summary>
		/// Get or set a boolean value indicating whether to prompt the user closely if files were not found in the last valide CD, requiring new valide CD. By specifying false on this property, the installer will automatically find new valide CDs
		/// </summary>
		public virtual bool PromptUserForMissingFile { get { return properties["PromptUserForMissingFile"].SafeGetBool(true); } set { properties["PromptUserForMissingFile"].setValue(value); } }

		/// <summary>
		/// Get or set a boolean value indicating whether this package can overwrite its previous installation by a newer level. If false and product was already installed, another version will prevent to re-install this package
		/// </summary>
		public virtual bool CanOverwritePreviousInstallation { get { return properties["CanOverwritePreviousInstallation"].SafeGetValue(true); } set { properties["CanOverwritePreviousInstallation"].setValue(value); } }

		#endregion

		/// <summary>
		/// Get the creation date of the package database
		/// </summary>
		public virtual DateTime PackageCreationDate
		{
			get
			{
				return Database.CreationDate;
			}
		}

		/// <summary>
		/// Get the last save date of the package database
		/// </summary>
		public virtual DateTime PackageLastSaveDate
		{
			get
			{
				return Database.LastSavedDate;
			}
		}


		public virtual string PackageLoadedFile
		{
			get
			{
				return packageLoadedFile;
			}
		}

		public virtual AssembliesRuntimePackage RuntimePackage
		{
			get
			{
				// Built lazily once and cached; ReLoad clears it, so it is rebuilt from the new
				// AssembliesKey.
				if (runtimePackage == null)
					runtimePackage = new AssembliesRuntimePackage(AssembliesKey);

				return runtimePackage;
			}
		}



		internal void ReLoad(IDatabase iDatabase, string packageLoadedFile)
		{
			this.packageLoadedFile = packageLoadedFile;

			// The old database is closed before it is replaced, so this instance must not already
			// be closed or database is null here.
			database.Close();
			database = iDatabase;
			database.ReadSourceComplete();
			// All cached keys and containers are rebuilt from the new database; instances handed
			// out earlier still point at the old one.
			this.LoadPackageObjects();
			runtimePackage = null;
		}


	}
}
