namespace DaldeVia.Deployment.Installers.DreamWorker
{
    /// <summary>
    /// Specifies an action identifier
    /// </summary>
    public enum WorkerActionId : byte
    {
        /// <summary>
        /// Byte-backed. Custom is zero, so the default value is Custom.
        /// </summary>
        Custom,
        Install,
        Uninstall,
        Update,
    }
}
