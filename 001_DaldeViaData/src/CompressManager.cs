/*
 * Compresses and decompresses byte ranges between IDSBasicStream instances using a plain copy,
 * LZMA from the 7-Zip SDK, GZip or Deflate. Compress writes a one-byte method tag before the
 * payload, and DeCompress reads that tag back to choose the decoder. The Custom variants skip the
 * tag, so the caller must record the method somewhere else. Each codec routine wraps the streams
 * in BasicStreamContainer adapters and returns how far the output position advanced. The LZMA
 * encoder and decoder are single static instances shared by all callers and guarded by locks.
 */
using System;
using SevenZip.Compression.LZMA;
using SevenZip;

namespace DaldeVia.Data
{
    using IO;
    using Luna.Interfaces.Streams;
    public class CompressManager
    {
        /// <summary>
        /// Shared by every CompressLZMA call, so locking on it serialises LZMA compression across
        /// threads; one instance carries its settings from SetCoderProperties into Code.
        /// </summary>
        static Encoder coder = new Encoder();
        static Decoder decoder = new Decoder();
        /// <summary>
        /// The returned count includes the tag byte. With size 0 the codec writes nothing and
        /// returns 0, so the output holds only the tag and the result is 1.
        /// </summary>
        public static long Compress(IDSBasicStream input, IDSBasicStream output, long size, CompressionMethod Method)
        {
            output.WriteByte((byte)Method);
            return CompressCustom(input, output, size, Method) + 1;
        }


        public static long CompressCustom(IDSBasicStream input, IDSBasicStream output, long size, CompressionMethod method)
        {
            // Nothing is written for an empty or negative range, so a zero size produces no codec
            // header at all.
            if (size <= 0) return 0;
            switch (method)
            {
                case CompressionMethod.None:
                    return MemBuffer.SysCopyStream(input, output, size);
                case CompressionMethod.LZMA:
                    return CompressLZMA(input, output, size);
                case CompressionMethod.GZIP:
                // GZipFast takes the same path as GZIP, so both produce the same output.
                case CompressionMethod.GZipFast:
                    return CompressGZIP(input, output, size);
                case CompressionMethod.Deflate:
                    return CompressDeflate(input, output, size);
                default:
                    throw new System.NotSupportedException(method.ToString());
            }
        }


        public static long DeCompress(IDSBasicStream input, IDSBasicStream output, long size)
        {

            CompressionMethod t;
            return DeCompress(input, output, size, out t);
        }

        /// <summary>
        /// Here size counts the tag byte, so size - 1 is passed on. A stored block of 1 byte
        /// decodes to nothing and returns 0 after the tag is consumed. Reaching the end of the
        /// stream before the tag raises DataErrorException.
        /// </summary>
        public static long DeCompress(IDSBasicStream input, IDSBasicStream output, long size, out CompressionMethod method)
        {
            int l = input.ReadByte();
            if (l == -1) throw new DataErrorException();
            byte num_=(byte)l;
            method = (CompressionMethod)num_;
            return DeCompress(input, output, size - 1,num_);
        }
        public static long DeCompressCustom(IDSBasicStream input, IDSBasicStream output, long size, CompressionMethod method)
        {
            return DeCompress(input, output, size, (byte)method);
        }
        /// <summary>
        /// Dispatches on the raw tag value rather than the enum, so the stored byte must equal the
        /// value the compressor wrote. Values 1 and 4 both decode as GZip, 2 as LZMA, 3 as Deflate
        /// and 0 as a plain copy. The result is the number of decompressed bytes written.
        /// </summary>
        private static long DeCompress(IDSBasicStream input, IDSBasicStream output, long size, byte b)
        {
            if (size <= 0) return 0;
            switch (b)
            {
                case 0:
                    return MemBuffer.SysCopyStream(input, output, size);
                case 1:
                    return DeCompressGZIP(input, output, size);
                case 2:
                    return DeCompressLZMA(input, output, size);
                case 3:
                    return DeCompressDeflate(input, output, size);
                case 4:
                    return DeCompressGZIP(input, output, size);
                default: 
                    throw new System.NotSupportedException("Unknown compression method : "+b.ToString());
            }
        }
        
        public static long CompressLZMA(IDSBasicStream input, IDSBasicStream output, long size)
        {
            lock (coder)
            {
                // Uses fixed settings: a dictionary of 1 << 23 = 8,388,608 bytes, plus an end
                // marker (eos) so the decoder can stop without knowing the uncompressed length.
                int dictionarySize = 1 << 23;
                int posStateBits = 2;
                int litContextBits = 0;
                int litPosBits = 2;
                int algorithm = 2;
                Int32 numFastBytes = 128;
                string mf = "bt4";
                bool eos = true;
                CoderPropID[] propIDs = 
				{
					CoderPropID.DictionarySize,
					CoderPropID.PosStateBits,
					CoderPropID.LitContextBits,
					CoderPropID.LitPosBits,
					CoderPropID.Algorithm,
					CoderPropID.NumFastBytes,
					CoderPropID.MatchFinder,
					CoderPropID.EndMarker
				};
                object[] properties =
				{
					dictionarySize,
					posStateBits,
					litContextBits,
					litPosBits,
					algorithm,
					numFastBytes,
					mf,
					eos
				};
                long oldpos = output.Position;
                coder.SetCoderProperties(propIDs, properties);
                // Length prefix for the coder properties that follow. The LZMA SDK's
                // WriteCoderProperties emits 5 bytes, and DeCompressLZMA reads this byte to size
                // its properties array.
                output.WriteByte(5);
                BasicStreamContainer stream = new  BasicStreamContainer(output);
                BasicStreamContainer tsource = new BasicStreamContainer( input);
                coder.WriteCoderProperties(stream);
                // An output size of -1 means the length is unknown; the end marker enabled above
                // closes the stream instead.
                coder.Code(tsource, stream, size, -1, null);
                // The count covers the length byte, the properties and the compressed data, so a
                // reader can skip the whole LZMA block by this many bytes.
                return output.Position - oldpos;

            }
        }
        public static long DeCompressLZMA(IDSBasicStream input, IDSBasicStream output, long size)
        {
            lock (decoder)
            {
                long startpos = output.Position;
                // The first byte is the properties length that CompressLZMA writes ahead of the
                // properties.
                byte[] properties = new byte[input.ReadByte()];
                input.Read(properties, 0, properties.Length);
                decoder.SetDecoderProperties(properties);
                BasicStreamContainer ssource = new BasicStreamContainer(input);
                BasicStreamContainer stream = new BasicStreamContainer(output);
                // An output size of -1 leaves the decoder to stop at the end marker the compressor
                // writes.
                decoder.Code(ssource, stream, size - properties.Length, -1, null);
                return output.Position - startpos;

            }
        }
        public static long CompressGZIP(IDSBasicStream input, IDSBasicStream output, long size)
        {
            
            long startpos = output.Position;
            BasicStreamContainer bsource = new BasicStreamContainer(input);
            BasicStreamContainer stream = new BasicStreamContainer( output);
            System.IO.Compression.GZipStream zlib_ob = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Compress, true);
            MemBuffer.SysCopyStream(bsource, zlib_ob, size);
            // Closing flushes the remaining compressed data and the GZip trailer into output,
            // while leaveOpen true keeps output itself open. Position must only be read after
            // this, or the count misses buffered bytes.
            zlib_ob.Close();
            return output.Position - startpos;

        }
        public static long DeCompressGZIP(IDSBasicStream input, IDSBasicStream output, long size)
        {
            
            long startpos = output.Position;
            BasicStreamContainer bsource = new BasicStreamContainer(input);
            BasicStreamContainer stream = new BasicStreamContainer( output);
            
            // The source is wrapped in a section stream built from its current position and size,
            // so the decompressor is handed that compressed range.
            System.IO.Compression.GZipStream zlib_ob = new System.IO.Compression.GZipStream(new DaldeVia.Data.IO.BasicSectionBufferedStream(bsource,bsource.Position,size,true), System.IO.Compression.CompressionMode.Decompress, true);
            // The uncompressed length is not stored, so the copy runs until the decompressor
            // reports the end. The result is the decompressed byte count, not the number of input
            // bytes consumed.
            MemBuffer.SysCopyStreamUnSized(new StreamCounterOverrider( zlib_ob ), stream);
            zlib_ob.Close();
            return output.Position - startpos;

        }
        public static long CompressDeflate(IDSBasicStream input, IDSBasicStream output, long size)
        {
            long startpos = output.Position;
            BasicStreamContainer bsource = new BasicStreamContainer(input);
            BasicStreamContainer stream = new BasicStreamContainer(output);
            using (System.IO.Compression.DeflateStream zlib_ob = new System.IO.Compression.DeflateStream(stream, System.IO.Compression.CompressionMode.Compress, true))
            {
                MemBuffer.SysCopyStream(bsource, zlib_ob, size);
                // Closing inside the using block writes the final Deflate block, and leaveOpen
                // true keeps output open for the position read below.
                zlib_ob.Close();
            }
            return output.Position - startpos;

        }
        public static long DeCompressDeflate(IDSBasicStream input, IDSBasicStream output, long size)
        {
            
            long startpos = output.Position;
            BasicStreamContainer bsource = new BasicStreamContainer(input);
            BasicStreamContainer stream = new BasicStreamContainer( output);
            
            // Follows the same section-wrapping and unsized-copy pattern as DeCompressGZIP, but
            // reads raw Deflate data with no GZip header or trailer.
            System.IO.Compression.DeflateStream  zlib_dos=new System.IO.Compression.DeflateStream(new DaldeVia.Data.IO.BasicSectionBufferedStream(bsource, bsource.Position, size, true), System.IO.Compression.CompressionMode.Decompress, true);
            using (zlib_dos)
            {
                MemBuffer.SysCopyStreamUnSized(new StreamCounterOverrider(zlib_dos), stream);
                zlib_dos.Close();
            }
            return output.Position - startpos;

        }
        
    }
}
