/*
 * Defines an exception deriving directly from Exception, not DSDataBaseException, so catch blocks
 * for that base type do not catch it.
 */
using System;

namespace DaldeVia.Data.Implementations
{
    [Serializable]
    public class HardLinkDisabledException : Exception
    {
        public HardLinkDisabledException() { }
        public HardLinkDisabledException(string message) : base(message) { }
        public HardLinkDisabledException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Deserialization constructor that forwards info and context to Exception.
        /// </summary>
        protected HardLinkDisabledException(
        System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
