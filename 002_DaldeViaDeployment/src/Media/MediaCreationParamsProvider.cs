/*
 * Converts MediaCreationParams to and from a stream. The layout is one flag byte with bits 1, 2
 * and 3, then four strings in a fixed order (archive file, media directory, media name, web URL),
 * then one compression byte. ToStream truncates the target first. FromStream returns null for an
 * empty stream and treats the final compression byte as optional.
 */
using System.IO;
using DaldeVia.Data;
using DaldeVia.IO;
using DaldeVia.Luna.Interfaces.Streams;

namespace DaldeVia.Deployment.Media
{
    public class MediaCreationParamsProvider : DatabaseValueType<MediaCreationParams>
    {
        public override MediaCreationParams FromStream(IStreamObject Source)
        {
            // An empty stream stands for a null value, which matches ToStream writing nothing for
            // null.
            if (Source.Length < 1) return null;
            // ReadByte gives -1 at the end of the stream, and that case also yields null.
            int ret = Source.ReadByte();
            if (ret < 0)
                return null;
            byte result = (byte)ret;
            MediaCreationParams p=new MediaCreationParams();
            // The bit indexes 1, 2 and 3 must match the ones ToStream sets, or the flags come back
            // swapped.
            p.EmbedArchive=Luna.Helpers.BitHelper.IsBitSet(result, 1);
            p.EmbedFilesInArchive = Luna.Helpers.BitHelper.IsBitSet(result, 2);
            p.EnableDreamFromTheWeb=Luna.Helpers.BitHelper.IsBitSet(result, 3);
            // The strings are read in exactly the order ToStream writes them; changing either side
            // shifts every later field.
            p.ArchiveFile=StringIO_IStreamObject.DatabaseReadString(Source);
            p.MediaDirectory=StringIO_IStreamObject.DatabaseReadString(Source);
            p.MediaName=StringIO_IStreamObject.DatabaseReadString(Source);
            p.WebUrl=StringIO_IStreamObject.DatabaseReadString(Source);
            // A stream that ends right after the strings still reads, and CompressMethod keeps its
            // None default.
            if (Source.Length - Source.Position >= 1)
            p.CompressMethod=(CompressionMethod)(byte)Source.ReadByte();
            return p;
        }

        public override void ToStream(IStreamObject Target, MediaCreationParams value)
        {
            // Truncating first leaves only this value in the stream, so a null value produces an
            // empty stream.
            Target.SetLength(0);
            if (value == null) return;
            byte result = 0;
            result = Luna.Helpers.BitHelper.SetBit(result, 1, value.EmbedArchive);
            result = Luna.Helpers.BitHelper.SetBit(result, 2, value.EmbedFilesInArchive);
            result = Luna.Helpers.BitHelper.SetBit(result, 3, value.EnableDreamFromTheWeb);
            Target.WriteByte(result);
            // All four strings go out as UTF-8, in the order FromStream expects.
            StringIO_IStreamObject.DatabaseWriteString(Target, DataStringEncoding.UTF8, value.ArchiveFile);
            StringIO_IStreamObject.DatabaseWriteString(Target, DataStringEncoding.UTF8, value.MediaDirectory);
            StringIO_IStreamObject.DatabaseWriteString(Target, DataStringEncoding.UTF8, value.MediaName);
            StringIO_IStreamObject.DatabaseWriteString(Target, DataStringEncoding.UTF8, value.WebUrl);
            Target.WriteByte((byte)value.CompressMethod);
        }

    }
}
