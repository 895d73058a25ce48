/*
 * Declares a serializable exception type deriving directly from Exception, whose constructors pass
 * any message and inner exception unchanged to the base class.
 */
using System;

namespace DaldeVia.Luna.StorageApis2.Driver
{
    [Serializable]
    public class BitmapManagerFaultException : Exception
    {
        public BitmapManagerFaultException() { }
        public BitmapManagerFaultException(string message) : base(message) { }
        public BitmapManagerFaultException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Used by serialization to rebuild the exception; the base constructor restores the
        /// message and inner exception from info.
        /// </summary>
        protected BitmapManagerFaultException(
		System.Runtime.Serialization.SerializationInfo info,
		System.Runtime.Serialization.StreamingContext context)
		: base(info, context) { }
    }
}
