/*
 * Defines a media file reference made of a media GUID, a file GUID and an optional length, plus
 * the provider that writes it to a stream and reads it back. The attribute on the class names that
 * provider as its storage type. The stream layout is media GUID, then file GUID, then a 64-bit
 * length.
 */
using System;
using DaldeVia.Data;
using DaldeVia.Deployment.Driver.Native;

namespace DaldeVia.Deployment.Media
{
	using DaldeVia.IO.Utils;
	using DaldeVia.Luna.Interfaces.Streams;

	using System;
	using System.IO;
	using System.Runtime.InteropServices;

	public class MediaFileReferenceProvider : DatabaseValueType<MediaFileReference>
    {
        public override MediaFileReference FromStream(IStreamObject Source)
        {
            
            // Marshal.SizeOf(Guid) is 16, so a stream shorter than 32 bytes reads as null; this
            // check covers only the two GUIDs, not the trailing length.
            if ( Source.Length < Marshal.SizeOf(typeof(Guid)) * 2 )  return null;

            // C# evaluates arguments left to right, so the first GUID read becomes Media and the
            // second becomes FileId, matching the order ToStream writes.
            return new MediaFileReference(
                (Guid)StructGetter.ReadBlock(Source, typeof(Guid)),
                (Guid)StructGetter.ReadBlock(Source, typeof(Guid)),
                StringIO_IStreamObject.__ReadInt64(Source));
        }
		public override void ToStream( IStreamObject Target, MediaFileReference value )
		{
			// Truncating first drops any bytes left over from an earlier, longer value.
			Target.SetLength(0);
			StructGetter.WriteBlock( Target, value.Media );
			StructGetter.WriteBlock( Target, value.FileId );
			StringIO_IStreamObject.__WriteInt64(Target,value.OptionnalFileLengthInfo);
		}
    }

	[DSAutoDataLayoutType(typeof(MediaFileReferenceProvider))]
	public class MediaFileReference : MarshalByRefObject
    {
        private Guid media;
		private Guid fileId;
        private long optionnalFileLengthInfo = 0;
        public Guid Media
        {
            get { return media; }
            set 
			{ 
				// An empty GUID is refused with ArgumentNullException.
				if ( value == Guid.Empty ) throw new ArgumentNullException( "value" ); 
				media = value; 
			}
        }
		public Guid FileId
		{
			get { return fileId; }
			set 
			{ 
				if ( value == Guid.Empty ) throw new ArgumentNullException( "value" ); 
				fileId = value; 
			}
		}

        public long OptionnalFileLengthInfo
        {
            get { return optionnalFileLengthInfo; }
            set 
            {
                // A negative value is stored as 0, so -5 becomes 0; the constructor writes the
                // field directly and does not apply this clamp.
                if (value < 0) value = 0;
                optionnalFileLengthInfo = value; 
            }
        }

        public override string ToString()
        {
            return string.Format("Media : {0} | File : {1} | Length : {2}", Media, FileId, OptionnalFileLengthInfo);
        }
		public MediaFileReference( Guid media, Guid fileId, long optionnalFileLengthInfo )
		{
            // The reported parameter is "media" whenever media is empty, even if fileId is empty
            // too.
            if (media == Guid.Empty || fileId == Guid.Empty) throw new ArgumentNullException(media == Guid.Empty ? "media" : "fileId");

			this.media = media;
			this.fileId = fileId;
			this.optionnalFileLengthInfo = optionnalFileLengthInfo;
		}
    }
}
