namespace DaldeVia.Deployment.Driver.Native
{
    /// <summary>
    /// Zero is UserProvider, so an unset value means an external provider.
    /// </summary>
    public enum PlatformProviderPriority
    {
        /// <summary>
        /// Provider is an externally created provider
        /// </summary>
        UserProvider = 0,
        /// <summary>
        /// Provider is the default built-in provider
        /// </summary>
        DefaultProvider
    }
}
