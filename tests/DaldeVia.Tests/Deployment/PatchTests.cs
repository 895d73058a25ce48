/*
 * Checks the patch side of deployment: that PatchInstaller, built over a package made by
 * TestPackages.Make, registers the patch file and component processors under their action names,
 * and that a PatchPackage holding two sequences, once committed and reopened, finds each sequence
 * by old product version and minor version. Each test closes the package or patch before deleting
 * its temporary file in finally.
 */
using System;
using System.IO;
using DaldeVia.Deployment.Driver;
using DaldeVia.Deployment.Installers;
using DaldeVia.Deployment.Installers.Handlers.PatchHandlers;
using DaldeVia.Deployment.Package;
using DaldeVia.Deployment.Package.Patch;
using DaldeVia.Tests.Setup;
using Xunit;

namespace DaldeVia.Tests.Deployment
{
    public class PatchTests
    {
        [Fact]
        public void PatchInstallerTakesTheFileAndComponentHandlers()
        {
            // A GUID in the file name keeps it from clashing with other files in the shared temp
            // directory.
            string file = Path.Combine(Path.GetTempPath(), "patched-" + Guid.NewGuid().ToString("N") + ".pkg");
            InstallationPackage package = TestPackages.Make(file, "Patched", Guid.NewGuid(), new DoubleVersion(1, 0, 0, 0), Path.GetTempPath());
            try
            {
                PatchInstaller installer = new PatchInstaller(package);
                // Handlers is indexed by action name; each assert checks the concrete processor
                // type stored under one name.
                Assert.IsType<PatchFileProcessor>(installer.Handlers[PatchFileHandler.PatchFileAction]);
                Assert.IsType<PatchComponentProcessor>(installer.Handlers[PatchComponentHandler.PatchComponentAction]);
            }
            finally
            {
                package.Close();
                File.Delete(file);
            }
        }

        [Fact]
        public void SavedPatchFindsSequenceByOldVersion()
        {
            string file = Path.Combine(Path.GetTempPath(), "patch-" + Guid.NewGuid().ToString("N") + ".dat");
            Guid product = Guid.NewGuid();
            PatchPackage patch = new PatchPackage();
            // The first sequence upgrades 1.0 to 1.1 and carries the full new product info plus
            // one Files item, so the reload can check nested section data too.
            PatchSequence first = patch.PatchSequences.Add();
            first.OldProductInfo.ProductVersion = new DoubleVersion(1, 0, 0, 0);
            first.NewProductInfo.ProductVersion = new DoubleVersion(1, 1, 0, 0);
            first.NewProductInfo.ProductMinorVersion = 2.5;
            first.NewProductInfo.ProductName = "Demo 1.1";
            first.NewProductInfo.ProductGuid = product;
            first.PrimarySection["Files"].Items.Add().ItemId = "File";
            PatchSequence second = patch.PatchSequences.Add();
            // The second sequence starts from 1.1 with minor version 2.5, exactly what the first
            // one produces, so the two chain.
            second.OldProductInfo.ProductVersion = new DoubleVersion(1, 1, 0, 0);
            second.OldProductInfo.ProductMinorVersion = 2.5;
            second.NewProductInfo.ProductVersion = new DoubleVersion(1, 2, 0, 0);
            patch.Commit(file, true);
            patch.Close();

            // Reopened from the committed file, so every check below reads saved data.
            patch = new PatchPackage(file, true);
            try
            {
                PatchSequence found = patch.FindPatchSequence(new DoubleVersion(1, 0, 0, 0), 0D, true);
                Assert.Equal("Demo 1.1", found.NewProductInfo.ProductName);
                Assert.Equal(product, found.NewProductInfo.ProductGuid);
                Assert.Equal(new DoubleVersion(1, 1, 0, 0), found.NewProductInfo.ProductVersion);
                Assert.Equal(2.5, found.NewProductInfo.ProductMinorVersion);
                Assert.Equal("File", found.PrimarySection["Files"].Items[0].ItemId);
                Assert.Equal(new DoubleVersion(1, 2, 0, 0), patch.FindPatchSequence(new DoubleVersion(1, 1, 0, 0), 2.5, true).NewProductInfo.ProductVersion);
                // Only the second sequence starts at 1.1, and it requires minor version 2.5;
                // asking with 0 matches nothing, so the minor version is part of the lookup and a
                // miss throws PatchSequenceNotFoundException.
                Assert.Throws<PatchSequenceNotFoundException>(() => patch.FindPatchSequence(new DoubleVersion(1, 1, 0, 0), 0D, true));
            }
            finally
            {
                patch.Close();
                File.Delete(file);
            }
        }
    }
}
