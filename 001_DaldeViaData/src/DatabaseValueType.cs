using System;
using System.IO.Compression;

namespace DaldeVia.Data
{
    /// <summary>
    /// Represents the internal class used to store all relevant information about a specific type
    /// and provide methods to easily restore it and store it
    /// </summary>
    public abstract class DatabaseValueType<T> : MarshalByRefObject, IDatabaseValueTypable
    {
        /// <summary>
        /// Subclasses read one value from the current position of Source and write one value at the
        /// current position of Target; the _Obj methods below route untyped callers to these.
        /// </summary>
        public abstract T FromStream(IStreamObject Source);
        public abstract void ToStream(IStreamObject Target, T value);
        public virtual Type GetValueType()
        {
            return typeof(T);
        }
        public virtual object FromStream_Obj(IStreamObject Source)
        {
            return FromStream(Source);
        }
        public virtual void ToStream_Obj(IStreamObject Target,object Obj)
        {
            // The cast throws InvalidCastException when Obj is not a T, and NullReferenceException
            // when Obj is null and T is a value type.
            ToStream(Target, (T)Obj);
        }
    }
    /// <summary>
    /// Represents the internal class used to store all relevant information about a specific type
    /// and provide methods to easily restore it and store it
    /// </summary>
    public abstract class AbstractValueType<T> : DatabaseValueType<T>
    {
    }
}
