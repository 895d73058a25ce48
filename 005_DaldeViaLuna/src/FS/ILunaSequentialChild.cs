using DaldeVia.Luna.Commons;
using DaldeVia.Luna.Interfaces.Streams;
using System;

namespace DaldeVia.Luna.FS
{
    /// <summary>
    /// Spécifie le flux de donnée séquentielle d'un noeud semblable aux flux de données
    /// définis comme flux normal.
    /// </summary>
    public interface ILunaSequentialChild : IDSStream
    {
        /// <summary>
        /// Récupère l'élément de cache pour ce fichier
        /// </summary>
        NodeChainCacheItem Cache { get; }

        /// <summary>
        /// Makes the next length read go back to storage instead of using the cached value.
        /// </summary>
        void InvalidateLengthCache();

        /// <summary>
        /// Spécifie si le noeud séquentiel actuel est fermé.
        /// </summary>
        bool Closed { get; }
        
        /// <summary>
        /// Supprime le noeud séquentiel déterminé.
        /// </summary>
        void Delete();

        /// <summary>
        /// Spécifie si le noeud séquentiel a été supprimé par la méthode Delete.
        /// </summary>
        bool Deleted { get; }

        /// <summary>
        /// File system that owns this child. It is closed together with it, as Closed also checks
        /// it.
        /// </summary>
        ILunaFS FS { get; }

        /// <summary>
        /// Retourne l'identifiant du bloc de noeud associé à cette structure de noeud séquentiel.
        /// </summary>
        ulong LunaElement { get; }

        /// <summary>
        /// Récupère le type de flux enfant séquentiel
        /// </summary>
        LunaStreamType StreamType { get; }

        /// <summary>
        /// Spécifie une valeur associée à un Attribut fourni par l'énumération SequentialChildAttribute.
        /// </summary>
        Byte this[SequentialChildAttribute item] { get; set; }
    }
}
