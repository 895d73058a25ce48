/*
 * Serializes a tree with an inner BinaryTreeFormatter into a temporary buffer, then writes that
 * buffer compressed after a 16-byte header holding the original length and the compressed length.
 * Progress and stream-creation events from the inner formatter are raised again as this
 * formatter's own events. Read reverses these steps and checks the decompressed length before
 * passing the buffer back to the inner formatter.
 */
using System.IO;

using DaldeVia.Data;
using DaldeVia.Data.Buffer;
using DaldeVia.Data;
using DaldeVia.Data.Models;

namespace DaldeVia.Data.IO
{
	#region CompressedTreeFormatter

	public class CompressedTreeFormatter : BaseStreamTreeFormatter, IStreamTreeFormatter
	{
		/// <summary>
		/// Inner formatter that does the actual tree serialization. Store and Read both copy the
		/// encoding and buffer settings into it before each use.
		/// </summary>
		protected BinaryTreeFormatter binaryFormatter = new BinaryTreeFormatter();

		public CompressedTreeFormatter()
		{
			binaryFormatter.OnStreamTreeProcessed += new FormatterOnStreamTreeProcessedHandler(binaryFormatter_OnStreamTreeProcessed);
			binaryFormatter.OnReadCreateStream += new FormatterCreateStreamHandler(binaryFormatter_OnReadCreateStream);
		}

		public override int CurrentSavingPosition { get { return binaryFormatter.CurrentSavingPosition; } }
		public override int CurrentSavingTotalItems { get { return binaryFormatter.CurrentSavingTotalItems; } }

		private void binaryFormatter_OnReadCreateStream(IStreamHolder createdStream)
		{
			RaiseOnReadCreateStream(createdStream);
		}

		private void binaryFormatter_OnStreamTreeProcessed(IStreamTree obj, int pos, int total)
		{
			RaiseOnStreamTreeProcessed(obj, pos, total);			
		}

		private CompressionMethod compressionMethod = CompressionMethod.GZIP; public virtual CompressionMethod CompressionMethod { get { return compressionMethod; } set { compressionMethod = value; } }

		private IOBuffer defaultBuffer = IOBuffer.DefaultBuffer; public virtual IOBuffer DefaultBuffer { 
			get { return defaultBuffer; } 
			set 
			{
				value.CheckNullArg("value");
				defaultBuffer = value; 
			} 
		}

		public override long Store(IStreamTree root, IStreamObject target)
		{
			binaryFormatter.DefaultStringEncoding = this.DefaultStringEncoding;
			binaryFormatter.DefaultBuffer = this.DefaultBuffer;
			using (DataPtr tmp = new DataPtr(this.DefaultBuffer))
			{
				binaryFormatter.Store(root, tmp);

				tmp.Position = 0;
				target.WriteInt64(tmp.Length);

				long hpos = target.Position;
				// Placeholder for the compressed size. It is overwritten once compression has
				// finished and the real size is known.
				target.WriteInt64(-1);

				CompressManager.Compress(tmp, target, tmp.Length, this.CompressionMethod);

				long endPos = target.Position;
				// Subtracts the 8-byte placeholder itself; for example, hpos 8 and endPos 116 give
				// 100 bytes of compressed data.
				long compressedSize = endPos - hpos - 8;

				target.Position = hpos;
				target.WriteInt64(compressedSize);
				target.Position = endPos;

				// Adds the two 8-byte length fields, so the result counts every byte written to
				// target.
				return compressedSize + 16;
			}
		}

		public override IStreamTree Read(IStreamObject source)
		{
			return Read(source, this.DefaultBuffer);
		}

		public override IStreamTree Read(IStreamObject source, IOBuffer dataBuffer)
		{
			binaryFormatter.DefaultStringEncoding = this.DefaultStringEncoding;
			binaryFormatter.DefaultBuffer = this.DefaultBuffer;
			DataPtr tmp = new DataPtr(this.DefaultBuffer);

			long original_size = source.ReadInt64();
			long comp_size = source.ReadInt64();

			CompressionMethod method;
			CompressManager.DeCompress(source, tmp, comp_size, out method);
			// The method recorded in the data replaces the configured one, so a later Store on
			// this instance uses it.
			this.CompressionMethod = method;

			if (tmp.Length != original_size) throw new InvalidDataException("uncompressed.Length != original_size");

			tmp.Position = 0;

			IStreamTree result = binaryFormatter.Read(tmp, dataBuffer);

			return result;
		}

		private static IStreamTreeFormatter RebuildFunc()
		{
			return new CompressedTreeFormatter();
		}

		private StorableMethodRef _rebuildFunc = null;

		public override StorableMethodRef FormatterRebuildFunc
		{
			get
			{
				// The reference is built on first access and cached for later calls.
				if (_rebuildFunc == null)
				{
					StorableMethodRef mr = new StorableMethodRef();
					mr.TargetClassType = typeof(CompressedTreeFormatter);
					// Needed because the method named here, RebuildFunc, is private.
					mr.CanAccessPrivateMethods = true;
					mr.IsConstructor = false;
					mr.MethodName = "RebuildFunc";
					return _rebuildFunc = mr;
				}
				else
				{
					return _rebuildFunc;
				}
			}
		}
	}

	#endregion
}
