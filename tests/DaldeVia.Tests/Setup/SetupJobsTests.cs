using System;
using System.IO;
using DaldeVia.Data.Models;
using DaldeVia.Deployment.Driver;
using DaldeVia.Deployment.Driver.Indexer;
using DaldeVia.Deployment.Installers;
using DaldeVia.Deployment.Installers.DreamWorker.Workers.Registry;
using DaldeVia.Deployment.Listers;
using DaldeVia.Deployment.Package;
using DaldeVia.IO.Utils.VFS;
using DaldeVia.Luna.BaseTypes;
using Microsoft.Win32;
using StdSetupUtils;
using Xunit;

namespace DaldeVia.Tests.Setup
{
    public class SetupJobsTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "jobs-" + Guid.NewGuid().ToString("N"));
        private readonly string name = "Job" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree("Software/" + name, false);
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// A package as an author makes it: a.txt and sub/b.txt installed in the target folder, and
        /// one registry value.
        /// </summary>
        private InstallationPackage MakePackage(out string file)
        {
            Directory.CreateDirectory(dir);
            file = Path.Combine(dir, name + ".pkg");
            ListersComponentFilesUtils files = new ListersComponentFilesUtils();
            InstallationPackage package = new InstallationPackage(file, true, true);
            package.ProductName = package.PackageName = package.ProductDescription = name;
            package.ProductAuthor = package.ProductCompany = package.ProductUrl = "test";
            package.ProductGuid = Guid.NewGuid();
            package.ProductVersion = new DoubleVersion(1, 0, 0, 0);
            package.PackageDefaultTargetDir = Path.Combine(dir, "target");
            package.GenerateNewRegistrationID();
            Guid guid = Guid.NewGuid();
            PackageComponent component = package.PackageComponents.Component(guid, true, false);
            package.PackageComponents.RootComponentGuid = guid;
            component.ComponentName = name;
            IVFSDirectory app = component.InternalDirectory.GetDirectory("Application", true);
            files.AssignTargetPath(app, "%TargetDir%");
            files.SetDefinedDirectory(app, true);
            files.SetDefinedDirectory(app.GetDirectory("sub", true), true);
            foreach (string path in new[] { "a.txt", "sub/b.txt" })
            {
                IVFSFile f = app.GetFile(path, FileOpenMode.Create);
                files.SetEmbeddedElementDataValue(f, true);
                byte[] data = System.Text.Encoding.UTF8.GetBytes(path);
                f.Meta["EData"].BlobStream.Write(data, 0, data.Length);
                f.Meta["$s"].setValue<long>(data.Length);
            }
            IVFSDirectory key = new StdVFSIOImage(component.ElementsKey.Child("Registry")).RootDrive.GetDirectory("HKEY_CURRENT_USER/Software/" + name, true);
            for (IVFSElement k = key; k.ParentElement != null; k = k.ParentElement)
                k.Meta["CMode"].setValue(RegistryKeyCreationMode.CreateAlways);
            IVFSFile value = key.GetFile("Version", FileOpenMode.Create);
            value.Meta["CMode"].setValue(RegistryKeyCreationMode.CreateAlways);
            value.Meta["Value"].setValue(new DynamicObjectType(typeof(string), "1.0"));
            return package;
        }

        [Fact]
        public void SilentSetupInstallsThenUninstalls()
        {
            string file;
            InstallationPackage package = MakePackage(out file);
            Guid product = package.ProductGuid;
            Assert.Equal(Path.Combine(dir, "target") + "/x", new DefaultInstallerDirectoriesProvider(package).FormatPath("%TargetDir%/x", Path.Combine(dir, "target")));
            package.Commit(file);
            package.Close();
            string target = Path.Combine(dir, "target");

            StdSetupStarter.StartSetup(null, new[] { "/silent" }, file, name);
            Assert.Equal("a.txt", File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.Equal("sub/b.txt", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
            Assert.Equal("1.0", Registry.CurrentUser.OpenSubKey("Software/" + name).GetValue("Version"));
            Assert.True(LocalProductIndexEntry.IsProductInstalled(product));

            StdSetupStarter.StartSetup(null, new[] { "/silent" }, file, name);
            Assert.False(File.Exists(Path.Combine(target, "a.txt")));
            Assert.False(File.Exists(Path.Combine(target, "sub", "b.txt")));
            Assert.Null(Registry.CurrentUser.OpenSubKey("Software/" + name));
            Assert.False(LocalProductIndexEntry.IsProductInstalled(product));
        }
    }
}
