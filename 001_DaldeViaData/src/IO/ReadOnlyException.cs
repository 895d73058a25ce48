/*
 * Declares a serializable exception derived from DSDataBaseException, with the usual constructor
 * set, including the protected one used during deserialization.
 */
using System;
using DaldeVia.Data.Utils.BaseObjects;
using System.Runtime.Serialization;

namespace DaldeVia.Data.IO
{
    [Serializable]
    public class ReadOnlyException : DSDataBaseException
    {
        public ReadOnlyException() { }
        public ReadOnlyException(string message) : base(message) { }
        public ReadOnlyException(string message, Exception inner) : base(message, inner) { }
        protected ReadOnlyException(
            SerializationInfo info,
            StreamingContext context) : base(info, context) { }
    }
}
