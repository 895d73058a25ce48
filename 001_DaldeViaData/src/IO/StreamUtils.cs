using DaldeVia.Luna.Interfaces.Streams;
using DaldeVia.Data.Utils;
using System.IO;


namespace DaldeVia.Data.IO
{
	/// <summary>
	/// Various utility methods concerning stream
	/// </summary>
	public static class StreamUtils
	{
		/// <summary>
		/// Retrieves an empty readonly stream
		/// </summary>
		public static IStreamObject Null
		{
			// Built lazily on first read; every later read returns the same empty read-only stream
			// instance.
			get
			{
				if (_null == null)
				{
					_null = CustomBufferedStream.ReadOnlyStream(new StreamCounterOverrider(Stream.Null), 0, 0, false);
				}
				return _null;
			}
		}


		private static IStreamObject _null = null;

		/// <summary>
		/// Loads data from a source stream into a target stream
		/// </summary>
		/// <param name="source">The stream to load data from</param>
		/// <param name="target">The target stream</param>
		/// <returns>The number of bytes read from the source stream</returns>
		/// <remarks>
		/// This method will first delete all the target stream contents and then 
		/// copy the source streams contents into the target stream
		/// </remarks>
		public static long StdLoadStream(IStreamObject source, IStreamObject target)
		{
			// The target is emptied and rewound first, so none of its earlier contents survive a
			// load.
			target.SetLength(0);
			target.Position = 0;
			long pos = source.Position;

			long internalLength;

			if (target.SupportLayerFunctions)
			{
				internalLength = target.Load(source);
				source.Position = pos + internalLength;
				return internalLength;
			}
			else
			{
				long oldPosition = pos;
				// Without layer support the format is an Int64 length prefix followed by exactly
				// that many bytes.
				internalLength = source.ReadInt64();
				pos = source.Position;
				MemBuffer.SysCopyStream(source, target, internalLength);

				// Leaves the source just past the copied block, whatever the copy itself moved the
				// position to.
				source.Position = pos + internalLength;

				// Reused to hold the size of the length prefix, so the return value counts prefix
				// plus payload. For example, an 8-byte prefix and 100 bytes of data return 108.
				oldPosition = pos - oldPosition;

				return internalLength + oldPosition;
			}
		}

		/// <summary>
		/// Stores a source stream into a target stream
		/// </summary>
		/// <param name="source">The source stream</param>
		/// <param name="target">The target stream</param>
		/// <returns>Returns the number of bytes written to the target</returns>
		/// <remarks>This method will keep the initial contents of target</remarks>
		public static long StdStoreStream(IStreamObject source, IStreamObject target)
		{
			long oldPos = source.Position;
			source.Position = 0;
			try
			{

				long oldPos2 = target.Position;

				long internalLength;
				if (source.SupportLayerFunctions)
				{
					internalLength = source.Store(target);
					target.Position = oldPos2 + internalLength;
					return internalLength;
				}
				else
				{
					// result is the number of bytes the length prefix took in the target.
					target.WriteInt64(source.Length); int result = sizeof(long);
					MemBuffer.SysCopyStream(source, target, source.Length);

					// Positions the target after prefix plus data. For example, starting at 20
					// with an 8-byte prefix and 100 bytes, it ends at 128.
					target.Position = oldPos2 + source.Length + result;

					return source.Length + result;
				}

			}
			finally
			{
				// The source position is restored even when the copy throws.
				source.Position = oldPos;
			}
		}
	}
}
