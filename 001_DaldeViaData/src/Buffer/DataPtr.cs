/*
 * Exposes a readable, writable and seekable stream whose bytes live in sections of an IOBuffer.
 * The list of sections is held in a pooled ChainedBlockManager item taken from one static provider
 * that every instance shares. That chain item is obtained lazily on the first read, write or
 * length change, so a new instance holds no item until it is used. Read and Write map Position to
 * a section and an offset with FindPosition, then walk the sections one by one through the
 * IOBuffer, moving position forward by what each call copied. Close shrinks the data to zero and
 * disposes the chain item, and the finalizer calls Close as well.
 */
using DaldeVia.Data.IO.Buffer;
using DaldeVia.Data.Collections;
using DaldeVia.Luna.BaseTypes;
namespace DaldeVia.Data.Buffer
{
    public class DataPtr: System.IO.Stream, IStreamHolder
    {
        /// <summary>
        /// Shared by every DataPtr, so all instances draw their chains from the same provider.
        /// </summary>
        private static ChainedBlocksProvider blocksProvider = new ChainedBlocksProvider();

        public static ChainedBlocksProvider BlocksProvider
        {
            get { return blocksProvider; }
        }

        /// <summary>
        /// Null until CheckChainAvailable runs, and null again after Close; Length reports zero
        /// while it is null.
        /// </summary>
        ObjectPoolManager<ChainedBlockManager>.ObjectPoolItem chain = null;
        IOBuffer buf;
        long position = 0;
        bool closed = false;

        public static string[] requiest_not_disallocated()
        {
            return new string[] { "DEBUG not enabled" };
        }

        static int dump_alloc()
        {
            return 0;
        }

        static void dump_desalloc(int code)
        {
        }

        protected virtual void CheckChainAvailable()
        {
            // Locking on this means two threads that both see a null chain still obtain only one
            // item; the length is then set to zero so a new chain always starts empty, whatever
            // the pooled item held.
            lock (this)
                if (chain == null)
                {
                    chain = BlocksProvider.ObtainItem(buf);
                    chain.Value.SetLength(0);
                }
        }

        /// <summary>
        /// The other members reach the chain through this virtual property, so a subclass can
        /// supply its own chain item.
        /// </summary>
        protected virtual ObjectPoolManager<ChainedBlockManager>.ObjectPoolItem Chain
        {
            get { return chain; }
            set { chain = value; }
        }

        public DataPtr(IOBuffer buffer)
        {
            buf = buffer;
        }

        public virtual System.Guid GetUniqueId()
        {
            return System.Guid.Empty;
        }

        public override long Length
        {
            get 
            {
                if (Chain == null)
                    return 0;
                else
                    return Chain.Value.Length; 
            }
        }

        public override void SetLength(long value)
        {
            lock (this)
            {
                // Clearing a stream that never allocated a chain returns here without taking an
                // item from the provider.
                if (value <= 0 && Chain == null)
                    return;

                CheckChainAvailable();

                Chain.Value.SetLength(value);

                // Shrinking below the current position moves position back to the new end:
                // position 50 after SetLength(20) becomes 20.
                if (position > Length)
                    position = Length;
            }
        }

        public override long Position
        {
            get { return position; }
            set { lock (this) position = value; }
        }

        public override bool CanRead { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override bool CanSeek { get { return true; } }
        public override long Seek(long offset, System.IO.SeekOrigin origin)
        {
            lock (this)
            {
                // Begin uses offset as given, Current adds position and End adds Length, so
                // Seek(-4, End) on a 30-byte stream sets Position to 26.
                if (origin == System.IO.SeekOrigin.Current)
                    offset += position;
                if (origin == System.IO.SeekOrigin.End)
                    offset += Length;

                return Position = offset;
            }
        }

        public override void Flush()
        {
        }

        static byte[] oneByte = new byte[1];
        public override int ReadByte()
        {
            // The one-byte array is static and shared by every instance, so it is locked for the
            // whole call into Read.
            lock (oneByte)
            {
                if (Read(oneByte, 0, 1) <= 0)
                    return -1;
                else
                    return oneByte[0];
            }
        }

        public override int Read([System.Runtime.InteropServices.In, System.Runtime.InteropServices.Out] byte[] buffer, int offset, int count)
        {
            lock (this)
            {
                if (count <= 0)
                    return 0;

                CheckChainAvailable();

                int firstSection = 0;
                long firstSectionOffset = 0;

                // If FindPosition cannot place Position within the chain, nothing is read and 0 is
                // returned.
                if (!Chain.Value.FindPosition(Position, out firstSection, out firstSectionOffset))
                    return 0;

                int readedBytes = 0;
                // The starting position is kept so the return value is the total number of bytes
                // advanced across all sections.
                long final_pos = position;

                while (count > 0 && firstSection < Chain.Value.SectionsCount)
                {
                    // The same IOBuffer can be passed to several DataPtr instances, so each
                    // section access is serialised on the buffer and not only on this stream.
                    lock (buf)
                    {
                        // Only the first section is read from an inner offset; the offset is then
                        // reset to 0 so later sections are read from their start. With 8-byte
                        // sections, 10 bytes asked for at offset 3 would take 5 from this section
                        // and 5 from the next.
                        readedBytes = buf.Read(Chain.Value.GetSection(firstSection), (int)firstSectionOffset, buffer, offset, count);

                        firstSectionOffset = 0;
                        offset += readedBytes;
                        position += readedBytes;

                        count -= readedBytes;

                        firstSection++;
                    }
                }

                return (int)(position - final_pos);
            }
        }

        public override void WriteByte(byte value)
        {
            lock (oneByte)
            {
                oneByte[0] = value;
                Write(oneByte, 0, 1);
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (count <= 0)
                return;
            lock (this)
            {
                CheckChainAvailable();

                // The chain is grown first so FindPosition and the section loop have room for
                // every byte; writing past the end therefore makes Length equal Position + count.
                if (Length < Position + count)
                    SetLength(Position + count);

                int firstSection = 0;
                long firstSectionOffset = 0;

                if (!Chain.Value.FindPosition(Position, out firstSection, out firstSectionOffset))
                    return;

                int writtenBytes = 0;

                while (count > 0 && firstSection < Chain.Value.SectionsCount)
                {
                    lock (buf)
                    {
                        writtenBytes = buf.Write(Chain.Value.GetSection(firstSection), (int)firstSectionOffset, buffer, offset, count);

                        firstSectionOffset = 0;
                        offset += writtenBytes;
                        position += writtenBytes;

                        count -= writtenBytes;

                        firstSection++;
                    }
                }
            }
        }

        ~DataPtr()
        {
             // Lets an instance that was never closed still dispose its chain item when it is
             // collected.
             Close();
        }

        public override void Close()
        {
            // The closed flag makes every Close after the first do nothing, including the one from
            // the finalizer.
            if (!closed)
            {
                // Any exception from truncation or from the base close is swallowed, so the chain
                // is still disposed and the stream still marked closed.
                try
                {
                    SetLength(0);
                    base.Close();
                }
                catch { }

                if (Chain != null)
                {
                    Chain.Dispose();
                    Chain = null;
                }

                closed = true;
            }
        }

        #region IStreamHolder Membres

        public bool Closed
        {
            get { return closed; }
        }

        public bool ReadOnly
        {
            get { return !CanWrite; }
        }

        public bool Eof
        {
            get { return Position >= Length; }
        }

        public long ReadFrom(IStreamObject source, long count)
        {
            // Copies up to count bytes from source into this stream through the shared system
            // memory buffer; WriteTo calls the same helper with this stream and the target in
            // swapped roles.
            return DaldeVia.Data.IO.BaseStreamTree.ReadFromStream(MemBuffer.SystemBuffer, this, source, count);
        }

        public long WriteTo(IStreamObject target, long count)
        {
            return DaldeVia.Data.IO.BaseStreamTree.ReadFromStream(MemBuffer.SystemBuffer, target, this, count);
        }

        #endregion IStreamHolder Membres

        #region IStreamLayerable Membres

        public virtual bool SupportLayerFunctions
        {
            // Returning false, together with a null RebuildMethod, makes
            // BinaryTreeFormatter.WriteDataStream store this stream as raw bytes and never call
            // Store.
            get { return false; }
        }

        public virtual long Store(IStreamObject target)
        {
            throw new System.NotSupportedException();
        }

        public virtual Models.StorableMethodRef RebuildMethod
        {
            get { return null; }
        }

        public virtual long Load(IStreamObject source)
        {
            throw new System.NotSupportedException();
        }

        public virtual bool IsCache
        {
            get { return true; }
        }

        public virtual void MoveToCache()
        {
        }

        #endregion
    }
}
