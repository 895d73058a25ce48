/*
 * Base for wrappers around a single value of type T whose ordering and equality subclasses define
 * through InternalCompare and InternalEquals. The public CompareTo and Equals overloads screen out
 * null or wrong-typed arguments, then hand both unwrapped values to those hooks. As a
 * MarshalByRefObject, an instance can be used by reference across application domain boundaries.
 */
using System;

namespace DaldeVia.Deployment.Driver
{
    public abstract class SimpleClassWrapper<T>
        : MarshalByRefObject, IComparable<SimpleClassWrapper<T>>, IEquatable<SimpleClassWrapper<T>>, IComparable
    {
        private T val;
        protected virtual T PValue
        {
            get { return val; }
            set { val = value; }
        }
        public virtual T Value
        {
            get { return val; }
        }

        public SimpleClassWrapper(T val)
        {
            this.val = val;
        }

        protected abstract int InternalCompare(T value, T other);
        public virtual int CompareTo(SimpleClassWrapper<T> other)
        {
            if (other == null)
                return 1;

            return InternalCompare(Value, other.Value);
        }

        public virtual int CompareTo(object obj)
        {
            SimpleClassWrapper<T> tobj = obj as SimpleClassWrapper<T>;

            // A null obj also ends up here because the as cast yields null, so it throws, whereas
            // the typed overload returns 1 for null.
            if (tobj == null)
                throw new InvalidOperationException(string.Format("obj is not {0}", this.GetType().Name));

            return ((IComparable<SimpleClassWrapper<T>>)this).CompareTo(tobj);
        }

        protected abstract bool InternalEquals(T Value, T p);
        public virtual bool Equals(SimpleClassWrapper<T> other)
        {
            if (other == null)
                return false;
            return InternalEquals(Value, other.Value);
        }
    }
}
