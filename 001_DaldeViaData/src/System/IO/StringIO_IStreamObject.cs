/*
 * Provides the same integer, string and encoding-tagged string layouts as StringIO, as extension
 * methods on IDSBasicStream, so calls read as stream.WriteInt32(x). It owns nb_buffer_pool, the
 * pool of small scratch arrays that every integer reader and writer in both classes borrows. It
 * decodes strings through StringIO.stringBuffer under the same lock. Its compact length writers
 * return how many bytes they wrote. Its size formatter uses its own static unit labels, separate
 * from StringIO's.
 */
using System;
using System.Text;
using System.Drawing;
using System.Windows.Forms;

using DaldeVia.Luna.Interfaces.Streams;

using DaldeVia.Data;
using DaldeVia.Data.Collections;
using DaldeVia.Luna.BaseTypes;
namespace System.IO
{
    /// <summary>
    /// useful for Parsing all objects to Byte[] and String
    /// <br />Useful for true allocation of objects, like int32, string, float...
    /// by forcing objects to be literaly encoded
    /// </summary>
    public static class StringIO_IStreamObject
    {
        #region strings

        /// <summary>
        /// Equals the Type.FullName of byte[].
        /// </summary>
        public const string StringByteArray = "System.Byte[]";
        #endregion
        #region numbers
        /// <summary>
        /// Same binary units as in StringIO; the formatter compares only against NUMBER_KO.
        /// </summary>
        public const long NUMBER_KO = 1 * 1024;
        public const long NUMBER_MO = NUMBER_KO * 1024;
        public const long NUMBER_GO = NUMBER_MO * 1024;
        #endregion
        #region properties

        /// <summary>
        /// These fields are separate from StringIO's labels, so setting StringIO.Ko does not change
        /// the text produced here, and setting Ko here does not change StringIO's. Each setter
        /// applies process-wide.
        /// </summary>
        private static string bytes = "octets";
        private static string ko = "Ko";
        private static string mo = "Mo";
        private static string go = "Go";

        public static string Bytes { get { return bytes; } set { bytes = value; } }
        public static string Ko { get { return ko; } set { ko = value; } }
        public static string Mo { get { return mo; } set { mo = value; } }
        public static string Go { get { return go; } set { go = value; } }

        #endregion

        /// <summary>
        /// Below 1024 it prints the exact count with the bytes label. Otherwise it divides by 1024
        /// up to three times and prints two decimals in the current culture. Example: 3145728
        /// passes two tests, ends at r = 3 and gives "3.00 Mo".
        /// </summary>
        public static string GetFormattedSizeText(long size)
        {
            string type = bytes;
            if (size < NUMBER_KO)
                return size.ToString() + " " + type;

            float r = size;

            if (r > 1024.0f)
            {
                type = ko;
                r /= 1024.0f;
            }

            if (r > 1024.0f)
            {
                type = mo;
                r /= 1024.0f;
            }

            if (r > 1024.0f)
            {
                type = go;
                r /= 1024.0f;
            }

            return r.ToString("0.00") + " " + type;
        }

        /// <summary>
        /// The factory creates 16-byte arrays, twice the eight bytes that any integer method here
        /// needs. StringIO's integer methods also draw from this pool, and each method holds an
        /// item only for the length of its using block.
        /// </summary>
        private static ObjectPoolManager<byte[]> nb_buffer_pool = new ObjectPoolManager<byte[]>(5, 20,
                                                                                                delegate()
                                                                                                    {
                                                                                                        return new byte[16];
                                                                                                    }
            );

        public static ObjectPoolManager<byte[]> NbBufferPool { get { return nb_buffer_pool; } }

        #region ConvertToBytes
        #region Int64,
        /// <summary>
        ///  Serialize an INT64 TO the buffer
        /// </summary>
        /// <param name="Output">the stream</param>
        /// <param name="val">the INT64 to decompose</param>
        public static void WriteInt64(this IDSBasicStream Output, Int64 val)
        {
            // Little-endian, lowest byte first, so 1 is written 01 00 00 00 00 00 00 00. The same
            // value written through StringIO produces the same bytes.
            using (ObjectPoolManager<byte[]>.ObjectPoolItem item = NbBufferPool.ObtainItem())
            {
                byte[] buffer = item.Value;
                buffer[0] = (byte)val;
                buffer[1] = (byte)(val >> 8);
                buffer[2] = (byte)(val >> 16);
                buffer[3] = (byte)(val >> 24);
                buffer[4] = (byte)(val >> 32);
                buffer[5] = (byte)(val >> 40);
                buffer[6] = (byte)(val >> 48);
                buffer[7] = (byte)(val >> 56);
                Output.Write(buffer, 0, 8);
            }
        }
        #endregion
        #region UInt64
        /// <summary>
        /// Serialize an UINT64 TO the buffer
        /// </summary>
        /// <param name="Output">Output</param>
        /// <param name="val">the INT64 to decompose</param>
        public static void WriteUInt64(this IDSBasicStream Output, UInt64 val)
        {
            // Unsigned shifts fill with zeros. An Int64 with the same bit pattern produces the
            // same eight bytes.
            using (ObjectPoolManager<byte[]>.ObjectPoolItem item = NbBufferPool.ObtainItem())
            {
                byte[] buffer = item.Value;
                buffer[0] = (byte)val;
                buffer[1] = (byte)(val >> 8);
                buffer[2] = (byte)(val >> 16);
                buffer[3] = (byte)(val >> 24);
                buffer[4] = (byte)(val >> 32);
                buffer[5] = (byte)(val >> 40);
                buffer[6] = (byte)(val >> 48);
                buffer[7] = (byte)(val >> 56);
                Output.Write(buffer, 0, 8);
            }
        }
        #endregion
        #region ReadUInt64
        /// <summary>
        /// Return an UINT64 from a stream
        /// </summary>
        /// <param name="Input">the stream</param>
        public static UInt64 ReadUInt64(this IDSBasicStream Input)
        {
            using (ObjectPoolManager<byte[]>.ObjectPoolItem item = NbBufferPool.ObtainItem())
            {
                byte[] buffer = item.Value;
                // Decodes the eight bytes WriteUInt64 wrote. Bytes 0-3 form the low word h and
                // bytes 4-7 the high word l.
                Input.Read(buffer, 0, 8);
                var h = (UInt32)(buffer[0] | (buffer[1] << 8) | (buffer[2] << 16) | (buffer[3] << 24));
                var l = (UInt32)(buffer[4] | (buffer[5] << 8) | (buffer[6] << 16) | (buffer[7] << 24));
                // Example: bytes 00 00 00 00 01 00 00 00 give h = 0 and l = 1, so the result is
                // 1UL << 32 = 4294967296.
                return ((UInt64)l << 32) | h;
            }
        }
        #endregion
        #region WriteUInt32
        /// <summary>
        /// Serialize an UINT32 TO the buffer
        /// </summary>
        /// <param name="Output">the stream</param>
        /// <param name="val">the INT32 to decompose</param>
        public static void WriteUInt32(this IDSBasicStream Output, UInt32 val)
        {
            using (ObjectPoolManager<byte[]>.ObjectPoolItem item = NbBufferPool.ObtainItem())
            {
                byte[] buffer = item.Value;
                // Lowest byte first, so 0xAABBCCDD becomes DD CC BB AA.
                buffer[0] = (byte)val;
                buffer[1] = (byte)(val >> 8);
                buffer[2] = (byte)(val >> 16);
                buffer[3] = (byte)(val >> 24);
                Output.Write(buffer, 0, 4);
            }
        }
        #endregion
        #region ReadUInt32
        /// <summary>
        /// Return an UINT32 from a buffer
        /// </summary>
        /// <param name="Input">the stream</param>
        public static UInt32 ReadUInt32(this IDSBasicStream Input)
        {
            using (ObjectPoolManager<byte[]>.ObjectPoolItem item = NbBufferPool.ObtainItem())
            {
                byte[] buffer = item.Value;
                Input.Read(buffer, 0, 4);
                // The cast keeps the bit pattern even when byte 3 sets the int sign bit.
                return (UInt32)(buffer[0] | (buffer[1] << 8) | (buffer[2] << 16) | (buffer[3] << 24));
            }
        }
        #endregion
        #region WriteUInt16
        /// <summary>
        /// Serialize an UINT16 TO the buffer
        /// </summary>
        /// <param name="Output">the stream</param>
        /// <param name="val">the UINT16 to decompose</param>
        public static void WriteUInt16(this IDSBasicStream Output, UInt16 val)
        {
            using (ObjectPoolManager<byte[]>.ObjectPoolItem item = NbBufferPool.ObtainItem())
            {
                byte[] buffer = item.Value;
                // Two bytes, low first, so 0x1234 becomes 34 12.
                buffer[0] = (byte)val;
                buffer[1] = (byte)(val >> 8);
                Output.Write(buffer, 0, 2);
            }
        }
        #endregion
        #region ReadUInt16
        /// <summary>
        /// Return an UINT16 from a stream
        /// </summary>
        /// <param name="Input">the stream</param>
        public static UInt16 ReadUInt16(this IDSBasicStream Input)
        {
            using (ObjectPoolManager<byte[]>.ObjectPoolItem item = NbBufferPool.ObtainItem())
            {
                byte[] buffer = item.Value;
                Input.Read(buffer, 0, 2);
                // The OR stays within 0 to 65535, so the cast loses nothing.
                return (UInt16)(buffer[0] | (buffer[1] << 8));
            }
        }
        #endregion
        #region ReadInt64
        /// <summary>
        /// Return an INT64 from a stream
        /// </summary>
        /// <param name="Input">the stream</param>
        public static Int64 ReadInt64(this IDSBasicStream Input)
        {
            using (ObjectPoolManager<byte[]>.ObjectPoolItem item = NbBufferPool.ObtainItem())
            {
                byte[] buffer = item.Value;
                Input.Read(buffer, 0, 8);
                // The unsigned 64-bit pattern is built first and then reinterpreted, so the low
                // word cannot sign-extend into the high word. FF FF FF FF 00 00 00 00 gives
                // 4294967295, and eight FF bytes give -1.
                var h = (UInt32)(buffer[0] | (buffer[1] << 8) | (buffer[2] << 16) | (buffer[3] << 24));
                var l = (UInt32)(buffer[4] | (buffer[5] << 8) | (buffer[6] << 16) | (buffer[7] << 24));
                return (Int64)(((UInt64)l << 32) | h);
            }
        }
        #endregion
        #region WriteInt32
        /// <summary>
        /// Negative values keep their two's-complement bytes: -1 is written FF FF FF FF.
        /// </summary>
        public static void WriteInt32(this IDSBasicStream Output,int val)
        {
            using (ObjectPoolManager<byte[]>.ObjectPoolItem item = NbBufferPool.ObtainItem())
            {
                byte[] buffer = item.Value;
                buffer[0] = (byte)val;
                buffer[1] = (byte)(val >> 8);
                buffer[2] = (byte)(val >> 16);
                buffer[3] = (byte)(val >> 24);
                Output.Write(buffer, 0, 4);
            }
        }
        #endregion
        #region ReadInt32
        public static int ReadInt32(this IDSBasicStream Input)
        {
            using (ObjectPoolManager<byte[]>.ObjectPoolItem item = NbBufferPool.ObtainItem())
            {
                byte[] buffer = item.Value;
                Input.Read(buffer, 0, 4);
                // Shifting byte 3 into bit 31 yields the sign directly, so FF FF FF FF returns -1.
                return buffer[0] | (buffer[1] << 8) | (buffer[2] << 16) | (buffer[3] << 24);
            }
        }
        #endregion
        #region WriteInt16
        public static void WriteInt16(this IDSBasicStream Output, Int16 val)
        {
            using (ObjectPoolManager<byte[]>.ObjectPoolItem item = NbBufferPool.ObtainItem())
            {
                byte[] buffer = item.Value;
                // Low byte first. 32767 becomes FF 7F, the escape marker tested by __ReadInt32 and
                // __ReadInt64.
                buffer[0] = (byte)val;
                buffer[1] = (byte)(val >> 8);
                Output.Write(buffer, 0, 2);
            }
        }
        #endregion
        #region ReadInt16
        public static Int16 ReadInt16(this IDSBasicStream Input)
        {
            using (ObjectPoolManager<byte[]>.ObjectPoolItem item = NbBufferPool.ObtainItem())
            {
                byte[] buffer = item.Value;
                Input.Read(buffer, 0, 2);
                // The cast reinterprets bit 15, so FE FF decodes to -2.
                return (Int16)(buffer[0] | (buffer[1] << 8));
            }
        }
        #endregion
        #endregion
        #region strings read and writes
        /// <summary>
        /// the max pret-alloc string
        /// </summary>
        public static readonly long MAX_STRING_SIZE = StringIO.stringBuffer.Length;

        #region NL (without length indicator)
        /// <summary>
        /// Writes only the encoded bytes, with no length. A null string writes nothing. The limit
        /// is checked against the character count only, so the reader must be given the encoded
        /// byte count.
        /// </summary>
        public static void NL_WriteString(this IDSBasicStream Output, String val, Encoding encoding)
        {
            if (val == null)
                val = "";

            if (val.Length > MAX_STRING_SIZE)
                throw new ArgumentException("val is too long");
            if (encoding == null)
                throw new ArgumentNullException("encoding");
            if (val == null)
                throw new ArgumentNullException("val");
            if (Output == null)
                throw new ArgumentNullException("Output");
            byte[] _Bytes = encoding.GetBytes(val);
            Output.Write(_Bytes, 0, _Bytes.Length);
        }
        /// <summary>
        /// length is a byte count. It is checked against the shared buffer size and the bytes left
        /// in Input, so the stream must report Length and Position.
        /// </summary>
        public static String NL_ReadString(this IDSBasicStream Input, Encoding encoding, int length)
        {
            if (length > MAX_STRING_SIZE ||
                 length > Input.Length - Input.Position)
                throw new ArgumentOutOfRangeException("length too long");

            if (encoding == null)
                throw new ArgumentNullException("encoding");
            if (Input == null)
                throw new ArgumentNullException("Input");

            // Locks StringIO.stringBuffer, the same object StringIO's readers lock, so string
            // readers of both classes take turns with the one buffer.
            lock (StringIO.stringBuffer)
            {
                Input.Read(StringIO.stringBuffer, 0, length);
                return encoding.GetString(StringIO.stringBuffer, 0, length);
            }
        }
        /// <summary>
        /// Each wrapper only fixes the encoding. Writer and reader must agree on it, because
        /// nothing in the output records it.
        /// </summary>
        public static void NL_WriteStringASCII(this IDSBasicStream Output, String val)
        {
            NL_WriteString(Output, val, Encoding.ASCII);
        }
        public static void NL_WriteStringUTF8(this IDSBasicStream Output, String val)
        {
            NL_WriteString(Output, val, Encoding.UTF8);
        }
        public static void NL_WriteStringUTF32(this IDSBasicStream Output, String val)
        {
            NL_WriteString(Output, val, Encoding.UTF32);
        }
        public static void NL_WriteStringUnicode(this IDSBasicStream Output, String val)
        {
            NL_WriteString(Output, val, Encoding.Unicode);
        }
        public static String NL_ReadStringASCII(this IDSBasicStream Input, int length)
        {
            return NL_ReadString(Input, Encoding.ASCII, length);
        }
        public static String NL_ReadStringUTF8(this IDSBasicStream Input, int length)
        {
            return NL_ReadString(Input, Encoding.UTF8, length);
        }
        public static String NL_ReadStringUTF32(this IDSBasicStream Input, int length)
        {
            return NL_ReadString(Input, Encoding.UTF32, length);
        }
        public static String NL_ReadStringUnicode(this IDSBasicStream Input, int length)
        {
            return NL_ReadString(Input, Encoding.Unicode, length);
        }
        #endregion
        #region un pseudo-macro length indicateur


        /// <summary>
        /// free pips : cost to use Int32 or Int16 to write value
        /// </summary>
        /// <param name="output"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public static int __WriteInt32(this IDSBasicStream output, int val)
        {
            // Returns the number of bytes written: 2 for values strictly between -32768 and 32767,
            // otherwise 6 (the FF 7F marker plus an Int32). Example: 40000 returns 6 and writes FF
            // 7F 40 9C 00 00.
            if (val > -32768 && val < 32767)
            {
                WriteInt16(output, (short)val);

                return 2;
            }
            else
            {
                WriteInt16(output, 32767);
                WriteInt32(output, val);
                return 6;
            }
        }
        /// <summary>
        /// free pips : cost use UINT32 or UINT16 to decompress it
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static int __ReadInt32(this IDSBasicStream input)
        {
            // A short equal to 32767 is never a value in this format; it only marks that a
            // four-byte Int32 follows.
            short nb = ReadInt16(input);
            if (nb != 32767)
                return nb;
            else
                return ReadInt32(input);
        }

        public static int __WriteInt64(this IDSBasicStream output, Int64 val)
        {
            // Returns 2 for small values and 10 for the marker plus a full Int64.
            if (val > -32768 && val < 32767)
            {
                WriteInt16(output, (Int16)val);

                return 2;
            }
            else
            {
                WriteInt16(output, 32767);
                WriteInt64(output, val);

                return 10;
            }
        }
        public static Int64 __ReadInt64(this IDSBasicStream input)
        {
            // Must be paired with __WriteInt64, because it reads eight bytes after the marker.
            Int16 nb = ReadInt16(input);
            if (nb != 32767)
                return nb;
            else
                return ReadInt64(input);
        }
        #endregion
        /// <summary>
        /// WriteString with an integer length
        /// </summary>
        /// <param name="Output"></param>
        /// <param name="val"></param>
        /// <param name="encoding"></param>
        public static void WriteString(this IDSBasicStream Output, String val, Encoding encoding)
        {
            // Null becomes "" and is written as the prefix 00 00 with no data.
            if (val == null)
                val = "";
            if (val.Length > MAX_STRING_SIZE)
                throw new ArithmeticException("val is too long");

            if (encoding == null)
                throw new ArgumentNullException("encoding");
            if (val == null)
                throw new ArgumentNullException("val");
            if (Output == null)
                throw new ArgumentNullException("Output");
            // The encoded byte count is what gets checked against MAX_STRING_SIZE and written as
            // the prefix. A 3-character string in UTF-32 gives 12 bytes and the prefix 0C 00.
            byte[] _Bytes = encoding.GetBytes(val);
            if (_Bytes.Length > MAX_STRING_SIZE)
                throw new ArithmeticException("val is too long");

            // Prefix first, bytes second, in the order ReadString consumes them.
            __WriteInt32(Output, _Bytes.Length);
            Output.Write(_Bytes, 0, _Bytes.Length);
        }

        /// <summary>
        /// ReadString with a start integer
        /// </summary>
        /// <param name="Input"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public static String ReadString(this IDSBasicStream Input, Encoding encoding)
        {
            // Reads the prefix with __ReadInt32, then checks it against the bytes left and
            // MAX_STRING_SIZE before copying into the shared buffer.
            if (encoding == null)
                throw new ArgumentNullException("encoding");
            if (Input == null)
                throw new ArgumentNullException("Input");

            int len = __ReadInt32(Input);

            if (len > Input.Length - Input.Position)
                throw new ArgumentOutOfRangeException("readed length is " + len.ToString() + " : too long");
            if (len > MAX_STRING_SIZE)
                throw new ArgumentOutOfRangeException("length > MAX_STRING_SIZE");

            // Read and decode stay inside one lock, so no other reader can refill the buffer
            // between them.
            lock (StringIO.stringBuffer)
            {
                Input.Read(StringIO.stringBuffer, 0, len);
                return encoding.GetString(StringIO.stringBuffer, 0, len);
            }
        }
        public static void WriteStringASCII(this IDSBasicStream Output, String val)
        {
            WriteString(Output, val, Encoding.ASCII);
        }

        public static void WriteStringUTF8(this IDSBasicStream Output, String val)
        {
            WriteString(Output, val, Encoding.UTF8);
        }

        public static void WriteStringUTF32(this IDSBasicStream Output, String val)
        {
            WriteString(Output, val, Encoding.UTF32);
        }

        public static void WriteStringUnicode(this IDSBasicStream Output, String val)
        {
            WriteString(Output, val, Encoding.Unicode);
        }

        public static String ReadStringASCII(this IDSBasicStream Input)
        {
            return ReadString(Input, Encoding.ASCII);
        }

        public static String ReadStringUTF8(this IDSBasicStream Input)
        {
            return ReadString(Input, Encoding.UTF8);
        }

        public static String ReadStringUTF32(this IDSBasicStream Input)
        {
            return ReadString(Input, Encoding.UTF32);
        }

        public static String ReadStringUnicode(this IDSBasicStream Input)
        {
            return ReadString(Input, Encoding.Unicode);
        }
        #endregion
        #region specific parser and encoder methods
        public static string DatabaseReadString(this IDSBasicStream Input)
        {
            DataStringEncoding encoding;
            return DatabaseReadString(Input, out encoding);
        }
        /// <summary>
        /// When the stream is already at its end, it leaves encoding as Unicode and returns null. A
        /// missing string is therefore distinct from an empty one, which reads back as "".
        /// Otherwise it reads the one-byte DataStringEncoding tag, then the length-prefixed string
        /// in that encoding.
        /// </summary>
        public static string DatabaseReadString(this IDSBasicStream Input, out DataStringEncoding encoding)
        {
			encoding = DataStringEncoding.Unicode;

            if (Input.Length <= Input.Position)
                return null;
            
			int _Nb = Input.ReadByte();

            // Reached only if ReadByte finds no byte despite the length check. The message gives
            // the position of that byte and the stream size.
            if (_Nb < 0)
            {
                throw new ArgumentOutOfRangeException(string.Format("byte invalid at pos {0}. Size of stream is {1}", Input.Position-1, Input.Length));
            }
            // Any byte converts to the enum. getEncoding throws NotSupportedException for values
            // it has no case for.
            encoding = (DataStringEncoding)(byte)_Nb;
            Encoding _Encoding = getEncoding(encoding);
            return ReadString(Input, _Encoding);
        }

        /// <summary>
        /// Same mapping as StringIO.getEncoding. Ansi maps to Encoding.Default, whose code page
        /// depends on the runtime and the machine.
        /// </summary>
        public static Encoding getEncoding(DataStringEncoding Value)
        {
            switch (Value)
            {
                case DataStringEncoding.ASCII: return Encoding.ASCII;
                case DataStringEncoding.BigEndianUnicode: return Encoding.BigEndianUnicode;
                case DataStringEncoding.Unicode: return Encoding.Unicode;
                case DataStringEncoding.UTF32: return Encoding.UTF32;
                case DataStringEncoding.UTF7: return Encoding.UTF7;
                case DataStringEncoding.UTF8: return Encoding.UTF8;
                case DataStringEncoding.Ansi: return Encoding.Default;
                default: throw new NotSupportedException(Value.ToString());
            }
        }
      

        /// <summary>
        /// The encoding is resolved before the tag is written, so an unsupported value throws
        /// before any byte reaches Output. Example: UTF-8 "ab" with tag t writes t, then 02 00,
        /// then 61 62.
        /// </summary>
        public static void DatabaseWriteString(this IDSBasicStream Output, DataStringEncoding encoding, string Value)
        {
            Encoding _Encoding = getEncoding(encoding);
            Output.WriteByte((byte)encoding);
            WriteString(Output, Value, _Encoding);
        }
        #endregion
    }
}
