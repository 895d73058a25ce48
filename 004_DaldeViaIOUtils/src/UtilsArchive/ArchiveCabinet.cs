/*
 * Turns an object database into an archive that holds a virtual file tree, and copies real files
 * and folders into it. Every constructor lets the base class open or wrap the database, then calls
 * LoadArchive. LoadArchive mounts a StdVFSIOImage on a fixed child key of RootKey, binds a
 * properties key beside it and exposes the image's root drive as RootDirectory. The properties key
 * stores the default compression and a comment. EmbedDirectory walks a folder recursively and
 * hands each file to EmbedFile, which copies its bytes, attributes and creation time into a
 * virtual file.
 */
using System;
using System.IO;


using DaldeVia.Luna.BaseTypes;
using DaldeVia.Luna.Interfaces;
using DaldeVia.Data;
using DaldeVia.Data.Models;
using DaldeVia.Data.IO;
using DaldeVia.IO.Utils.VFS;

#pragma warning disable 693

namespace DaldeVia.IO.Utils.UtilsArchive
{
    public class ArchiveCabinet : GenericObjectDatabase
    {
        private IDataEntry __PropertiesKey;
        private IVFSDirectory __DriveRootDirectory;
        private IVFSIOImage __Image;

        public ArchiveCabinet(string fileName, bool ReadOnly)
            : base(fileName, ReadOnly)
        {
            LoadArchive();
        }
        public ArchiveCabinet(Data.IDatabase database)
            : base(database)
        {
            LoadArchive();
        }
        public ArchiveCabinet(Data.IStreamObject source, bool closeOnFinish)
            : base(source, closeOnFinish)
        {
            LoadArchive();
        }
        public ArchiveCabinet()
        {
            LoadArchive();
        }

        protected virtual IDataEntry PropertiesKey
        {
            get
            {
                return __PropertiesKey;
            }
            set
            {
                __PropertiesKey = value;
            }
        }  

        /// <summary>
        /// This virtual method is called from the constructors, so an override runs before a
        /// subclass constructor body and must not rely on fields that body sets. Image must be
        /// assigned before RootDirectory, because the root drive comes from it.
        /// </summary>
        protected virtual void LoadArchive()
        {
            Image = new StdVFSIOImage(RootKey.Child("DaldeVia/Utils/Archiver/Root"));

            PropertiesKey = RootKey.Child("DaldeVia/Utils/Archiver/Properties");

            RootDirectory = Image.RootDrive;
        }

        public virtual IVFSDirectory RootDirectory
        {
            get
            {
                return __DriveRootDirectory;
            }
            protected set
            {
                __DriveRootDirectory = value;
            }
        }

        protected virtual IVFSIOImage Image
        {
            get
            {
                return __Image;
            }
            set
            {
                __Image = value;
            }
        }

        public virtual DateTime CreationDate
        {
            get
            { return Database.CreationDate; }
        }

        public virtual DateTime LastCommitDate
        {
            get { return Database.LastSavedDate; }
        }

        public virtual CompressionMethod DefaultCompressionMethod
        {
            // VFSNone is the default value passed to SafeGetValue.
            get { return DatabaseUtils.SafeGetValue<CompressionMethod>(PropertiesKey["DefaultCompressionMethod"], CompressionMethod.VFSNone, true); }
            set { PropertiesKey["DefaultCompressionMethod"].setValue<CompressionMethod>(value); }
        }

        public virtual string Comment
        {
            get { return PropertiesKey["Comment"].Value; }
            set { PropertiesKey["Comment"].Value = value; }
        }

        public virtual void EmbedDirectory(IVFSDirectory TargetDirectory, DirectoryInfo FSDirectory, CompressionMethod? Compression)
        {
            IVFSDirectory wrk1;

            // TargetDirectory is tested first, so when both arguments are null the exception names
            // TargetDirectory. A folder that does not exist is skipped without error.
            if (FSDirectory == null || TargetDirectory == null)
                throw new ArgumentNullException(TargetDirectory == null ? "TargetDirectory" : "FSDirectory");
            else if (FSDirectory.Exists)
            {
                TargetDirectory.Attributes = FSDirectory.Attributes;
                TargetDirectory.CreationDate = FSDirectory.CreationTime;

                // A folder's files are embedded before its subfolders. Each subfolder is first
                // matched by name under TargetDirectory, then the method recurses into it with the
                // same compression choice.
                foreach (FileInfo finfo in FSDirectory.GetFiles())
                {
                    EmbedFile(TargetDirectory, finfo, Compression);
                }

                foreach (DirectoryInfo dinfo in FSDirectory.GetDirectories())
                {
                    wrk1 = TargetDirectory.GetDirectory(dinfo.Name, true);
                    EmbedDirectory(wrk1, dinfo, Compression);
                }
            }
        }

        public virtual void EmbedFile(IVFSDirectory TargetDirectory, FileInfo FSFile, CompressionMethod? Compression)
        {
            if (TargetDirectory == null || FSFile == null)
                throw new ArgumentNullException(TargetDirectory == null ? "TargetDirectory" : "FSFile");
            else if (FSFile.Exists)
            {
                IVFSFile virtual_file = TargetDirectory.GetFile(FSFile.Name, FileOpenMode.OpenOrCreate);

                // A null Compression means the archive's DefaultCompressionMethod, read at this
                // moment.
                virtual_file.CompressionMethod = Compression == null ? DefaultCompressionMethod : Compression.Value;
                virtual_file.CreationDate = FSFile.CreationTime;
                virtual_file.Attributes = FSFile.Attributes;

                using (FileStream fs = FSFile.OpenRead())
                using (Data.IStreamObject vs = virtual_file.OpenData(false))
                {
                    // The virtual stream is sized to the source length first, so copying vs.Length
                    // bytes copies the whole file. For example, a 4096-byte file sets the length
                    // to 4096 and copies 4096 bytes from position 0.
                    vs.SetLength(fs.Length);
                    vs.Position = fs.Position = 0L;

                    MTBufferUtils.CopyStreams(new CLRStreamWrapper(fs), vs, vs.Length);
                }
            }
        }

        public virtual void ExtractDirectory(IVFSDirectory ArchivedDir, DirectoryInfo FSDirectory, bool canReplaceExisting)
        {

        }
        public virtual void ExtractFile(IVFSFile ArchivedFile, FileInfo FSTargetPath)
        {

        }
    }
}
