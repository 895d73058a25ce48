/*
 * Builds a package whose globalization key holds the engine's neutral resources, copied from the
 * Deployment assembly, plus an English set containing only Common_Error. It then starts the wizard
 * engine on that package under en-US and checks the cultures offered and the error string chosen.
 * The thread's culture and UI culture are saved before the change and restored in finally, where
 * the engine is also closed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading;
using DaldeVia.Deployment.Assistants.DreamWizard;
using DaldeVia.Deployment.Driver;
using DaldeVia.Deployment.Package;
using Xunit;

namespace DaldeVia.Tests.Setup
{
    [Collection("Setup runs")]
    public class LanguageTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "lang-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// A package with the product's (neutral, French) strings and an English translation: both
        /// are languages to choose from, and the engine takes the one of the user's culture.
        /// </summary>
        [Fact]
        public void EngineUsesTheLanguageOfTheCulture()
        {
            string file = Path.Combine(dir, "lang.pkg");
            InstallationPackage package = TestPackages.Make(file, "Lang", Guid.NewGuid(), new DoubleVersion(1, 0, 0, 0), Path.Combine(dir, "target"), "a.txt");
            // The neutral set is stored as DaldeVia.Deployment.resources, and the English one
            // below as DaldeVia.Deployment.en.resources.
            using (Stream neutral = typeof(InstallationPackage).Assembly.GetManifestResourceStream("DaldeVia.Deployment.Deployment.Globalization.DaldeVia.Deployment.resources"))
                neutral.CopyTo((Stream)package.GlobalizationResourcesKey.Child("DaldeVia.Deployment.resources").ValueField.BlobStream);
            MemoryStream en = new MemoryStream();
            ResourceWriter writer = new ResourceWriter(en);
            writer.AddResource("Common_Error", "Error");
            // Generate writes the resource data into the MemoryStream, whose bytes then fill the
            // English blob.
            writer.Generate();
            ((Stream)package.GlobalizationResourcesKey.Child("DaldeVia.Deployment.en.resources").ValueField.BlobStream).Write(en.ToArray(), 0, (int)en.Length);
            package.Commit(file);
            package.Close();

            CultureInfo saved = Thread.CurrentThread.CurrentCulture, savedUI = Thread.CurrentThread.CurrentUICulture;
            DreamWizardStarter starter = new DreamWizardStarter(file, true, true);
            try
            {
                // Only CurrentCulture is changed, after the starter is created; both cultures are
                // restored in finally.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                starter.WizardEngine.LoadFastGlobalizationService_ForErrors();
                // Both the English set and the neutral French strings count as valid cultures; the
                // names are sorted before comparing.
                Assert.Equal(new[] { "en", "fr" }, starter.GlobalizationService.ValidCultures.Select(c => c.Name).OrderBy(n => n));
                // "Error" comes from the English set, the one matching en-US.
                Assert.Equal("Error", starter.GlobalizationService.Error);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = saved;
                Thread.CurrentThread.CurrentUICulture = savedUI;
                starter.WizardEngine.Close();
            }
        }
    }
}
