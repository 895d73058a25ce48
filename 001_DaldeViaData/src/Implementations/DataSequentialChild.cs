using System;
using DaldeVia.Data.Utils.BaseObjects;

namespace DaldeVia.Data.Implementations
{
	/// <summary>
	/// Represents the default implementation of an IDataSequentialChild
	/// </summary>
	public class DataSequentialChild : MarshalByRefObject, IDataSequentialChild
	{
		private IDataEntry parent;
		private IStreamTree parentKey;
		private IStreamTree rowKeyObj;
		private IDataField primary;
		private IDataField secondary;

		/// <summary>
		/// Allows access to the Parent key's all fields
		/// </summary>
		protected virtual IStreamObject RowKeyObj
		{
			get
			{
				return rowKeyObj;
			}
		}

		/// <summary>
		/// Gets the row/parent object IStreamTree
		/// </summary>
		protected virtual IStreamTree ParentKey
		{
			get
			{
				return parentKey;
			}
		}

		/// <summary>
		/// Retrieves the IDataEntry wich is the container for all SequentialChilds
		/// </summary>
		public virtual IDataEntry Parent
		{
			get
			{
				return parent;
			}
		}

		/// <summary>
		/// Gets the primary field of the IDataSequentialChild
		/// </summary>
		protected virtual IDataField Primary
		{
			get
			{
				return primary;
			}
		}

		/// <summary>
		/// Gets the secondary field of the IDataSequentialChild
		/// </summary>
		protected virtual IDataField Secondary
		{
			get
			{
				return secondary;
			}
		}

		private int PRIMARY_FIELD = 1;
		private int SECONDARY_FIELD = 2;

		/// <summary>
		/// Initializes a new instance
		/// </summary>
		/// <param name="parentKey">The IStreamTree wich represents the row in the database</param>
		/// <param name="rowKey">
		/// Represents the key of the row's sequential child object wich is
		/// a SequentialChild Idstreamtree) in the given parentKey
		/// </param>
		/// <param name="parent">
		/// The data entry acting as a parent to us
		/// </param>
		public DataSequentialChild(IStreamTree parentKey, int rowKey, IDataEntry parent)
		{

			// parentKey is stored before its null check, but the check still runs before line 207
			// dereferences it.
			this.parentKey = parentKey;
			System.ArgumentsHelper.CheckNullArg(parentKey, "parentKey");
			// rowKey is an index into the parent's sequential children; a null entry is rejected
			// below.
			rowKeyObj = parentKey.SequentialChilds[rowKey];
			this.parent = parent;
			System.ArgumentsHelper.CheckNullArg(parent, "parent");

			if (rowKeyObj == null)
				throw new InvalidOperationException("rowKeyObj = null");

			// Additional-data slots 1 and 2 back the primary and secondary fields. Both fields
			// share the same parent entry.
			primary = new Implementations.DataField(rowKeyObj.GetAdditionnalData(PRIMARY_FIELD,true), parent,false);
			secondary = new Implementations.DataField(rowKeyObj.GetAdditionnalData(SECONDARY_FIELD,true), parent,false);

		}

		/// <summary>
		/// Gets the index of the current instance in it's parent's sequential child
		/// </summary>
		public virtual int ChildIndex
		{
			get
			{
				// Returns -1 once deleted or when the parent has no sequential children; otherwise
				// the current position, which can shift as siblings are removed.
				if (Deleted || parent.SequentialChildsCount < 1)
					return -1;
				else
					return parentKey.SequentialChilds.IndexOf(rowKeyObj);
			}
		}

		/// <summary>
		/// Determines wether this node has read only access
		/// </summary>
		public virtual bool ReadOnly
		{
			get
			{
				return parent.ReadOnly;
			}
		}

		/// <summary>
		/// Gets the primary field of the sequential child
		/// </summary>
		public virtual IDataField PrimaryField
		{
			get
			{
				return primary;
			}
		}

		/// <summary>
		/// Gets the secondary field of the sequential child
		/// </summary>
		public virtual IDataField SecondaryField
		{
			get
			{
				return secondary;
			}
		}

		/// <summary>
		/// Checks if two sequential childs are the same
		/// </summary>
		/// <param name="other">
		/// The sequential child to check with
		/// </param>
		/// <returns>
		/// True if both sequential childs are the same, otherwise false
		/// </returns>
		public virtual bool Equals(IDataSequentialChild other)
		{
			// Reference equality: two wrappers over the same row are still not equal.
			return this == other;
		}

		// ILockable Implementation

		#region ILockable Interface

		/// <summary>
		/// Determines wether the current IDataEntry is locked
		/// </summary>
		public virtual bool Locked
		{
			get
			{
				return parent.Locked;
			}
		}

		/// <summary>
		/// Gets the lock object of the active lock
		/// </summary>
		public virtual object LockObject
		{
			get
			{
				return parent.LockObject;
			}
		}

		/// <summary>
		/// Locks the IDataEntry using the given key
		/// </summary>
		/// <param name="key">Lock key of the locker</param>
		public virtual void Lock(object key)
		{
			parent.Lock(key);
		}

		/// <summary>
		/// Tries to unlock the given item using the given key
		/// </summary>
		/// <param name="key">Lock key of the locker</param>
		/// <exception cref="ObjectLockedException">The IDataEntry is locked and cannot be unlocked with the speicified key</exception>
		public virtual void UnLock(object key)
		{
			parent.UnLock(key);
		}

		/// <summary>
		/// Tries to unlock an IDataEntry with the specified key, and return false if unsuccessful
		/// </summary>
		/// <param name="key">Lock key of the locker</param>
		/// <returns>True, if unlock was successful, otherwise false</returns>
		public virtual bool SafeUnLock(object key)
		{
			return parent.SafeUnLock(key);
		}

		/// <summary>
		/// Determines wether the item is currently locked
		/// </summary>
		/// <param name="key">Lock key of the locker</param>
		/// <returns>True, if lock key is current, or unlocked. Otherwise, False</returns>
		public virtual bool CanWrite(object key)
		{
			return parent.CanWrite(key);
		}

		#endregion


		// IParentCommitable Implementation




		#region IParentCommitable Interface

		/// <summary>
		/// Occurs when OnParentCommited has been invoked on the current object
		/// </summary>
		public event EventHandler OnParentCommited;
		/// <summary>
		/// Raises the OnParentCommitedEvent
		/// </summary>
		protected virtual void RaiseOnParentCommited()
		{
			if (OnParentCommited != null)
				OnParentCommited(this, EventArgs.Empty);
		}

		/// <summary>
		/// Commits the current item and all for a particular child
		/// </summary>
		public virtual bool CommitParent()
		{
			// The event fires before the parent commit, and fires even when that commit returns
			// false.
			RaiseOnParentCommited();
			return parent.CommitParent();
		}

		#endregion


		// IDatabaseDeletable Implementation



		#region IDatabaseDeletable Interface

		/// <summary>
		/// Occurs just before an item is deleted from the database
		/// </summary>
		public event EventHandler OnBeforeDelete;
		/// <summary>
		/// Raises the OnBeforeDelete event
		/// </summary>
		public virtual void RaiseOnBeforeDelete()
		{
			if (OnBeforeDelete != null)
				OnBeforeDelete(this, EventArgs.Empty);
		}

		/// <summary>
		/// Occurs just after an item is deleted from the database
		/// </summary>
		public event EventHandler OnAfterDelete;
		/// <summary>
		/// Raises the OnAfterDelete event
		/// </summary>
		public virtual void RaiseOnAfterDelete()
		{
			if (OnAfterDelete != null)
				OnAfterDelete(this, EventArgs.Empty);
		}

		/// <summary>
		/// Checks if the IDataEntry can be deleted
		/// </summary>
		public virtual bool CanDelete
		{
			get
			{
				// A null key is the "no lock key" case.
				return CanDeleteKey(null);
			}

		}

		/// <summary>
		/// Determines wether the item can be deleted, using the specified lock key
		/// </summary>
		/// <param name="key">Lock key of the locker</param>
		/// <returns>True, if lock key is current, or unlocked and entry is not readonly or deleted. Otherwise, False</returns>
		public virtual bool CanDeleteKey(object key)
		{
			return !Deleted && CanWrite(key);

		}

		/// <summary>
		/// Splits a denied write into two exceptions: ReadOnlyException when the entry is
		/// read-only, otherwise ObjectLockedException.
		/// </summary>
		private void WriteAccessChecker(object key)
		{
			if (!parent.CanWrite(key))
			{
				if (ReadOnly)
					throw new IO.ReadOnlyException();
				else
					throw new ObjectLockedException();
			}
		}

		/// <summary>
		/// Deletes the IDataEntry from the database
		/// </summary>
		/// <exception cref="ObjectLockedException">The IDataEntry is locked and cannot be deleted</exception>
		/// <exception cref="NotSupportedException">This IDataEntry cannot be deleted</exception>
		public virtual void Delete()
		{
			Delete(null);
		}

		/// <summary>
		/// Deletes the IDataEntry from the database
		/// </summary>
		/// <param name="key">Lock key of the locker</param>
		/// <exception cref="ObjectLockedException">The IDataEntry is locked and cannot be deleted</exception>
		/// <exception cref="NotSupportedException">This IDataEntry cannot be deleted</exception>
		public virtual void Delete(object key)
		{
			// The access check runs before CanDelete, so a locked or read-only entry gets the
			// specific exception rather than the generic delete error.
			WriteAccessChecker(key);

			if (!CanDeleteKey(key))
				ExceptionsHelper.ThrowCannotDeleteError();

			// Before-delete handlers still see the child attached, with its fields and parent
			// available.
			RaiseOnBeforeDelete();

			// Deleted is derived from rowKeyObj being null. After this block Parent is null, so
			// HaveParent is false and ParentDatabase returns null. Members that forward to parent,
			// such as Locked, ReadOnly and Lock, cannot be used after deletion.
			primary = secondary = null;
			parentKey.RemoveSequentialChild(rowKeyObj);
			parentKey = rowKeyObj = null;
			parent = null;

			// After-delete handlers see the detached state.
			RaiseOnAfterDelete();
		}

		/// <summary>
		/// Determines wether the object has been marked for deletion
		/// </summary>
		public virtual bool Deleted
		{
			get
			{
				return rowKeyObj == null;
			}
		}

		#endregion


		// IDatabaseElement Implementation


		#region IDatabaseElement Interface

		/// <summary>
		/// Checks if the element has a valid parent
		/// </summary>
		/// <returns>
		/// True if the element has a valid parent, otherwise false
		/// </returns>
		public virtual bool HaveParent
		{
			get
			{
				return !(Parent == null);
			}
		}

		/// <summary>
		/// Gets the parent database
		/// </summary>
		/// <returns>
		/// Returns the database this element is attached to
		/// </returns>
		public virtual IDatabase ParentDatabase
		{
			get
			{
				if (HaveParent)
					return Parent.ParentDatabase;
				else
					return null;
			}
		}

		/// <summary>
		/// Determines wether the element have a asociated password to access it
		/// </summary>
		public virtual bool HavePassword
		{
			get
			{
				// The element counts as protected if either field has a password.
				return PrimaryField.HavePassword || SecondaryField.HavePassword;
			}
		}

		/// <summary>
		/// Assigns a new password to the element
		/// </summary>
		/// <param name="password">
		/// A string representing the element encryption key
		/// </param>
		public virtual void SetPassword(string password)
		{
			// Both fields always receive the same password.
			PrimaryField.SetPassword(password);
			SecondaryField.SetPassword(password);
		}

		#endregion
	}
}
