namespace DaldeVia.Deployment.Installers.DreamWorker.PluginsInterfaces
{
    /// <summary>
    /// Marque commune à toutes les interfaces de plugins du moteur.
    /// </summary>
    public interface IDaldeVia_Plugin
    {
    }
}
