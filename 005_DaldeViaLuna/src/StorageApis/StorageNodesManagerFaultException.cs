/*
 * Declares a serializable exception type with the usual constructors, each passing its message,
 * inner exception or serialized state straight to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace DaldeVia.Luna.StorageApis
{
    [Serializable]
    public class StorageNodesManagerFaultException : Exception
    {
        public StorageNodesManagerFaultException() { }
        public StorageNodesManagerFaultException(string message) : base(message){ }
        public StorageNodesManagerFaultException(string message, Exception inner) : base(message, inner){ }
        /// <summary>
        /// Runs during deserialization so that Exception can restore the state it saved.
        /// </summary>
        protected StorageNodesManagerFaultException(
          SerializationInfo info,
          StreamingContext context)
            : base(info, context) { }
    }
}
