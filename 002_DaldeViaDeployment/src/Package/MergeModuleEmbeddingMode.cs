namespace DaldeVia.Deployment.Package
{
    /// <summary>
    /// Spécifie un mode d'intégration des fichiers internes du bundle
    /// </summary>
    public enum MergeModuleEmbeddingMode : byte
    {
        /// <summary>
        /// Le module de fusion est ignoré, provoquant l'annulation de l'extraction
        /// </summary>
        Ignored = 0,

        /// <summary>
        /// Le module de fusion est intégré dans un fichier séparé
        /// Ce mode est utile pour les très gros modules
        /// </summary>
        External = 1,

        /// <summary>
        /// Le module de fusion est intégré dans un fichier séparé, les fichiers sont intégrés de manière lié
        /// Ce mode est utile pour les très gros modules que l'on veux rendre high-weight
        /// </summary>
        ExternalLinked = 2,
        
        /// <summary>
        /// Le module de fusion est réeffectivement embarqué
        /// mais l'extraction après installation est impossible via l'outil dédié
        /// Ce mode est utile pour les petits modules que l'on veux rendre confidentiels
        /// </summary>
        Internal = 3
    }
}
