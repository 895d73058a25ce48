using System;
using System.IO;
using Buffer=DaldeVia.Data.Buffer;
using DaldeVia.Data.Models;

namespace DaldeVia.Data.IO
{
	/// <summary>
	/// Base class for all storage object stream formatter.
	/// Instances of this class could serializing or deserializing the storage object.
	/// </summary>
	public abstract class BaseStreamTreeFormatter : IStreamTreeFormatter
	{
		/// <summary>
		/// Constructor...
		/// </summary>
		protected BaseStreamTreeFormatter() {}

		/// <summary>
		/// Destructor...
		/// </summary>
		~BaseStreamTreeFormatter() {}

		/// <summary>
		/// Close the decorative object opened.
		/// </summary>
        public virtual void Close() {}

		/// <summary>
		/// Default string encoding
		/// </summary>
		public virtual DataStringEncoding DefaultStringEncoding
		{
			get 
			{
				return defaultStringEncoding;
			}
			set 
			{
				defaultStringEncoding = value;
			}
		}
		/// <summary>
		/// Unicode unless a caller or subclass changes it; subclasses decide where this default
		/// applies.
		/// </summary>
		private DataStringEncoding defaultStringEncoding = DataStringEncoding.Unicode;


		/// <summary>
		/// Event raised if a new instance of System.IO.Stream clas was created.
		/// (Used by deserializing)
		/// </summary>
		public event FormatterCreateStreamHandler OnReadCreateStream;

		/// <summary>
		/// Event raised after a child node is stored or a leaf node is processed.
		/// (Used by serializing)
		/// </summary>
		public event FormatterOnStreamTreeProcessedHandler OnStreamTreeProcessed;

		/// <summary>
		/// This property indicates to enable OnStreamTreeProcessed event and
		/// raise it if available.
		/// (Used by serializing)
		/// </summary>
		public virtual bool CurrentSavingCounterEnabled 
		{
			get 
			{
				return currentSavingCounterEnabled;
			}
			set 
			{
				currentSavingCounterEnabled = value;
			}
		}
		/// <summary>
		/// Off by default, so CurrentSavingPosition and CurrentSavingTotalItems are meaningful only
		/// after a caller turns this on before Store.
		/// </summary>
		private bool currentSavingCounterEnabled = false;

		/// <summary>
		/// This property indicates to OnStreamTreeProcessed event is defined ?
		/// (Used by serializing)
		/// </summary>
		protected virtual bool IsOnStreamTreeProcessedDefined
		{
			get 
			{
				// Lets subclasses skip gathering position and total data when nobody is listening,
				// even if CurrentSavingCounterEnabled is true.
				return (OnStreamTreeProcessed != null);
			}
		}

		/// <summary>
		/// Raise the OnStreamTreeProcessed event.
		/// If count=-1 then progress is in indefinity mode.
		/// (Used by serializing)
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="pos"></param>
		/// <param name="count"></param>
		protected virtual void RaiseOnStreamTreeProcessed(IStreamTree obj, int pos, int count) 
		{
			// Nothing is raised when no handler is attached. A count of -1 means the total is
			// unknown and the progress is indefinite, so handlers must not divide by it.
			if (OnStreamTreeProcessed!=null) OnStreamTreeProcessed(obj,pos,count);
		}

		/// <summary>
		/// Raise the OnReadCreateStream event.
		/// (Used by deserializing)
		/// </summary>
		/// <param name="holder"></param>
		protected virtual void RaiseOnReadCreateStream(IStreamHolder holder) 
		{
			// Raised only while reading; with no subscriber the created stream is used without
			// notice.
			if (OnReadCreateStream!=null) OnReadCreateStream(holder);
		}

		/// <summary>
		/// Save the storage object holder to System.IO.Stream instance.
		/// </summary>
		/// <param name="root">Root node of storage object</param>
		/// <param name="target">System.IO.Stream instance</param>
		/// <returns>Count of bytes written to System.IO.Stream</returns>
		public virtual long Store(IStreamTree root, Stream target) 
		{
			// Wraps the raw stream so the abstract overload receives an IStreamObject; subclasses
			// only implement the IStreamObject form, and the returned byte count comes from that
			// overload.
			return Store(root,new StreamCounterOverrider(target));
		}

		/// <summary>
		/// Read a storage object tree from a sourece System.IO.Stream instance.
		/// </summary>
		/// <param name="source">Source System.IO.Stream instance</param>
		/// <returns>A storage object tree</returns>
		public virtual IStreamTree Read(Stream source) 
		{
			// Same wrapping as Store, so reading from a plain Stream always goes through
			// Read(IStreamObject) and then the buffered abstract overload.
			return Read(new StreamCounterOverrider(source));
		}

		/// <summary>
		/// Save the storage object holder to System.IO.Stream instance.
		/// </summary>
		/// <param name="root">Root node of storage object</param>
		/// <param name="target">System.IO.Stream instance</param>
		/// <returns>Count of bytes written to System.IO.Stream</returns>
		public abstract long Store(IStreamTree root, IStreamObject target);

		/// <summary>
		/// Current position of processed items if CurrentSavingCounter(boolean) property 
		/// of formatter object is true.
		/// (Used by serializing)
		/// </summary>
		public abstract int CurrentSavingPosition { get; }

		/// <summary>
		/// Number of all of items if CurrentSavingCounter(boolean) property 
		/// of formatter object is true
		/// (Used by serializing)
		/// </summary>
		public abstract int CurrentSavingTotalItems { get; }

		/// <summary>
		/// Read a storage object tree from a sourece System.IO.Stream instance.
		/// </summary>
		/// <param name="source">Source System.IO.Stream instance</param>
		/// <returns>A storage object tree</returns>
		public virtual IStreamTree Read(IStreamObject source) 
		{
			// Callers that pass no buffer share DaldeVia.Data.Buffer.IOBuffer.DefaultBuffer; a subclass that
			// keeps state in the buffer between reads sees it from every such call.
			return Read(source,DaldeVia.Data.Buffer.IOBuffer.DefaultBuffer);
		}

		/// <summary>
		/// Read a storage object tree from a sourece System.IO.Stream instance.
		/// </summary>
		/// <param name="source">Source System.IO.Stream instance</param>
		/// <param name="dataBuffer">Decorator buffer object</param>
		/// <returns>A storage object tree</returns>
		public abstract IStreamTree Read(IStreamObject source,DaldeVia.Data.Buffer.IOBuffer dataBuffer);

		/// <summary>
		/// Type of formatter object
		/// </summary>
		public abstract StorableMethodRef FormatterRebuildFunc { get; }
	}
}
