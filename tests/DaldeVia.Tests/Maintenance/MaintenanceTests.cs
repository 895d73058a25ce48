/*
 * Drives the installer end to end on packages built by TestPackages: update, uninstall after an
 * update, repair, modify and a version overwrite. Each instance has its own temp directory,
 * product name and product Guid. Dispose uninstalls the product if the local index still lists it,
 * then removes the current user's registry key named after the product and deletes the directory.
 * Setup runs a silent setup of a package file, and InstalledVersion reads the version from the
 * product's index entry. The "Setup runs" collection keeps these tests from running in parallel
 * with other setup tests.
 */
using System;
using System.IO;
using DaldeVia.Deployment.Driver;
using DaldeVia.Deployment.Installers.DreamWorker;
using DaldeVia.Deployment.Driver.Indexer;
using DaldeVia.Deployment.Helpers;
using DaldeVia.Deployment.Package;
using DaldeVia.IO.Utils.VFS;
using DaldeVia.Tests.Setup;
using Microsoft.Win32;
using StdSetupUtils;
using Xunit;

namespace DaldeVia.Tests.Maintenance
{
    [Collection("Setup runs")]
    public class MaintenanceTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "maint-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The name is used both as the setup name and as the registry key under Software, so runs
        /// can't clash.
        /// </summary>
        private readonly string name = "Maint" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly Guid product = Guid.NewGuid();

        /// <summary>
        /// The target lies under dir, so Dispose's directory delete also removes installed files.
        /// </summary>
        private string Target { get { return Path.Combine(dir, "target"); } }

        public void Dispose()
        {
            // Leaves no product in the index
            if (LocalProductIndexEntry.IsProductInstalled(product))
                TestPackages.Uninstall(product);
            // Passing false means no exception when the key is already gone, as it is after an
            // uninstall.
            Registry.CurrentUser.DeleteSubKeyTree("Software/" + name, false);
            Directory.Delete(dir, true);
        }

        private void Setup(string file)
        {
            // "/silent" runs the setup without the wizard's pages, and the tests check the target
            // right after the call.
            StdSetupStarter.StartSetup(null, new[] { "/silent" }, file, name);
        }

        private DoubleVersion InstalledVersion()
        {
            // The index entry is opened as a package, and finally closes it even if reading the
            // version throws.
            InstallationPackage index = new InstallationPackage(LocalProductIndexEntry.FindProductIndex(product), false, false);
            try { return index.ProductVersion; } finally { index.Close(); }
        }

        [Fact]
        public void UpdateReplacesAFileAndAddsOne()
        {
            string v1 = Path.Combine(dir, "v1.pkg"), update = Path.Combine(dir, "update.pkg");
            // The same package object is committed twice: first as the 1.0 install, then, after
            // the changes below, as the update file.
            InstallationPackage package = TestPackages.Make(v1, name, product, new DoubleVersion(1, 0, 0, 0), Target, "a.txt", "b.txt");
            package.Commit(v1);
            // The update: the same package, with its component, made an update of 1.0 to 1.1
            Guid updateGuid = Guid.NewGuid();
            package.CompiledForUpdate = true;
            package.UpdateGuid = updateGuid;
            package.UpdateTargetProductVersion = new DoubleVersion(1, 0, 0, 0);
            package.ProductVersion = new DoubleVersion(1, 1, 0, 0);
            // The root component's Application directory holds the files that land in Target. Here
            // a.txt is rewritten and c.txt is added.
            IVFSDirectory app = package.PackageComponents.FindComponent(package.PackageComponents.RootComponentGuid).InternalDirectory.GetDirectory("Application", false);
            Write(app.GetFile("a.txt", FileOpenMode.Create), "a 1.1");
            IVFSFile c = app.GetFile("c.txt", FileOpenMode.Create);
            // The new c.txt is marked as having embedded element data before Write fills it;
            // a.txt, made by TestPackages, is only rewritten.
            new DaldeVia.Deployment.Listers.ListersComponentFilesUtils().SetEmbeddedElementDataValue(c, true);
            Write(c, "c 1.1");
            package.Commit(update);
            package.Close();

            Setup(v1);
            // TestPackages files hold their own name as text, so "a.txt" shows the 1.0 file is in
            // place.
            Assert.Equal("a.txt", File.ReadAllText(Path.Combine(Target, "a.txt")));
            Setup(update);

            // a.txt was replaced, b.txt was left as 1.0 installed it, and c.txt was added by the
            // update.
            Assert.Equal("a 1.1", File.ReadAllText(Path.Combine(Target, "a.txt")));
            Assert.Equal("b.txt", File.ReadAllText(Path.Combine(Target, "b.txt")));
            Assert.Equal("c 1.1", File.ReadAllText(Path.Combine(Target, "c.txt")));
            Assert.Equal(new DoubleVersion(1, 1, 0, 0), InstalledVersion());
            InstallationPackage index = new InstallationPackage(LocalProductIndexEntry.FindProductIndex(product), false, false);
            // The update is recorded under its Guid in the index's installed updates entry.
            try { Assert.True(index.InstalledUpdatesEntry.ChildExists(updateGuid.ToString())); } finally { index.Close(); }

            // Uninstalling after the update removes files from both versions, c.txt included,
            // along with the registry key and the index entry.
            TestPackages.Uninstall(product);
            Assert.False(File.Exists(Path.Combine(Target, "a.txt")));
            Assert.False(File.Exists(Path.Combine(Target, "b.txt")));
            Assert.False(File.Exists(Path.Combine(Target, "c.txt")));
            Assert.Null(Registry.CurrentUser.OpenSubKey("Software/" + name));
            Assert.False(LocalProductIndexEntry.IsProductInstalled(product));
        }

        [Fact]
        public void UninstallAfterAnUpdateRestoresAFileTheInstallationReplaced()
        {
            string v1 = Path.Combine(dir, "v1.pkg"), update = Path.Combine(dir, "update.pkg");
            Directory.CreateDirectory(Target);
            // pre.txt exists before the install with other content, so the installation replaces a
            // file it did not create.
            File.WriteAllText(Path.Combine(Target, "pre.txt"), "original");
            // This update changes only the update flags, a fresh update Guid and the version to
            // 1.1; it sets no target version and keeps the 1.0 files.
            InstallationPackage package = TestPackages.Make(v1, name, product, new DoubleVersion(1, 0, 0, 0), Target, "a.txt", "pre.txt");
            package.Commit(v1);
            package.CompiledForUpdate = true;
            package.UpdateGuid = Guid.NewGuid();
            package.ProductVersion = new DoubleVersion(1, 1, 0, 0);
            package.Commit(update);
            package.Close();
            Setup(v1);
            Assert.Equal("pre.txt", File.ReadAllText(Path.Combine(Target, "pre.txt")));
            Setup(update);
            Assert.Equal(new DoubleVersion(1, 1, 0, 0), InstalledVersion());
            TestPackages.Uninstall(product);
            Assert.False(File.Exists(Path.Combine(Target, "a.txt")));
            // a.txt is removed, but pre.txt gets its pre-install content back instead of being
            // deleted, even with an update in between.
            Assert.Equal("original", File.ReadAllText(Path.Combine(Target, "pre.txt")));
        }

        /// <summary>
        /// Writes the text straight into the file's "EData" blob stream, truncating it first. It
        /// then sets "$s" to the byte count, so "a 1.1" gives 5.
        /// </summary>
        private static void Write(IVFSFile file, string text)
        {
            byte[] data = System.Text.Encoding.UTF8.GetBytes(text);
            System.IO.Stream s = (System.IO.Stream)file.Meta["EData"].BlobStream;
            s.SetLength(0);
            s.Write(data, 0, data.Length);
            file.Meta["$s"].setValue<long>(data.Length);
        }

        [Fact]
        public void RepairRestoresADeletedFile()
        {
            string v1 = Path.Combine(dir, "v1.pkg");
            InstallationPackage package = TestPackages.Make(v1, name, product, new DoubleVersion(1, 0, 0, 0), Target, "a.txt", "b.txt");
            package.Commit(v1);
            package.Close();
            Setup(v1);
            // Deleting a.txt after the install leaves the product partly missing for the repair to
            // restore.
            File.Delete(Path.Combine(Target, "a.txt"));

            ApplicationInstallService service = new ApplicationInstallService(product);
            try
            {
                // The reinstall is generated first and then run through the wizard engine's Custom
                // mode; ExecuteMode returns true, as asserted.
                service.GenerateStandardReInstall();
                Assert.True(service.WizardEngine.ExecuteMode(WorkerActionId.Custom, false));
            }
            finally { service.Close(false); }

            Assert.Equal("a.txt", File.ReadAllText(Path.Combine(Target, "a.txt")));
            Assert.Equal("b.txt", File.ReadAllText(Path.Combine(Target, "b.txt")));
            // The product is still listed as installed after the repair.
            Assert.True(LocalProductIndexEntry.IsProductInstalled(product));
        }

        [Fact]
        public void ModifyInstallsASelectedComponentAndRemovesAnUnselectedOne()
        {
            string v1 = Path.Combine(dir, "v1.pkg");
            InstallationPackage package = TestPackages.Make(v1, name, product, new DoubleVersion(1, 0, 0, 0), Target, "a.txt");
            // Adds a child component "Extra" holding extra.txt under the root, and keeps its Guid
            // for Modify.
            Guid extra = TestPackages.AddChild(package.PackageComponents.FindComponent(package.PackageComponents.RootComponentGuid), "Extra", "extra.txt").ComponentGuid;
            package.Commit(v1);
            package.Close();
            Setup(v1);
            // The silent setup leaves the child component's file out, as this assertion checks.
            Assert.False(File.Exists(Path.Combine(Target, "extra.txt")));

            Modify(extra, true);
            Assert.Equal("extra.txt", File.ReadAllText(Path.Combine(Target, "extra.txt")));
            // Deselecting removes extra.txt, while the root component's a.txt stays.
            Modify(extra, false);
            Assert.False(File.Exists(Path.Combine(Target, "extra.txt")));
            Assert.Equal("a.txt", File.ReadAllText(Path.Combine(Target, "a.txt")));
        }

        /// <summary>The Modify mode as the wizard runs it once the component page is done.</summary>
        private void Modify(Guid component, bool selected)
        {
            // Each call uses a new service. The selection is set, Reform_ApplicationInstall is
            // called after it and before ExecuteMode, and the service is closed in finally.
            ApplicationInstallService service = new ApplicationInstallService(product);
            try
            {
                service.FindComponent(component).ComponentRuntimeSelected = selected;
                service.WizardEngine.WorkerManagement.Reform_ApplicationInstall();
                Assert.True(service.WizardEngine.ExecuteMode(WorkerActionId.Custom, false));
            }
            finally { service.Close(false); }
        }

        [Fact]
        public void AVersionOverwriteLeavesOnlyTheNewVersion()
        {
            string v1 = Path.Combine(dir, "v1.pkg"), v2 = Path.Combine(dir, "v2.pkg");
            // Both versions share the product Guid and a.txt; only 1.0 has old.txt and only 2.0
            // has new.txt. Version 2.0 is flagged CanOverwritePreviousInstallation.
            InstallationPackage package = TestPackages.Make(v1, name, product, new DoubleVersion(1, 0, 0, 0), Target, "a.txt", "old.txt");
            package.Commit(v1);
            package.Close();
            package = TestPackages.Make(v2, name, product, new DoubleVersion(2, 0, 0, 0), Target, "a.txt", "new.txt");
            package.CanOverwritePreviousInstallation = true;
            package.Commit(v2);
            package.Close();

            Setup(v1);
            Assert.True(File.Exists(Path.Combine(Target, "old.txt")));
            Setup(v2);

            // old.txt, which exists only in 1.0, is removed by installing 2.0 over it.
            Assert.False(File.Exists(Path.Combine(Target, "old.txt")));
            Assert.Equal("new.txt", File.ReadAllText(Path.Combine(Target, "new.txt")));
            Assert.Equal("a.txt", File.ReadAllText(Path.Combine(Target, "a.txt")));
            // The registry value and the index both report the new version.
            Assert.Equal("2.0.0.0", Registry.CurrentUser.OpenSubKey("Software/" + name).GetValue("Version"));
            Assert.Equal(new DoubleVersion(2, 0, 0, 0), InstalledVersion());
        }
    }
}
