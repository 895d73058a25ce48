using System;

namespace DaldeVia.Data
{
    /// <summary>
    /// Objet dont les modifications peuvent être validées vers le flux source
    /// </summary>
    public interface IComitable
    {
        /// <summary>
        /// Está base de donnée en lecture seule
        /// </summary>
        bool ReadOnly { get; }
        /// <summary>
        /// Vérifie pour voir si toute la mémoire tempon est transferée sur le flux source final
        /// </summary>
        /// <exception cref="T:System.InvalidOperationException" />
        void Commit();
    }
}
