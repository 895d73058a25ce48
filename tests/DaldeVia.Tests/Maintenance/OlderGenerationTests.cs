/*
 * Runs a package through the DefaultSequencer directly, without StdSetupStarter. A
 * MinimalistBootstrapper wraps the package, and a backup entry from the platform's installer
 * backups directory is handed to the sequencer. Install schemas are created and executed, then the
 * sequencer's rollback manager undoes them. The finally deletes the backup entry and closes the
 * package, and Dispose removes the registry key and the temp directory.
 */
using System;
using System.IO;
using DaldeVia.Deployment.Bootstrappers;
using DaldeVia.Deployment.Driver;
using DaldeVia.Deployment.Driver.Native;
using DaldeVia.Deployment.Package;
using DaldeVia.Deployment.Sequencers;
using DaldeVia.IO.Utils.BackupStorage;
using DaldeVia.Tests.Setup;
using Microsoft.Win32;
using Xunit;

namespace DaldeVia.Tests.Maintenance
{
    [Collection("Setup runs")]
    public class OlderGenerationTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "oldgen-" + Guid.NewGuid().ToString("N"));
        private readonly string name = "OldGen" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree("Software/" + name, false);
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// The Sequencer generation: the default sequencer installs the files and the registry
        /// value, and its rollback removes them.
        /// </summary>
        [Fact]
        public void DefaultSequencerInstallsAndRollsBack()
        {
            string target = Path.Combine(dir, "target");
            InstallationPackage package = TestPackages.Make(Path.Combine(dir, name + ".pkg"), name, Guid.NewGuid(), new DoubleVersion(1, 0, 0, 0), target, "a.txt", "sub/b.txt");
            MinimalistBootstrapper bootstrapper = new MinimalistBootstrapper(package);
            // This backup entry lives in the installer's backups directory, not in dir, so it has
            // to be deleted explicitly in finally.
            BackupEntry backup = new BackupsManager(new BackupDirsLocalized(PlatformProvider_Loader.CurrentProvider.GetInstallerSpecialDirectory(InstallerSpecialDirectory.BackupsDirectory))).CreateEntry();
            try
            {
                DefaultSequencer sequencer = new DefaultSequencer(bootstrapper.InstallerProvider, backup);
                // The schemas are created in Install mode before ExecuteShemas runs them with the
                // bootstrapper.
                sequencer.CreateSchemas(SchemaMode.Install, null);
                Assert.True(sequencer.ExecuteShemas(bootstrapper));
                Assert.Equal("sub/b.txt", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software/" + name))
                    Assert.Equal("1.0.0.0", key.GetValue("Version"));

                // The rollback runs on the same sequencer after a successful install; afterwards
                // the file, the sub directory and the registry key are all gone.
                Assert.True(sequencer.RollBackManager.ExecuteRollBack(bootstrapper));
                Assert.False(File.Exists(Path.Combine(target, "a.txt")));
                Assert.False(Directory.Exists(Path.Combine(target, "sub")));
                Assert.Null(Registry.CurrentUser.OpenSubKey("Software/" + name));
            }
            finally
            {
                backup.Delete();
                package.Close();
            }
        }
    }
}
