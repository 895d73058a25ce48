/*
 * Carries a message and an optional inner exception as a DSDataBaseException subtype, with the
 * standard constructor set, including the protected one that serialization calls to rebuild an
 * instance.
 */
using System;
using DaldeVia.Data.Utils.BaseObjects;
using System.Runtime.Serialization;

namespace DaldeVia.Data
{
    [Serializable]
    public class CannotLoadSegmentException : DSDataBaseException
    {
        public CannotLoadSegmentException() { }
        public CannotLoadSegmentException(string message) : base(message) { }
        public CannotLoadSegmentException(string message, Exception inner) : base(message, inner) { }
        protected CannotLoadSegmentException(
        SerializationInfo info,
        StreamingContext context)
            : base(info, context) { }
    }
}
