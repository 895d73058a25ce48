/*
 * Serves as a common base exception, so callers can catch derived types such as
 * DataEntryNotFoundException through this single type.
 */
using System;

namespace DaldeVia.Data.Utils.BaseObjects
{
    [Serializable]
    public class DSDataBaseException : Exception
    {
        public DSDataBaseException() { }
        public DSDataBaseException(string message) : base(message) { }
        public DSDataBaseException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Derived types chain to this during deserialization to restore base state.
        /// </summary>
        protected DSDataBaseException(
        System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
