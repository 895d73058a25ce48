/*
 * Tests the StdSetup header and configuration helpers inside a temporary folder. xUnit builds one
 * instance per test, so each test gets its own folder, with a data subfolder, from the constructor
 * and loses it, recursively, in Dispose.
 */
using System;
using System.IO;
using StdSetupUtils;
using Xunit;

namespace DaldeVia.Tests.Setup
{
    public class StdSetupTests : IDisposable
    {
        /// <summary>
        /// The GUID in N format is 32 hex digits with no hyphens, giving each instance a distinct
        /// folder name.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N"));

        public StdSetupTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "data"));
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void HeaderRoundTripsAndAFileWithoutItIsRefused()
        {
            string setup = Path.Combine(dir, "Setup.exe");
            File.WriteAllBytes(setup, new byte[300]);
            string missing, product;
            // A 300-byte file of zeros carries no header, so reading it must throw before one is
            // added.
            Assert.Throws<InvalidDataException>(() => StdSetupHeader.GetPEStartupHeader(setup, out missing, out product));

            StdSetupHeader.AddPEStartupHeader(setup, Path.Combine(dir, "data", "demo.pkg"), "Démo");
            string package;
            StdSetupHeader.GetPEStartupHeader(setup, out package, out product);
            // The package was given as a full path under dir, yet comes back relative to the setup
            // file's folder.
            Assert.Equal(Path.Combine("data", "demo.pkg"), package);
            Assert.Equal("Démo", product);
        }

        [Fact]
        public void ConfigurationDefaultsAndSplashSwitch()
        {
            StdSetupConfiguration none = new StdSetupConfiguration(Path.Combine(dir, "none.ini"));
            Assert.True(none.ShowSplash);
            Assert.Equal("", none.SplashBitmap);

            string ini = Path.Combine(dir, "StdSetup.ini");
            File.WriteAllText(ini, "[Splash]\nShow=false\nTitle=Bienvenue\n");
            StdSetupConfiguration config = new StdSetupConfiguration(ini);
            Assert.False(config.ShowSplash);
            Assert.Equal("Bienvenue", config.SplashTitle);
            // SubTitle is absent from the ini, so it keeps the same default that a missing file
            // gives.
            Assert.Equal(none.SplashSubTitle, config.SplashSubTitle);
        }
    }
}
