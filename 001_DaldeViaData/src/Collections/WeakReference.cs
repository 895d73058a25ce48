/*
 * Wraps the framework weak reference so the target comes back typed as T. A null target never gets
 * a reference of its own: Create hands out one shared WeakNullReference for that T, which reports
 * itself as alive.
 */
namespace DaldeVia.Data.Collections
{
	using System;

	public class WeakReference<T> :
		WeakReference
		where T : class
	{
		public static WeakReference<T> Create(T target)
		{
			if (target == null)
				return WeakNullReference<T>.Singleton;

			return new WeakReference<T>(target);
		}

		protected WeakReference(T target) : base(target) { }

		public new T Target
		{
			get
			{
				return (T)base.Target;
			}
		}
	}

	public class WeakNullReference<T> : WeakReference<T>
		where T : class
	{
		private WeakNullReference()
			: base(null)
		{
		}

		public override bool IsAlive
		{
			get
			{
				// A null target counts as alive, so callers checking IsAlive treat it as valid and
				// read a null Target.
				return true;
			}
		}

		public static readonly WeakNullReference<T> Singleton = new WeakNullReference<T>();
	}
}
