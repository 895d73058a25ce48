/*
 * Stores a FileAttributes flag set as its 32-bit integer value, so any combination of flags
 * round-trips unchanged.
 */
using System.IO;

namespace DaldeVia.Data
{
    public class FileAttributesValueType : AbstractValueType<System.IO.FileAttributes>
    {
        public override System.IO.FileAttributes FromStream(IStreamObject Source)
        {
            return (System.IO.FileAttributes)Source.ReadInt32();
        }

        public override void ToStream(IStreamObject Target, System.IO.FileAttributes value)
        {
            Target.WriteInt32((int)value);
        }
    }
}
