using System;
using System.Linq;

using DaldeVia.Luna.Interfaces.Streams;
using System.Runtime.InteropServices;

namespace DaldeVia.Luna.CommonFS
{
    /// <summary>
    /// Auto Data Structure Block Blast APIs
    /// </summary>
    public static class MiniStructGetter
    {
        /// <summary>
        /// Write a structure as binary data to a stream directly.
        /// </summary>
        /// <param name="Output">Output stream.</param>
        /// <param name="structure">Structure to store.</param>
        public static void WriteBlock(IDSBasicStream Output, object structure)
        {
            byte[] buf = new byte[SizeOf(structure)];
            WriteBlock(Output, structure, buf);
        }
        /// <summary>
        /// Write a structure as binary data to a stream directly.
        /// </summary>
        /// <param name="Output">Output stream.</param>
        /// <param name="structure">Structure to store.</param>
        /// <param name="buf">Buffer array. (Length could be equals or above the structure.)</param>
        public static void WriteBlock(IDSBasicStream Output, object structure, byte[] buf)
        {
            // The whole buffer is offered, but GetBytes copies at most SizeOf(structure) bytes, so
            // a longer buffer keeps its tail unchanged.
            GetBytes(structure, buf, 0, buf.Length);
            // Only the structure's marshalled size is written, so any extra buffer length never
            // reaches the stream.
            Output.Write(buf, 0, SizeOf(structure));
        }
        /// <summary>
        /// Read a structure from a stream directly.
        /// </summary>
        /// <param name="Input">Input stream.</param>
        /// <param name="structure_type">Structure type.</param>
        /// <returns>The structure read.</returns>
        public static object ReadBlock(IDSBasicStream Input, Type structure_type)
        {
            byte[] buf = new byte[System.Runtime.InteropServices.Marshal.SizeOf(structure_type)];
            return ReadBlock(Input, structure_type, buf);
        }
        /// <summary>
        /// Read a structure from a stream directly.
        /// </summary>
        /// <param name="Input">Input stream.</param>
        /// <param name="structure_type">Structure type.</param>
        /// <param name="buf">Buffer array. (Length could be equals or above the structure.)</param>
        /// <returns>The structure read.</returns>
        public static object ReadBlock(IDSBasicStream Input, Type structure_type, byte[] buf)
        {
            // A single Read returning fewer bytes than the structure needs is treated as a
            // truncated record, even if more data would follow on a later read.
            if (Input.Read(buf, 0, System.Runtime.InteropServices.Marshal.SizeOf(structure_type)) < System.Runtime.InteropServices.Marshal.SizeOf(structure_type))
                throw new System.IO.InvalidDataException("IDSBasicStream too short");
            // Only the first SizeOf(structure_type) bytes of the buffer are used; a larger caller
            // buffer is allowed.
            return GetStruct(buf, 0, System.Runtime.InteropServices.Marshal.SizeOf(structure_type), structure_type);
        }
        /// <summary>
        /// Get Structure/Object size by bytes.
        /// </summary>
        /// <param name="structure">Structure/Object to measure.</param>
        /// <returns>Byte length.</returns>
        public static int SizeOf(object structure)
        {
            return System.Runtime.InteropServices.Marshal.SizeOf(structure);
        }
        /// <summary>
        /// Copy an struct/object to a byte array.
        /// </summary>
        /// <param name="val">Structure/Object to copy.</param>
        /// <param name="buffer">Output buffer.</param>
        /// <param name="offset">Start copy from which offset in the buffer array.</param>
        /// <param name="bufsize">Copy how map bytes.</param>
        public static void GetBytes(object val, [In, Out] byte[] buffer, int offset, int bufsize)
        {
            if (val == null) throw new ArgumentNullException("val");

            int RawDataSize = SizeOf(val);
            IntPtr pRawValue = Marshal.AllocHGlobal(RawDataSize);

            try
            {
                // The unmanaged block is freshly allocated, so there is no old content to release
                // before marshalling.
                Marshal.StructureToPtr(val, pRawValue, false);
                // Copies the smaller of bufsize and the marshalled size, so a short buffer
                // truncates the record instead of overrunning it.
                Marshal.Copy(pRawValue, buffer, offset, Math.Min(bufsize, RawDataSize));
            }
            finally { Marshal.FreeHGlobal(pRawValue); }
        }
        /// <summary>
        /// Assume a byte array is a binary structure (or an object).
        /// </summary>
        /// <param name="buffer">Structure/Object binary buffer.</param>
        /// <param name="offset">Offset in the buffer.</param>
        /// <param name="count">Copy how many bytes.</param>
        /// <param name="struct_type">The structure/object type of element.</param>
        /// <returns>The created object (as target type).</returns>
        public static object GetStruct(byte[] buffer, int offset, int count, Type struct_type)
        {
            // The count bytes are copied as given; PtrToStructure then reads the marshalled size
            // of struct_type, so count must be at least that size.
            IntPtr i = Marshal.AllocHGlobal(count);
            object o = null;

            try
            {
                Marshal.Copy(buffer, offset, i, count);
                o = Marshal.PtrToStructure(i, struct_type);
            }
            finally { Marshal.FreeHGlobal(i); }

            return o;
        }
    }
}
