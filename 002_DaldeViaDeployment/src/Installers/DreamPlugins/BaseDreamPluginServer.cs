/*
 * Holds, for the plugin engine, a list of plugin implementations for each model GUID. Subclasses
 * register implementations with AddRegisteredModel, and the engine asks SupportModel and
 * GetModelForGuid to collect them. Load returns true by default, which is the value the engine
 * needs before it keeps the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DaldeVia.Deployment.Package;
using DaldeVia.Deployment.Helpers;
using DaldeVia.Deployment.Installers.DreamWorker.PluginsInterfaces;

namespace DaldeVia.Deployment.Installers.DreamPlugins
{
    /// <summary>
    /// Encapsule une instance permettant de supporter un plugin contenu dans le moteur Costum.
    /// </summary>
    public abstract class BaseDreamPluginServer : MarshalByRefObject, IDreamPluginServer
    {
        private DreamPluginsEngine engine = null;

        public virtual DreamPluginsEngine Engine
        {
            get
            {
                return engine;
            }
        }
        /// <summary>
        /// Each GUID maps to one array; later registrations for the same GUID are placed in front
        /// of the earlier ones.
        /// </summary>
        private Dictionary<Guid, IDaldeVia_Plugin[]> registeredModels = new Dictionary<Guid, IDaldeVia_Plugin[]>();

        public BaseDreamPluginServer(DreamPluginsEngine engine)
        {
            this.engine = engine;
			// The engine is checked after it is stored, so a null engine is rejected in the
			// constructor.
			ArgumentsHelper.CheckNullArg(engine, "engine");

        }


        protected virtual Dictionary<Guid, IDaldeVia_Plugin[]> RegisteredModels
        {
            get { return registeredModels; }
        }

        #region IDreamPluginServer Members
        public virtual bool Load()
        {
            return true;
        }

        /// <summary>
        /// Permet d'enregister
        /// </summary>
        protected virtual void AddRegisteredModel(Guid modelGuid, IDaldeVia_Plugin implementation)
        {
            if (implementation == null)
                throw new ArgumentNullException("implementation");

            AddRegisteredModel(modelGuid, new IDaldeVia_Plugin[] { implementation });
        }
        /// <summary>
        /// Builds a new array from the new implementations followed by any existing ones. For
        /// example, [A] stored and [B, C] added gives [B, C, A]. Null elements inside the given
        /// array are kept.
        /// </summary>
        protected virtual void AddRegisteredModel(Guid modelGuid, IDaldeVia_Plugin [] implementation)
        {
            if (implementation == null)
                throw new ArgumentNullException("implementation");

            List<IDaldeVia_Plugin> temp = new List<IDaldeVia_Plugin>();
            temp.AddRange(implementation);

            if ( SupportModel(modelGuid) && RegisteredModels[modelGuid] != null )
                temp.AddRange(RegisteredModels[modelGuid]);

            RegisteredModels[modelGuid] = temp.ToArray();
        }

        public virtual bool SupportModel(Guid modelGuid)
        {
            return RegisteredModels.ContainsKey(modelGuid);
        }

        /// <summary>
        /// Returns the stored array itself, so a caller writing into it changes the registration;
        /// an unknown GUID returns null, not an empty array.
        /// </summary>
        public virtual IDaldeVia_Plugin[] GetModelForGuid(Guid modelGuid)
        {
            if (SupportModel(modelGuid))
                return RegisteredModels[modelGuid];
            return null;
        }
        #endregion
    }
}
