/*
 * Exception for a rejected password, offering the standard constructors, including the protected
 * one that rebuilds a [Serializable] instance from SerializationInfo.
 */
using System;

namespace DaldeVia.Data.IO.Encryption
{
    [Serializable]
    public class BadPasswordException : Exception
    {
        public BadPasswordException()
        {
        }

        public BadPasswordException(string message) : base(message)
        {
        }

        public BadPasswordException(string message, Exception inner) : base(message, inner)
        {
        }

        protected BadPasswordException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
