/*
 * Serializes a T as its raw marshaled bytes: Marshal.SizeOf gives the buffer size, and
 * StructGetter converts between the value and that buffer.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace DaldeVia.Data
{
    public class unsafeStructValueType<T> : AbstractValueType<T>
    {

        public override Type GetValueType()
        {
            return typeof(T);
        }

        /// <summary>
        /// The method is virtual, so a subclass can change when a read counts as too short.
        /// </summary>
        protected virtual bool checkStreamLength(IStreamObject Source, int size)
        {
            if (Source.Length - Source.Position < size) return false;
            else return true;
        }

        public override T FromStream(IStreamObject Source)
        {
            int size = Marshal.SizeOf(GetValueType());
            byte[] data = new byte[size];
            // When too few bytes remain, nothing is read and default(T) is returned: a long read
            // with 5 bytes left yields 0. For bool the size is 4, the unmanaged size that
            // Marshal.SizeOf reports.
            if (!checkStreamLength(Source, size)) return default(T);
            else
            {
                Source.Read(data, 0, data.Length);
                return (T)StructGetter.GetStruct(data, 0, data.Length, GetValueType());
            }
        }

        public override void ToStream(IStreamObject Target, T value)
        {
            int size = Marshal.SizeOf(GetValueType());
            byte[] data = new byte[size];
            StructGetter.GetBytes(value, data, 0, data.Length);
            Target.Write(data, 0, data.Length);
        }

    }
}
