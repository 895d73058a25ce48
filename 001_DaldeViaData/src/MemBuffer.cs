using System;
using System.IO;
using DaldeVia.Luna.BaseTypes;
using DaldeVia.Luna.Interfaces.Streams;

namespace DaldeVia.Data
{
    /// <summary>
    /// Tampon mémoire de copie, et copies de flux à flux.
    /// </summary>
    public class MemBuffer
    {
        private static readonly MemBuffer systemBuffer = new MemBuffer();

        /// <summary>
        /// Tampon partagé ; verrouiller l'objet avant d'utiliser MemoryBuffer.
        /// </summary>
        public static MemBuffer SystemBuffer
        {
            get { return systemBuffer; }
        }

        public readonly int GMEM_BLOCK_SIZE;
        private byte[] memoryBuffer;

        public MemBuffer() : this(65536) { }

        public MemBuffer(int size)
        {
            GMEM_BLOCK_SIZE = size;
            memoryBuffer = new byte[size];
        }

        public virtual byte[] MemoryBuffer
        {
            get { return memoryBuffer; }
        }

        public virtual int Length
        {
            get { return memoryBuffer.Length; }
        }

        public static long SysCopyStream(Stream source, Stream target, long count)
        {
            return MTBufferUtils.CopyStreams(source, target, count);
        }

        public static long SysCopyStream(IDSBasicStream source, IDSBasicStream target, long count)
        {
            return MTBufferUtils.CopyStreams(source, target, count);
        }

        public static long SysCopyStreamUnSized(Stream source, Stream target)
        {
            return MTBufferUtils.CopyStreamsUnsized(source, target);
        }

        public static long SysCopyStreamUnSized(IDSBasicStream source, IDSBasicStream target)
        {
            return MTBufferUtils.CopyStreamsUnsized(source, target);
        }
    }
}
