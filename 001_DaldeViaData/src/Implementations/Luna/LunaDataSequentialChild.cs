/*
 * Presents a Luna node as a sequential child made of two data fields. These fields live on the
 * node's first two sequential sub-nodes, which the constructor creates if they are missing. The
 * locking members do nothing. Commit goes to the whole parent database. Delete removes the node,
 * clears every reference and raises the before and after events, and Deleted is then read from the
 * cleared node.
 */
using System;

using DaldeVia.Luna.FS;

namespace DaldeVia.Data.Implementations.Luna
{
	public class LunaDataSequentialChild : MarshalByRefObject
		, IDataSequentialChild
	{
		ILunaNode node;

		LunaDataEntry parent;

		LunaDataField field1;
		LunaDataField field2;

		public virtual ILunaNode Node
		{
			get
			{
				return node;
			}
		}

		public LunaDataSequentialChild(
			ILunaNode node,
			LunaDataEntry parent)
		{
			this.node = node;
			this.parent = parent;

			ArgumentsHelper.CheckNullArg(node, "node");
			ArgumentsHelper.CheckNullArg(parent, "parent");

			// Pads the node up to at least two sub-nodes, e.g. a node with none gets two added, so
			// both fields have a backing node; extra sub-nodes are left alone.
			while (node.SequentialNodes_Count < 2)
				node.SequentialNodes_Add();

			field1 = new LunaDataField(
				parent.LunaDatabase,
				node.SequentialNodes_Get(0),
				parent,
				false
				);

			field2 = new LunaDataField(
				parent.LunaDatabase,
				node.SequentialNodes_Get(1),
				parent,
				false
				);
		}

		public virtual int ChildIndex
		{
			get
			{
				// The index is looked up in the parent's list on each call, so it follows any
				// reordering of siblings.
				lock (this_lock)
				{
					return Node.ParentNode.SequentialNodes_IndexOf(Node);
				}
			}
		}

		public virtual bool ReadOnly
		{
			get
			{
				// Only the primary field decides read-only state; the secondary field is not
				// consulted.
				return PrimaryField.ReadOnly;
			}
		}

		public virtual IDataField PrimaryField
		{
			get
			{
				return field1;
			}
		}

		public virtual IDataField SecondaryField
		{
			get
			{
				return field2;
			}
		}

		public virtual bool Equals(IDataSequentialChild other)
		{
			// Equality is reference identity, so two wrappers over the same node are not equal.
			return this == other;
		}

		protected object this_lock = new object();

		#region ILockable Members

		public virtual bool Locked
		{
			get
			{
				// Locking is not supported here: Locked is always false, Lock and UnLock do
				// nothing, SafeUnLock always succeeds and CanWrite only checks ReadOnly.
				return false;
			}
		}

		public virtual object LockObject
		{
			get
			{
				return null;
			}
		}

		public virtual void Lock(object key)
		{
		}

		public virtual void UnLock(object key)
		{
		}

		public virtual bool SafeUnLock(object key)
		{
			return true;
		}

		public virtual bool CanWrite(object key)
		{
			return !ReadOnly;
		}

		#endregion
		#region IParentComitable Members

		public event EventHandler OnParentCommited;

		public virtual bool CommitParent()
		{
			lock (this_lock)
			{
				// Commits the entire parent database, not just this child, before the event fires;
				// the method returns true whenever Commit returns normally.
				ParentDatabase.Commit();

				if (OnParentCommited != null)
					OnParentCommited(this, EventArgs.Empty);

				return true;
			}
		}

		#endregion

		#region IDatabaseDeletable Members
		public event EventHandler OnBeforeDelete;
		public event EventHandler OnAfterDelete;

		public virtual void RaiseOnBeforeDelete()
		{
			if (OnBeforeDelete != null)
				OnBeforeDelete(this, EventArgs.Empty);
		}

		public virtual void RaiseOnAfterDelete()
		{
			if (OnAfterDelete != null)
				OnAfterDelete(this, EventArgs.Empty);
		}

		public virtual bool CanDelete
		{
			get
			{
				return true;
			}
		}

		public virtual bool CanDeleteKey(object key)
		{
			return CanDelete;
		}

		public virtual void Delete()
		{
			lock (this_lock)
			{
				// The Deleted guard makes a second Delete do nothing, and no events are raised the
				// second time.
				if (!Deleted)
				{
					RaiseOnBeforeDelete();

					Node.Delete();
					// Clearing node is what makes Deleted report true, so it must stay in step
					// with the Deleted property.
					node = null;
					field1 = null;
					field2 = null;
					parent = null;

					RaiseOnAfterDelete();
				}
			}
		}

		public virtual void Delete(object key)
		{
			Delete();
		}

		public virtual bool Deleted
		{
			get
			{
				return Node == null;
			}
		}
		#endregion
		#region IDatabaseElement Members

		public virtual IDataEntry Parent
		{
			get
			{
				return parent;
			}
		}

		public virtual bool HaveParent
		{
			get
			{
				return Parent != null;
			}
		}

		public virtual IDatabase ParentDatabase
		{
			get
			{
				// Reads through Parent, which Delete clears.
				return Parent.ParentDatabase;
			}
		}

		public virtual bool HavePassword
		{
			get
			{
				return PrimaryField.HavePassword || SecondaryField.HavePassword;
			}
		}

		public void SetPassword(string password)
		{
			lock (this_lock)
			{
				// The same password goes to both fields under the instance lock, so a concurrent
				// caller never sees them set to different passwords.
				PrimaryField.SetPassword(password);
				SecondaryField.SetPassword(password);
			}
		}
		#endregion
	}
}
