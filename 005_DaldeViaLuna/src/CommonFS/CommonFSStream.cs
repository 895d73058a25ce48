/*
 * Presents the part of a target stream that lies past the common header and its reserved area, so
 * logical offset 0 maps to target offset BeginOffset. Read and Write set the target's position to
 * BeginOffset plus the private position on every call, under the sync lock, instead of trusting
 * where the target was left. Length and SetLength subtract or add BeginOffset in the same way.
 * FlushHeader rewrites the header at target offset 0. Close may close the target and then drops
 * it.
 */
using System;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using DaldeVia.Luna.Interfaces.Streams;
using DaldeVia.Luna.BaseTypes;
using DaldeVia.Luna.Commons;

namespace DaldeVia.Luna.CommonFS
{
	public class CommonFSStream : Stream, IDSBasicStream
	{
		#region Props
		private IDSBasicStream target;
		public virtual IDSBasicStream Target
		{
			get { return target; }
			protected set { target = value; }
		}
		private bool closeTargetOnClose;
		public virtual bool CloseTargetOnClose
		{
			get { return closeTargetOnClose; }
			protected set { closeTargetOnClose = value; }
		}

		private long beginOffset;
		public virtual long BeginOffset
		{
			get { return beginOffset; }
			protected set { beginOffset = value; }
		}
		private CommonFSHeader head;
		public virtual CommonFSHeader Head
		{
			get { return head; }
			protected set { head = value; }
		}

		private IFSFactory factory;
		public virtual IFSFactory Factory
		{
			get { return factory; }
			protected set { factory = value; }
		}

		protected object sync = new object();
		#endregion

		public CommonFSStream(IDSBasicStream target, CommonFSHeader head, bool closeTargetOnClose)
		{
			if (target == null)
			{
				throw new ArgumentNullException("target");
			}

			Target = target;
			CloseTargetOnClose = closeTargetOnClose;
			Head = head;
			// Logical data starts after the fixed header plus the reserved gap fsOffsetBegin; with
			// a gap of 16, logical byte 0 sits 16 bytes past the end of the header.
			BeginOffset = CommonFSHeader.HeaderSize + Head.Header.formatHeader.fsOffsetBegin;
			// Growing a short target keeps Length at zero or more right after construction.
			if (Target.Length < BeginOffset)
			{
				Target.SetLength(BeginOffset);
			}

		}
		public virtual void WriteHeader(IDSBasicStream stream, bool seekAfterReserved)
		{
			Head.WriteHeader(stream);
			if (seekAfterReserved)
			{
				// Moves the stream past the reserved gap that follows the header.
				stream.Position += Head.Header.formatHeader.fsOffsetBegin;
			}
		
		}

		protected virtual void CheckWrite()
		{
			if (!CanWrite)
			{
				throw new System.Data.ReadOnlyException();
			}
		}
		/// <summary>
		/// Ecrit le header sur le flux physique
		/// </summary>
		public virtual void FlushHeader()
		{
			CheckWrite();
			lock (sync)
			{
				Target.Position = 0;
				Head.WriteHeader(Target);
			}
		}

		#region Stream Services
		public override bool CanRead
		{
			get { return true;  }
		}

		public override bool CanSeek
		{
			get { return true; }
		}

		public override bool CanWrite
		{
			get 
			{
				lock(sync)
				{
					return Target.CanWrite;
				}

			}
		}

		public override void Flush()
		{
			lock (sync)
			{
				CheckWrite();
				Target.Flush();
			}
		}

		public override long Length
		{

			get
			{
				lock (sync)
				{
					return Target.Length - BeginOffset;
				}
			}
		}

		private long position = 0;
		public override long Position
		{
			get
			{
				lock (sync)
				{ 
					return position;
				}
			}
			set
			{
				lock (sync)
				{
					// Negative values clamp to 0; positions past Length are accepted, and reads
					// there return whatever the target returns.
					position = Math.Max(0, value);
				}
			}
		}

		public override int Read([In, Out]byte[] buffer, int offset, int count)
		{
			int result;
			lock (sync)
			{
				// The target position is reset on each call, and position advances by the bytes
				// actually read, not by count.
				Target.Position = BeginOffset + position;
				result = Target.Read(buffer, offset, count);
				position += result;
				return result;
			}
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			lock (sync)
			{
				switch (origin)
				{
					default:
						throw new NotSupportedException(origin.ToString());
					case SeekOrigin.Begin:
						Position = offset;
						break;
					case SeekOrigin.Current:
						Position += offset;
						break;
					case SeekOrigin.End:
						// Uses the logical Length; with Length 100 and offset -10 the position
						// becomes 90.
						Position = Length + offset;
						break;

				}
				return Position;
			}
		}

		public override void SetLength(long value)
		{
			// A negative length becomes 0, which cuts the target back to BeginOffset and keeps the
			// header bytes.
			value = Math.Max(0, value);
			lock (sync)
			{
				Target.SetLength(BeginOffset + value);
			}
			
		}

		public override void Write([In] byte[] buffer, int offset, int count)
		{
			// A count of zero or less writes nothing and leaves position unchanged.
			if (count >0)
			{
				lock (sync)
				{
					Target.Position = BeginOffset + position;
					Target.Write(buffer, offset, count);
					position += count;
				}
			}
		}

		public override void Close()
		{
			lock (sync)
			{
				if (CloseTargetOnClose && Target != null)
				{
					Target.Close();
				}

				// Target is cleared even when it was not closed, so later calls that use Target
				// fail after Close.
				Target = null;
			}
			base.Close();
			
		}
		#endregion
	}
}
