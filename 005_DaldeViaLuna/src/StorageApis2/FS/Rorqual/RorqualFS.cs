/*
 * Layers two file systems: a StorageMoonFS holds the content in a storage file or stream, and a
 * MoonFS runs on a stream embedded in that storage's internal bitmap blocks. Each constructor
 * opens the content storage first, then LoadEmbeddedFS reads or creates an 8-byte pointer under
 * "FS/Embedded" that gives the embedded stream's starting block. Node operations go to the
 * embedded system, and each node it returns is wrapped in a RorqualNode that is cached on the
 * MoonNode. Flush, commit and copy operations pass the content-storage action as a callback to
 * EmbeddedFS.FlushDisk, and most members take the shared sync lock.
 */
using System;
using System.Text;
using DaldeVia.Luna.FS;
using DaldeVia.Luna.CommonFS;
using DaldeVia.Luna.Commons;
using DaldeVia.Luna.Helpers;
using DaldeVia.Luna.Interfaces.DbObjects;
using DaldeVia.Luna.Interfaces.Streams;
using DaldeVia.Luna.StorageApis;
using DaldeVia.Luna.StorageApis2.Driver;

namespace DaldeVia.Luna.StorageApis2.FS.Rorqual
{
    public class RorqualFS : MarshalByRefObject, ICommonFS, ILunaFS, IDSCommitableObject, IDSObject, IDisposable
    {
        /// <summary>
        /// Shared monitor for the members below; nested locking, as when Commit(IDSStream) calls
        /// FlushDisk, works because Monitor locks are reentrant.
        /// </summary>
        protected object sync = new object();
        public virtual StorageMoonFS ContentFS { get; protected set; }
        public virtual MoonFS EmbeddedFS { get; protected set; }
        /// <summary>
        /// Set in LoadEmbeddedFS; it wraps the embedded system's previous external-data handler
        /// together with the content storage.
        /// </summary>
        public virtual ProxyDataResolver ProxyResolver { get; protected set; }

        public RorqualFS(string fileName) : this(fileName, false)
        {
        }

        public RorqualFS(string fileName, bool createIfNotExists)
            : this(fileName, createIfNotExists, false, false)
        {
        }

        public RorqualFS(string fileName, bool createIfNotExists, bool readOnly, bool forceCreate)
        {
            // ContentFS must be assigned before LoadEmbeddedFS runs, because LoadEmbeddedFS reads
            // ContentFS.Root and its internal bitmap.
            this.ContentFS = new StorageMoonFS(fileName, createIfNotExists, readOnly, forceCreate);
            this.LoadEmbeddedFS();
        }

        /// <summary>
        /// The read-only flag comes from the stream, so a stream that cannot be written opens
        /// read-only.
        /// </summary>
        public RorqualFS(IDSBasicStream stream)
            : this(stream, !stream.CanWrite)
        {
        }

        /// <summary>
        /// The stream is closed on Close by default.
        /// </summary>
        public RorqualFS(IDSBasicStream stream, bool readOnly)
            : this(stream, readOnly, true)
        {
        }

        public RorqualFS(IDSBasicStream stream, bool readOnly, bool closeStreamOnClose)
        {
            this.ContentFS = new StorageMoonFS(stream, readOnly, closeStreamOnClose);
            this.LoadEmbeddedFS();
        }



        /// <summary>
        /// The "FS/Embedded" node holds the 8-byte number of the embedded stream's starting block,
        /// so the embedded system can be found again when the storage is reopened.
        /// </summary>
        protected virtual void LoadEmbeddedFS()
        {
            var root = ContentFS.Root;
            var embedded_driver = root.Child("FS/Embedded", true);
            var buffer = new byte[8];
            
            IDSBasicStream embedded_instream;

            embedded_driver.Position = 0;

            ulong node;

            int read = embedded_driver.Read(buffer, 0, 8);
            // A read shorter than 8 bytes means no pointer has been stored yet, as in a new
            // storage, so a fresh embedded stream is allocated and its block number is written
            // back.
            if (read != 8)
            {
                embedded_instream = CreateEmbeddedStream(out node);

                BitConvertionHelper.WriteUInt64(buffer, 0, node);

                // The failed Read moved the position, so it is reset to write the pointer at
                // offset 0.
                embedded_driver.Position = 0;
                embedded_driver.Write(buffer, 0, buffer.Length);
            }
            else
            {
                node = BitConvertionHelper.ReadUInt64(buffer, 0);

                embedded_instream = OpenEmbeddedStream(node);
            }

            // The embedded system uses the same read-only setting as the content storage.
            EmbeddedFS = new MoonFS(embedded_instream, ContentFS.ReadOnly, false);

            // The order matters: the resolver must capture the handler before it is replaced,
            // otherwise it would receive itself as the inner handler.
            ProxyResolver = new ProxyDataResolver(ContentFS, EmbeddedFS.ExternalDataHandler);

            EmbeddedFS.ExternalDataHandler = ProxyResolver;
        }

        public virtual long LargeStreamLimit
        {
            // Four content blocks; for example, a block size of 4096 gives a limit of 16384.
            get { return ContentFS.Constructor_BlockSize * 4; }
        }

        public virtual Encoding StandardTextEncoding
        {
            get { lock (sync) return EmbeddedFS.StandardTextEncoding; }
            set { lock (sync) EmbeddedFS.StandardTextEncoding = value; }
        }

        public virtual void Chain_CheckInvalidBlock(ulong id)
        {
            EmbeddedFS.Chain_CheckInvalidBlock(id);
        }

        public virtual IStorageNodesManager Nodes { get { return EmbeddedFS.Nodes; } }

        public virtual bool Changed
        {
            // Reports true if either layer holds unsaved changes.
            get { lock (sync) return EmbeddedFS.Changed || ContentFS.Changed; }
        }

        public virtual void Close()
        {
            Close(false);
        }

        /// <summary>
        /// The embedded system closes before the content storage because its stream lives inside
        /// that storage. EmptyInternal then clears both references, so Closed reads true and later
        /// calls do nothing.
        /// </summary>
        public virtual void Close(bool flush)
        {
            lock (sync)
                if (!Closed)
                {
                    EmbeddedFS.Close(flush);
                    ContentFS.Close(flush);
                    EmptyInternal();
                }
        }

        /// <summary>
        /// The finalizer only drops the references; it does not close or flush either layer.
        /// </summary>
        ~RorqualFS()
        {
            EmptyInternal();
        }

        protected virtual void EmptyInternal()
        {
            EmbeddedFS = null;
            ContentFS = null;
        }

        public virtual bool Closed
        {
            // Returns true once either reference has been cleared or either layer has closed
            // itself.
            get { lock (sync) return EmbeddedFS == null || ContentFS == null || EmbeddedFS.Closed || ContentFS.Closed; }
        }

        public virtual bool CloseStreamOnClose
        {
            get { lock (sync) return ContentFS.CloseStreamOnClose; }
            set { lock (sync) ContentFS.CloseStreamOnClose = value; }
        }

        public virtual void Commit(string fileName)
        {
            // The content commit runs as the callback of the embedded flush, under the same lock.
            lock (sync) EmbeddedFS.FlushDisk(() => { ContentFS.Commit(fileName); });
        }

        public virtual void Commit()
        {
            lock (sync) EmbeddedFS.FlushDisk(() => { ContentFS.Commit(); });
        }

        public virtual long Commit(IDSStream targetStream)
        {
            lock (sync)
            {
                // Here the flush runs as a separate step first, and the stream commit then runs
                // outside any flush callback.
                FlushDisk();
                return ContentFS.Commit(targetStream);
            }
        }

        public virtual ulong CompactId
        {
            // Always 0, and the setter ignores assigned values.
            get { return 0; }
            set { }
        }

        public virtual void DeleteLunaNode(ulong node)
        {
            EmbeddedFS.DeleteLunaNode(node);
        }

        public virtual void FlushDisk()
        {
            lock (sync) EmbeddedFS.FlushDisk(() => { ContentFS.FlushDisk(); });
        }

        public virtual bool IsRunningNode(ulong node)
        {
            return EmbeddedFS.IsRunningNode(node);
        }

        public virtual ILunaNode LoadLunaNode(ulong node)
        {
            return LoadLunaNode(node, true);
        }

        public virtual ILunaNode LoadLunaNode(ulong node, bool createIfNotFound)
        {
            lock (sync)
            {
                var m_node = (MoonNode)EmbeddedFS.LoadLunaNode(node, createIfNotFound);
                return RorqualNodeFromMoonNode(m_node);
            }
        }

        /// <summary>
        /// Caches one wrapper per MoonNode under the "rorqual" key. The first call creates and
        /// stores a RorqualNode, and later calls return that same instance. A null node gives null.
        /// </summary>
        public virtual ILunaNode RorqualNodeFromMoonNode(MoonNode m_node)
        {
            if (m_node == null)
                return null;

            lock (sync)
            {
                object obj = null;
                if (m_node.InstanceProperties.TryGetValue("rorqual", out obj) && obj != null)
                {
                    return (ILunaNode)obj;
                }

                RorqualNode node = new RorqualNode(this, m_node);
                m_node.InstanceProperties["rorqual"] = node;
                return node;
            }
        }

        public virtual bool ReadOnly
        {
            get { lock (sync) return ContentFS.ReadOnly; }
        }

        public virtual ILunaNode Root
        {
            // This getter takes no lock itself; RorqualNodeFromMoonNode takes the lock while it
            // wraps the node.
            get { return RorqualNodeFromMoonNode((MoonNode)EmbeddedFS.Root); }
        }

        public virtual void UnLoadLunaNode(ulong node)
        {
            lock (sync) EmbeddedFS.UnLoadLunaNode(node);
        }

        public virtual void UnLoadLunaNode(ILunaNode node)
        {
            lock (sync) EmbeddedFS.UnLoadLunaNode(node);
        }

        public virtual ulong PageCount
        {
            get { lock (sync) return ContentFS.PageCount; }
        }

        public virtual ulong CacheFileSize
        {
            get { lock (sync) return ContentFS.CacheFileSize; }
        }

        public virtual void Dispose()
        {
            
            // Dispose calls Close without flushing.
            Close();
        }

        public virtual void MoveStorageFile(IDSBasicStream newStream)
        {
            lock (sync) EmbeddedFS.FlushDisk(() => { ContentFS.MoveStorageFile(newStream); });
        }

        public virtual long StorageCopy(IDSBasicStream target)
        {
            lock (sync)
            {
                long result = 0;
                // The lambda writes result when FlushDisk runs the callback, and the value is
                // returned after the call.
                EmbeddedFS.FlushDisk(() => { result = ContentFS.StorageCopy(target); });
                return result;
            }
        }

        public virtual ulong Stat_GetFileSize()
        {
            return CacheFileSize;
        }

        public virtual ulong Stat_GetInternalIndexSize()
        {
            return EmbeddedFS.CacheFileSize;
        }

        public virtual ulong Stat_GetInternalIndexFreeSpace()
        {
            // Free block count times block size; for example, 10 free blocks of 4096 bytes give
            // 40960.
            return EmbeddedFS.Stat_GetFreeBlocksCount() * EmbeddedFS.BlockSize;
        }

        public virtual ulong Stat_GetFreeSpace()
        {
            return ContentFS.Stat_GetFreeBlocksCount() * ContentFS.BlockSize;
        }

        public virtual ulong Stat_GetTotalFreeSpace()
        {
            // Adds the embedded system's free space to the content storage's free space.
            return Stat_GetInternalIndexFreeSpace() + Stat_GetFreeSpace();
        }

        public virtual IDSBasicStream CreateEmbeddedStream(out ulong node)
        {
            // A free block is taken from the content storage's internal bitmap and passed to
            // Bitmap_ClearBlock before the stream is opened on it; the caller receives that block
            // number as the pointer to store.
            node = ContentFS.InternalStorage.InternalBitmap.Bitmap_GetOrCreateFreeBlock(0);
            ContentFS.InternalStorage.InternalBitmap.Bitmap_ClearBlock(node);
            return OpenEmbeddedStream(node);
        }

        public virtual IDSBasicStream OpenEmbeddedStream(ulong node)
        {
            IDSBasicStream strm = new EmbeddedStream(ContentFS.InternalStorage.InternalBitmap, node);
            return strm;
        }

        public virtual void DeleteEmbeddedStream(ulong node)
        {
            // Opens a stream at the given starting block only so that its blocks can be freed.
            IDSBasicStream strm = OpenEmbeddedStream(node);
            DeleteEmbeddedStream(strm);
        }

        public virtual void DeleteEmbeddedStream(IDSBasicStream strm)
        {
            // A null stream is ignored.
            if (strm != null)
            {
                (strm as EmbeddedStream).Free();
            }
        }
    }
}
