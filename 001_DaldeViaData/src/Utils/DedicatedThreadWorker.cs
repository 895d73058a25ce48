using System.Collections.Generic;
using System.Threading;

namespace DaldeVia.Data.Utils
{
	/// <summary>
	/// Provides a base class to use a dedicated thread for potentially long running operations
	/// </summary>
	/// <typeparam name="TWorkType">The work item description type</typeparam>
	public abstract class DedicatedThreadWorker<TWorkType> 
		where TWorkType : class
	{
		/// <summary>
		/// Creates a new DedicatedThreadWorker instance
		/// </summary>
		public DedicatedThreadWorker()
		{
			// Initialize is virtual and starts the thread from the base constructor. Overrides and
			// the worker thread therefore run before a derived constructor body has set its own
			// fields.
			Initialize();
		}

		/// <summary>
		/// Initializes the instance
		/// </summary>
		protected virtual void Initialize()
		{
			WorkQueue = new Queue<TWorkType>();
			BuildWorkThread();
			StartWorkThread();
		}

		/// <summary>
		/// Starts the previously initialized work thread
		/// </summary>
		protected virtual void StartWorkThread()
		{
			WorkThread.Start();
		}

		/// <summary>
		/// Builds the work thread instance
		/// </summary>
		protected virtual void BuildWorkThread()
		{
			WorkThread = new Thread(WorkThreadMethod);
			// A background thread does not keep the process alive on exit.
			WorkThread.IsBackground = true;
			WorkThread.Name = "Dedicated Thread Worker Entry";
		}

		private Thread workThread;
		/// <summary>
		/// Gets or Sets the thread used for relaying work queue items
		/// </summary>
		protected virtual Thread WorkThread
		{
			get
			{
				return workThread;
			}
			set
			{
				workThread = value;
			}
		}

		private Queue<TWorkType> workQueue;
		/// <summary>
		/// Gets or Sets the queue of work items
		/// </summary>
		protected virtual Queue<TWorkType> WorkQueue
		{
			get
			{
				return workQueue;
			}
			set
			{
				workQueue = value;
			}
		}

		/// <summary>
		/// The work thread methos, implements a singlethread producer/consumer model
		/// </summary>
		protected virtual void WorkThreadMethod()
		{
			TWorkType current = default(TWorkType);
			// The loop never exits, so the thread lives until the process ends.
			while (true)
			{
				current = default(TWorkType);
				// Only the dequeue is done under the lock; the work itself runs outside it, so
				// producers are never blocked by a long item.
				lock (sync)
				{
					if (WorkQueue.Count > 0)
					{
						current = WorkQueue.Dequeue();
					}
				}

				// A null item means the queue was empty, and the thread polls again every 10 ms. A
				// null pushed as work is dequeued and silently dropped.
				if (current == default(TWorkType))
				{
					Thread.Sleep(10);
					continue;
				}
				WorkSingleItem(current);
			}
		}

		/// <summary>
		/// Derived instances must implement a mechanism to perform a single work item in this
		/// method
		/// </summary>
		/// <param name="current">The work item to perform on the thread</param>
		protected abstract void WorkSingleItem(TWorkType current);

		/// <summary>
		/// Puts a single item into the work queue
		/// </summary>
		/// <param name="item">The work item to insert</param>
		protected virtual void PushWork(TWorkType item)
		{
			// The same sync object as the consumer, so Queue<T> is never touched by two threads at
			// once.
			lock (sync)
			{
				WorkQueue.Enqueue(item);
			}
		}

		// ---------- LOW LEVEL IMPLEMENTATION ---------- 

		/// <summary>
		/// Synchronization object
		/// </summary>
		protected object sync = new object();

	}
}
