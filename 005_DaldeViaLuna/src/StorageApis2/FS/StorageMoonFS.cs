using DaldeVia.Luna.Interfaces.Streams;

namespace DaldeVia.Luna.StorageApis2.FS {
    /// <summary>
    /// Every constructor forwards its arguments to MoonFS unchanged. This class adds only the
    /// storage engine settings: block size 4096, page size 256 and at most 8 pages in memory, each
    /// overridable through the virtual properties below.
    /// </summary>
    public class StorageMoonFS : MoonFS {
        /// <summary>
        /// Instantiates the MoonFS object using the specified file. Read/Write access is assumed.
        /// </summary>
        /// <param name="fileName">The file to use to store the database.</param>
        public StorageMoonFS(string fileName) :
            base(fileName) {
        }

        /// <summary>
        /// Instantiates the MoonFS object using the specified file.
        /// </summary>
        /// <param name="fileName">The file to use to store the database.</param>
        /// <param name="createIfNotExists">True if the file should be created when it doesn't exist</param>
        public StorageMoonFS(string fileName, bool createIfNotExists)
            : base(fileName, createIfNotExists) {
        }

        /// <summary>
        /// Instantiates the MoonFS object using the specified file.
        /// </summary>
        /// <param name="fileName">The file to use to store the database.</param>
        /// <param name="createIfNotExists">True if the file should be created when it doesn't exist</param>
        /// <param name="readOnly">True if the stream is read-only</param>
        /// <param name="forceCreate">True if the file should be recreated if it already exists</param>
        public StorageMoonFS(string fileName, bool createIfNotExists, bool readOnly, bool forceCreate)
            : base(fileName, createIfNotExists, readOnly, forceCreate) {
        }

        /// <summary>
        /// Instantiates the MoonFS object using the specified stream. Read/Write access is assumed.
        /// </summary>
        /// <param name="stream">The stream that should be used for storage</param>
        public StorageMoonFS(IDSBasicStream stream)
            : base(stream) {
        }

        /// <summary>
        /// Instantiates the MoonFS object using the specified stream. 
        /// </summary>
        /// <param name="stream">The stream that should be used for storage</param>
        /// <param name="readOnly">True if the stream is read only</param>
        public StorageMoonFS(IDSBasicStream stream, bool readOnly)
            : base(stream, readOnly) {
        }

        /// <summary>
        /// Instantiates the MoonFS object using the specified stream. 
        /// </summary>
        /// <param name="stream">The stream that should be used for storage</param>
        /// <param name="readOnly">True if the stream is read only</param>
        /// <param name="closeStreamOnClose">True if the stream should be closed when the DB engine is disposed.</param>
        public StorageMoonFS(IDSBasicStream stream, bool readOnly, bool closeStreamOnClose)
            : base(stream, readOnly, closeStreamOnClose) {
        }

        /// <summary>
        /// The block size that should be used when initializing the storage manager
        /// </summary>
        protected virtual ushort Constructor_BlockSize { get { return 4096; } }

        /// <summary>
        /// The page size that should be used when initializing the storage manager
        /// </summary>
        protected virtual ushort Constructor_PageSize { get { return 256; } }

        /// <summary>
        /// The maximum number of pages to hold in memory.  Reduce this to save memory at the cost of performance.  Default is 8.
        /// </summary>
        protected virtual ushort Constructor_MaxInMemoryPage { get { return 8; } }

        /// <summary>
        /// Reads the three sizes through the virtual properties, so a subclass changes them by
        /// overriding those properties rather than this method. As they are ushort, each value must
        /// lie between 0 and 65535.
        /// </summary>
        protected override void CreateStorageObject(IDSBasicStream stream, bool readOnly) {
            // The last two arguments, 256 and 16, are fixed here and not taken from any property.
            // A subclass that needs other values must override this method.
            Storage = new StorageKernel(stream, readOnly,
                Constructor_BlockSize, Constructor_PageSize, Constructor_MaxInMemoryPage,
                256, 16);
        }
    }
}
