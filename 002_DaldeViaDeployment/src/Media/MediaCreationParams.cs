/*
 * Holds the settings used to build a media: three flags, an archive file, a media directory and
 * name, a web URL and a compression method. Each one is a plain get/set pair over a private field
 * with no checks. MediaCreationParamsProvider, named in the attribute, turns these values into
 * bytes and back.
 */
using System;
using DaldeVia.Data;

namespace DaldeVia.Deployment.Media
{
    /// <summary>
    /// The attribute ties the type to MediaCreationParamsProvider, whose ToStream and FromStream
    /// define the stored byte layout of every field below.
    /// </summary>
    [DSAutoDataLayoutType(typeof(MediaCreationParamsProvider))]
    public class MediaCreationParams : MarshalByRefObject
    {
        private bool enableDreamFromTheWeb = false;

        private string webUrl = "";

        private string mediaName="";

        private bool embedArchive = false;

        private string archiveFile = "";

        /// <summary>
        /// This flag starts true while the other two start false, so a new instance written by the
        /// provider has bit 2 of its flag byte set.
        /// </summary>
        private bool embedFilesInArchive = true;

        private string mediaDirectory = "";

        /// <summary>
        /// The provider stores this as a single byte through a cast, and reads it back only when
        /// that trailing byte is present.
        /// </summary>
        private CompressionMethod compressMethod = CompressionMethod.None;

        public bool EnableDreamFromTheWeb
        {
            get { return enableDreamFromTheWeb; }
            set { enableDreamFromTheWeb = value; }
        }
        public string WebUrl
        {
            get { return webUrl; }
            set { webUrl = value; }
        }
        public string MediaName
        {
            get { return mediaName; }
            set { mediaName = value; }
        }

        public bool EmbedArchive
        {
            get { return embedArchive; }
            set { embedArchive = value; }
        }
        public string ArchiveFile
        {
            get { return archiveFile; }
            set { archiveFile = value; }
        }
        public bool EmbedFilesInArchive
        {
            get { return embedFilesInArchive; }
            set { embedFilesInArchive = value; }
        }
        public string MediaDirectory
        {
            get{ return mediaDirectory; }
            set { mediaDirectory = value; }
        }
        public CompressionMethod CompressMethod
        {
            get { return compressMethod; }
            set { compressMethod = value; }
        }
    }
}
