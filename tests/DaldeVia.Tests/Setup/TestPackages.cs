/*
 * Builds installation packages for the setup tests and runs the uninstall of an installed product.
 * Make fills the product fields, creates one root component, gives it files through AddFiles and a
 * registry value through a VFS image, and returns the package unsaved. AddChild adds further
 * optional components under a parent through the same AddFiles. Uninstall starts the uninstall
 * action for a product guid and closes the wizard engine afterwards.
 */
using System;
using System.IO;
using DaldeVia.Data.Models;
using DaldeVia.Deployment.Assistants.DreamWizard;
using DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces.Bases;
using DaldeVia.Deployment.Driver;
using DaldeVia.Deployment.Installers.DreamWorker;
using DaldeVia.Deployment.Installers.DreamWorker.Workers.Registry;
using DaldeVia.Deployment.Listers;
using DaldeVia.Deployment.Package;
using DaldeVia.IO.Utils.VFS;

namespace DaldeVia.Tests.Setup
{
    /// <summary>
    /// Packages as an author makes them: each file (its text is its own path) installed under the
    /// target folder, and the registry value HKEY_CURRENT_USER/Software/&lt;name&gt;:Version.
    /// </summary>
    internal static class TestPackages
    {
        public static InstallationPackage Make(string file, string name, Guid product, DoubleVersion version, string target, params string[] paths)
        {
            // Creates the package file's folder before the package is built on that path.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            InstallationPackage package = new InstallationPackage(file, true, true);
            package.ProductName = package.PackageName = package.ProductDescription = name;
            package.ProductAuthor = package.ProductCompany = package.ProductUrl = "test";
            package.ProductGuid = product;
            package.ProductVersion = version;
            package.PackageDefaultTargetDir = target;
            package.GenerateNewRegistrationID();
            Guid guid = Guid.NewGuid();
            // The same guid becomes RootComponentGuid, making this component the package's root.
            PackageComponent component = package.PackageComponents.Component(guid, true, false);
            package.PackageComponents.RootComponentGuid = guid;
            component.ComponentName = name;
            AddFiles(component, paths);
            // Registry entries live in a VFS image kept under the component's "Registry" child
            // element, and the key path is requested with creation enabled.
            IVFSDirectory key = new StdVFSIOImage(component.ElementsKey.Child("Registry")).RootDrive.GetDirectory("HKEY_CURRENT_USER/Software/" + name, true);
            // Marks the key and every ancestor that has a parent as CreateAlways; the loop stops
            // at the first element without a parent, which stays unmarked.
            for (IVFSElement k = key; k.ParentElement != null; k = k.ParentElement)
                k.Meta["CMode"].setValue(RegistryKeyCreationMode.CreateAlways);
            IVFSFile value = key.GetFile("Version", FileOpenMode.Create);
            value.Meta["CMode"].setValue(RegistryKeyCreationMode.CreateAlways);
            // The stored value is the version's string form, typed as string.
            value.Meta["Value"].setValue(new DynamicObjectType(typeof(string), version.ToString()));
            return package;
        }

        /// <summary>The installed product's uninstall, as its launcher starts it.</summary>
        public static void Uninstall(Guid product)
        {
            DreamWizardStarter starter = new DreamWizardStarter(product);
            starter.WizardEngine.WizardInterface = new EmptyBaseWizardInterfaceProvider(starter.WizardEngine);
            // Close runs in finally, so the engine is closed even when StartWizard throws.
            try { starter.StartWizard(WorkerActionId.Uninstall); } finally { starter.WizardEngine.Close(); }
        }

        /// <summary>A child component, selectable and not selected by default, with its files.</summary>
        public static PackageComponent AddChild(PackageComponent parent, string name, params string[] paths)
        {
            PackageComponent child = parent.Component(Guid.NewGuid(), true);
            child.ComponentName = name;
            child.ComponentSelectable = true;
            child.ComponentSelectedByDefault = false;
            AddFiles(child, paths);
            return child;
        }

        private static void AddFiles(PackageComponent component, string[] paths)
        {
            ListersComponentFilesUtils files = new ListersComponentFilesUtils();
            IVFSDirectory app = component.InternalDirectory.GetDirectory("Application", true);
            // Files go under an Application directory mapped to %TargetDir% and marked as defined.
            files.AssignTargetPath(app, "%TargetDir%");
            files.SetDefinedDirectory(app, true);
            foreach (string path in paths)
            {
                // Only a forward slash counts, and only the file's own folder is marked: for
                // "a/b/c.txt" that is "a/b", not "a".
                if (path.Contains("/"))
                    files.SetDefinedDirectory(app.GetDirectory(Path.GetDirectoryName(path), true), true);
                IVFSFile f = app.GetFile(path, FileOpenMode.Create);
                files.SetEmbeddedElementDataValue(f, true);
                // The embedded content is the path's UTF-8 bytes, and "$s" records their count:
                // "sub/x.txt" gives 9.
                byte[] data = System.Text.Encoding.UTF8.GetBytes(path);
                f.Meta["EData"].BlobStream.Write(data, 0, data.Length);
                f.Meta["$s"].setValue<long>(data.Length);
            }
        }
    }
}
