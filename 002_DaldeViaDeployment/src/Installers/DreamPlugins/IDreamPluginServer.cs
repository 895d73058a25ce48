using System;
using DaldeVia.Deployment.Installers.DreamWorker.PluginsInterfaces;

namespace DaldeVia.Deployment.Installers.DreamPlugins
{
    /// <summary>
    /// A server that enumerates items, equally tagged with a model guid
    /// </summary>
    public interface IDreamPluginServer
    {
        bool Load();
        bool SupportModel(Guid modelGuid);
        /// <summary>
        /// Several plugins can share one model guid, so this returns an array.
        /// </summary>
        IDaldeVia_Plugin[] GetModelForGuid(Guid modelGuid);
    }
}
