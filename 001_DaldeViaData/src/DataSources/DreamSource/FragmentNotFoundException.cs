/*
 * Exception type for a fragment that cannot be found, with the standard message, inner-exception
 * and serialization constructors that pass their arguments straight to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace DaldeVia.Data.DataSources.DreamSource
{
    [Serializable]
    public class FragmentNotFoundException : Exception
    {
        public FragmentNotFoundException() { }
        public FragmentNotFoundException(string message) : base(message) { }
        public FragmentNotFoundException(string message, Exception inner) : base(message, inner) { }
        protected FragmentNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
