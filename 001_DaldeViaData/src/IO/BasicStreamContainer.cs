using System;
using System.IO;
using System.Runtime.InteropServices;
using DaldeVia.Luna.Interfaces.Streams;

namespace DaldeVia.Data.IO
{
	/// <summary>
	/// Wraps an <see cref="IDSBasicStream"/> and an underlying stream, providing a base class for other stream readers and writers.
	/// </summary>
	/// <typeparam name="T">The target <see cref="IDSBasicStream"/> type.</typeparam>
	/// <remarks>The reader/writer functionality of this class is protected, so or modifications are purely internal to this library.</remarks>
	public class GenericBasicStreamContainer<T> : Stream, IDSBasicStream where T : IDSBasicStream
	{
		/// <summary>
		/// The stream this reader and writer objects use to read or write data to an underlying data file.
		/// </summary>
		/// <remarks>This field is changed by methods in this class, and inherting classes, only.</remarks>
		protected T target;
		/// <summary>Provides access to the underlying stream.</summary>
		public virtual T Target { get { return target; } }

		#region Constructors

		/// <summary>
		/// Initializes a new <see cref="GenericBasicStreamContainer{T}"/> based on a specified base stream.
		/// </summary>
		/// <param name="target">The stream to base the new <see cref="GenericBasicStreamContainer{T}"/> on.</param>
		/// <exception cref="ArgumentNullException"><paramref name="target"/> is a <b>null</b> reference.</exception>
		/// <remarks><para>Calling this constructor is equivalent to calling the <see cref="GenericBasicStreamContainer{T}(T, bool)"/> constructor with its <i>checkNull</i> argument set to <b>true</b>.</para></remarks>
		public GenericBasicStreamContainer(T target) : this(target, true) { }
		/// <summary>
		/// Initializes a new <see cref="GenericBasicStreamContainer{T}"/> based on a specified base stream.
		/// </summary>
		/// <param name="target">The stream to base the new <see cref="GenericBasicStreamContainer{T}"/> on.</param>
		/// <param name="checkNull">True to check the <i>target</i> parameter for a <b>null</b> reference, false otherwise.</param>
		/// <exception cref="ArgumentNullException"><paramref name="checkNull"/> is <b>true</b>, and <paramref name="target"/> is a <b>null</b> reference.</exception>
		protected GenericBasicStreamContainer(T target, bool checkNull)
		{
			// Skipping the check is left to derived classes only, since this overload is
			// protected; the public constructor always checks.
			if (checkNull) ArgumentsHelper.CheckNullArg(target, "target");
			this.target = target;
		}
		#endregion

		#region Closing

		/// <summary>
		/// Gets whether the target has been closed, that is, whether the target is a <b>null</b> reference.
		/// </summary>
		public virtual bool Closed
		{
			get
			{
				// Taken under the same lock as Close, so the answer cannot change while Close is
				// half done.
				lock (this)
				{
					// Closed is defined only by target being null; Close is the only shown code
					// that nulls it, so a container built with checkNull false and a null target
					// reports Closed from the start.
					return (target == null);
				}
			}
		}
		/// <summary>
		/// Closes the target stream, if it is open, and sets the target to a <b>null</b> reference.
		/// </summary>
		/// <remarks>This method calls <see cref="Stream.Close()"/> of the target stream, if it is not a <b>null</b> reference, and then it sets the target to a <b>null</b> reference.</remarks>
		public override void Close()
		{
			// Every member locks on this same instance, so Close cannot run between another
			// thread's null-free read of target and its call on it.
			lock (this)
			{
				// The null test makes Close idempotent: a second call, or a call on a container
				// built without the null check, skips the target and only re-assigns the default
				// value.
				if (target != null) target.Close();
				// Clearing the field inside the same lock as the target's Close means no other
				// locked member can observe a target that is closed but still referenced.
				target = default(T);
			}
		}
		#endregion

		#region Stream implementation

		/// <summary>See <see cref="Stream.CanRead"/>.</summary>
		/// <exception cref="NullReferenceException">The target stream is a <b>null</b> reference.</exception>
		public override bool CanRead
		{
			get
			{
				lock (this)
				{
					// After Close has run, target is null and this call throws
					// NullReferenceException rather than ObjectDisposedException; the same holds
					// for every pass-through member below.
					return target.CanRead;
				}
			}
		}
		/// <summary>See <see cref="Stream.CanSeek"/>.</summary>
		/// <exception cref="NullReferenceException">The target stream is a <b>null</b> reference.</exception>
		public override bool CanSeek
		{
			get
			{
				lock (this)
				{
					return target.CanSeek;
				}
			}
		}
		/// <summary>See <see cref="Stream.CanWrite"/>.</summary>
		/// <exception cref="NullReferenceException">The target stream is a <b>null</b> reference.</exception>
		public override bool CanWrite
		{
			get
			{
				lock (this)
				{
					return target.CanWrite;
				}
			}
		}
		/// <summary>See <see cref="Stream.Flush"/>.</summary>
		/// <exception cref="NullReferenceException">The target stream is a <b>null</b> reference.</exception>
		public override void Flush()
		{
			lock (this)
			{
				target.Flush();
			}
		}
		/// <summary>See <see cref="Stream.Length"/>.</summary>
		/// <exception cref="NullReferenceException">The target stream is a <b>null</b> reference.</exception>
		public override long Length
		{
			get
			{
				lock (this)
				{
					return target.Length;
				}
			}
		}
		/// <summary>See <see cref="Stream.Position"/>.</summary>
		/// <exception cref="NullReferenceException">The target stream is a <b>null</b> reference.</exception>
		public override long Position
		{
			get
			{
				lock (this)
				{
					// Reading and setting Position are separate locked calls, so a
					// read-modify-write of the position from two threads can still interleave
					// between them.
					return target.Position;
				}
			}
			set
			{
				lock (this)
				{
					target.Position = value;
				}
			}
		}
		/// <summary>See <see cref="Stream.Read"/>.</summary>
		/// <exception cref="NullReferenceException">The target stream is a <b>null</b> reference.</exception>
		public override int Read([In, Out] byte[] buffer, int offset, int count)
		{
			lock (this)
			{
				// The lock covers one call only; a Seek followed by a Read from the same caller is
				// not atomic against other threads, so callers that need both must lock the
				// container themselves.
				return target.Read(buffer, offset, count);
			}
		}
		/// <summary>See <see cref="Stream.Seek"/>.</summary>
		/// <exception cref="NullReferenceException">The target stream is a <b>null</b> reference.</exception>
		public override long Seek(long offset, SeekOrigin origin)
		{
			lock (this)
			{
				// The target does the seeking; this wrapper keeps no position of its own, so its
				// Position always matches the target's.
				return target.Seek(offset, origin);
			}
		}
		/// <summary>See <see cref="Stream.SetLength"/>.</summary>
		/// <exception cref="NullReferenceException">The target stream is a <b>null</b> reference.</exception>
		public override void SetLength(long value)
		{
			lock (this)
			{
				target.SetLength(value);
			}
		}
		/// <summary>See <see cref="Stream.Write"/>.</summary>
		/// <exception cref="NullReferenceException">The target stream is a <b>null</b> reference.</exception>
		public override void Write(byte[] buffer, int offset, int count)
		{
			lock (this)
			{
				// Holding the lock for the whole write keeps writes from different threads from
				// interleaving inside one buffer on the target.
				target.Write(buffer, offset, count);
			}
		}
		#endregion
	}
	/// <summary>
	/// Wraps an <see cref="IDSBasicStream"/> and an underlying stream, providing a base class for other stream readers and writers.
	/// </summary>
	/// <remarks>The reader/writer functionality of this class is protected, so or modifications are purely internal to this library.</remarks>
	public class BasicStreamContainer : GenericBasicStreamContainer<IDSBasicStream>
	{
		#region Constructors

		/// <summary>
		/// Initializes a new <see cref="BasicStreamContainer"/> based on a specified base stream.
		/// </summary>
		/// <param name="target">The stream to base the new <see cref="BasicStreamContainer"/> on.</param>
		/// <exception cref="ArgumentNullException"><paramref name="target"/> is a <b>null</b> reference.</exception>
		/// <remarks><para>Calling this constructor is equivalent to calling the <see cref="BasicStreamContainer(IDSBasicStream, bool)"/> constructor with its <i>checkNull</i> argument set to <b>true</b>.</para></remarks>
		public BasicStreamContainer(IDSBasicStream target) : base(target) { }
		/// <summary>
		/// Initializes a new <see cref="BasicStreamContainer"/> based on a specified base stream.
		/// </summary>
		/// <param name="target">The stream to base the new <see cref="BasicStreamContainer"/> on.</param>
		/// <param name="checkNull">True to check the <i>target</i> parameter for a <b>null</b> reference, false otherwise.</param>
		/// <exception cref="ArgumentNullException"><paramref name="checkNull"/> is <b>true</b>, and <paramref name="target"/> is a <b>null</b> reference.</exception>
		protected BasicStreamContainer(IDSBasicStream target, bool checkNull) : base(target, checkNull) { }
		#endregion
	}
}
