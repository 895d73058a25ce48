/*
 * Adds a typed Target to WeakReference and routes null targets to one shared placeholder, so a
 * reference built from null reports IsAlive as true while its Target stays null.
 */
using System;

namespace DaldeVia.Luna.BaseTypes
{
    public class WeakReference<T> : WeakReference where T : class
    {
        public static WeakReference<T> Create(T target)
        {
            return Create(target, false);
        }
        public static WeakReference<T> Create(T target, bool trackResurection)
        {
            // All null targets share this single instance instead of each getting a new weak
            // reference.
            if (target == null) return WeakNullReference<T>.Singleton;
            return new WeakReference<T>(target, trackResurection);
        }

        protected WeakReference(T target) : base(target, false) { }
        protected WeakReference(T target, bool trackResurection) : base(target, trackResurection) { }
        
        public new T Target { get { return (T)base.Target; } }
    }

    public class WeakNullReference<T> : WeakReference<T> where T : class
    {
        public static readonly WeakNullReference<T> Singleton = new WeakNullReference<T>();

        WeakNullReference() : base(null) { }

        /// <summary>
        /// The placeholder holds no object that could be collected, so it always reports alive.
        /// </summary>
        public override bool IsAlive { get { return true; } }
    }
}
