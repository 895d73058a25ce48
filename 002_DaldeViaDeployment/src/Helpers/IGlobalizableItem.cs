namespace DaldeVia.Deployment.Helpers
{
    /// <summary>
    /// Describes an item capable of receiving globalization support from an installer globalization service
    /// </summary>
    public interface IGlobalizableItem
    {
        /// <summary>
        /// Loads values from a globalization service
        /// </summary>
        /// <param name="g_svc">An installer global database service instance</param>
        void LoadLanguage(InstallerGlobalizationService g_svc);
    }
}
