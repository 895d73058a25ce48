using System;

namespace DaldeVia.Luna.Interfaces.DbObjects
{
    /// <summary>
    /// Représente une instance d'objet de fermeture de ressource abstraites (Nodes et Bloc Chains)
    /// </summary>
    public interface IDSCloseableObject : IDSObject, IDisposable
    {
        /// <summary>
        /// Releases the underlying node or chain handle. Later use of the object is not expected.
        /// </summary>
        void Close();
    }
}
