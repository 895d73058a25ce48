/*
 * Stores a DateTime as the 8 bytes of its ToBinary value, in BitConverter's machine byte order,
 * and restores it with FromBinary.
 */
using System;
using System.Text;

namespace DaldeVia.Data
{
    public class DateTimeValueType : AbstractValueType<DateTime>
    {
        public override DateTime FromStream(IStreamObject Source)
        {
            byte[] i64 = new byte[8];
            // With fewer than 8 bytes left, nothing is read and MinValue is returned, so a stored
            // MinValue cannot be told apart from a truncated stream.
            if (Source.Length - Source.Position < i64.Length) return DateTime.MinValue;
            else
            {
                Source.Read(i64, 0, i64.Length);
                return DateTime.FromBinary(BitConverter.ToInt64(i64, 0));
            }
        }

        public override void ToStream(IStreamObject Target, DateTime value)
        {
            byte[] i64 = BitConverter.GetBytes(value.ToBinary());
            Target.Write(i64, 0, i64.Length);
        }

    }
}
