/*
 * Builds a setup from a folder in one pass through Main. It creates an installation package with
 * product details and adds one root component. That component's Application directory receives the
 * folder tree through the recursive AddFolder, and the package also gets one registry value and
 * the wizard strings before it is committed and closed. Only after that does Main copy the DLLs
 * and StdSetup.exe from its own base directory into the output folder and stamp the copied
 * executable with the finished package file. Main and AddFolder share one files helper for marking
 * VFS entries.
 */
using System;
using System.IO;
using DaldeVia.Data;
using DaldeVia.Data.Models;
using DaldeVia.Deployment.Driver;
using DaldeVia.Deployment.Installers.DreamWorker.Workers.Registry;
using DaldeVia.Deployment.Listers;
using DaldeVia.Deployment.Package;
using DaldeVia.IO.Utils.VFS;
using DaldeVia.Luna.BaseTypes;
using StdSetupUtils;

namespace MakeSetup
{
    /// <summary>
    /// Makes a setup of a folder: MakeSetup &lt;folder&gt; &lt;output folder&gt; [product name].
    /// The output holds the package, StdSetup.exe stamped with it, and the DLLs the setup needs.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// One helper instance shared by Main, which sets the target path with it, and AddFolder,
        /// which sets the directory and embedded-data markers.
        /// </summary>
        static readonly ListersComponentFilesUtils files = new ListersComponentFilesUtils();

        static int Main(string[] args)
        {
            // Returns exit code 1 with a usage line when the source or output folder is missing;
            // the product name is optional.
            if (args.Length < 2)
            {
                Console.WriteLine("MakeSetup <folder> <output folder> [product name]");
                return 1;
            }
            string source = Path.GetFullPath(args[0]), output = Path.GetFullPath(args[1]);
            // Without a third argument the source folder's own name is used, so a source of
            // C:\work\MyTool gives the product MyTool and the package file MyTool.pkg.
            string name = args.Length > 2 ? args[2] : new DirectoryInfo(source).Name;
            Directory.CreateDirectory(output);
            string packageFile = Path.Combine(output, name + ".pkg");

            InstallationPackage package = new InstallationPackage(packageFile, true, true);
            package.ProductName = name;
            package.PackageName = name;
            package.ProductDescription = name + " (made by MakeSetup)";
            package.ProductAuthor = Environment.UserName;
            package.ProductCompany = Environment.UserName;
            package.ProductUrl = "http://localhost/";
            package.ProductGuid = Guid.NewGuid();
            package.ProductVersion = new DoubleVersion(1, 0, 0, 0);
            package.PackageDefaultTargetDir = "%LocalApplicationData%/" + name;
            package.GenerateNewRegistrationID();

            // One component, holding the folder's files and one registry value
            Guid componentGuid = Guid.NewGuid();
            PackageComponent component = package.PackageComponents.Component(componentGuid, true, false);
            package.PackageComponents.RootComponentGuid = componentGuid;
            component.ComponentName = name;
            // Files lying directly in the component's root are not installed: the folder goes in a
            // directory of the root whose target is the installation folder.
            IVFSDirectory application = component.InternalDirectory.GetDirectory("Application", true);
            files.AssignTargetPath(application, "%TargetDir%");
            AddFolder(application, new DirectoryInfo(source));

            IVFSDirectory key = new StdVFSIOImage(component.ElementsKey.Child("Registry")).RootDrive.GetDirectory("HKEY_CURRENT_USER/Software/" + name, true);
            // Walks from the new key up the chain of parents and marks each element that has a
            // parent with CreateAlways; the topmost element, whose ParentElement is null, stays
            // unmarked.
            for (IVFSElement k = key; k.ParentElement != null; k = k.ParentElement)
                k.Meta["CMode"].setValue(RegistryKeyCreationMode.CreateAlways);
            IVFSFile value = key.GetFile("Version", FileOpenMode.Create);
            value.Meta["CMode"].setValue(RegistryKeyCreationMode.CreateAlways);
            // The value is stored as a string-typed object, so a product named MyTool gets Version
            // set to "MyTool 1.0".
            value.Meta["Value"].setValue(new DynamicObjectType(typeof(string), name + " 1.0"));

            // The wizard's strings, from DaldeVia.Deployment's own resource
            using (Stream strings = typeof(InstallationPackage).Assembly.GetManifestResourceStream("DaldeVia.Deployment.Deployment.Globalization.DaldeVia.Deployment.resources"))
                MTBufferUtils.CopyStreamsUnsized(strings, (Stream)package.GlobalizationResourcesKey.Child("DaldeVia.Deployment.resources").ValueField.BlobStream);

            package.Commit(packageFile);
            package.Close();

            // The setup program and its DLLs, stamped with the package
            string here = AppDomain.CurrentDomain.BaseDirectory;
            // Every DLL lying beside MakeSetup itself is copied, overwriting any copy already in
            // the output.
            foreach (string dll in Directory.GetFiles(here, "*.dll"))
                File.Copy(dll, Path.Combine(output, Path.GetFileName(dll)), true);
            string setup = Path.Combine(output, "StdSetup.exe");
            File.Copy(Path.Combine(here, "StdSetup.exe"), setup, true);
            // Stamps the copy in the output folder, not the StdSetup.exe beside MakeSetup, and
            // this happens only after the package has been committed and closed.
            StdSetupHeader.AddPEStartupHeader(setup, packageFile, name);
            Console.WriteLine("Setup: {0}", setup);
            return 0;
        }

        /// <summary>
        /// Mirrors a disk folder into a VFS directory, depth first. The directory is marked
        /// defined, and each file is embedded with its bytes copied into the EData blob and its
        /// length stored in $s. Then each subfolder gets a same-named VFS directory, which is
        /// filled the same way. An empty folder still yields a defined, empty directory.
        /// </summary>
        static void AddFolder(IVFSDirectory target, DirectoryInfo folder)
        {
            files.SetDefinedDirectory(target, true);
            foreach (FileInfo info in folder.GetFiles())
            {
                IVFSFile file = target.GetFile(info.Name, FileOpenMode.Create);
                files.SetEmbeddedElementDataValue(file, true);
                using (FileStream data = info.OpenRead())
                    MTBufferUtils.CopyStreams(data, (Stream)file.Meta["EData"].BlobStream, data.Length);
                file.Meta["$s"].setValue<long>(info.Length);
            }
            foreach (DirectoryInfo sub in folder.GetDirectories())
                AddFolder(target.GetDirectory(sub.Name, true), sub);
        }
    }
}
