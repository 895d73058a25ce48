/*
 * Exception for an invalid node name; it is serializable and has a parameterless constructor and a
 * message constructor.
 */
using System;

namespace DaldeVia.Luna.Commons
{
    /// <summary>
    /// Nom de noeud invalide
    /// </summary>
    [Serializable]
    public class NodeInvalidNameException : Exception
    {
        public NodeInvalidNameException() { }

        public NodeInvalidNameException(string message)
            : base(message)
        { }
    }
}
