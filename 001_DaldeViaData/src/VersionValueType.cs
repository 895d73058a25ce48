using System;
using System.IO;

namespace DaldeVia.Data
{
    /// <summary>
    /// A Version is stored as its text (for example "1.2.3.4") in Unicode; null writes nothing.
    /// </summary>
    public class VersionValueType : AbstractValueType<Version>
    {
        public override Version FromStream(IStreamObject Source)
        {
            if (Source.Length < 1)
                return null;
            return new Version(StringIO_IStreamObject.DatabaseReadString(Source));
        }

        public override void ToStream(IStreamObject Target, Version value)
        {
            if (value != null)
                StringIO_IStreamObject.DatabaseWriteString(Target, DataStringEncoding.Unicode, value.ToString());
        }
    }
}
