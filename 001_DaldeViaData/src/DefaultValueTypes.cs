/*
 * Converts strings and cultures to and from stream data, each class pairing a FromStream reader
 * with a ToStream writer built on the StringIO_IStreamObject helpers. The Unicode string type
 * retries with a second reader, the plain string type writes in its parent database's encoding,
 * and cultures are stored by name.
 */
using System;
using System.IO;
using System.Globalization;
using System.Resources;

namespace DaldeVia.Data
{
    public class StringValueTypeUnicode : AbstractValueType<string>
    {
        public override string FromStream(IStreamObject Source)
        {
            // Saved so a failed first read can be retried from the same start.
            long lnPos = Source.Position;
            try
            {
                return StringIO_IStreamObject.DatabaseReadString(Source);
            }
            catch (NotSupportedException)
            {
                // Rewind first, because the failed read may already have consumed bytes.
                Source.Position = lnPos;
                return StringIO_IStreamObject.ReadStringUnicode(Source);
            }
        }
        public override void ToStream(IStreamObject Target, string value)
        {
            StringIO_IStreamObject.DatabaseWriteString(Target,DataStringEncoding.Unicode, value);
        }
    }
    public class StringValueType : AbstractValueType<string>
    {
        IDatabase parent = null;
        public StringValueType(IDatabase parent)
        {
            this.parent = parent;
            ArgumentsHelper.CheckNullArg(parent, "parent");
        }
        public override string FromStream(IStreamObject Source)
        {
            return StringIO_IStreamObject.DatabaseReadString(Source);
        }
        public override void ToStream(IStreamObject Target, string value)
        {
            // The encoding is asked of parent at each write, not fixed at construction.
            StringIO_IStreamObject.DatabaseWriteString(Target, parent.DataSource_StringEncoding, value);
        }
    }
    public class CultureInfoValueType : AbstractValueType<CultureInfo>
    {
        public override CultureInfo FromStream(IStreamObject Source)
        {
            // An empty stream yields null, matching ToStream, which writes nothing for a null
            // culture.
            if (Source.Length < 1)
                return null;
            string name = StringIO_IStreamObject.DatabaseReadString(Source);
            // An empty name maps to the invariant culture, whose Name is the empty string.
            if (name == null || name == "")
                return CultureInfo.InvariantCulture;
            return new CultureInfo(name);
        }
        public override void ToStream(IStreamObject Target, CultureInfo value)
        {
            if (value != null)
                StringIO_IStreamObject.DatabaseWriteString(Target, DataStringEncoding.Unicode, value.Name);
        }
    }
}
