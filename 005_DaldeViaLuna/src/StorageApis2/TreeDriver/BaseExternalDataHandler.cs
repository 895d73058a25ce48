/*
 * Forms a chain of handlers for a tree's node data and sequential-child operations. Each data
 * method forwards to Next when one is set. Once the chain ends, the data method calls back the
 * matching method on the TreeManager sender, adding a trailing true argument. Notification methods
 * such as OnAfterCreate and OnBeforeDelete only forward and have no sender fallback. Because every
 * member is virtual, a subclass can override one step and call base to pass the call down the
 * chain. The class derives from MarshalByRefObject, so across application domains callers reach it
 * through a proxy.
 */
using System;
using System.Runtime.InteropServices;
using DaldeVia.Luna.Commons;
using DaldeVia.Luna.Interfaces.Streams;

namespace DaldeVia.Luna.StorageApis2.TreeDriver
{
	/// <summary>
	/// Gère l'abstraction d'un BaseExternalDataHandler
	/// </summary>
	public abstract class BaseExternalDataHandler : MarshalByRefObject, IExternalDataHandler
	{
		private IExternalDataHandler next;
		/// <summary>
		/// A null Next marks the end of the chain, where data calls go back to the sender. Only
		/// this class and subclasses can set it.
		/// </summary>
		protected virtual IExternalDataHandler Next
		{
			get { return next; }
			set { next = value; }
		}

		#region IExternalDataHandler Membres

		/// <summary>
		/// sender is passed unchanged down the chain, so whichever link is last can still reach the
		/// TreeManager.
		/// </summary>
		public virtual void Node_Data_WriteTo(TreeManager sender, ulong node, IDSBasicStream target, ulong start, long count)
		{
			if(Next == null)
				sender.Node_Data_WriteTo(node, target, start, count, true);
			else
				Next.Node_Data_WriteTo(sender, node, target, start, count);
		}

		public virtual void Node_Data_ReadFrom(TreeManager sender, ulong node, DaldeVia.Luna.Interfaces.Streams.IDSBasicStream source, ulong start, long count)
		{
			if(Next == null)
				sender.Node_Data_ReadFrom(node, source, start, count, true);
			else
				Next.Node_Data_ReadFrom(sender, node, source, start, count);
		}

		/// <summary>
		/// buffer, offset, count, start and cache travel unchanged; no link in this base class
		/// checks them.
		/// </summary>
		public virtual void Node_Data_Write(TreeManager sender, ulong node, [In] byte[] buffer, int offset, int count, ulong start, NodeChainCacheItem cache)
		{
			if(Next == null)
				sender.Node_Data_Write(node, buffer, offset, count, start, cache, true);
			else
				Next.Node_Data_Write(sender, node, buffer, offset, count, start, cache);
		}

		/// <summary>
		/// The byte count comes from whichever link ends the chain and is returned as is.
		/// </summary>
		public virtual int Node_Data_Read(TreeManager sender, ulong node, [In, Out] byte[] buffer, int offset, int count, ulong start, NodeChainCacheItem cache)
		{
			if(Next == null)
				return sender.Node_Data_Read(node, buffer, offset, count, start, cache, true);
			else
				return Next.Node_Data_Read(sender, node, buffer, offset, count, start, cache);
		}

		/// <summary>
		/// Length changes follow the same route: Next if set, otherwise the sender with true added.
		/// </summary>
		public virtual void Node_Data_SetLength(TreeManager sender, ulong node, ulong newLength, NodeChainCacheItem cache)
		{
			if(Next == null)
				sender.Node_Data_SetLength(node, newLength, cache, true);
			else
				Next.Node_Data_SetLength(sender, node, newLength, cache);
		}

		/// <summary>
		/// The length reported is the one from the end of the chain.
		/// </summary>
		public virtual ulong Node_Data_GetLength(TreeManager sender, ulong node)
		{
			if(Next == null)
				return sender.Node_Data_GetLength(node, true);
			else
				return Next.Node_Data_GetLength(sender, node);
		}

		/// <summary>
		/// With Next null the notification is dropped, because there is no sender method to fall
		/// back to.
		/// </summary>
		public virtual void Node_OnAfterCreate(TreeManager sender, ulong node)
		{
			if(Next != null)
				Next.Node_OnAfterCreate(sender, node);
		}

		/// <summary>
		/// Runs before the node is removed; like the creation hook, it does nothing at the end of
		/// the chain.
		/// </summary>
		public virtual void Node_OnBeforeDelete(TreeManager sender, ulong node)
		{
			if(Next != null)
				Next.Node_OnBeforeDelete(sender, node);
		}

		/// <summary>
		/// Sequential-child methods mirror the node data methods but take a sequentialChild id in
		/// place of node.
		/// </summary>
		public virtual ulong Node_SequentialChilds_GetLength(TreeManager sender, ulong sequentialChild)
		{
			if(Next == null)
				return sender.Node_SequentialChilds_GetLength(sequentialChild, true);
			else
				return Next.Node_SequentialChilds_GetLength(sender, sequentialChild);
		}

		public virtual void Node_SequentialChilds_SetLength(TreeManager sender, ulong sequentialChild, ulong newLength, NodeChainCacheItem cache)
		{
			if(Next == null)
				sender.Node_SequentialChilds_SetLength(sequentialChild, newLength, cache, true);
			else
				Next.Node_SequentialChilds_SetLength(sender, sequentialChild, newLength, cache);
		}

		/// <summary>
		/// Returns the count given by the last link.
		/// </summary>
		public virtual int Node_SequentialChilds_Read(TreeManager sender, ulong sequentialChild, [In, Out] byte[] buffer, int offset, int count, ulong start, NodeChainCacheItem cache)
		{
			if(Next == null)
				return sender.Node_SequentialChilds_Read(sequentialChild, buffer, offset, count, start, cache, true);
			else
				return Next.Node_SequentialChilds_Read(sender, sequentialChild, buffer, offset, count, start, cache);
		}

		public virtual void Node_SequentialChilds_Write(TreeManager sender, ulong sequentialChild, [In] byte[] buffer, int offset, int count, ulong start, NodeChainCacheItem cache)
		{
			if(Next == null)
				sender.Node_SequentialChilds_Write(sequentialChild, buffer, offset, count, start, cache, true);
			else
				Next.Node_SequentialChilds_Write(sender, sequentialChild, buffer, offset, count, start, cache);
		}

		/// <summary>
		/// With no Next, the sender reads count bytes from source starting at start.
		/// </summary>
		public virtual void Node_SequentialChilds_ReadFrom(TreeManager sender, ulong sequentialChild, DaldeVia.Luna.Interfaces.Streams.IDSBasicStream source, ulong start, long count)
		{
			if(Next == null)
				sender.Node_SequentialChilds_ReadFrom(sequentialChild, source, start, count, true);
			else
				Next.Node_SequentialChilds_ReadFrom(sender, sequentialChild, source, start, count);
		}

		public virtual void Node_SequentialChilds_WriteTo(TreeManager sender, ulong sequentialChild, DaldeVia.Luna.Interfaces.Streams.IDSBasicStream target, ulong start, long count)
		{
			// Like the other fallbacks, this call to sender passes a trailing true argument.
			if(Next == null)
				sender.Node_SequentialChilds_WriteTo(sequentialChild, target, start, count, true);
			else
				Next.Node_SequentialChilds_WriteTo(sender, sequentialChild, target, start, count);
		}

		/// <summary>
		/// Only forwards; the end of the chain does nothing.
		/// </summary>
		public virtual void Node_SequentialNodes_OnAfterCreate(TreeManager sender, ulong newNode)
		{
			if(Next != null)
				Next.Node_SequentialNodes_OnAfterCreate(sender, newNode);
		}

		/// <summary>
		/// Only forwards, with newElem passed unchanged.
		/// </summary>
		public virtual void Node_SequentialChilds_OnAfterCreate(TreeManager sender, ulong newElem)
		{
			if(Next != null)
				Next.Node_SequentialChilds_OnAfterCreate(sender, newElem);
		}

		/// <summary>
		/// Only forwards; with no Next, deletion goes ahead without any handler seeing it.
		/// </summary>
		public virtual void Node_SequentialChilds_OnBeforeDelete(TreeManager sender, ulong sequentialChild)
		{
			if(Next != null)
				Next.Node_SequentialChilds_OnBeforeDelete(sender, sequentialChild);
		}
		#endregion
	}
}
