using System;

namespace DaldeVia.Luna.Interfaces.DbObjects
{
    /// <summary>
    /// Représente une instance de classe de gestion d'objet vers le système de fichiers de Ixrinor.
    /// </summary>
    public interface IDSCommitableObject : IDSObject, IDisposable
    {
        /// <summary>
        /// Writes pending changes to storage. Changed tells whether there are any.
        /// </summary>
        void Commit();
        bool Changed { get; }
    }
}
