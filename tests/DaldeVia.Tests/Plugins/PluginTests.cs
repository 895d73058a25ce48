/*
 * Compiles a plugin assembly from source while the test runs, ships it inside an installation
 * package and runs silent setups. The tests check that the engine loads the packaged plugin for
 * its product and calls its hooks, and that a plugin can stop the start or add a dependency that
 * refuses the install. MakePackage builds the package, and Run installs it while QuietFailures
 * records that product's reported failures.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DaldeVia.Deployment.Driver;
using DaldeVia.Deployment.Driver.Indexer;
using DaldeVia.Deployment.Package;
using DaldeVia.IO.Utils.Runtime;
using DaldeVia.Tests.Maintenance;
using DaldeVia.Tests.Setup;
using Microsoft.CSharp;
using Microsoft.Win32;
using StdSetupUtils;
using Xunit;

namespace DaldeVia.Tests.Plugins
{
    /// <summary>
    /// Sharing the "Setup runs" collection with the rollback and job tests keeps xUnit from running
    /// any of them in parallel with these.
    /// </summary>
    [Collection("Setup runs")]
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own temporary directory
        /// and its own product name made of eight hex characters from a fresh GUID.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "plugins-" + Guid.NewGuid().ToString("N"));
        private readonly string name = "Plugin" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public void Dispose()
        {
            // The false argument makes this a no-op when no registry tree is left, for example
            // after the test's last setup uninstalled the product.
            Registry.CurrentUser.DeleteSubKeyTree("Software/" + name, false);
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// A plugin assembly as a package author ships it, for this package's product only: it logs its
        /// hooks to log.txt, vetoes the start (veto) or gives an unsatisfied dependency (dependency).
        /// </summary>
        private const string Source = @"
using System; using System.IO;
using DaldeVia.Extentions; using DaldeVia.Deployment.Installers.DreamPlugins;
using DaldeVia.Deployment.Installers.DreamWorker; using DaldeVia.Deployment.Installers.DreamWorker.PluginsInterfaces;
using DaldeVia.Deployment.Installers.DreamWorker.ExternalDependencies; using DaldeVia.Deployment.Assistants.DreamWizard;
namespace P_ID_ {
    [Extention(BaseDreamPluginContainer.DreamPluginExtentionGuid, ""P_ID_"")]
    public class Container : BaseDreamPluginContainer {
        public override IDreamPluginServer GetPluginServer(DreamPluginsEngine engine) {
            return engine.Package.ProductGuid == new Guid(""_ID_"") ? new Server(engine) : null;
        }
    }
    public class Server : BaseDreamPluginServer {
        public Server(DreamPluginsEngine engine) : base(engine) {
            AddRegisteredModel(DreamWorkerEngine.DreamWorkerEngine_PluginGuid, new Worker());
            AddRegisteredModel(DreamWizardEngine.DreamWizardEngine_PluginGuid, new Wizard());
        }
    }
    static class Log { public static void Add(string s) { File.AppendAllText(@""_LOG_"", s + ""\n""); } }
    public class Worker : BaseDreamWorkerEngine_Plugin {
        public override void Load(DreamWorkerEngine engine) { base.Load(engine); Log.Add(""Load""); }
        public override void ExecuteWorker_Begin(bool a, bool b) { Log.Add(""ExecuteWorker_Begin""); }
        public override void ExecuteWorker_End(bool a, bool b) { Log.Add(""ExecuteWorker_End""); }
    }
    // Compiled only: every hook of the management base can be overridden
    public class Management : BaseDreamWorkerManagement_Plugin {
        public override void Before_Generate_ComponentTreeInstall(DaldeVia.Deployment.Package.PackageComponent c) { }
    }
    public class Wizard : BaseDreamWizardEngine_Plugin {
        public override void Load(DreamWizardEngine engine) {
            base.Load(engine);
            if (""_MODE_"" == ""dependency"") engine.ExternalDependencies.Add(new Missing());
        }
        public override void ExecuteMode_Begin_BeforeRealStart(WorkerActionId m, bool r, ref bool cancel) {
            if (""_MODE_"" == ""veto"") cancel = true;
        }
    }
    public class Missing : BaseExternalDependency {
        public override string DependencyName { get { return ""Missing runtime 9.9""; } }
        public override bool Check(DreamWizardEngine engine) { return false; }
    }
}";

        /// <summary>
        /// Builds a package holding one file, a.txt, and a plugin compiled for a fresh product GUID
        /// and the given mode, then commits it and returns that GUID.
        /// </summary>
        private Guid MakePackage(string file, string mode)
        {
            Guid product = Guid.NewGuid();
            InstallationPackage package = TestPackages.Make(file, name, product, new DoubleVersion(1, 0, 0, 0), Path.Combine(dir, "target"), "a.txt");
            // The plugin references System.dll and each assembly already loaded in the test domain
            // whose name starts with "DaldeVia.", so the types the source uses must come from
            // assemblies loaded by then.
            CompilerParameters options = new CompilerParameters(new[] { "System.dll" }.Concat(AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetName().Name.StartsWith("DaldeVia.")).Select(a => a.Location)).ToArray(), Path.Combine(dir, "Plugin.dll"));
            // _ID_ becomes the product GUID in "N" form, which gives each build its own namespace
            // and extension name and lets the container serve only this product; "none" as _MODE_
            // matches neither mode test.
            CompilerResults built = new CSharpCodeProvider().CompileAssemblyFromSource(options,
                Source.Replace("_ID_", product.ToString("N")).Replace("_LOG_", Path.Combine(dir, "log.txt")).Replace("_MODE_", mode));
            Assert.False(built.Errors.HasErrors, string.Join("\n", built.Errors.Cast<CompilerError>()));
            // The compiled file is stored as managed Plugin.dll in the package's assembly runtime,
            // and the plugins entry named Plugin points at that same file name.
            new AssembliesRuntimePackage(package.AssembliesKey).InstallFile(built.PathToAssembly, null, "Plugin.dll", AssemblyRuntimeType.Managed);
            package.PluginsKey.Child("Plugin").ValueField.Value = "Plugin.dll";
            package.Commit(file);
            package.Close();
            return product;
        }

        /// <summary>
        /// Forget runs in finally, so a setup that throws leaves no entry in the shared watch
        /// table.
        /// </summary>
        private List<string> Run(string mode, out Guid product)
        {
            string file = Path.Combine(dir, name + ".pkg");
            product = MakePackage(file, mode);
            List<string> failures = QuietFailures.Watch(product);
            try
            {
                StdSetupStarter.StartSetup(null, new[] { "/silent" }, file, name);
            }
            finally
            {
                QuietFailures.Forget(product);
            }
            return failures;
        }

        [Fact]
        public void PackagedPluginIsLoadedAndItsHooksCalled()
        {
            Guid product;
            // In mode none the plugin only logs, so the worker hooks appear in call order and no
            // failure is recorded.
            Assert.Empty(Run("none", out product));
            Assert.Equal(new[] { "Load", "ExecuteWorker_Begin", "ExecuteWorker_End" }, File.ReadAllLines(Path.Combine(dir, "log.txt")));
            Assert.Equal("a.txt", File.ReadAllText(Path.Combine(dir, "target", "a.txt")));
            Assert.True(LocalProductIndexEntry.IsProductInstalled(product));

            // A second silent run of the same package on the installed product uninstalls it.
            StdSetupStarter.StartSetup(null, new[] { "/silent" }, Path.Combine(dir, name + ".pkg"), name);
            Assert.False(LocalProductIndexEntry.IsProductInstalled(product));
        }

        [Fact]
        public void PluginVetoStopsTheStart()
        {
            Guid product;
            // The vetoed start is reported as exactly one failure, and nothing is written or
            // indexed.
            Assert.Single(Run("veto", out product));
            Assert.False(File.Exists(Path.Combine(dir, "target", "a.txt")));
            Assert.False(LocalProductIndexEntry.IsProductInstalled(product));
        }

        [Fact]
        public void UnsatisfiedDependencyRefusesTheInstall()
        {
            Guid product;
            List<string> failures = Run("dependency", out product);
            Assert.Contains(failures, f => f.Contains("Missing runtime 9.9"));
            Assert.False(File.Exists(Path.Combine(dir, "target", "a.txt")));
            Assert.False(LocalProductIndexEntry.IsProductInstalled(product));
        }
    }
}
