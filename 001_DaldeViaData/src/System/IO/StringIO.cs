/*
 * Reads and writes little-endian integers, length-prefixed strings and encoding-tagged strings on
 * a System.IO.Stream, and renders a byte count as a short text with a unit label. Each integer
 * reader and writer borrows a scratch array from StringIO_IStreamObject.NbBufferPool. It fills or
 * decodes 2, 4 or 8 bytes, lowest byte first, and disposes the pooled item when its using block
 * ends. Strings are written either bare (the NL_ methods, where the reader must be given the byte
 * length) or behind a compact length prefix from __WriteInt32. DatabaseWriteString adds one
 * encoding tag byte before that prefix. Every string reader decodes through the shared
 * stringBuffer while holding a lock on it, so the byte length of any readable string is capped at
 * that buffer's size.
 */
using System;
using System.Text;
using System.IO;
using DaldeVia.Data;
using DaldeVia.Luna.Interfaces.Streams;
namespace System.IO
{
    public static class StringIO
    {
        #region strings
        /// <summary>
        /// Equals the Type.FullName of byte[].
        /// </summary>
        public const string StringByteArray = "System.Byte[]";
        #endregion
        #region numbers
        /// <summary>
        /// Binary unit sizes of 1024, 1048576 and 1073741824 bytes. GetFormattedSizeText compares
        /// only against NUMBER_KO and divides by the literal 1024 for each further step.
        /// </summary>
        public const long NUMBER_KO = 1 * 1024;
        public const long NUMBER_MO = NUMBER_KO * 1024;
        public const long NUMBER_GO = NUMBER_MO * 1024;
        #endregion
        #region properties

        /// <summary>
        /// Unit labels for GetFormattedSizeText. They are static, so a value set through a property
        /// applies to every later call in the process, on any thread. A null label concatenates as
        /// empty text.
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
        /// Sizes below 1024 are printed as a whole number with the bytes label. Larger sizes are
        /// divided by 1024 once per strict greater-than-1024 test, at most three times, and printed
        /// with two decimals. Example: 1536 gives r = 1.5 and "1.50 Ko"; 5368709120 divides three
        /// times to "5.00 Go". Values beyond that step stay in the Go unit, so 2199023255552 prints
        /// "2048.00 Go". ToString("0.00") uses the current culture, so the decimal separator can be
        /// a comma.
        /// </summary>
        public static string GetFormattedSizeText(long size)
        {
            string type = bytes;
            if (size < NUMBER_KO)
                return size.ToString() + " " + type;

            // Float keeps the fractional part through the successive divisions.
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
        #region ConvertToBytes
        #region Int64,
        /// <summary>
        ///  Serialize an INT64 TO the buffer
        /// </summary>
        /// <param name="Output">the stream</param>
        /// <param name="val">the INT64 to decompose</param>
        public static void WriteInt64(Stream Output, Int64 val)
        {
            // The pool's factory creates 16-byte arrays, so the eight bytes needed here fit. The
            // item is disposed when the using block ends, which finishes this method's use of the
            // array.
            using (DaldeVia.Luna.BaseTypes.ObjectPoolManager<byte[]>.ObjectPoolItem item = StringIO_IStreamObject.NbBufferPool.ObtainItem())
            {
                byte[] buffer = item.Value;
                // Little-endian: byte 0 holds the lowest 8 bits and byte 7 the highest, so
                // 0x0102030405060708 is written as 08 07 06 05 04 03 02 01. The (byte) cast keeps
                // only the low 8 bits after each arithmetic shift, so negative values keep their
                // two's-complement bytes.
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
        public static void WriteUInt64(Stream Output, UInt64 val)
        {
            using (DaldeVia.Luna.BaseTypes.ObjectPoolManager<byte[]>.ObjectPoolItem item = StringIO_IStreamObject.NbBufferPool.ObtainItem())
            {
                byte[] buffer = item.Value;
                // The shifts are logical because val is unsigned. An Int64 with the same bit
                // pattern produces the same eight bytes.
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
        public static UInt64 ReadUInt64(Stream Input)
        {
            using (DaldeVia.Luna.BaseTypes.ObjectPoolManager<byte[]>.ObjectPoolItem item = StringIO_IStreamObject.NbBufferPool.ObtainItem())
            {
                byte[] buffer = item.Value;
                // Asks for exactly eight bytes and decodes them in the order WriteUInt64 wrote
                // them.
                Input.Read(buffer, 0, 8);
                // h collects bytes 0-3, which form the low half, and l collects bytes 4-7, the
                // high half. The UInt32 cast keeps the bit pattern when byte 3 lands in the int
                // sign bit.
                var h = (UInt32)(buffer[0] | (buffer[1] << 8) | (buffer[2] << 16) | (buffer[3] << 24));
                var l = (UInt32)(buffer[4] | (buffer[5] << 8) | (buffer[6] << 16) | (buffer[7] << 24));
                // Example: bytes 08 07 06 05 04 03 02 01 give h = 0x05060708 and l = 0x01020304,
                // so the result is 0x0102030405060708.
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
        public static void WriteUInt32(Stream Output, UInt32 val)
        {
            using (DaldeVia.Luna.BaseTypes.ObjectPoolManager<byte[]>.ObjectPoolItem item = StringIO_IStreamObject.NbBufferPool.ObtainItem())
            {
                byte[] buffer = item.Value;
                // Four bytes, lowest first, so 0xAABBCCDD is written DD CC BB AA.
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
        public static UInt32 ReadUInt32(Stream Input)
        {
            using (DaldeVia.Luna.BaseTypes.ObjectPoolManager<byte[]>.ObjectPoolItem item = StringIO_IStreamObject.NbBufferPool.ObtainItem())
            {
                byte[] buffer = item.Value;
                Input.Read(buffer, 0, 4);
                // The OR is computed in int, where byte 3 shifted by 24 can set the sign bit. The
                // unchecked cast to UInt32 keeps the bits, so DD CC BB AA returns 0xAABBCCDD.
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
        public static void WriteUInt16(Stream Output, UInt16 val)
        {
            using (DaldeVia.Luna.BaseTypes.ObjectPoolManager<byte[]>.ObjectPoolItem item = StringIO_IStreamObject.NbBufferPool.ObtainItem())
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
        public static UInt16 ReadUInt16(Stream Input)
        {
            using (DaldeVia.Luna.BaseTypes.ObjectPoolManager<byte[]>.ObjectPoolItem item = StringIO_IStreamObject.NbBufferPool.ObtainItem())
            {
                byte[] buffer = item.Value;
                Input.Read(buffer, 0, 2);
                // The OR of two bytes never exceeds 0xFFFF, so the cast to UInt16 loses nothing.
                return (UInt16)(buffer[0] | (buffer[1] << 8));
            }
        }
        #endregion
        #region ReadInt64
        /// <summary>
        /// Return an INT64 from a stream
        /// </summary>
        /// <param name="Input">the stream</param>
        public static Int64 ReadInt64(this Stream Input)
        {
            // This is the only reader in this class declared as an extension method, so it can
            // also be called as stream.ReadInt64().
            using (DaldeVia.Luna.BaseTypes.ObjectPoolManager<byte[]>.ObjectPoolItem item = StringIO_IStreamObject.NbBufferPool.ObtainItem())
            {
                byte[] buffer = item.Value;
                Input.Read(buffer, 0, 8);
                int h = buffer[0] | (buffer[1] << 8) | (buffer[2] << 16) | (buffer[3] << 24);
                int l = buffer[4] | (buffer[5] << 8) | (buffer[6] << 16) | (buffer[7] << 24);
                // h is cast to UInt32 before the OR, so a set top bit in byte 3 is not
                // sign-extended over the upper half. l is widened to Int64 and shifted, and its
                // sign becomes the sign of the result. Example: eight FF bytes give l = -1 and h =
                // 0xFFFFFFFF, so the result is -1.
                return ((Int64)l << 32) | (UInt32)h;
            }
        }
        #endregion
        #region WriteInt32
        /// <summary>
        /// Uses the same byte order as WriteUInt32. -1 is written FF FF FF FF because the
        /// arithmetic shifts carry the sign into every byte.
        /// </summary>
        public static void WriteInt32(Stream Output, int val)
        {
            using (DaldeVia.Luna.BaseTypes.ObjectPoolManager<byte[]>.ObjectPoolItem item = StringIO_IStreamObject.NbBufferPool.ObtainItem())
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
        public static int ReadInt32(Stream Input)
        {
            using (DaldeVia.Luna.BaseTypes.ObjectPoolManager<byte[]>.ObjectPoolItem item = StringIO_IStreamObject.NbBufferPool.ObtainItem())
            {
                byte[] buffer = item.Value;
                Input.Read(buffer, 0, 4);
                // Byte 3 shifted by 24 lands in bit 31, so FF FF FF FF decodes directly to -1
                // without a cast.
                return buffer[0] | (buffer[1] << 8) | (buffer[2] << 16) | (buffer[3] << 24);
            }
        }
        #endregion
        #region WriteInt16
        /// <summary>
        /// Two bytes, low first, so -2 becomes FE FF and 32767 becomes FF 7F.
        /// </summary>
        public static void WriteInt16(Stream Output, Int16 val)
        {
            using (DaldeVia.Luna.BaseTypes.ObjectPoolManager<byte[]>.ObjectPoolItem item = StringIO_IStreamObject.NbBufferPool.ObtainItem())
            {
                byte[] buffer = item.Value;
                buffer[0] = (byte)val;
                buffer[1] = (byte)(val >> 8);
                Output.Write(buffer, 0, 2);
            }
        }
        #endregion
        #region ReadInt16
        public static Int16 ReadInt16(Stream Input)
        {
            using (DaldeVia.Luna.BaseTypes.ObjectPoolManager<byte[]>.ObjectPoolItem item = StringIO_IStreamObject.NbBufferPool.ObtainItem())
            {
                byte[] buffer = item.Value;
                Input.Read(buffer, 0, 2);
                // The int OR yields a value from 0 to 65535, and the cast to Int16 reinterprets
                // bit 15. FE FF returns -2, and FF 7F returns 32767, the marker the __Read methods
                // test for.
                return (Int16)(buffer[0] | (buffer[1] << 8));
            }
        }
        #endregion
        #endregion
        #region strings read and writes
        /// <summary>
        /// the buffer, for expanding it at retreive
        /// instead of allocating another new byte[]
        /// </summary>
        public static byte[] stringBuffer = new byte[1 * 1024 * 1024];//stringBuffer.Length == MAX_STRING_SIZE

        /// <summary>
        /// the max pret-alloc string
        /// </summary>
        public static readonly long MAX_STRING_SIZE = stringBuffer.Length;

        #region NL (without length indicator)
        /// <summary>
        /// Writes only the encoded bytes, with no length and no terminator, so the reader must
        /// learn the byte count some other way and pass it to NL_ReadString. A null string writes
        /// nothing. The MAX_STRING_SIZE test here applies to the character count only.
        /// </summary>
        public static void NL_WriteString(Stream Output, String val, Encoding encoding)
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
        /// length is a byte count, not a character count: a 5-character string in Encoding.Unicode
        /// needs length 10. It must fit both in stringBuffer and in the bytes left in Input, so the
        /// stream must report Length and Position.
        /// </summary>
        public static String NL_ReadString(Stream Input, Encoding encoding, int length)
        {
            if (length > MAX_STRING_SIZE ||
                 length > Input.Length - Input.Position)
                throw new ArgumentOutOfRangeException("length too long");

            if (encoding == null)
                throw new ArgumentNullException("encoding");
            if (Input == null)
                throw new ArgumentNullException("Input");

            // Locks the shared array itself. The readers in StringIO_IStreamObject lock the same
            // array, so string reads from both classes take turns, and no other reader can
            // overwrite the bytes between Read and GetString.
            lock (stringBuffer)
            {
                Input.Read(stringBuffer, 0, length);
                return encoding.GetString(stringBuffer, 0, length);
            }
        }
        /// <summary>
        /// The typed wrappers below only fix the encoding. Encoding.Unicode is UTF-16
        /// little-endian. Nothing in the output names the encoding, so writer and reader must use
        /// the same one.
        /// </summary>
        public static void NL_WriteStringASCII(Stream Output, String val)
        {
            NL_WriteString(Output, val, Encoding.ASCII);
        }
        public static void NL_WriteStringUTF8(Stream Output, String val)
        {
            NL_WriteString(Output, val, Encoding.UTF8);
        }
        public static void NL_WriteStringUTF32(Stream Output, String val)
        {
            NL_WriteString(Output, val, Encoding.UTF32);
        }
        public static void NL_WriteStringUnicode(Stream Output, String val)
        {
            NL_WriteString(Output, val, Encoding.Unicode);
        }
        public static String NL_ReadStringASCII(Stream Input, int length)
        {
            return NL_ReadString(Input, Encoding.ASCII, length);
        }
        public static String NL_ReadStringUTF8(Stream Input, int length)
        {
            return NL_ReadString(Input, Encoding.UTF8, length);
        }
        public static String NL_ReadStringUTF32(Stream Input, int length)
        {
            return NL_ReadString(Input, Encoding.UTF32, length);
        }
        public static String NL_ReadStringUnicode(Stream Input, int length)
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
        public static void __WriteInt32(Stream output, int val)
        {
            // Values strictly between -32768 and 32767 take two bytes. 32767 itself is excluded
            // because that short is the escape marker, and -32768 also takes the long form.
            // Example: 100 is written 64 00. 70000 is written FF 7F (the marker) and then 70 11 01
            // 00, six bytes in all.
            if (val > -32768 && val < 32767)
            {
                WriteInt16(output, (short)val);

            }
            else
            {
                WriteInt16(output, 32767);
                WriteInt32(output, val);
            }
        }
        /// <summary>
        /// free pips : cost use UINT32 or UINT16 to decompress it
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static int __ReadInt32(Stream input)
        {
            // Any short other than 32767 is the value itself, sign-extended to int. The marker
            // means a four-byte Int32 follows. Data must be read with the same method pair that
            // wrote it.
            short nb = ReadInt16(input);
            if (nb != 32767)
                return nb;
            else
                return ReadInt32(input);
        }

        public static void __WriteInt64(Stream output, Int64 val)
        {
            // Same scheme with an eight-byte tail, so a large value costs ten bytes: two for the
            // marker and eight for the Int64.
            if (val > -32768 && val < 32767)
            {
                WriteInt16(output, (Int16)val);

            }
            else
            {
                WriteInt16(output, 32767);
                WriteInt64(output, val);
            }
        }
        public static Int64 __ReadInt64(Stream input)
        {
            // Must be paired with __WriteInt64. After the marker it reads eight bytes, so a
            // long-form value from __WriteInt32 does not decode here.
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
        public static void WriteString(Stream Output, String val, Encoding encoding)
        {
            // Null is written as the empty string: the two-byte prefix 00 00 and no data. It reads
            // back as "".
            if (val == null)
                val = "";
            // This limit is checked on the character count first. The encoded byte count is checked
            // below, as the read side does.
            if (val.Length > MAX_STRING_SIZE)
                throw new ArithmeticException("val is too long");

            if (encoding == null)
                throw new ArgumentNullException("encoding");
            if (val == null)
                throw new ArgumentNullException("val");
            if (Output == null)
                throw new ArgumentNullException("Output");
            // The prefix counts encoded bytes, not characters. "héllo" in UTF-8 is 6 bytes, so it
            // is written as 06 00 followed by those 6 bytes.
            byte[] _Bytes = encoding.GetBytes(val);
            if (_Bytes.Length > MAX_STRING_SIZE)
                throw new ArithmeticException("val is too long");

            // __WriteInt32 chooses the two- or six-byte prefix, and ReadString reverses it with
            // __ReadInt32. Nothing may be written between the prefix and the data.
            __WriteInt32(Output, _Bytes.Length);
            Output.Write(_Bytes, 0, _Bytes.Length);
        }

        /// <summary>
        /// ReadString with a start integer
        /// </summary>
        /// <param name="Input"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public static String ReadString(Stream Input, Encoding encoding)
        {
            // Expects the layout WriteString produces: the __WriteInt32 prefix, then that many
            // bytes. The encoding is not stored, so the caller must pass the one used for writing.
            if (encoding == null)
                throw new ArgumentNullException("encoding");
            if (Input == null)
                throw new ArgumentNullException("Input");

            int len = __ReadInt32(Input);

            // Rejects a prefix that claims more bytes than remain in the stream before the shared
            // buffer is touched.
            if (len > Input.Length - Input.Position)
                throw new ArgumentOutOfRangeException("readed length is " + len.ToString() + " : too long");
            if (len > MAX_STRING_SIZE)
                throw new ArgumentOutOfRangeException("length > MAX_STRING_SIZE");

            // Read and decode stay under one lock on the shared 1 MiB buffer, so concurrent
            // readers do not see each other's bytes.
            lock (stringBuffer)
            {
                Input.Read(stringBuffer, 0, len);
                return encoding.GetString(stringBuffer, 0, len);
            }
        }
        public static void WriteStringASCII(Stream Output, String val)
        {
            WriteString(Output, val, Encoding.ASCII);
        }

        public static void WriteStringUTF8(Stream Output, String val)
        {
            WriteString(Output, val, Encoding.UTF8);
        }

        public static void WriteStringUTF32(Stream Output, String val)
        {
            WriteString(Output, val, Encoding.UTF32);
        }

        public static void WriteStringUnicode(Stream Output, String val)
        {
            WriteString(Output, val, Encoding.Unicode);
        }

        public static String ReadStringASCII(Stream Input)
        {
            return ReadString(Input, Encoding.ASCII);
        }

        public static String ReadStringUTF8(Stream Input)
        {
            return ReadString(Input, Encoding.UTF8);
        }

        public static String ReadStringUTF32(Stream Input)
        {
            return ReadString(Input, Encoding.UTF32);
        }

        public static String ReadStringUnicode(Stream Input)
        {
            return ReadString(Input, Encoding.Unicode);
        }
        #endregion
        #region specific parser and encoder methods
        /// <summary>
        /// Reads an encoding-tagged string and discards the tag.
        /// </summary>
        public static string DatabaseReadString(Stream Input)
        {
            DataStringEncoding encoding;
            return DatabaseReadString(Input, out encoding);
        }
        /// <summary>
        /// Layout: one byte holding the DataStringEncoding value, then the WriteString form in that
        /// encoding. ReadByte returns -1 at end of stream, which is reported with the position of
        /// the missing byte and the stream size. A tag with no case in getEncoding raises
        /// NotSupportedException.
        /// </summary>
        public static string DatabaseReadString(Stream Input, out DataStringEncoding encoding)
        {
            int _Nb = Input.ReadByte();

            if (_Nb < 0)
            {
                throw new ArgumentOutOfRangeException(string.Format("byte invalid at pos {0}. Size of stream is {1}", Input.Position - 1, Input.Length));
            }
            // Any byte converts to the enum; getEncoding decides whether the value is usable.
            encoding = (DataStringEncoding)(byte)_Nb;
            Encoding _Encoding = getEncoding(encoding);
            return ReadString(Input, _Encoding);
        }

        /// <summary>
        /// Maps each handled DataStringEncoding to a System.Text.Encoding. Ansi maps to
        /// Encoding.Default, whose code page depends on the runtime and the machine. Any other
        /// value throws NotSupportedException with the value's name.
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
        /// getEncoding runs before anything is written, so an unsupported encoding throws while the
        /// stream is unchanged. Otherwise the tag byte and the length-prefixed string follow, in
        /// the order DatabaseReadString consumes them.
        /// </summary>
        public static void DatabaseWriteString(Stream Output, DataStringEncoding encoding, string Value)
        {
            Encoding _Encoding = getEncoding(encoding);
            Output.WriteByte((byte)encoding);
            WriteString(Output, Value, _Encoding);
        }
        #endregion
    }
}
