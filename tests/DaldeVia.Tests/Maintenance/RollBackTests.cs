using System;
using System.Collections.Generic;
using System.IO;
using DaldeVia.Deployment.Driver;
using DaldeVia.Deployment.Driver.Indexer;
using DaldeVia.Deployment.Installers.DreamPlugins;
using DaldeVia.Deployment.Installers.DreamWorker;
using DaldeVia.Deployment.Installers.DreamWorker.PluginsInterfaces;
using DaldeVia.Deployment.Package;
using DaldeVia.Extentions;
using DaldeVia.Tests.Setup;
using Microsoft.Win32;
using StdSetupUtils;
using Xunit;

namespace DaldeVia.Tests.Maintenance
{
    // Setups run one at a time: two in the same process block each other
    [Collection("Setup runs")]
    public class RollBackTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "rollback-" + Guid.NewGuid().ToString("N"));
        private readonly string name = "RollBack" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree("Software/" + name, false);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void FailingSilentInstallRollsBack()
        {
            string file = Path.Combine(dir, name + ".pkg");
            string target = Path.Combine(dir, "target");
            InstallationPackage package = TestPackages.Make(file, name, Guid.NewGuid(), new DoubleVersion(1, 0, 0, 0), target, "a.txt", "b.txt", "sub/c.txt");
            Guid product = package.ProductGuid;
            package.Commit(file);
            package.Close();
            // b.txt cannot be written: a directory stands where the file must go.
            Directory.CreateDirectory(Path.Combine(target, "b.txt"));

            List<string> failures = QuietFailures.Watch(product);
            try
            {
                StdSetupStarter.StartSetup(null, new[] { "/silent" }, file, name);
            }
            finally
            {
                QuietFailures.Forget(product);
            }

            Assert.Contains(failures, f => f.Contains("b.txt"));
            Assert.False(File.Exists(Path.Combine(target, "a.txt")));
            Assert.False(File.Exists(Path.Combine(target, "sub", "c.txt")));
            Assert.False(Directory.Exists(Path.Combine(target, "sub")));
            Assert.True(Directory.Exists(Path.Combine(target, "b.txt")));
            Assert.Null(Registry.CurrentUser.OpenSubKey("Software/" + name));
            Assert.False(LocalProductIndexEntry.IsProductInstalled(product));
        }
    }

    /// <summary>
    /// An install-engine plugin, reached through the engine's own plugin repository, that for the
    /// products being watched puts a recorder in place of the engine's callbacks when the work
    /// starts or a failure is reported: a failure is then recorded instead of shown in a message box.
    /// </summary>
    [Extention(BaseDreamPluginContainer.DreamPluginExtentionGuid, "DaldeVia.Tests.Maintenance.QuietFailures")]
    internal class QuietFailures : BaseDreamPluginContainer
    {
        private static readonly Dictionary<Guid, List<string>> watched = new Dictionary<Guid, List<string>>();

        public static List<string> Watch(Guid product)
        {
            lock (watched)
            {
                // Not public, so ExtentionsMem.LoadAssembly on the test assembly leaves it out.
                if (!ExtentionsMem.DefaultExtentionsMem.isExtentionRunning("DaldeVia.Tests.Maintenance.QuietFailures"))
                    ExtentionsMem.DefaultExtentionsMem.AddExtention(new QuietFailures());
                return watched[product] = new List<string>();
            }
        }

        public static void Forget(Guid product)
        {
            lock (watched) watched.Remove(product);
        }

        public override IDreamPluginServer GetPluginServer(DreamPluginsEngine engine)
        {
            return new Server(engine);
        }

        private class Server : BaseDreamPluginServer
        {
            public Server(DreamPluginsEngine engine) : base(engine)
            {
                AddRegisteredModel(DreamWorkerEngine.DreamWorkerEngine_PluginGuid, new Plugin());
            }
        }

        private class Plugin : BaseDreamWorkerEngine_Plugin, IDreamWorkerCallBack
        {
            private List<string> failures;

            public override void ExecuteWorker_Begin(bool onErrorResumeNext, bool rollBackOnFailure)
            {
                TakeReports();
            }

            // The engine's reports before the work (a refused start, unsatisfied dependencies) add
            // their message-box callback for that report only: it is replaced here, before it is called.
            public override void ReportWorkerFailure(string caption, string text, Exception ex)
            {
                TakeReports();
            }

            private void TakeReports()
            {
                lock (watched)
                    if (!watched.TryGetValue(Engine.Package.ProductGuid, out failures))
                        return;
                Engine.CallBacks.Clear();
                Engine.CallBacks.Add(this);
            }

            public void OnReportWorkerFailure(string title, string message, Exception ex)
            {
                failures.Add(message);
            }

            public void OnReportWorkerWarning(string title, string message, Exception optionnalException)
            {
            }

            public void OnReportWorkerMessage(string title, string message)
            {
            }
        }
    }
}
