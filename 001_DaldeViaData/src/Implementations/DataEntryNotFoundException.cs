/*
 * Defines an exception deriving from DSDataBaseException, so a catch for that base type also
 * catches it; every constructor only forwards its arguments to the base.
 */
using System;
using DaldeVia.Data.Utils.BaseObjects;

namespace DaldeVia.Data.Implementations
{
    [Serializable]
    public class DataEntryNotFoundException : DSDataBaseException
    {
        public DataEntryNotFoundException() { }
        public DataEntryNotFoundException(string message) : base(message) { }
        public DataEntryNotFoundException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Lets serialization rebuild the exception by passing info and context through the base
        /// chain.
        /// </summary>
        protected DataEntryNotFoundException(
        System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
