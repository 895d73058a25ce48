using System;
using System.IO;
using DaldeVia.Deployment.Driver;
using DaldeVia.Deployment.Driver.Indexer;
using DaldeVia.Deployment.Installers;
using DaldeVia.Deployment.Package;
using Microsoft.Win32;
using StdSetupUtils;
using Xunit;

namespace DaldeVia.Tests.Setup
{
    // Setups run one at a time: two in the same process block each other
    [Collection("Setup runs")]
    public class SetupJobsTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "jobs-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A unique name keys both the package and the registry key, so runs never see each other's
        /// state.
        /// </summary>
        private readonly string name = "Job" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public void Dispose()
        {
            // false: no exception when the key is absent, as after a successful uninstall or a
            // failure before install.
            Registry.CurrentUser.DeleteSubKeyTree("Software/" + name, false);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void SilentSetupInstallsThenUninstalls()
        {
            string file = Path.Combine(dir, name + ".pkg");
            InstallationPackage package = TestPackages.Make(file, name, Guid.NewGuid(), new DoubleVersion(1, 0, 0, 0), Path.Combine(dir, "target"), "a.txt", "sub/b.txt");
            Guid product = package.ProductGuid;
            // %TargetDir% expands to the target folder passed in, e.g. <dir>/target/x.
            Assert.Equal(Path.Combine(dir, "target") + "/x", new DefaultInstallerDirectoriesProvider(package).FormatPath("%TargetDir%/x", Path.Combine(dir, "target")));
            package.Commit(file);
            package.Close();
            string target = Path.Combine(dir, "target");

            // First run of the package installs the product.
            StdSetupStarter.StartSetup(null, new[] { "/silent" }, file, name);
            Assert.Equal("a.txt", File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.Equal("sub/b.txt", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
            Assert.Equal("1.0.0.0", Registry.CurrentUser.OpenSubKey("Software/" + name).GetValue("Version"));
            Assert.True(LocalProductIndexEntry.IsProductInstalled(product));

            // The same command on an installed product uninstalls it.
            StdSetupStarter.StartSetup(null, new[] { "/silent" }, file, name);
            Assert.False(File.Exists(Path.Combine(target, "a.txt")));
            Assert.False(File.Exists(Path.Combine(target, "sub", "b.txt")));
            Assert.Null(Registry.CurrentUser.OpenSubKey("Software/" + name));
            Assert.False(LocalProductIndexEntry.IsProductInstalled(product));
        }
    }
}
