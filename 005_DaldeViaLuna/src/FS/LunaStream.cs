/*
 * Abstract Stream over one Luna element whose bytes live in the file system's node manager.
 * Subclasses supply the file system, the element id and the stream type. Reads, writes, length,
 * copies and the compression attribute go to the manager's Node_SequentialChilds calls when
 * StreamType is SequentialChild, and to the Node_Data or Node_ attribute calls for any other type.
 * The only state held here is the position, which each transfer advances. An element id of 0 means
 * closed.
 */
using System;
using System.IO;
using DaldeVia.Luna.Commons;
using DaldeVia.Luna.Interfaces.Streams;
using DaldeVia.Luna.StorageApis;

namespace DaldeVia.Luna.FS
{
    /// <summary>
    /// Flux sur les données d'un élément Luna : les données d'un noeud (Node, FixedSizeExtended) ou
    /// un noeud séquentiel SequentialChild, lus et écrits par le gestionnaire de noeuds.
    /// </summary>
    public abstract class LunaStream : Stream, IDSStream
    {
        public abstract ILunaFS FS { get; }

        public abstract ulong LunaElement { get; }

        public abstract LunaStreamType StreamType { get; }

        /// <summary>
        /// Cache de chaîne transmis au gestionnaire de noeuds, null si aucun
        /// </summary>
        public virtual NodeChainCacheItem Cache
        {
            // Passed to every data call; LunaSequentialChild overrides it with the chain cache it
            // fetched for its node.
            get { return null; }
        }

        protected virtual IStorageNodesManager NodesManager
        {
            // Read through FS on each call rather than kept in a field.
            get { return FS.Nodes; }
        }

        public virtual bool Closed
        {
            // Base rule only; LunaSequentialChild also counts itself closed when its parent is
            // gone or its file system is closed.
            get { return LunaElement == 0; }
        }

        /// <summary>
        /// Kept per instance and not in the element, so two streams on the same element move
        /// independently.
        /// </summary>
        private long position = 0;

        public override bool CanRead
        {
            get { return !Closed; }
        }

        public override bool CanSeek
        {
            get { return !Closed; }
        }

        public override bool CanWrite
        {
            // False when closed or when the file system is read-only.
            get { return !Closed && !ReadOnly; }
        }

        public virtual bool ReadOnly
        {
            get { return FS.ReadOnly; }
        }

        /// <summary>
        /// Does nothing, because writes already went to the node manager.
        /// </summary>
        public override void Flush()
        {
        }

        public override long Length
        {
            get
            {
                if (StreamType != LunaStreamType.SequentialChild)
                    return (long)NodesManager.Node_Data_GetLength(LunaElement);
                return (long)NodesManager.Node_SequentialChilds_GetLength(LunaElement);
            }
        }

        public override void SetLength(long value)
        {
            // Rejected before the cast to ulong, where a negative value would wrap to a huge
            // length.
            if (value < 0) throw new ArgumentOutOfRangeException("value");
            if (StreamType != LunaStreamType.SequentialChild)
                NodesManager.Node_Data_SetLength(LunaElement, (ulong)value, Cache);
            else
                NodesManager.Node_SequentialChilds_SetLength(LunaElement, (ulong)value, Cache);
            // Shrinking pulls the position back: at 500, SetLength(200) leaves it at 200; growing
            // leaves it unchanged.
            if (position > value) position = value;
        }

        public override long Position
        {
            get { return position; }
            set
            {
                // Only negatives are refused; a position beyond Length is allowed and makes Eof
                // true.
                if (value < 0) throw new ArgumentOutOfRangeException("value");
                position = value;
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            switch (origin)
            {
                case SeekOrigin.Begin: Position = offset; break;
                case SeekOrigin.Current: Position += offset; break;
                // Any origin other than Begin or Current counts from the end: with Length 100,
                // Seek(-10, End) gives 90, and a result below 0 throws in the Position setter
                // without moving.
                default: Position = Length + offset; break;
            }
            return Position;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read;
            if (StreamType != LunaStreamType.SequentialChild)
                read = NodesManager.Node_Data_Read(LunaElement, buffer, offset, count, (ulong)position, Cache);
            else
                read = NodesManager.Node_SequentialChilds_Read(LunaElement, buffer, offset, count, (ulong)position, Cache);
            // Advances by what the manager reports, so a short read near the end stops exactly at
            // the end.
            position += read;
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // A zero or negative count returns before any manager call; otherwise the position
            // advances by the full count.
            if (count <= 0) return;
            if (StreamType != LunaStreamType.SequentialChild)
                NodesManager.Node_Data_Write(LunaElement, buffer, offset, count, (ulong)position, Cache);
            else
                NodesManager.Node_SequentialChilds_Write(LunaElement, buffer, offset, count, (ulong)position, Cache);
            position += count;
        }

        /// <summary>
        /// 0 à la fin ou au-delà
        /// </summary>
        public virtual long Readable
        {
            // With Length 100, Position 30 gives 70; Position 120 gives 0 rather than -20.
            get { return Eof ? 0 : Length - Position; }
        }

        public virtual bool Eof
        {
            get { return Position >= Length; }
        }

        /// <summary>
        /// Copie count octets depuis la position courante vers la position courante de target.
        /// </summary>
        public virtual long CopyTo(IDSBasicStream target, long count)
        {
            // Clamped to what remains: Readable 70 with count 100 copies 70 and returns 70.
            count = Math.Min(count, Readable);
            if (StreamType != LunaStreamType.SequentialChild)
                NodesManager.Node_Data_WriteTo(LunaElement, target, (ulong)position, count);
            else
                NodesManager.Node_SequentialChilds_WriteTo(LunaElement, target, (ulong)position, count);
            // Math.Max keeps a negative count from moving the position back.
            position += Math.Max(0, count);
            return count;
        }

        /// <summary>
        /// Copie count octets de source à la position courante de ce flux.
        /// </summary>
        public virtual void CopyFrom(IDSBasicStream source, long count)
        {
            // Not clamped to what source holds; the position advances by the requested count.
            if (count <= 0) return;
            if (StreamType != LunaStreamType.SequentialChild)
                NodesManager.Node_Data_ReadFrom(LunaElement, source, (ulong)position, count);
            else
                NodesManager.Node_SequentialChilds_ReadFrom(LunaElement, source, (ulong)position, count);
            position += count;
        }

        public virtual bool SupportEncryption
        {
            get { return false; }
        }

        public virtual bool SupportCompression
        {
            get { return false; }
        }

        /// <summary>
        /// Méthode de compression informative, portée par les attributs de l'élément
        /// </summary>
        public virtual byte CompressionMethod
        {
            // Only an attribute byte stored with the element; nothing in this class compresses
            // data by it.
            get
            {
                if (StreamType != LunaStreamType.SequentialChild)
                    return NodesManager.Node_Get_Attribute(LunaElement, Node_AttributeItem.Node_InformativeCompressionMethod);
                return NodesManager.Node_SequentialChilds_GetAttribute(LunaElement, SequentialChildAttribute.InformativeCompressionMethod);
            }
            set
            {
                if (StreamType != LunaStreamType.SequentialChild)
                    NodesManager.Node_Set_Attribute(LunaElement, Node_AttributeItem.Node_InformativeCompressionMethod, value);
                else
                    NodesManager.Node_SequentialChilds_SetAttribute(LunaElement, SequentialChildAttribute.InformativeCompressionMethod, value);
            }
        }

        public virtual string Password
        {
            // Always empty; setting it throws, in line with SupportEncryption being false.
            get { return ""; }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Les écritures vont directement au gestionnaire de noeuds ; le commit appartient au
        /// système de fichier.
        /// </summary>
        public virtual void Commit()
        {
            Flush();
        }

        public virtual bool Changed
        {
            // Reports the whole file system's change state, not this stream's alone.
            get { return FS.Changed; }
        }
    }
}
