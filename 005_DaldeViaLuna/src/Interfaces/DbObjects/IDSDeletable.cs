using System;

namespace DaldeVia.Luna.Interfaces.DbObjects
{
    /// <summary>
    /// Représente une instance de classe de gestion d'objet Chaîne Intracteur afin de pouvoir être supprimée.
    /// </summary>
    public interface IDSDeletable : IDSObject, IDisposable
    {
        /// <summary>
        /// Tells whether Delete is allowed right now.
        /// </summary>
        bool CanDelete { get; }
        void Delete();
    }
}
