/*
 * An ExtentionModel that hands out an IDreamPluginServer for a given DreamPluginsEngine.
 */
using DaldeVia.Deployment.Installers.DreamWorker.PluginsInterfaces;
using DaldeVia.Extentions;

namespace DaldeVia.Deployment.Installers.DreamPlugins
{
    /// <summary>
    /// A container 
    /// </summary>
    public interface IDreamPluginContainer : ExtentionModel
    {
        IDreamPluginServer GetPluginServer(DreamPluginsEngine engine);
    }
}
