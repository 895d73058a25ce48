/*
 * Loads the plugin assemblies named in an installation package, gathers plugin servers from them,
 * and answers lookups for plugin implementations by model GUID. The constructor runs LoadPlugins
 * at once. That method starts an assembly runtime from the package's assemblies key in the current
 * AppDomain and loads every assembly listed under the plugins key into the default extension
 * registry. It then asks every extension registered under the container GUID for a server. Servers
 * whose Load returns true are kept. GetModels joins the servers' arrays, and GetModelsOf filters
 * that result by type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DaldeVia.Data;
using DaldeVia.IO.Utils.Runtime;
using DaldeVia.Deployment.Package;
using DaldeVia.Deployment.Helpers;
using DaldeVia.Extentions;
using DaldeVia.Deployment.Installers.DreamWorker.PluginsInterfaces;

namespace DaldeVia.Deployment.Installers.DreamPlugins
{
    /// <summary>
    /// Cette classe permet de supporter le chargement et l'exécution des plugins au sein de Costum.
    /// </summary>
    public class DreamPluginsEngine : MarshalByRefObject
    {
        private List<IDreamPluginServer> plugins = new List<IDreamPluginServer>();
        private AssembliesRuntimePackage assemblyRuntime;
        private InstallationPackage package = null;

        public virtual List<IDreamPluginServer> Plugins
        {
            get 
            {
                return plugins;
            }
        }

        public virtual AssembliesRuntimePackage AssemblyRuntime 
        {
            get
            {
                return assemblyRuntime;
            }
        }
        public virtual InstallationPackage Package 
        {
            get
            {
                return package;
            }
        }

        /// <summary>
        /// LoadPlugins is virtual and is called here, so an override in a derived class runs before
        /// that class's own constructor body.
        /// </summary>
        public DreamPluginsEngine(InstallationPackage package)
        {
            this.package = package;
            ArgumentsHelper.CheckNullArg(package, "package");

            LoadPlugins();
        }

        /// <summary>
        /// Charge un plugin depuis son nom
        /// </summary>
        protected virtual void LoadPluginItem(String plug_name)
        {
            // The name is resolved to a file inside the assembly runtime, so assemblyRuntime must
            // already exist; LoadPlugins creates it before the first call.
            ArgumentsHelper.CheckNullString(plug_name, "plug_name");
            ExtentionsMem.DefaultExtentionsMem.LoadAssembly(assemblyRuntime.LoadFileAssembly(assemblyRuntime.GetFile(plug_name)));
        }
        /// <summary>
        /// Permet de charcger l'ensemble des plugins
        /// </summary>
        protected virtual void LoadPlugins()
        {
            // Each call creates a fresh runtime and replaces the one in the field.
            assemblyRuntime = new AssembliesRuntimePackage(Package.AssembliesKey);
            assemblyRuntime.StartRuntimeProcess(AppDomain.CurrentDomain);
            {
                #region Chargement des plugins terc

                // On Crée la queue des plugins :
                IDataEntry pluginEntry = null;
                foreach ( var proPair in Package.PluginsKey.ChildNames )
                {
                    pluginEntry = null;
                    // Errors are caught per entry, so one bad plugin is traced and skipped while
                    // the rest still load.
                    try
                    {
                        pluginEntry = Package.PluginsKey.Child(proPair);
                        LoadPluginItem(pluginEntry.ValueField.Value);
                    }
                    catch (Exception exx)
                    {
                        // pluginEntry is reset at the top of each loop, so the trace shows "null"
                        // when Child itself failed rather than the previous entry's value.
                        Utils._sTraceWarning("Impossible de charger le plugin :" + proPair + "@" + (pluginEntry!=null?pluginEntry.ValueField.Value:"null") );
                        Utils.TraceException(exx, true);
                    }
                }
                #endregion
                #region Chargement du repository des plugins (engine 1.0)

                // On boucle ...
                IDreamPluginContainer plug = null;
                IDreamPluginServer srv = null;
                // Extensions that do not implement IDreamPluginContainer are skipped, and a
                // container that returns null adds nothing.
                foreach (ExtentionModel ext in ExtentionsMem.DefaultExtentionsMem.getExtentions(BaseDreamPluginContainer.DreamPluginExtentionGuid).Values)
                {

                    plug = ext as IDreamPluginContainer;
                    if (plug != null)
                    {
                        srv = plug.GetPluginServer(this);
                        if ( srv != null )
                            AddPluginsServer(srv);
                    }
                }
                #endregion
            }
        }

        /// <summary>
        /// Also usable after construction; a null server, or one whose Load returns false, is
        /// dropped silently, and nothing prevents the same server from being added twice.
        /// </summary>
        public virtual void AddPluginsServer(IDreamPluginServer srv) 
        {
            if (srv != null)
            {
                if (srv.Load())
                {
                    Plugins.Add(srv);
                }
            }
        }

        /// <summary>
        /// Keeps server order and each server's own order: with server 1 giving [A] and server 2
        /// giving [B, C], the result is [A, B, C]. An unknown GUID gives an empty array, never
        /// null.
        /// </summary>
        public virtual IDaldeVia_Plugin[] GetModels(Guid modelGuid)
        {
            List<IDaldeVia_Plugin> found = new List<IDaldeVia_Plugin>();
            foreach (IDreamPluginServer srv in Plugins)
            {
                if (srv.SupportModel(modelGuid))
                {
                    found.AddRange(srv.GetModelForGuid(modelGuid));
                }
            }
            return found.ToArray();
        }
        /// <summary>
        /// Drops null entries and entries not assignable to T; for [A, null, B] with only B
        /// implementing T, the result is [B]. The cast goes through object because T has no
        /// constraint.
        /// </summary>
        public virtual T[] GetModelsOf<T>(Guid modelGuid)
        {
            IDaldeVia_Plugin[] rawp = GetModels(modelGuid);
            List<T> cred = new List<T>();

            foreach (IDaldeVia_Plugin r in rawp)
                if (r != null && typeof(T).IsAssignableFrom(r.GetType()))
                    cred.Add((T)(object)r);

            return cred.ToArray();
        }
    }
}
