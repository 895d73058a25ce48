using System;

using DaldeVia.Extentions;

namespace DaldeVia.Deployment.Installers.DreamPlugins
{
    /// <summary>
    /// BaseDreamPluginContainer permet d'assurer le passage entre .NET et le Costum pluggable et la réalisation des plugins partners.
    /// </summary>
    public abstract class BaseDreamPluginContainer : DefaultExtention, IDreamPluginContainer
    {

        /// <summary>
        /// Extension category id. DreamPluginsEngine.LoadPlugins lists the extensions registered
        /// under it to find plugin containers.
        /// </summary>
        public const String DreamPluginExtentionGuid = "{BF384EF2-0929-4328-95B0-F56E5CEEE1EA}";

        #region IDreamPluginContainer Members
        /// <summary>
        /// Cette méthode doit retourner une instance du plugin server support :
        /// </summary>
        public virtual IDreamPluginServer GetPluginServer(DreamPluginsEngine engine) { return null;  }
        #endregion
    }
}
