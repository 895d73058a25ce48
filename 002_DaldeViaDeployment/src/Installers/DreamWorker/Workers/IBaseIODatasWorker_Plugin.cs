namespace DaldeVia.Deployment.Installers.DreamWorker.Workers
{
    /// <summary>
    /// Plugin of a worker that handles IO data (directories, files, registry).
    /// </summary>
    public interface IBaseIODatasWorker_Plugin<WorkerType> : IBaseWorker_Plugin<WorkerType>
    {
    }
}
