/*
 * A DSDataBaseException subtype that only carries a message and an optional inner exception, with
 * the usual constructors plus the protected one that serialization uses to recreate an instance.
 */
using System;
using DaldeVia.Data.Utils.BaseObjects;
using System.Runtime.Serialization;

namespace DaldeVia.Data
{
    [Serializable]
    public class UnkownDatabaseSegmentException : DSDataBaseException
    {
        public UnkownDatabaseSegmentException() { }
        public UnkownDatabaseSegmentException(string message) : base(message) { }
        public UnkownDatabaseSegmentException(string message, Exception inner) : base(message, inner) { }
        protected UnkownDatabaseSegmentException(
        SerializationInfo info,
        StreamingContext context)
            : base(info, context) { }
    }
}
