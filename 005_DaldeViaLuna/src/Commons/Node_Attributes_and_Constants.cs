namespace DaldeVia.Luna.Commons
{
    /// <summary>
    /// Spécifie le type de noeud.
    /// </summary>
    public enum NodeType : byte
    {
        /// <summary>
        /// Spécifie un noeud standard ordinaire.
        /// </summary>
        StandardNode,
        /// <summary>
        /// Spécifie un noeud séquentiel.
        /// </summary>
        SequentialNode,
        /// <summary>
        /// Spécifie un noeud alternatif parmi d'autres noeuds alternatifs.
        /// </summary>
        AlternativeNode
    }

    /// <summary>
    /// Liste les attributs d'un noeud
    /// </summary>
    public enum Node_AttributeItem : byte
    {
        /// <summary>
        /// Type du noeud.
        /// </summary>
        Node_Type = 0,
        /// <summary>
        /// Méthode de compression informative sur un noeud
        /// </summary>
        Node_InformativeCompressionMethod = 1,
        // 2, 3, 4 et 5 sont des valeurs supplémentaires utilisées pour un paramétrage supplémentaire
        // d'un noeud suivant son type.
        // Ne sont donc pas utilisables pour récupérer des valeurs à l'utilisateur.
        Node_AdditionnalSections = 2,
        // 6 et 7 sont des valeurs utiles à un usage utilisateur.
        /// <summary>
        /// Réservé pour les futurs usages perso.
        /// </summary>
        User1 = 6,
        /// <summary>
        /// Réservé pour les futurs usages perso.
        /// </summary>
        User2 = 7,
        /// <summary>
        /// Drapeaux de l'entrée de base de données portée par le noeud (bit 1 : propriété).
        /// </summary>
        type = User1
    }

    /// <summary>
    /// Liste les attributs de noeuds séquentiels SequentialChilds
    /// </summary>
    public enum SequentialChildAttribute : byte
    {
        // 0, 1, 2 et 3 sont les valeurs pour l'entrée et la sortie du flux.
        /// <summary>
        /// Méthode de compression informative sur un noeud séquentiel en attribut.
        /// </summary>
        InformativeCompressionMethod = 0,
        // 6 et 7 sont des valeurs utiles à un usage utilisateur.
        /// <summary>
        /// Réservé pour les futurs usages perso.
        /// </summary>
        User1 = 6,
        /// <summary>
        /// Réservé pour les futurs usages perso.
        /// </summary>
        User2 = 7,
        /// <summary>
        /// Drapeaux du flux étendu de base de données (bit 1 : contenu chiffré).
        /// </summary>
        Header2 = User1
    }
}
