/*
 * Custom exception carrying a message and an optional inner exception, with the usual constructor
 * set including serialization support.
 */
using System;
using System.Runtime.Serialization;

namespace DaldeVia.Luna.StorageApis
{
    [Serializable]
    public class StorageBitmapManagerFaultException : Exception
    {
        public StorageBitmapManagerFaultException() { }
        public StorageBitmapManagerFaultException(string message) : base(message) { }
        public StorageBitmapManagerFaultException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Lets instances of this Serializable type be rebuilt from serialized data.
        /// </summary>
        protected StorageBitmapManagerFaultException(
        SerializationInfo info,
        StreamingContext context)
            : base(info, context) { }
    }
}
