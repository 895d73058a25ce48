using System;

namespace DaldeVia.Deployment.Installers.DreamWorker
{
    /// <summary>
    /// Delegate for mini progress functions
    /// </summary>
    public delegate void WorkerMiniProgress(string title, string message);
}
