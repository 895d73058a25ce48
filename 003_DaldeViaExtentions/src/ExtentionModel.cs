using System.Drawing;

namespace DaldeVia.Extentions
{
    /// <summary>
    /// Interface de décrire pour une extention
    /// </summary>
    public interface ExtentionModel
    {
        /// <summary>
        /// Résout un id utilisable pour le providerName.
        /// providerName doit toujours être utilisé quand il s'agit de parler de l'extention
        /// </summary>
        string ProviderName { get; }
        
        // reflexion sur l'extention
        string ExtentionAuthor { get; }
        string ExtentionDescription { get; }
        string ExtentionName { get; }
        string ExtentionCompany { get; }
        double ExtentionVersion { get; }

        // outil d'ajout de l'extention
        bool Load();
        /// <summary>
        /// Called only after a successful Load() and registration, with the registry that holds
        /// this extension.
        /// </summary>
        void AfterLoad(ExtentionsMem context);

        Image PluginImage { get; }
    }
}
