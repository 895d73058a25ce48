/*
 * Provides a single-owner lock keyed by object reference. Lock and UnLock take a private monitor
 * and compare the caller's key with the current holder, throwing ObjectLockedException or
 * InvalidUnlockKeyException on a mismatch. SafeUnLock returns false instead of throwing, and
 * CanWrite tells whether a key may write.
 */
using System;
using DaldeVia.Data;

namespace DaldeVia.Data.Utils.BaseObjects
{
	[Serializable]
	public class ObjectLockedException : DSDataBaseException
	{
		public ObjectLockedException() { }
		public ObjectLockedException(string message) : base(message) { }
		public ObjectLockedException(string message, Exception inner) : base(message, inner) { }
		protected ObjectLockedException(
		  System.Runtime.Serialization.SerializationInfo info,
		  System.Runtime.Serialization.StreamingContext context)
			: base(info, context) { }
	}
	[Serializable]
	public class InvalidUnlockKeyException : DSDataBaseException
	{
		public InvalidUnlockKeyException() { }
		public InvalidUnlockKeyException(string message) : base(message) { }
		public InvalidUnlockKeyException(string message, Exception inner) : base(message, inner) { }
		protected InvalidUnlockKeyException(
		  System.Runtime.Serialization.SerializationInfo info,
		  System.Runtime.Serialization.StreamingContext context)
			: base(info, context) { }
	}



	public class LockHelper : MarshalByRefObject, ILockable
	{
		public virtual bool Locked
		{
			get
			{
				return this.current_lock_object != null;
			}
		}

		public virtual object LockObject
		{
			get { return current_lock_object; }
		}

		object current_lock_object = null;

		/// <summary>
		/// Uses reference comparison on object, so equal but distinct keys, such as two boxings of
		/// 5, count as different holders; locking again with the current key succeeds.
		/// </summary>
		public virtual void CheckLocked(object key)
		{
			if (Locked)
				if (this.LockObject != key)
					throw new ObjectLockedException();
		}

		object sync_root = new object();

		/// <summary>
		/// Check and assignment share one monitor, so two callers cannot both pass CheckLocked on
		/// an unlocked helper.
		/// </summary>
		public virtual void Lock(object key)
		{
			lock (sync_root)
			{
				CheckLocked(key);
				current_lock_object = key;
			}
		}

		public virtual void UnLock(object key)
		{
			lock (sync_root)
			{
				CheckLockKey(key);
				current_lock_object = null;
			}
		}

		public virtual void CheckLockKey(object key)
		{
			if (Locked)
			{
				if (this.LockObject != key)
					throw new InvalidUnlockKeyException();
			}
		}

		/// <summary>
		/// Unlocking an unlocked helper returns true.
		/// </summary>
		public bool SafeUnLock(object key)
		{
			lock (sync_root)
			{
				if (Locked)
					if (current_lock_object != key)
						return false;

				current_lock_object = null;
				return true;
			}
		}

		public virtual bool CanWrite(object key)
		{
			if (!Locked)
				return true;
			else
				return this.LockObject == key;
		}
	}
}
