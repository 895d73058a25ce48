namespace DaldeVia.Luna.FS
{
    /// <summary>
    /// Spécifie le type d'un Stream LunaNode.
    /// </summary>
    public enum LunaStreamType
    {
        /// <summary>
        /// Spécifie un flux illustrant un noeud ordinaire.
        /// Le flux est donc créé par une instance de MoonNode.
        /// </summary>
        Node,
        /// <summary>
        /// Spécifie un flux illustrant un enfant d'un noeud normal.
        /// Le flux est donc créé par une instance de MoonSequentialChild.
        /// </summary>
        SequentialChild,
        /// <summary>
        /// Données d'un noeud servant d'attribut d'une entrée
        /// </summary>
        FixedSizeExtended
    }
}
