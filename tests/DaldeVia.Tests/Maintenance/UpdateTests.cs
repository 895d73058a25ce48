using System;
using System.IO;
using DaldeVia.Deployment.Assistants.DreamWizard;
using DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces.Bases;
using DaldeVia.Deployment.Driver;
using DaldeVia.Deployment.Installers.DreamWorker;
using DaldeVia.Deployment.Driver.Indexer;
using DaldeVia.Deployment.Package;
using DaldeVia.IO.Utils.VFS;
using DaldeVia.Tests.Setup;
using Microsoft.Win32;
using StdSetupUtils;
using Xunit;

namespace DaldeVia.Tests.Maintenance
{
    [Collection("Setup runs")]
    public class UpdateTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "maint-" + Guid.NewGuid().ToString("N"));
        private readonly string name = "Maint" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly Guid product = Guid.NewGuid();

        private string Target { get { return Path.Combine(dir, "target"); } }

        public void Dispose()
        {
            // Leaves no product in the index
            if (LocalProductIndexEntry.IsProductInstalled(product))
                Uninstall();
            Registry.CurrentUser.DeleteSubKeyTree("Software/" + name, false);
            Directory.Delete(dir, true);
        }

        private void Setup(string file)
        {
            StdSetupStarter.StartSetup(null, new[] { "/silent" }, file, name);
        }

        /// <summary>The installed product's uninstall, as its launcher starts it.</summary>
        private void Uninstall()
        {
            DreamWizardStarter starter = new DreamWizardStarter(product);
            starter.WizardEngine.WizardInterface = new EmptyBaseWizardInterfaceProvider(starter.WizardEngine);
            try { starter.StartWizard(WorkerActionId.Uninstall); } finally { starter.WizardEngine.Close(); }
        }

        private DoubleVersion InstalledVersion()
        {
            InstallationPackage index = new InstallationPackage(LocalProductIndexEntry.FindProductIndex(product), false, false);
            try { return index.ProductVersion; } finally { index.Close(); }
        }

        [Fact]
        public void AVersionOverwriteLeavesOnlyTheNewVersion()
        {
            string v1 = Path.Combine(dir, "v1.pkg"), v2 = Path.Combine(dir, "v2.pkg");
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

            Assert.False(File.Exists(Path.Combine(Target, "old.txt")));
            Assert.Equal("new.txt", File.ReadAllText(Path.Combine(Target, "new.txt")));
            Assert.Equal("a.txt", File.ReadAllText(Path.Combine(Target, "a.txt")));
            Assert.Equal("2.0.0.0", Registry.CurrentUser.OpenSubKey("Software/" + name).GetValue("Version"));
            Assert.Equal(new DoubleVersion(2, 0, 0, 0), InstalledVersion());
        }
    }
}
