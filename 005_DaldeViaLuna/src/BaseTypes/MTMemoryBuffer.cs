using System;
using System.Collections.Generic;
using System.IO;
using DaldeVia.Luna.Interfaces.Streams;
using System.Threading;
using System.Diagnostics;

namespace DaldeVia.Luna.BaseTypes
{
    /// <summary>
    /// Représente un objet fournissent un tampon mémoire locké ou non permettant une copie multi-thread.
    /// </summary>
    /// <example>  
    /// MTMemoryBuffer.DefaultMTBuffer : Fournit un exemple d'utilisation
    /// </example>
    /// <include file='Documentation/misc.xml' path='documentation/*'/>
    public class BufferItem : IDisposable
    {
        /// <summary>
        /// Pool slot of a fixed size. With a null owner it is a one-off buffer that is never
        /// returned to a pool.
        /// </summary>
        public BufferItem(int dataSize, MTMemoryBuffer owner)
            : base()
        {
            this.data = new Byte[dataSize];
            this.owner = owner;
        }

        /// <summary>
        /// A finalized item still owned by a live pool goes back through Dispose into that pool
        /// rather than being lost.
        /// </summary>
        ~BufferItem()
        {
            Dispose();
        }

        private Byte[] data;
        private MTMemoryBuffer owner;

        public virtual Byte[] Data { get { return this.data; } }
        public virtual MTMemoryBuffer Owner { get { return this.owner; } }

        /// <summary>
        /// Cette méthode appelée par MTMemoryBuffer lors de la disposition permet d'indiquer d'ignorer le ReleaseMethod
        /// </summary>
        /// <include file='Documentation/misc.xml' path='documentation/*'/>
        public virtual void Kill()
        {
            this.owner = null;
            Dispose();
        }

        /// <summary>
        /// Méthode de libération de mémoire
        /// </summary>
        /// <include file='Documentation/misc.xml' path='documentation/*'/>
        public virtual void Dispose()
        {
            if (!Environment.HasShutdownStarted)
                if (Owner != null)
                    if (!Owner.Finalized)
                    {
                        // Re-registering is needed because the item may reach this point from its
                        // finalizer, and the next loss must come back to the pool as well.
                        GC.ReRegisterForFinalize(this);
                        Owner.ReleaseBuffer(this);
                        return;
                    }
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Fixed pool of equal-size byte buffers shared between threads. Every access to the pool list
    /// is under sync.
    /// </summary>
    public class MTMemoryBuffer
    {
        /// <summary>
        /// In milliseconds. A blocking allocate that waits longer than this gives up on the pool
        /// and hands out a new buffer instead.
        /// </summary>
        protected virtual int MaxAllocationTimeOut { get { return 10000; } }

        #region " DefaultMemoryBuffer "

        /// <summary>
        /// Shared pool of 4 buffers of 1024 bytes, used by every MTBufferUtils overload that takes
        /// no buffer argument.
        /// </summary>
        private static MTMemoryBuffer defaultMTBuffer = new MTMemoryBuffer(1024, 4);
        /// <summary>
        ///     Représente une instance par défaut de MTMemoryBuched en créant un pool de 4 tampons de
        /// 1024 octets par défaut.
        /// </summary>
        /// <include file='Documentation/misc.xml' path='documentation/*'/>
        public static MTMemoryBuffer DefaultMTBuffer { get { return defaultMTBuffer; } }

        #endregion

        protected object sync = new object();
        private bool finalized = false;
        public virtual bool Finalized { get { return this.finalized; } }
        /// <summary>
        /// Set during finalization so that buffers still in use stop trying to return to this pool.
        /// </summary>
        ~MTMemoryBuffer()
        {
            finalized = true;
        }

        private int defaultSize = 0;

        public virtual int DefaultSize {
            get { return this.defaultSize; }
        }

        private List<BufferItem> pool = new List<BufferItem>();
        protected virtual List<BufferItem> Pool { get { return this.pool; } }

        /// <summary>
        /// Both sizes must be at least 1. With 1024 and 4, four 1024-byte buffers are created up
        /// front.
        /// </summary>
        public MTMemoryBuffer(int bufferSize, int poolSize)
        {
            if (bufferSize <= 0 || poolSize <= 0) throw new ArgumentOutOfRangeException(bufferSize <= 0 ? "bufferSize" : "poolSize");
            this.defaultSize = bufferSize;
            for (int i = 0; i < poolSize; ++i)
                this.Pool.Add(new BufferItem(bufferSize, this));
        }

        /// <summary>
        /// Items with no owner are dropped. The Contains check keeps one item from appearing twice
        /// when Dispose runs more than once on it.
        /// </summary>
        public virtual void ReleaseBuffer(BufferItem bufferItem)
        {
            if (bufferItem != null)
                if (bufferItem.Owner != null)
                    lock (this.sync)
                    {
                        if (!Pool.Contains(bufferItem))
                            Pool.Add(bufferItem);
                    }
        }

        public virtual BufferItem AllocateBuffer()
        {
            return AllocateBuffer(true, false, 0);
        }
        /// <summary>
        /// directAllocation skips the pool and ignores wait. With wait false, an empty pool gives
        /// null.
        /// </summary>
        public virtual BufferItem AllocateBuffer(bool wait, bool directAllocation, int directAllocationSize)
        {
            if (directAllocation)
                return new BufferItem(directAllocationSize, null);
            if (wait)
            {
                var whdatetime = DateTime.Now;
                while (true)
                {
                    // The lock is held only for the check and the removal, so a releasing thread
                    // can add a buffer between polls.
                    lock (this.sync)
                        if (this.Pool.Count > 0)
                        {
                            return DirectRetrievePool();
                        }
                    // Polls about every millisecond instead of waiting on a signal.
                    Thread.Sleep(1);
                    if (DateTime.Now.Subtract(whdatetime).TotalMilliseconds > this.MaxAllocationTimeOut)
                    {
                        Trace.WriteLine("TimeOut de AllocateBuffer -> Allocation directe");
                        // After the timeout the caller gets an ownerless buffer of DefaultSize, so
                        // it is never returned to this pool.
                        return this.AllocateBuffer(false, true, this.DefaultSize);
                    }
                }
            }
            else
            {
                lock (this.sync)
                {
                    if (Pool.Count < 1)
                    {
                        return null;
                    }
                    else
                    {
                        return DirectRetrievePool();
                    }
                }
            }
        }

        /// <summary>
        /// Procéde au décompte du pool de tampons et au retrait du tampon courant
        /// </summary>
        /// <include file='Documentation/misc.xml' path='documentation/*'/>
        protected virtual BufferItem DirectRetrievePool()
        {
            BufferItem whbuf = this.Pool[this.Pool.Count - 1];
            this.Pool.RemoveAt(this.Pool.Count - 1);
            return whbuf;
        }
    }

    /// <summary>
    /// Fournit un multi-tamponneur de copie.
    /// </summary>
    /// <include file='Documentation/misc.xml' path='documentation/*'/>
    public static class MTBufferUtils
    {
        /// <summary>
        /// Unsized copies go on until the source reads 0 bytes, using long.MaxValue as the limit.
        /// </summary>
        public static long CopyStreamsUnsized(IDSBasicStream source, IDSBasicStream target)
        {
            return CopyStreamsUnsized(MTMemoryBuffer.DefaultMTBuffer, source, target);
        }
        /// <summary>
        /// Copie le contenu d'un support de lecture vers un support d'écriture.
        /// </summary>
        /// <include file='Documentation/misc.xml' path='documentation/*'/>
        public static long CopyStreamsUnsized(Stream source, Stream target)
        {
            return CopyStreamsUnsized(MTMemoryBuffer.DefaultMTBuffer, source, target);
        }
        /// <summary>
        /// Copie le contenu d'un support de lecture vers un support d'écriture.
        /// </summary>
        /// <include file='Documentation/misc.xml' path='documentation/*'/>
        public static long CopyStreams(IDSBasicStream source, IDSBasicStream target, long count)
        {
            return CopyStreams(MTMemoryBuffer.DefaultMTBuffer, source, target, count);
        }
        /// <summary>
        /// Copie le contenu d'un support de lecture vers un support d'écriture.
        /// </summary>
        /// <include file='Documentation/misc.xml' path='documentation/*'/>
        public static long CopyStreams(Stream source, Stream target, long count)
        {
            return CopyStreams(MTMemoryBuffer.DefaultMTBuffer, source, target, count);
        }
        /// <summary>
        /// Copie le contenu d'un support de lecture vers un support d'écriture.
        /// </summary>
        /// <include file='Documentation/misc.xml' path='documentation/*'/>
        public static long CopyStreamsUnsized(MTMemoryBuffer buffer, IDSBasicStream source, IDSBasicStream target)
        {
            return CopyStreams(buffer, source, target, long.MaxValue);
        }
        /// <summary>
        /// Copie le contenu d'un support de lecture vers un support d'écriture.
        /// </summary>
        /// <include file='Documentation/misc.xml' path='documentation/*'/>
        public static long CopyStreamsUnsized(MTMemoryBuffer buffer, Stream source, Stream target)
        {
            return CopyStreams(buffer, source, target, long.MaxValue);
        }
        /// <summary>
        /// Copie le contenu d'un support de lecture vers un support d'écriture.
        /// </summary>
        /// <include file='Documentation/misc.xml' path='documentation/*'/>
        public static long CopyStreams(MTMemoryBuffer buffer, IDSBasicStream source, IDSBasicStream target, long count)
        {
            // A zero or negative count copies nothing and takes no buffer from the pool.
            if (count <= 0) return 0;
            var originalCount = count;
            Int32 readded = 0;
            // The blocking allocation is used, so after the timeout the copy uses a new buffer
            // rather than failing.
            var whbuf = buffer.AllocateBuffer();
            try
            {
                while (count > 0)
                {
                    // Each read asks for at most one buffer. With a 1024-byte buffer and count
                    // 2500, the reads ask for 1024, 1024 and 452.
                    readded = source.Read(whbuf.Data, 0, (Int32)Math.Min(count, whbuf.Data.Length));
                    if (readded > 0)
                    {
                        count -= readded;
                        target.Write(whbuf.Data, 0, readded);
                    }
                    else
                    {
                        // A read of 0 means end of source. The copy stops early and reports only
                        // what was written.
                        break;
                    }
                }
            }
            finally
            {
                // Returns a pool buffer to its pool. An ownerless direct buffer only has its
                // finalizer suppressed.
                if (whbuf != null) whbuf.Dispose();
            }
            // Bytes actually copied. For example 2500 asked and the source ends after 1800, so
            // 1800 is returned.
            return originalCount - count;
        }
        /// <summary>
        /// Copie le contenu d'un support de lecture vers un support d'écriture.
        /// </summary>
        /// <include file='Documentation/misc.xml' path='documentation/*'/>
        public static long CopyStreams(MTMemoryBuffer buffer, Stream source, Stream target, long count)
        {
            // A zero or negative count copies nothing and takes no buffer from the pool.
            if (count <= 0) return 0;
            var originalCount = count;
            Int32 readded = 0;
            var whbuf = buffer.AllocateBuffer();
            try
            {
                while (count > 0)
                {
                    // Each read is capped by both the remaining count and the buffer size, so the
                    // Int32 cast cannot overflow.
                    readded = source.Read(whbuf.Data, 0, (Int32)Math.Min(count, whbuf.Data.Length));
                    if (readded > 0)
                    {
                        count -= readded;
                        target.Write(whbuf.Data, 0, readded);
                    }
                    else
                    {
                        break;
                    }
                }
            }
            finally
            {
                if (whbuf != null) whbuf.Dispose();
            }
            // Bytes actually copied. This can be less than count when the source ends first.
            return originalCount - count;
        }
    }
}
