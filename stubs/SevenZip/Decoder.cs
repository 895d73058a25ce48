// A small stand-in replacing the LZMA SDK's encoder/decoder, handing the work to SharpCompress.
// Only the members CompressManager calls are here.
using System;
using System.IO;
using LzmaStream = SharpCompress.Compressors.LZMA.LzmaStream;
using SharpCompressException = SharpCompress.Common.SharpCompressException;

namespace SevenZip.Compression.LZMA
{
    public class Decoder : ICoder, ISetDecoderProperties
    {
        byte[] properties;

        /// <summary>
        /// Takes the 5-byte LZMA header: the lc/lp/pb byte, then the dictionary size.
        /// </summary>
        public void SetDecoderProperties(byte[] properties)
        {
            if (properties == null || properties.Length < 5 || properties[0] >= 9 * 5 * 5)
            {
                throw new DataErrorException();
            }
            this.properties = new byte[5];
            Array.Copy(properties, this.properties, 5);
        }

        /// <summary>
        /// Decodes from inStream, reading at most inSize bytes of it (-1: no limit), into outStream.
        /// With outSize -1 it decodes up to the end marker. inStream is left just after the last
        /// byte the data used, even when inSize is larger.
        /// </summary>
        public void Code(Stream inStream, Stream outStream, long inSize, long outSize, ICodeProgress progress)
        {
            if (properties == null)
            {
                throw new InvalidOperationException("SetDecoderProperties has not been called.");
            }
            // The input size is not given to SharpCompress, which would insist that the data ends
            // exactly there; the bounded stream keeps it from reading further instead.
            BoundedStream input = new BoundedStream(inStream, inSize);
            byte[] buffer = new byte[1 << 16];
            long done = 0;
            try
            {
                using (LzmaStream lzma = new LzmaStream(properties, input, -1, outSize))
                {
                    int got;
                    while ((got = lzma.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        outStream.Write(buffer, 0, got);
                        done += got;
                        if (progress != null)
                        {
                            progress.SetProgress(input.Used, done);
                        }
                    }
                }
            }
            catch (SharpCompressException)
            {
                throw new DataErrorException();
            }
            if (outSize >= 0 && done != outSize)
            {
                throw new DataErrorException();
            }
        }

        /// <summary>
        /// Reads at most a given number of bytes from another stream, one call at a time, so
        /// nothing past them is taken. Running out means the data is cut short or corrupt. Closing
        /// it leaves the other stream open.
        /// </summary>
        class BoundedStream : Stream
        {
            readonly Stream inner;
            readonly long limit;
            public long Used;

            public BoundedStream(Stream inner, long limit)
            {
                this.inner = inner;
                this.limit = limit;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                if (count == 0)
                {
                    return 0;
                }
                if (limit >= 0 && count > limit - Used)
                {
                    count = (int)(limit - Used);
                }
                int got = count > 0 ? inner.Read(buffer, offset, count) : 0;
                if (got <= 0)
                {
                    throw new DataErrorException();
                }
                Used += got;
                return got;
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position
            {
                get { return Used; }
                set { throw new NotSupportedException(); }
            }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        }
    }
}
