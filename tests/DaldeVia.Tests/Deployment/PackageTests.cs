/*
 * Tests that an InstallationPackage survives Commit and a reopen when it is authored with product
 * details, a root component, files and a registry value. They also check that a component loads
 * from a reopened package by GUID, and that DoubleVersion parses, compares and converts. xUnit
 * makes a new instance for each test, so each test gets its own temp directory from the
 * constructor, and Dispose removes it with its contents.
 */
using System;
using System.IO;
using System.Text;
using DaldeVia.Data;
using DaldeVia.Data.Models;
using DaldeVia.Deployment.Driver;
using DaldeVia.Deployment.Package;
using DaldeVia.IO.Utils.VFS;
using Xunit;

namespace DaldeVia.Tests.Deployment
{
    public class PackageTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "pkg-" + Guid.NewGuid().ToString("N"));

        public PackageTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Writes the text as UTF-8 through the stream that OpenData(false) returns; the stream is
        /// not closed here.
        /// </summary>
        private static void WriteText(IVFSFile file, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            IStreamObject data = file.OpenData(false);
            data.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Reads the whole data stream from position 0 in a single Read call and decodes it as
        /// UTF-8.
        /// </summary>
        private static string ReadText(IVFSFile file)
        {
            IStreamObject data = file.OpenData(true);
            byte[] bytes = new byte[data.Length];
            data.Position = 0;
            data.Read(bytes, 0, bytes.Length);
            return Encoding.UTF8.GetString(bytes);
        }

        [Fact]
        public void AuthoredPackageReadsBack()
        {
            string file = Path.Combine(dir, "demo.pkg");
            Guid product = Guid.NewGuid(), componentGuid = Guid.NewGuid();
            InstallationPackage package = new InstallationPackage(file, true, true);
            package.ProductName = "Demo";
            package.ProductGuid = product;
            package.ProductVersion = new DoubleVersion(1, 2, 3, 4);
            package.PackageDefaultTargetDir = "%TEMP%/%ProductName%";
            PackageComponent component = package.PackageComponents.Component(componentGuid, true, false);
            component.ComponentName = "Main";
            package.PackageComponents.RootComponentGuid = componentGuid;
            // The slash in sub/b.txt places the file in a subdirectory, and the same path finds it
            // again after the reopen.
            WriteText(component.InternalDirectory.GetFile("a.txt", FileOpenMode.Create), "alpha");
            WriteText(component.InternalDirectory.GetFile("sub/b.txt", FileOpenMode.Create), "beta");
            // The registry tree lives in the component's Registry entry, viewed as a VFS image,
            // and the check below reads it back through the same kind of image.
            IVFSDirectory key = new StdVFSIOImage(component.ElementsKey.Child("Registry")).RootDrive.GetDirectory("HKEY_CURRENT_USER/Software/DaldeViaTest", true);
            key.GetFile("Greeting", FileOpenMode.Create).Meta["Value"].setValue(new DynamicObjectType(typeof(string), "hello"));
            package.Commit(file);
            package.Close();

            package = new InstallationPackage(file, false, false, true);
            Assert.Equal("Demo", package.ProductName);
            Assert.Equal(product, package.ProductGuid);
            Assert.Equal(new DoubleVersion(1, 2, 3, 4), package.ProductVersion);
            component = package.PackageComponents.RootComponent;
            Assert.Equal("Main", component.ComponentName);
            Assert.Equal("alpha", ReadText(component.InternalDirectory.GetFile("a.txt", FileOpenMode.Read)));
            Assert.Equal("beta", ReadText(component.InternalDirectory.GetFile("sub/b.txt", FileOpenMode.Read)));
            IVFSDirectory registry = new StdVFSIOImage(component.ElementsKey.Child("Registry", false)).RootDrive;
            // Reads the Greeting value back as the DynamicObjectType it was written as.
            DynamicObjectType value = registry.GetDirectory("HKEY_CURRENT_USER/Software/DaldeViaTest", false).GetFile("Greeting", FileOpenMode.Read).Meta["Value"].getValue<DynamicObjectType>();
            Assert.Equal("hello", value.Value);

            package.Close();
        }

        [Fact]
        public void TopLevelComponentLoadsFromAReadOnlyPackage()
        {
            string file = Path.Combine(dir, "top.pkg");
            Guid componentGuid = Guid.NewGuid();
            InstallationPackage package = new InstallationPackage(file, true, true);
            package.PackageComponents.Component(componentGuid, true, false).ComponentName = "Main";
            package.PackageComponents.RootComponentGuid = componentGuid;
            package.Commit(file);
            package.Close();

            package = new InstallationPackage(file, false, false, true);
            // Unlike the first test, this one fetches the component by its GUID through Component
            // rather than through RootComponent.
            Assert.Equal("Main", package.PackageComponents.Component(componentGuid, false, true).ComponentName);
            package.Close();
        }

        [Fact]
        public void DoubleVersionComparesAndRoundTrips()
        {
            DoubleVersion v = new DoubleVersion("2.10.0.7");
            Assert.Equal("2.10.0.7", v.ToString());
            Assert.True(v.CompareTo(new DoubleVersion(2, 9, 99, 99)) > 0);
            Assert.True(v.CompareTo(new DoubleVersion(3)) < 0);
            Assert.Equal(v, new DoubleVersion(new Version(2, 10, 0, 7)));
        }
    }
}
