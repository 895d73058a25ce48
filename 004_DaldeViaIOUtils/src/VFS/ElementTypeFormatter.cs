/*
 * Reads and writes an ElementType as a single byte in a database stream.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using DaldeVia.Data;
using DaldeVia.Luna.Interfaces.Streams;

namespace DaldeVia.IO.Utils.VFS
{
    class ElementTypeFormatter : DatabaseValueType<ElementType>
    {
        public override ElementType FromStream(Data.IStreamObject Source)
        {
            int val = Source.ReadByte();
            
            // ReadByte returns -1 at end of stream, which is reported as a missing value. After
            // that, only bytes 0, 1 and 2 are accepted.
            if (val < 0)
                throw new IOException("ElementType is null");

            byte bval = (byte) val;

            if (bval < 0 || bval > 2)
                throw new IndexOutOfRangeException(string.Format(string.Format("ElementType's byte invalid : {0}", bval)));

            return (ElementType)bval;
        }

        public override void ToStream(Data.IStreamObject Target, ElementType value)
        {
            Target.WriteByte((byte)value);
        }
    }
}
