/*
 * Defines the faults raised by the chain manager: a general chain fault and a subtype for stored
 * strings, each with the usual constructor set, including the serialization constructor.
 */
using System;

namespace DaldeVia.Luna.StorageApis
{
    [Serializable]
    public class StorageChainManagerFaultException : Exception
    {
        public StorageChainManagerFaultException() { }
        public StorageChainManagerFaultException(string message) : base(message) { }
        public StorageChainManagerFaultException(string message, Exception inner) : base(message, inner) { }
        protected StorageChainManagerFaultException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// Thrown by the string helpers for a short read, a bad length header or oversized text; a
    /// catch of StorageChainManagerFaultException also catches it.
    /// </summary>
    [Serializable]
    public class ChainStringInvalidDataException : StorageChainManagerFaultException
    {
        public ChainStringInvalidDataException() { }
        public ChainStringInvalidDataException(string message) : base(message) { }
        public ChainStringInvalidDataException(string message, Exception inner) : base(message, inner) { }
        protected ChainStringInvalidDataException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
