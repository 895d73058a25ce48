using System;
using System.Windows.Forms;
using DaldeVia.Extentions;
using DaldeVia.Data;
using DaldeVia.Deployment.Package;
using DaldeVia.Deployment.Installers;
using DaldeVia.Deployment.Installers.DreamWorker;
using DaldeVia.Deployment.Driver;
using DaldeVia.Deployment.Driver.Indexer;
using System.Runtime.InteropServices;
using DaldeVia.Deployment.Assistants.DreamWizard;
using PackageInstallerProvider=DaldeVia.Deployment.Installers.PackageInstallerProvider;
using System.Collections.Generic;
using System.Globalization;
using DaldeVia.Deployment.Helpers;
using DaldeVia.IO.Utils.VFS;

namespace DaldeVia.Deployment.Helpers
{
	/// <summary>
	/// Provide simple services to install/reinstall/uninstall a software
	/// </summary>
	public class ApplicationInstallService : MarshalByRefObject
	{
		Guid productGuid;
		DreamWizardEngine wizardEngine = null;

		
		/// <summary>
		/// Retrieve the instance of the wizard engine helper
		/// </summary>
		public virtual DreamWizardEngine WizardEngine { get { return wizardEngine; } }

		/// <summary>
		/// Get the worker engine instance
		/// </summary>
		public virtual DreamWorkerEngine WorkerEngine { get { return WizardEngine.WorkerEngine; } }


		/// <summary>
		/// Get the package installer provider
		/// </summary>
		public virtual PackageInstallerProvider Provider { get { return WorkerEngine.InstallerProvider; } }

		DaldeVia.Deployment.Sequencers.DefaultSequencer sequencer = null;
		/// <summary>
		/// Le séquenceur de la génération Sequencer/Bootstrapper sur le fournisseur et la sauvegarde de ce service, créé au premier appel.
		/// </summary>
		public virtual DaldeVia.Deployment.Sequencers.DefaultSequencer Sequencer
		{
			get
			{
				if (sequencer == null) sequencer = new DaldeVia.Deployment.Sequencers.DefaultSequencer(Provider, WizardEngine.BackupEntry);
				return sequencer;
			}
		}

		/// <summary>
		/// Get the running product guid
		/// </summary>
		public virtual Guid ProductGuid { get { return productGuid; } }

		/// <summary>
		/// Construct a installe helper using the from the specified package. This function will load
		/// from registry if a product was already installed
		/// </summary>
		public ApplicationInstallService(InstallationPackage package)
			: this(package, true)
		{

		}

		/// <summary>
		/// Construct a installe helper using the from the specified package.
		/// </summary>
		/// <param name="package">The installation package instance</param>
		/// <param name="canLoadFromRegistryIfInstalled">true if the wizard engine is able to load from registry wheter the application is installed, else
		/// will restore from the specified package and NOT install it</param>
		public ApplicationInstallService(InstallationPackage package, bool canLoadFromRegistryIfInstalled)
		{
			// Null is rejected before any field is set, so a failed call never leaves a half-built
			// service with an empty product guid.
			ArgumentsHelper.CheckNullArg(package, "package");

			// The guid is copied from the package once here; later changes to the package's
			// ProductGuid property do not change what Installed and LastModificationDate check.
			productGuid = package.ProductGuid;
			wizardEngine = new DreamWizardEngine(package, canLoadFromRegistryIfInstalled);
		}

		/// <summary>
		/// Construct a installer helper using the specified product guid
		/// </summary>
		public ApplicationInstallService(Guid productGuid)
		{

			// Guid.Empty cannot name a product, so it is rejected like a null argument.
			if (productGuid == Guid.Empty)
				throw new ArgumentNullException("productGuid");

			this.productGuid = productGuid;
			// This engine is built from the guid alone, so the product must be locatable by its
			// guid rather than from a package file.
			wizardEngine = new DreamWizardEngine(productGuid);
		}


		/// <summary>
		/// Initialize the multilanguages service
		/// </summary>
		public virtual void InitializeMultilanguagesService()
		{
			// Called before every read or write of the current culture, so the service exists
			// before it is used; the false argument is passed unchanged to the provider.
			Provider.GenerateGlobalizationService(false);
		}

		/// <summary>
		/// Get the multilanguages service instance
		/// </summary>
		public virtual InstallerGlobalizationService MultilanguagesService { get { return Provider.GlobalizationService; } }


		/// <summary>
		/// Get or set the actual culture of the multilanguages service. Use the function <see cref="InitializeMultilanguagesService()"/>
		/// before
		/// </summary>
		public virtual CultureInfo MultilanguagesServiceActualCulture
		{
			get
			{
				// The getter initializes first so that reading the culture works even if
				// InitializeMultilanguagesService was never called.
				InitializeMultilanguagesService();
				return Provider.GlobalizationService.CurrentCulture;
			}
			set
			{
				InitializeMultilanguagesService();
				Provider.GlobalizationService.CurrentCulture = value;
			}
		}



		/// <summary>
		/// Get all installed product list
		/// </summary>
		public static Guid[] InstalledProducts
		{
			get
			{
				return LocalProductIndexEntry.FindInstalledProducts();
			}
		}

		/// <summary>
		/// Check whether the instance related to product was installed on the minner system
		/// </summary>
		public virtual bool Installed
		{
			get
			{
				return IsProductInstalled(ProductGuid);
			}
		}

		/// <summary>
		/// Get the last modification date of this product
		/// </summary>
		public virtual DateTime LastModificationDate
		{
			get
			{
				// A product that is not installed has no timestamp, so DateTime.MinValue stands
				// for "never modified" instead of calling into the worker engine.
				if (!Installed)
					return DateTime.MinValue;
				return DreamWorkerEngine.GetLastProductTimeStamp(ProductGuid);
			}
		}

		/// <summary>
		/// Check whether the specified product guid was installed on the minner system
		/// </summary>
		public static bool IsProductInstalled(Guid ProductGuid)
		{
			return LocalProductIndexEntry.IsProductInstalled(ProductGuid);
		}

		/// <summary>
		/// Get all components related to this product
		/// </summary>
		public virtual PackageComponent[] Components
		{
			get
			{
				List<PackageComponent> l = new List<PackageComponent>();

				// Components holds only guids; each one is resolved through FindComponent, so an
				// unresolved guid adds whatever FindComponent returns for it.
				foreach (Guid g in Provider.Package.PackageComponents.Components)
				{
					l.Add(Provider.Package.PackageComponents.FindComponent(g));
				}

				return l.ToArray();
			}
		}
		/// <summary>
		/// Get installed installed component
		/// </summary>
		public virtual PackageComponent[] InstalledComponents
		{
			get
			{
				List<PackageComponent> l = new List<PackageComponent>();

				// The worker engine returns the installed tree as one root container; a null root
				// gives an empty array.
				RetrieveInstalledComponents(l, WorkerEngine.RetrieveInstalledComponents());

				return l.ToArray();
			}
		}

		/// <summary>
		/// Get the main (root) component
		/// </summary>
		public virtual PackageComponent MainComponent
		{
			get
			{
				return Provider.Package.PackageComponents.FindComponent(Provider.Package.PackageComponents.RootComponentGuid);
			}
		}

		/// <summary>
		/// Recursively retrieve all installed components
		/// </summary>
		protected virtual void RetrieveInstalledComponents(List<PackageComponent> result, PackageComponentGuidContainer item)
		{
			// A null node ends the recursion, so a missing root or leaf adds nothing.
			if (item == null)
				return;
			// Parents are added before their children, so the result is in depth-first, pre-order
			// order.
			result.Add(Provider.Package.PackageComponents.FindComponent(item.ComponentGuid));
			foreach (PackageComponentGuidContainer v in item.Childs)
				RetrieveInstalledComponents(result, v);
		}


		/// <summary>
		/// Save the current installer worker engine sequences to the cached installation history
		/// </summary>
		public virtual void Commit()
		{

			// Writes back to the file the package was loaded from, not to a new location.
			WorkerEngine.CommitPackage(WorkerEngine.Package.PackageLoadedFile);
		}

		/// <summary>
		/// Close this instance of Wizard Engine services, where you can save before
		/// </summary>
		public virtual void Close(bool commit)
		{
			// Committing has to happen before the wizard engine is closed, because Commit goes
			// through the worker engine.
			if (commit)
				Commit();

			WizardEngine.Close();
		}

		/// <summary>
		/// Check wheter the component guid copy exists in the current package
		/// </summary>
		public virtual bool ComponentExists(Guid componentGuid)
		{
			return Provider.Package.PackageComponents.ComponentExists(componentGuid);
		}




		/// <summary>
		/// Find the specified component
		/// </summary>
		public virtual PackageComponent FindComponent(Guid componentGuid)
		{
			return Provider.Package.PackageComponents.FindComponent(componentGuid);
		}

		/// <summary>
		/// Re install once the specified component
		/// </summary>
		public virtual bool ReInstallComponent(PackageComponent component)
		{
			return ReInstallComponent(component, true, true, true);
		}


		/// <summary>
		/// Re install once the specified component
		/// </summary>
		/// <param name="add_commit">add the commit instruction to the end of the sequence</param>
		/// <param name="first_clear_sequences">clear old sequences</param>
		public virtual bool ReInstallComponent(PackageComponent component, bool execute, bool add_commit, bool first_clear_sequences)
		{
			if (first_clear_sequences)
			{
				// The reset clears earlier sequences only once here; the uninstall and install
				// calls below pass false so they add to the same sequence instead of wiping it.
				WorkerEngine.Reset();
			}

			if (component.Installed)
			{
				// The uninstall step is only queued with no commit of its own; the single commit
				// comes from the install step so both run as one sequence.
				if (!UninstallComponent(component, execute, false, false))
					return false;

				if (!execute)
				{
					// Nothing has run yet, so the component still reads as installed and the
					// install steps are queued here directly.
					WizardEngine.WorkerManagement.Generate_ComponentTreeInstall(component);
					if (add_commit)
						WorkerEngine.Generate_CommitPackage(WorkerEngine.Package.PackageLoadedFile);
					return true;
				}
			}

			return InstallComponent(component, execute, add_commit, false);


		}

		/// <summary>
		/// Generate the installation list instructions for a standard installation
		/// </summary>
		public virtual void GenerateStandardInstall()
		{
			WizardEngine.WorkerEngine.Generate_ProductInstallation();
		}

		/// <summary>
		/// Install once the specified component
		/// </summary>
		public virtual bool InstallComponent(PackageComponent component)
		{
			return InstallComponent(component, true, true, true);
		}



		/// <summary>
		/// Install once the specified component
		/// </summary>
		/// <param name="add_commit">add the commit instruction to the end of the sequence</param>
		public virtual bool InstallComponent(PackageComponent component, bool execute, bool add_commit, bool clear_sequences_first)
		{
			// An installed component returns true at once: nothing is queued, nothing is reset and
			// nothing is executed.
			if (component.Installed)
				return true;

			if (clear_sequences_first)
			{
				WorkerEngine.Reset();
			}

			// The whole component tree is queued, not just the given node.
			WizardEngine.WorkerManagement.Generate_ComponentTreeInstall(component);

			if (add_commit)
			{
				// The commit goes after the tree install so the package is saved only once the
				// install steps have run in the sequence.
				WizardEngine.WorkerEngine.Generate_CommitPackage(WorkerEngine.Package.PackageLoadedFile);
			}

			if (execute)
			{
				// With execute false the queued steps are left for the caller to run, and true
				// means only that they were queued.
				return WizardEngine.ExecuteMode(WorkerActionId.Custom, false);
			}
			else
				return true;
		}



		/// <summary>
		/// Uninstall the specified product component
		/// </summary>
		public virtual bool UninstallComponent(PackageComponent component)
		{
			return UninstallComponent(component, true, true, true);
		}




		/// <summary>
		/// Uninstall the specified product component
		/// </summary>
		/// <param name="add_commit">add the commit instruction to the end of the sequence</param>
		public virtual bool UninstallComponent(PackageComponent component, bool execute, bool add_commit, bool clear_sequences_first)
		{
			// A component that is not installed counts as removed and returns true without
			// touching the sequences.
			if (!component.Installed)
				return true;

			if (clear_sequences_first)
			{
				WorkerEngine.Reset();
			}

			WizardEngine.WorkerManagement.Generate_ComponentTreeUninstall(component);

			if (add_commit)
			{
				WorkerEngine.Generate_CommitPackage(WorkerEngine.Package.PackageLoadedFile);
			}

			if (execute)
			{
				return WizardEngine.ExecuteMode(WorkerActionId.Custom, false);
			}
			else
				return true;
		}

		/// <summary>
		/// Generate the installation list instructions for a standard re installation
		/// </summary>
		public virtual void GenerateStandardReInstall()
		{
			// Each component's runtime selection has to match what is installed before the
			// reinstall is generated, because the reinstall is built from that selection.
			SelectInstalledComponents(Provider.Package.PackageComponents);
			
			WizardEngine.WorkerManagement.Generate_ApplicationReinstall();
		}

		/// <summary>
		/// Walks the top-level components of the container, then their subtrees; every component
		/// visited has its selection overwritten, so a manual selection is lost.
		/// </summary>
		void SelectInstalledComponents(PackageComponentsContainer packageComponentsContainer)
		{
			foreach (Guid g in packageComponentsContainer.ChildComponents)
			{
				PackageComponent component = packageComponentsContainer.FindComponent(g);
				component.ComponentRuntimeSelected = component.Installed;

				SelectInstalledComponents(component, packageComponentsContainer);
			}
		}

		/// <summary>
		/// Recursive step over a component's children; lookups go through the container passed in,
		/// so a child guid has to resolve there.
		/// </summary>
		void SelectInstalledComponents(PackageComponent _component, PackageComponentsContainer container)
		{
			foreach (Guid g in _component.ChildComponents)
			{

				PackageComponent component = container.FindComponent(g);
				component.ComponentRuntimeSelected = component.Installed;

				SelectInstalledComponents(component, container);
			}
		}



		/// <summary>
		/// Generate the installation list instructions for a standard uninstallation
		/// </summary>
		public virtual void GenerateStandardUninstall()
		{
			WorkerEngine.Generate_ProductUninstallation();
		}

		/// <summary>
		/// Uninstall this application, without prompt to the user for Commit or Cancel the job etc
		/// </summary>
		public virtual bool UninstallApplication()
		{
			// Any earlier sequences are neither cleared nor confirmed here; the generated
			// uninstall runs right away in custom mode.
			GenerateStandardUninstall();
			return WizardEngine.ExecuteMode(WorkerActionId.Custom, false);
		}

		/// <summary>
		/// Get a IOFS directory in the package for the specified component
		/// </summary>
		/// <param name="directoryAddress">Address of the directory in the component</param>
		public virtual DaldeVia.IO.Utils.VFS.IVFSDirectory GetIODirectory(PackageComponent component, string directoryAddress)
		{
			ArgumentsHelper.CheckNullArg(component, "component");
			ArgumentsHelper.CheckNullString(directoryAddress, "directoryAddress");

			// The false argument is passed through to GetDirectory unchanged.
			return component.InternalDirectory.GetDirectory(directoryAddress, false);
		}



		/// <summary>
		/// Get a IOFS file in the package for the specified component
		/// </summary>
		/// <param name="fileAddress">Address of the file in the component</param>
		public virtual IVFSFile GetIOFile(PackageComponent component, string fileAddress)
		{
			ArgumentsHelper.CheckNullArg(component, "component");
			ArgumentsHelper.CheckNullString(fileAddress, "fileAddress");

			// The file is always opened in read mode.
			return component.InternalDirectory.GetFile(fileAddress, FileOpenMode.Read);
		}
		/// <summary>
		/// Get the data of a IOFS file in the package for the specified component
		/// </summary>
		/// <param name="fileAddress">Address of the file in the component</param>
		public virtual DaldeVia.Data.IStreamObject GetIOFileData(PackageComponent component, string fileAddress)
		{
			IVFSFile file = GetIOFile(component, fileAddress);

			// A file that cannot be found gives null rather than an exception.
			if (file == null)
				return null;

			return Provider.RetrieveFileData(file);
		}

		/// <summary>
		/// Ensure that the component with the specified guid is installed on the minner system.
		/// If the component is not installed, it will be installed. Else, it will be reinstalled only if forceReInstall is true
		/// </summary>
		public virtual bool NeedComponent(Guid componentGuid, bool forceReInstall, out Exception optionnalException)
		{
			// Any failure is handed back through optionnalException and turns into false, so this
			// method does not throw for errors raised inside the try.
			optionnalException = null;

			try
			{
				PackageComponent component = FindComponent(componentGuid);

				// One reset at the start, so the optional uninstall and the install build a single
				// sequence that runs in one execution.
				WorkerEngine.Reset();
				// This reads the state before anything runs; with forceReInstall the uninstall,
				// install and commit are all queued before the single execution.
				if (component.Installed)
				{
					if (forceReInstall)
					{
						ReInstallComponent(component, false, true, false);
						return WizardEngine.ExecuteMode(WorkerActionId.Custom, false);
					}
					else
						return true;
				}

				// execute is false so the steps are only queued, and add_commit is true so the
				// commit ends the sequence that ExecuteMode runs next.
				InstallComponent(component, false, true, false);
				return WizardEngine.ExecuteMode(WorkerActionId.Custom, false);
			}
			catch (Exception ex)
			{
				optionnalException = ex;
				return false;
			}
		}
	}
}
