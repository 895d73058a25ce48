/*
 * Lets an ICommonFS that lives inside a CommonFSStream container be used as one file system.
 * Nearly every member forwards straight to the inner system. Copies and moves of the storage also
 * carry the container header. StorageCopy writes the header and its reserved area to the target,
 * then appends the inner storage, and returns the combined byte count; the Commit overloads that
 * take a file name or a stream both go through it. MoveStorageFile builds a container stream on
 * the destination and lets the inner system move into it before the held stream is swapped.
 */
using System;
using System.IO;
using System.Text;
using DaldeVia.Luna.BaseTypes;
using DaldeVia.Luna.FS;
using DaldeVia.Luna.Interfaces.Streams;
using DaldeVia.Luna.StorageApis;

namespace DaldeVia.Luna.CommonFS
{
    /// <summary>
    /// Système de fichier porté par un conteneur commun : les appels vont au système interne,
    /// les copies et déplacements du stockage emportent l'en-tête du conteneur.
    /// </summary>
    public class CommonFSStreamEmbedded : ICommonFS
    {
        /// <summary>
        /// Replaced by MoveStorageFile after a successful move; read through the Stream property.
        /// </summary>
        private CommonFSStream stream;
        private ICommonFS inner;

        public CommonFSStreamEmbedded(CommonFSStream stream, ICommonFS inner)
        {
            // Nulls are refused here so that no forwarding member has to check for them later.
            if (stream == null) throw new ArgumentNullException("stream");
            if (inner == null) throw new ArgumentNullException("inner");
            this.stream = stream;
            this.inner = inner;
        }

        public virtual CommonFSStream Stream
        {
            get { return stream; }
        }

        public virtual ICommonFS InnerFS
        {
            get { return inner; }
        }

        /// <summary>
        /// Le nouveau flux reçoit l'en-tête, puis le système interne y déplace son stockage.
        /// </summary>
        public virtual void MoveStorageFile(IDSBasicStream newStream)
        {
            // The new container stream over newStream takes the header of the current one
            // (stream.Head).
            CommonFSStream moved = new CommonFSStream(newStream, stream.Head, true);
            // The header is flushed before the inner system moves in. The held stream is swapped
            // only after inner.MoveStorageFile returns, so a move that throws leaves this object
            // on the old stream.
            moved.FlushHeader();
            inner.MoveStorageFile(moved);
            stream = moved;
        }

        /// <summary>
        /// Ecrit l'en-tête et sa zone réservée, puis le stockage interne à sa suite.
        /// </summary>
        public virtual long StorageCopy(IDSBasicStream target)
        {
            // The start is captured so the result counts only the bytes written by this call: if
            // target starts at 100 and the header ends at 140, the result is 40 plus what
            // inner.StorageCopy returns.
            long begin = target.Position;
            stream.WriteHeader(target, true);
            return target.Position - begin + inner.StorageCopy(target);
        }

        public virtual Encoding StandardTextEncoding
        {
            get { return inner.StandardTextEncoding; }
            set { inner.StandardTextEncoding = value; }
        }

        public virtual void Chain_CheckInvalidBlock(ulong id)
        {
            inner.Chain_CheckInvalidBlock(id);
        }

        public virtual IStorageNodesManager Nodes
        {
            get { return inner.Nodes; }
        }

        public virtual bool Changed
        {
            // inner must also be an ILunaFS, or this cast throws InvalidCastException; Commit()
            // relies on the same cast.
            get { return ((ILunaFS)inner).Changed; }
        }

        public virtual void Close()
        {
            inner.Close();
        }

        public virtual void Close(bool flush)
        {
            inner.Close(flush);
        }

        public virtual bool Closed
        {
            get { return inner.Closed; }
        }

        public virtual bool CloseStreamOnClose
        {
            get { return inner.CloseStreamOnClose; }
            set { inner.CloseStreamOnClose = value; }
        }

        public virtual void Commit(string fileName)
        {
            // FileMode.Create truncates an existing file, so the file ends up holding exactly the
            // header followed by the inner storage.
            using (FileStream fs = new FileStream(fileName, FileMode.Create))
            {
                StorageCopy(new CLRStreamWrapper(fs, false, true));
                fs.Flush();
            }
        }

        public virtual void Commit()
        {
            ((ILunaFS)inner).Commit();
        }

        public virtual long Commit(IDSStream targetStream)
        {
            // Same result as StorageCopy: header bytes plus inner storage bytes.
            return StorageCopy(targetStream);
        }

        public virtual ulong CompactId
        {
            get { return inner.CompactId; }
            set { inner.CompactId = value; }
        }

        public virtual void DeleteLunaNode(ulong node)
        {
            inner.DeleteLunaNode(node);
        }

        public virtual void FlushDisk()
        {
            inner.FlushDisk();
        }

        public virtual bool IsRunningNode(ulong node)
        {
            return inner.IsRunningNode(node);
        }

        public virtual ILunaNode LoadLunaNode(ulong node)
        {
            return inner.LoadLunaNode(node);
        }

        public virtual ILunaNode LoadLunaNode(ulong node, bool createIfNotFound)
        {
            return inner.LoadLunaNode(node, createIfNotFound);
        }

        public virtual bool ReadOnly
        {
            get { return inner.ReadOnly; }
        }

        public virtual ILunaNode Root
        {
            get { return inner.Root; }
        }

        public virtual void UnLoadLunaNode(ulong node)
        {
            inner.UnLoadLunaNode(node);
        }

        public virtual void UnLoadLunaNode(ILunaNode node)
        {
            inner.UnLoadLunaNode(node);
        }

        public virtual ulong PageCount
        {
            get { return inner.PageCount; }
        }

        public virtual ulong CacheFileSize
        {
            get { return inner.CacheFileSize; }
        }

        public virtual void Dispose()
        {
            // Disposing is the same as Close(), which closes only the inner system; nothing here
            // closes the held CommonFSStream directly.
            Close();
        }
    }
}
