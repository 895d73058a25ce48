/*
 * Wraps a source stream so that, when the source may not be written, its entire content is copied
 * into a cache stream on the first write, flush or length change. From then on the holder works on
 * that copy. MoveToCache swaps the cache in as the target and closes the original source.
 * GetHolder reuses an existing holder or builds one that never writes to its source.
 */
namespace DaldeVia.Data.IO
{
    using DaldeVia.Data.Buffer;
    using Luna.Interfaces.Streams;
    public class StreamHolder : StreamObjectContainer ,IStreamHolder
    {

        protected IStreamObject cache = null;
        protected bool isCache = false;
        protected bool canWriteOnSource = true;
        public virtual bool CanWriteOnSource
        {
            get { return canWriteOnSource; }
        }
        /// <summary>
        /// Convenience form that wraps an IOBuffer in a DataPtr to serve as the cache.
        /// </summary>
        public StreamHolder(IStreamObject src, bool canWriteOnSource, IOBuffer cache_obj) : this(src, canWriteOnSource, new DataPtr(cache_obj)) { }
        public StreamHolder(IStreamObject src, bool canWriteOnSource, IStreamObject cache_target)
            : base(src)
        {
            System.ArgumentsHelper.CheckNullArg(src, "src");
            System.ArgumentsHelper.CheckNullArg(cache_target, "cache_target");
            this.cache = cache_target;
            this.canWriteOnSource = canWriteOnSource;
        }
        /// <summary>
        /// The cache is closed here only while it is still separate; once MoveToCache has made it
        /// the target, base.Close closes it.
        /// </summary>
        public override void Close()
        {
            if (cache != null && !isCache)
            {
                if (!cache.Closed)
                {
                    cache.Close();
                    cache = null;
                }
            }
            base.Close();
        }

        public override bool CanWrite
        {
            get
            {
                // Always reports writable, because writes the source cannot take are redirected to
                // the cache.
                return true;
            }
        }
        protected virtual void WriteHandler()
        {
            // Every write-like override calls this first, so the content is copied before the
            // first modification can reach the source.
            if (!canWriteOnSource) this.MoveToCache();

        }
        public override void SetLength(long value)
        {
            WriteHandler();
            base.SetLength(value);
        }
        public override void Flush()
        {
            WriteHandler();
            base.Flush();
        }
        public override void Write(byte[] buffer, int offset, int count)
        {
            WriteHandler();
            base.Write(buffer, offset, count);
        }
        public override long WriteTo(IStreamObject target, long count)
        {
            WriteHandler();
            return base.WriteTo(target, count);
        }
        public override void WriteByte(byte value)
        {
            WriteHandler();
            base.WriteByte(value);
        }

        public virtual bool IsCache
        {
            get { return isCache; }
        }

        public virtual void MoveToCache()
        {
            if (!isCache)
            {
                // The position is saved because the copy rewinds both streams. After the swap the
                // old source is closed, and the caller continues at the same offset in the cache.
                long pos = Position;
                target.Position = cache.Position = 0;
                cache.SetLength(target.Length);
                BaseStreamTree.ReadFromStream(MemBuffer.SystemBuffer,cache, target, target.Length);
                var ltarget = target;
                target = cache;
                isCache = true;
                ltarget.Close();
                target.Position = pos;
            }
        }
        /// <summary>
        /// An object that already implements IStreamHolder is returned as is, so holders are never
        /// stacked on one another.
        /// </summary>
        public static IStreamObject GetHolder(IStreamObject psource, IOBuffer ioBuffer)
        {
            IStreamHolder holder = psource as IStreamHolder;
            if (holder == null) holder = new StreamHolder(psource, false, ioBuffer);
            return holder;
        }

    }
}
