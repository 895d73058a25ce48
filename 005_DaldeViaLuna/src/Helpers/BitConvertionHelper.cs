using System;

namespace DaldeVia.Luna.Helpers
{
    /// <summary>
    /// Lecture et écriture d'entiers little-endian dans un tableau d'octets
    /// </summary>
    public static class BitConvertionHelper
    {
        /// <summary>
        /// The cast keeps the bit pattern, so the bytes FF FF FF FF read as -1.
        /// </summary>
        public static int ReadInt32(this byte[] buf, int off)
        {
            return (int)ReadUInt32(buf, off);
        }

        public static uint ReadUInt32(this byte[] buf, int off)
        {
            // Little-endian: the bytes 01 02 00 00 at off read as 0x0201, which is 513. Reads
            // buf[off] to buf[off + 3], so off + 3 must lie inside the array.
            return (uint)(buf[off] | (buf[off + 1] << 8) | (buf[off + 2] << 16) | (buf[off + 3] << 24));
        }

        public static ulong ReadUInt64(this byte[] buf, int off)
        {
            // The low half comes first, so the four bytes at off + 4 are the upper 32 bits.
            return ReadUInt32(buf, off) | ((ulong)ReadUInt32(buf, off + 4) << 32);
        }

        public static void WriteInt32(this byte[] buf, int off, int value)
        {
            WriteUInt32(buf, off, (uint)value);
        }

        public static void WriteUInt32(this byte[] buf, int off, uint value)
        {
            for (int i = 0; i < 4; i++)
            {
                // Writes the lowest byte first, the reverse of ReadUInt32, so a write followed by
                // a read gives the same value back.
                buf[off + i] = (byte)(value >> (8 * i));
            }
        }

        public static void WriteUInt64(this byte[] buf, int off, ulong value)
        {
            WriteUInt32(buf, off, (uint)value);
            WriteUInt32(buf, off + 4, (uint)(value >> 32));
        }
    }
}
