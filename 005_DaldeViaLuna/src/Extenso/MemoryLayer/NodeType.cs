namespace DaldeVia.Luna.Extenso.MemoryLayer
{
    /// <summary>
    /// Spécifie le type de noeud Extenso
    /// </summary>
    public enum NodeType : byte
    {
        /// <summary>
        /// Spécifie que le noeud est un noeud basique 
        /// </summary>
        NormalNode,
        /// <summary>
        /// Spécifie que le noeud est un noeud alternatif
        /// </summary>
        AlternativeRoot,
        /// <summary>
        /// Spécifie que le noeud est un noeud séquentiel
        /// </summary>
        SequentialNode
    }
}
