/*
 * Stores enum values of any type T as an unsigned 64-bit integer and rebuilds them from that
 * integer when reading.
 */
using System;
using System.IO;

namespace DaldeVia.Data
{
    // Provides support for storing unsafe enumed types
    public class unsafeEnumValueType<T>
        : AbstractValueType<T>
    {
        public override T FromStream(IStreamObject Source)
        {
            return (T)Enum.ToObject(typeof(T), Source.ReadUInt64());
        }

        public override void ToStream(IStreamObject Target, T value)
        {
            try
            {
                if (Enum.ToObject(typeof(T), value) == null)
                    throw new ArgumentException("value is not contained in " + typeof(T).Name);
            }
            catch
            {
                throw new ArgumentException("value is not contained in " + typeof(T).Name);
            }
            // Signed underlying types go through Int64 so negative values wrap, e.g. -1 is written
            // as 18446744073709551615; ulong-based enums convert directly so large values do not
            // overflow.
            Target.WriteUInt64(Enum.GetUnderlyingType(typeof(T)) == typeof(ulong) ? Convert.ToUInt64(value) : unchecked((ulong)Convert.ToInt64(value)));
        }
    }
}
