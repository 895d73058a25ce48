using System;
using DaldeVia.Data.IO;
using DaldeVia.Luna;
using DaldeVia.Luna.FS;
using System.Collections.Generic;
using System.Threading;
using DaldeVia.Data.Utils;

namespace DaldeVia.Data.Implementations.Luna.Streams
{
	/// <summary>
	/// Implements management of Luna Extended Streams
	/// </summary>
	public class LunaExtendedStreamManager : DedicatedThreadWorker<LunaExtendedStreamManager.WorkItem>
	{
		/// <summary>
		/// Implements management of external referenced streams
		/// </summary>
		public class ManagerPublicStream : GenericStreamObjectContainer<ILunaExtendedStream>
		{
			private bool canClose;

			/// <summary>
			/// Determines wether this instance should freeze the public stream wrapped by this object
			/// </summary>
			protected virtual bool CanClose
			{
				get
				{
					return canClose;
				}
				set
				{
					canClose = value;
				}
			}

			private LunaExtendedStreamManager owner;

			/// <summary>
			/// Gets or Sets the manager that owns this instance
			/// </summary>
			protected virtual LunaExtendedStreamManager Owner
			{
				get
				{
					return owner;
				}
				set
				{
					owner = value;
				}
			}

			/// <summary>
			/// Creates a new ManagerPublicStream instance
			/// </summary>
			/// <param name="owner">The manager instance that owns this ManagerPublicStream instance</param>
			/// <param name="target">The target stream to wrap</param>
			/// <param name="canClose">If true, this instance can close a public stream if requested</param>
			public ManagerPublicStream(LunaExtendedStreamManager owner, ILunaExtendedStream target, bool canClose)
				:base(target,true)
			{
				// Every wrapper adds one reference; FinalizeRefCount gives back exactly one.
				target.RefCount++;
				CanClose = canClose;
				Owner = owner;
			}

			/// <summary>
			/// The instance destructor (finalizer)
			/// </summary>
			/// <remarks>We use a try catch statement because the same method is contained in the
			/// descructor and the Dispose methods, so it could be called many times</remarks>
			~ManagerPublicStream()
			{
				// The finalizer swallows ObjectDisposedException, since the same release can also
				// be reached from Close or Dispose.
				try
				{
					FinalizeRefCount();
				}
				catch (ObjectDisposedException)
				{ }
			}

			/// <summary>
			/// Releases the unmanaged resources used by the DaldeVia.Data.GenericStreamObjectContainer (OVERRIDE)
			/// </summary>
			/// <param name="disposing">
			/// true to release both managed and unmanaged resources; false to release only unmanaged resources.
			/// </param>
			protected override void Dispose(bool disposing)
			{
				// With canClose false, as every wrapper created in Thread_OpenPublicStream is,
				// Dispose and Close do nothing and only the finalizer releases the reference.
				if (CanClose)
				{
					base.Dispose(disposing);
					FinalizeRefCount();
				}
			}

			/// <summary>
			/// Closes the T:DaldeVia.Data.GenericStreamObjectContainer, freeing any resources it is holding (OVERRIDE)
			/// </summary>
			public override void Close()
			{
				if (CanClose)
				{
					base.Close();
					FinalizeRefCount();
				}
					
			}

			/// <summary>
			/// Determines wether the reference count on the underlying stream has been decreased
			/// </summary>
			protected bool refCountFinalized=false;

			/// <summary>
			/// Decrease the underlying stream reference count (value binding logic)
			/// </summary>
			private void FinalizeRefCount()
			{
				lock (this)
				{
					// This flag makes the decrement happen at most once across Close, Dispose and
					// the finalizer.
					if (!refCountFinalized)
					{
						refCountFinalized = true;
						if (Target != null && Owner != null)
						{
							// The decrement is queued rather than applied inline, so RefCount is
							// only changed on the worker thread.
							Owner.RefCountDecrease(Target);
						}
					}
				}
			}
		}

		#region Manager state

		private Dictionary<object, WorkItem> resultRepository;

		/// <summary>
		/// Repository containg all the results of asyncrhonous work items
		/// </summary>
		protected virtual Dictionary<object, WorkItem> ResultRepository
		{
			get
			{
				return resultRepository;
			}
			set
			{
				resultRepository = value;
			}
		}

		private Dictionary<ILunaSequentialChild, ILunaExtendedStream> runningPublicStreams;

		/// <summary>
		/// Gets or Sets the currently opened public streams
		/// </summary>
		protected virtual Dictionary<ILunaSequentialChild, ILunaExtendedStream> RunningPublicStreams
		{
			get
			{
				return runningPublicStreams;
			}
			set
			{
				runningPublicStreams = value;
			}
		}

		private LunaDatabase database;

		/// <summary>
		/// Gets or Sets the database containing the managed streams
		/// </summary>
		public virtual LunaDatabase Database
		{
			get
			{
				return database;
			}
			protected set
			{
				database = value;
			}
		}

		/// <summary>
		/// Synchronization object for the running public streams
		/// </summary>
		protected object publicDataLock = new object();

		#endregion

		/// <summary>
		/// Creates a new instance of LunaExtendedStreamManager
		/// </summary>
		/// <param name="database">The database that will be managed</param>
		public LunaExtendedStreamManager(LunaDatabase database)
		{
			if (database == null)
				throw new ArgumentNullException("database");
			Database = database;
			ResultRepository = new Dictionary<object, WorkItem>();
			RunningPublicStreams = new Dictionary<ILunaSequentialChild, ILunaExtendedStream>();
			TemporaryNodes = new List<ILunaNode>();
		}


		#region Thread Synchronization Infrastructure

		/// <summary>
		/// Attempts to retrieve the result of the specified result key
		/// </summary>
		/// <param name="key">The key of the work item to look for</param>
		/// <returns>The WorkItem associated with this key, or null if the key was not allocated</returns>
		protected virtual WorkItem WorkGetResult(object key)
		{
			if (key == null)
				throw new ArgumentNullException("key");
			WorkItem result = null;

			// Blocks the caller, polling every 1 ms with no timeout, until the worker posts a
			// result for this key.
			while (true)
			{
				lock (ResultRepository)
				{
					if (ResultRepository.TryGetValue(key, out result))
					{
						// The entry is removed on retrieval, so each result is handed out once.
						ResultRepository.Remove(key);
						break;
					}
				}
				Thread.Sleep(1);
			}

			return result;
		}

		/// <summary>
		/// Pushes the result of the asyncrhonous operation represented by the given workitem instance
		/// </summary>
		/// <param name="item">The final work item</param>
		protected virtual void WorkPushResult(WorkItem item)
		{
			// Items without a key, such as reference-count decreases, produce no stored result.
			if (item.ResultKey != null)
			{
				lock (ResultRepository)
					ResultRepository[item.ResultKey] = item;
			}
		}
		#endregion

		/// <summary>
		/// Performs a single work item
		/// </summary>
		/// <param name="current">The work item to perform</param>
		protected override void WorkSingleItem(WorkItem current)
		{
			switch (current.Action)
			{
				case WorkItemAction.Nothing:
					break;
				case WorkItemAction.OpenPublicStream:
					try
					{
						Thread_OpenPublicStream(current);
					}
					catch (Exception ex)
					{
						current.ResultError = ex;
						WorkPushResult(current);
					}
					break;
				case WorkItemAction.ClosePublicStream:
					Thread_ClosePublicStream(current);
					break;
				case WorkItemAction.DecreaseRefCount:
					Thread_DecreaseRefCount(current);
					break;
				default:
					throw new NotSupportedException(current.Action.ToString());
			}
		}

		/// <summary>
		/// Retrieves a WorkItem ask to decrease the reference count of a public stream and perform
		/// the proper action on the current thread of execution
		/// </summary>
		/// <param name="current">The item to perform</param>
		protected virtual void Thread_DecreaseRefCount(WorkItem current)
		{
			// This only adjusts the count; it never closes the stream.
			current.ResultExtendedStream.RefCount--;
		}

		/// <summary>
		/// Retrieves a WorkItem ask to close a public stream and perform the proper action on
		/// the current thread of execution
		/// </summary>
		/// <param name="current">The item to perform</param>
		protected virtual void Thread_ClosePublicStream(WorkItem current)
		{
			ILunaExtendedStream publicStream=current.ResultExtendedStream;
			bool unloadForDelete=current.UnloadForDelete;
			// Lock order is Database.ThisLock, then publicDataLock. Open, Flush and the close
			// handler take them in the same order.
			lock(Database.ThisLock)
			{
				if(Database.Closed)
					return;
				if (publicStream == null || publicStream.Closed || publicStream.Deleted)
					return;
				if (publicStream is LunaExtendedStream)
				{
					LunaExtendedStream ext=publicStream as LunaExtendedStream;
					// The password is remembered per source element so that a later open restores
					// it. An empty password, or an unload for deletion, clears the stored entry.
					if (string.IsNullOrEmpty(ext.Password) || unloadForDelete)
					{
						Database.InternalPasswords.RemovePassword(ext.OriginalSource);
					}
					else
					{
						Database.InternalPasswords.SetPassword(ext.OriginalSource, ext.Password);
					}
				}

				// Commit is skipped while the database is closing and when unloading for deletion.
				if (!Database.Closing && !unloadForDelete)
				{
					publicStream.CommitData();
				}

				if (!unloadForDelete)
				{
					// The stream is closed only when no wrapper still holds a reference.
					if (publicStream.RefCount <= 0)
					{
						//It's all mine!
						publicStream.DisableDirectClose = false;
						publicStream.Close();
					}
					else
					{
						//The object is shared accross multiple entities so we cannot new close it
						return;
					}
				}
				else
				{
					// An unload for deletion closes the stream regardless of the reference count.
					publicStream.DisableDirectClose = false;
					publicStream.Close();
				}
			}
		}

		private List<ILunaNode> temporaryNodes;

		/// <summary>
		/// Manages nodes that represents open public streams
		/// </summary>
		protected virtual List<ILunaNode> TemporaryNodes
		{
			get
			{
				return temporaryNodes;
			}
			set
			{
				temporaryNodes = value;
			}
		}

		/// <summary>
		/// Retrieves a WorkItem ask to open a public stream and perform the proper action on
		/// the current thread of execution
		/// </summary>
		/// <param name="current">The item to perform</param>
		protected virtual void Thread_OpenPublicStream(WorkItem current)
		{
			// A closed child is rejected before any lock is taken.
			if (current.TargetChild.Closed)
			{
				throw new InvalidOperationException("Perdu");
			}
			lock (Database.ThisLock)
			{
				ILunaSequentialChild lunaItem = current.TargetChild;
				ILunaExtendedStream result;
				lock (publicDataLock)
				{
					if (!RunningPublicStreams.TryGetValue(lunaItem, out result))
						result = null;
				}

				// There is one shared stream per child. An existing entry is reused, and a new one
				// is built only on a miss.
				if (result == null)
				{
					//not found
					ulong placeHolderNodeId = Database.TempFS.Nodes.Node_Create_Root();
					ILunaNode placeHolderNode = Database.TempFS.LoadLunaNode(placeHolderNodeId);
					ILunaSequentialChild placeHolderChild = placeHolderNode.SequentialChilds_Add();
					TemporaryNodes.Add(placeHolderNode);
					result = new LunaExtendedStream(Database, lunaItem, placeHolderChild, true, true);
					// The element id is captured now so the handler can still store the password
					// after the child itself is gone.
					ulong lunaItemId = lunaItem.LunaElement;
					// Cleanup runs when the stream finalizes or closes. It does nothing once the
					// database is closing or closed.
					result.OnBeforeFinalizeOrClose += delegate(object sender, EventArgs e)
					{
						lock (Database.ThisLock)
						{
							if (Database.Closed)
								return;
							if (Database.Closing)
								return;

							if (!placeHolderNode.Closed)
								if (!placeHolderNode.Deleted)
									if(!Database.TempFS.Closed)
										placeHolderNode.Delete();

							TemporaryNodes.Remove(placeHolderNode);

							lock (publicDataLock)
							{
								// Null after Close() of the manager, so the handler must check
								// before use.
								if (RunningPublicStreams != null)
								{
									ILunaExtendedStream entriedStream;
									if (RunningPublicStreams.TryGetValue(lunaItem, out entriedStream))
									{
										// The entry is removed only if it still maps to this
										// stream, so a newer stream opened for the same child is
										// left in place.
										if (entriedStream == sender)
										{
											if (string.IsNullOrEmpty(entriedStream.Password))
											{
												Database.InternalPasswords.RemovePassword(lunaItemId);
											}
											else
											{
												Database.InternalPasswords.SetPassword(lunaItemId, entriedStream.Password);
											}

											RunningPublicStreams.Remove(lunaItem);
										}
									}
								}
							}
						}
					};
				}

				lock (publicDataLock)
				{
					// When an existing stream is reused, this reassigns the same value.
					RunningPublicStreams[lunaItem] = result;
				}

				// Created with canClose false, so the wrapper itself never closes the shared
				// stream.
				ManagerPublicStream customStream = new ManagerPublicStream(this,result,false);
				string password;
				// Any stored password is applied on every open, including when an existing stream
				// is reused.
				if (Database.InternalPasswords.TryGetPassword(lunaItem.LunaElement, out password))
				{
					result.Password = password;
				}

				current.ResultExtendedStream = result;
				current.ResultWrappedStream = customStream;

				// Storing the result under its key releases the caller waiting in WorkGetResult.
				WorkPushResult(current);
			}
		}

		/// <summary>
		/// Opens a public stream represented by the given node
		/// </summary>
		/// <param name="lunaItem">The node representing the file to open</param>
		/// <param name="refCountedStream">
		/// On receive, contains a wrapper for the public stream (the wrapped stream cannot be accessed
		/// directly). Closing the wrapped stream will leave the underlying public stream unmodified.
		/// This mechanism use the reference count of the underlying stream to dispose properly it upon close
		/// of every associated custom streams
		/// </param>
		/// <returns>The public stream associated with the given node</returns>
		public virtual ILunaExtendedStream OpenPublicStream(ILunaSequentialChild lunaItem, out ManagerPublicStream refCountedStream)
		{
			WorkItem work = new WorkItem();
			work.Action = WorkItemAction.OpenPublicStream;
			work.TargetChild = lunaItem;
			work.ResultKey = new object();
			// The actual open runs on the worker thread; this call blocks until it finishes.
			PushWork(work);
			work = WorkGetResult(work.ResultKey);
			if (work.ResultError != null)
				throw new InvalidOperationException(work.ResultError.Message, work.ResultError);
			refCountedStream = work.ResultWrappedStream;
			return work.ResultExtendedStream;
		}

		/// <summary>
		/// Request the manager to release a public stream.
		/// </summary>
		/// <param name="publicStream">A reference to a public stream retrieved from OpenPublicStream. This manager will manage the underlying object. Do not attempt to close the given reference</param>
		/// <param name="unloadForDelete">True if the stream should be closed without commit</param>
		public virtual void ClosePublicStream(ILunaExtendedStream publicStream, bool unloadForDelete)
		{
			WorkItem work = new WorkItem();
			work.Action = WorkItemAction.ClosePublicStream;
			work.ResultExtendedStream = publicStream;
			work.UnloadForDelete = unloadForDelete;
			PushWork(work);
		}

		/// <summary>
		/// Decrease the reference count on the given public stream
		/// </summary>
		/// <param name="Target">The target public stream</param>
		protected virtual void RefCountDecrease(ILunaExtendedStream Target)
		{
			WorkItem work = new WorkItem();
			work.Action = WorkItemAction.DecreaseRefCount;
			work.ResultExtendedStream = Target;
			PushWork(work);
		}

		/// <summary>
		/// Flush all open public streams
		/// </summary>
		public virtual void FlushPublicStreams()
		{
			lock (Database.ThisLock)
			{
				// Keys are collected here and removed after enumeration, because modifying a
				// Dictionary while enumerating it throws.
				List<ILunaSequentialChild> remove = new List<ILunaSequentialChild>();
				ILunaExtendedStream stream = null;
				lock (publicDataLock)
				{
					foreach (KeyValuePair<ILunaSequentialChild, ILunaExtendedStream> item in RunningPublicStreams)
					{
						stream = item.Value;
						// Only live streams are committed; closed or finalized ones are dropped
						// from the map instead.
						if (stream != null && !stream.Closed && !stream.FinalizerCalled)
						{
							stream.CommitData();
						}
						else
						{
							remove.Add(item.Key);
						}
					}
				}

				stream = null;
				lock (publicDataLock)
					for (int i = 0; i < remove.Count; i++)
					{
						RunningPublicStreams.Remove(remove[i]);
					}
			}
		}

		/// <summary>
		/// Flush and close all opened streams
		/// </summary>
		public virtual void Close()
		{
			ILunaExtendedStream stream = null;
			foreach (KeyValuePair<ILunaSequentialChild, ILunaExtendedStream> item in RunningPublicStreams)
			{
				stream = item.Value;
				if (stream != null)
				{
					if (!stream.Closed && !stream.FinalizerCalled)
					{
						// DisableDirectClose is cleared first, as everywhere else the manager
						// closes a stream itself.
						stream.DisableDirectClose = false;
						stream.Close();
					}
				}
			}

			RunningPublicStreams.Clear();
			// After this, RunningPublicStreams is null. Only the close handler checks for that;
			// other members that use the map do not.
			RunningPublicStreams = null;
		}

		#region WorkItem helper class

		/// <summary>
		/// Defines work item action types
		/// </summary>
		public enum WorkItemAction : byte
		{
			/// <summary>
			/// Ignored entry
			/// </summary>
			Nothing = 0x0,
			/// <summary>
			/// Access to public streams
			/// </summary>
			OpenPublicStream = 0x1,
			/// <summary>
			/// Closing public streams
			/// </summary>
			ClosePublicStream = 0x2,
			/// <summary>
			/// Decrease the reference count on a public stream
			/// </summary>
			DecreaseRefCount = 0x3,
		}


		/// <summary>
		/// Describes a single asynchronous work item
		/// </summary>
		public class WorkItem
		{
			private WorkItemAction action;

			/// <summary>
			/// Gets or Sets the kind of action this work item is related to
			/// </summary>
			public WorkItemAction Action
			{
				get
				{
					return action;
				}
				set
				{
					action = value;
				}
			}

			private object resultKey;

			/// <summary>
			/// Gets or Sets the key used to access the result of this
			/// work item asynchronous operation
			/// </summary>
			public object ResultKey
			{
				get
				{
					return resultKey;
				}
				set
				{
					resultKey = value;
				}
			}

			private ILunaSequentialChild targetChild;

			/// <summary>
			/// Gets or Sets the lookuped sequential child
			/// </summary>
			public ILunaSequentialChild TargetChild
			{
				get
				{
					return targetChild;
				}
				set
				{
					targetChild = value;
				}
			}

			private ILunaExtendedStream resultExtendedStream;

			/// <summary>
			/// Gets or Sets the resulting public stream
			/// </summary>
			public ILunaExtendedStream ResultExtendedStream
			{
				get
				{
					return resultExtendedStream;
				}
				set
				{
					resultExtendedStream = value;
				}
			}

			private ManagerPublicStream resultWrappedStream;

			/// <summary>
			/// Gets or Sets the resulting wrapper for public stream
			/// </summary>
			public ManagerPublicStream ResultWrappedStream
			{
				get
				{
					return resultWrappedStream;
				}
				set
				{
					resultWrappedStream = value;
				}
			}

			/// <summary>
			/// Exception raised while performing this work item, if any
			/// </summary>
			internal Exception ResultError;

			private bool unloadForDelete;

			/// <summary>
			/// If this work item is associated with WorkItemAction.ClosePublicStream, this value specifies the action of simply freeing resources
			/// </summary>
			public bool UnloadForDelete
			{
				get
				{
					return unloadForDelete;
				}
				set
				{
					unloadForDelete = value;
				}
			}
		}

		#endregion
	}
}
