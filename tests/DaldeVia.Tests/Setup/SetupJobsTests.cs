/*
 * Runs silent setups of a generated package twice in a row: the first run installs the product,
 * writing its files, a version value under HKCU Software and an index entry, and the second run of
 * the same package removes them. A second test rewrites the installed product's runtime launcher
 * so that its header names a newer runtime, then checks that the uninstall still succeeds and
 * QuietFailures records no failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DaldeVia.Deployment.Driver;
using DaldeVia.Deployment.Driver.Indexer;
using DaldeVia.Deployment.Installers;
using DaldeVia.Deployment.Package;
using DaldeVia.Tests.Maintenance;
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
        private readonly string name = "Job" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree("Software/" + name, false);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void SilentSetupInstallsThenUninstalls()
        {
            string file = Path.Combine(dir, name + ".pkg");
            InstallationPackage package = TestPackages.Make(file, name, Guid.NewGuid(), new DoubleVersion(1, 0, 0, 0), Path.Combine(dir, "target"), "a.txt", "sub/b.txt");
            Guid product = package.ProductGuid;
            // FormatPath replaces %TargetDir% with the directory passed in, so "%TargetDir%/x"
            // gives the target path followed by "/x".
            Assert.Equal(Path.Combine(dir, "target") + "/x", new DefaultInstallerDirectoriesProvider(package).FormatPath("%TargetDir%/x", Path.Combine(dir, "target")));
            package.Commit(file);
            package.Close();
            string target = Path.Combine(dir, "target");

            StdSetupStarter.StartSetup(null, new[] { "/silent" }, file, name);
            Assert.Equal("a.txt", File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.Equal("sub/b.txt", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
            Assert.Equal("1.0.0.0", Registry.CurrentUser.OpenSubKey("Software/" + name).GetValue("Version"));
            Assert.True(LocalProductIndexEntry.IsProductInstalled(product));

            // With the product installed, the same silent command uninstalls it.
            StdSetupStarter.StartSetup(null, new[] { "/silent" }, file, name);
            Assert.False(File.Exists(Path.Combine(target, "a.txt")));
            Assert.False(File.Exists(Path.Combine(target, "sub", "b.txt")));
            Assert.Null(Registry.CurrentUser.OpenSubKey("Software/" + name));
            Assert.False(LocalProductIndexEntry.IsProductInstalled(product));
        }

        [Fact]
        public void ProductInstalledByANewerRuntimeIsUninstalled()
        {
            string file = Path.Combine(dir, name + ".pkg");
            InstallationPackage package = TestPackages.Make(file, name, Guid.NewGuid(), new DoubleVersion(1, 0, 0, 0), Path.Combine(dir, "target"), "a.txt");
            Guid product = package.ProductGuid;
            package.Commit(file);
            package.Close();
            StdSetupStarter.StartSetup(null, new[] { "/silent" }, file, name);

            // The launcher's header block (see PackageInstallerProvider.CreateRuntimeLauncher) now
            // names runtime 2.0
            string launcher = PackageInstallerProvider.ObtainRuntimeLauncherPathForProduct(product);
            byte[] data = File.ReadAllBytes(launcher);
            // The launcher ends with an Int64 offset of its header block; at that offset an Int32
            // byte length precedes the UTF-16 header text.
            int start = (int)BitConverter.ToInt64(data, data.Length - 8), length = BitConverter.ToInt32(data, start);
            string header = Encoding.Unicode.GetString(data, start + 4, length);
            byte[] newer = Encoding.Unicode.GetBytes(header.Substring(0, header.IndexOf("??") + 2) + "2.0.0.0");
            // Writes the bytes before the header, the new length, the new header and then the old
            // tail after the old header; since the leading bytes are unchanged, the header keeps
            // its offset.
            using (FileStream stream = new FileStream(launcher, FileMode.Create))
            {
                stream.Write(data, 0, start);
                stream.Write(BitConverter.GetBytes(newer.Length), 0, 4);
                stream.Write(newer, 0, newer.Length);
                stream.Write(data, start + 4 + length, data.Length - start - 4 - length);
            }

            List<string> failures = QuietFailures.Watch(product);
            try
            {
                StdSetupStarter.StartSetup(null, new[] { "/silent" }, file, name);
            }
            finally
            {
                QuietFailures.Forget(product);
            }
            // No failure is reported, so the newer runtime named by the launcher does not stop the
            // uninstall.
            Assert.Empty(failures);
            Assert.False(LocalProductIndexEntry.IsProductInstalled(product));
        }
    }
}
