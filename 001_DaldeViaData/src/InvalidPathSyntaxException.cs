/*
 * Exception for path text with invalid syntax, built on DSDataBaseException with the usual
 * constructor set.
 */
using System;
using DaldeVia.Data.Utils.BaseObjects;

namespace DaldeVia.Data {
    [Serializable]
    public class InvalidPathSyntaxException : DSDataBaseException {
        public InvalidPathSyntaxException() { }
        public InvalidPathSyntaxException(string message) : base(message) { }
        public InvalidPathSyntaxException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Lets the serializable exception be rebuilt from serialized data.
        /// </summary>
        protected InvalidPathSyntaxException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

}
