/*
 * Represents one tree node stored in a block chain owned by an ExtensoChainManager. LoadBlock
 * binds the node to a manager and block id, after which Load clears the in-memory lists and parses
 * tagged records from the chain until an EOF tag. Commit writes the same records back in a fixed
 * order: blob, alternative child, children, sequential children, sequential nodes, then EOF. Each
 * record is a type byte followed by its payload, moved one field at a time through the Block_
 * helpers, which advance a shared position. GetChild finds children by name and can add new ones
 * in memory; they reach storage at the next commit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using DaldeVia.Luna.BaseTypes;
using DaldeVia.Luna.Helpers;

namespace DaldeVia.Luna.Extenso.MemoryLayer
{
    public class Node
    {
        /// <summary>
        /// Shared pool of scratch buffers sized to the storage block size; the Block_ helpers use
        /// only the first eight bytes of a pooled buffer.
        /// </summary>
        public static ObjectPoolManager<byte[]> NodeBufferPool { get; protected set; }
        static Node()
        {
            NodeBufferPool = new ObjectPoolManager<byte[]>(16, 128, () => 
                new byte[(int)DaldeVia.Luna.StorageApis.StorageKernel.BlockSize]);
        }


        public Node()
        {
            Childs = new List<NodeRef>();
            SequentialChilds = new List<ulong>();
            SequentialNodes = new List<NodeRef>();
        }

        /// <summary>
        /// Tag byte written before each record; the numeric values are part of the stored format,
        /// so renumbering them would make existing blocks unreadable.
        /// </summary>
        public enum OnDiskType : byte
        {
            Item_EOF = 0,
            Item_Alternative = 1,
            Item_Child = 2,
            Item_SequentialNode = 3,
            Item_SequentialChild = 4,
            Item_Blob = 5,
        }




        /// <summary>
        /// Resets all in-memory content; Load calls it first so that records are not appended to
        /// stale lists.
        /// </summary>
        public virtual void Unload()
        {
            Childs.Clear();
            SequentialChilds.Clear();
            SequentialNodes.Clear();
            AlternativeChild = null;
            Blob = 0;
        }

        /// <summary>
        /// ChainManager and BlockId must be set before Load runs, because every Block_ helper reads
        /// them.
        /// </summary>
        public virtual void LoadBlock(ExtensoChainManager chainManager, ulong blockId)
        {
            ChainManager = chainManager;
            BlockId = blockId;
            Load();
        }

        public virtual void CommitBlock()
        {
            Commit();
        }

        protected virtual void Commit()
        {
            ChainManager.Chain_AdjustCount(BlockId, 1);
            ulong actual_position = 0;
            using(ObjectPoolManager<byte[]>.ObjectPoolItem buffer_container = NodeBufferPool.ObtainItem())
            {
                byte[] buffer = buffer_container.Value;

                // The blob record is always written, even when its value is zero.
                Block_WriteUInt64(buffer, Blob, ref actual_position, OnDiskType.Item_Blob);
                // The alternative record is always written too, as the id ulong.MaxValue when the
                // reference is null.
                Block_WriteNodeRef(buffer, AlternativeChild, ref actual_position, OnDiskType.Item_Alternative);

                for (int i = 0; i < Childs.Count; ++i)
                {
                    Block_WriteNodeRef(buffer, Childs[i], ref actual_position, OnDiskType.Item_Child);
                }

                for (int i = 0; i < SequentialChilds.Count; ++i)
                {
                    Block_WriteUInt64(buffer, SequentialChilds[i], ref actual_position, OnDiskType.Item_SequentialChild);
                }

                for (int i = 0; i < SequentialNodes.Count; ++i)
                {
                    Block_WriteNodeRef(buffer, SequentialNodes[i], ref actual_position, OnDiskType.Item_SequentialNode);
                }
                // Terminating record: the EOF tag followed by eight zero bytes.
                Block_WriteUInt64(buffer, 0, ref actual_position, OnDiskType.Item_EOF);
                
            }
        }

        protected virtual void Load()
        {
            Unload();

            ulong actual_position = 0;
            using (ObjectPoolManager<byte[]>.ObjectPoolItem buffer_container = NodeBufferPool.ObtainItem())
            {
                byte[] buffer = buffer_container.Value;

                // Probes for at least one byte; an empty chain yields -1 and leaves the node in
                // the empty state set by Unload.
                if (Block_ReadByte(buffer, ref actual_position) >= 0)
                {
                    // Rewinds so the probed byte is parsed again as the first tag.
                    actual_position = 0;

                    // Any non-EOF start value enters the loop, and the first tag read replaces it.
                    OnDiskType type = OnDiskType.Item_Child;
                    while (type != OnDiskType.Item_EOF)
                    {
                        type = Block_ReadDiskType(buffer, ref actual_position);

                        switch (type)
                        {
                            case OnDiskType.Item_EOF:
                                break;
                            case OnDiskType.Item_Alternative:
                                // Only a non-null earlier alternative triggers this, since a null
                                // record leaves the property null.
                                if (AlternativeChild != null) throw new InvalidDataException("AlternativeChild est définit plus d'une fois");
                                AlternativeChild = Block_ReadNodeRef(buffer, ref actual_position);
                                break;
                            case OnDiskType.Item_Blob:
                                // Likewise, a zero blob followed by another blob record is
                                // accepted.
                                if (Blob != 0) throw new InvalidDataException("Blob est définit plus d'une fois");
                                Blob = Block_ReadUInt64(buffer, ref actual_position);
                                break;
                            case OnDiskType.Item_Child:
                                Childs.Add(Block_ReadNodeRef(buffer, ref actual_position));
                                break;
                            case OnDiskType.Item_SequentialChild:
                                SequentialChilds.Add(Block_ReadUInt64(buffer, ref actual_position));
                                break;
                            case OnDiskType.Item_SequentialNode:
                                SequentialNodes.Add(Block_ReadNodeRef(buffer, ref actual_position));
                                break;
                            default:
                                // An unknown tag stops parsing, because its payload length cannot
                                // be known.
                                throw new NotSupportedException(type.ToString());
                        }
                    }
                }
            }
        }

        protected virtual ulong Block_ReadUInt64([In][Out]byte[] buffer, ref ulong actual_start)
        {
            // Clearing first means a short read leaves zeros in the missing bytes; the position
            // advances only by the bytes actually read.
            Array.Clear(buffer, 0, 8);
            actual_start += (ulong)ChainManager.Chain_Read(BlockId, buffer, 0, 8, actual_start);
            return BitConvertionHelper.ReadUInt64(buffer, 0);
        }
        protected virtual NodeRef Block_ReadNodeRef([In][Out]byte[] buffer, ref ulong actual_start)
        {
            ulong id = Block_ReadUInt64(buffer, ref actual_start);
            // ulong.MaxValue is the null marker written by Block_WriteNodeRef, and no type byte or
            // name follows it.
            if (id == ulong.MaxValue) return null;
            // Payload order must match Block_WriteNodeRef: the eight-byte id, one type byte, then
            // the name string.
            return new NodeRef()
            {
                TargetId = id,
                Type = (NodeType)(byte)Block_ReadByte(buffer, ref actual_start),
                RefName = ChainManager.Utils_Chain_ReadString(BlockId, ref actual_start)
            };
        }
        protected virtual OnDiskType Block_ReadDiskType([In][Out]byte[] buffer, ref ulong actual_start)
        {
            return (OnDiskType)Block_ReadByte(buffer, ref actual_start);
        }
        protected virtual int Block_ReadByte([In][Out]byte[] buffer, ref ulong actual_start)
        {
            // At the end of the chain it returns -1 instead of a byte and leaves the position
            // unchanged; Load relies on this to detect an empty chain.
            if (ChainManager.Chain_Read(BlockId, buffer, 0, 1, actual_start) != 1) return -1;
            actual_start++;
            return buffer[0];
        }
        protected virtual void Block_WriteDiskType([In][Out]byte[] buffer, OnDiskType onDiskType, ref ulong actual_start)
        {
            Block_WriteByte(buffer, (byte)onDiskType, ref actual_start);
        }
        protected virtual void Block_WriteByte([In][Out]byte[] buffer, byte value, ref ulong actual_start)
        {
            buffer[0] = value;
            ChainManager.Chain_Write(BlockId, buffer, 0, 1, actual_start);
            actual_start++;
        }

        protected virtual void Block_WriteNodeRef([In][Out]byte[] buffer, NodeRef value, ref ulong actual_start, OnDiskType onDiskType)
        {
            Block_WriteDiskType(buffer, onDiskType, ref actual_start);
            if (value == null) 
            {
                Block_WriteUInt64(buffer, ulong.MaxValue, ref actual_start);
            }
            else
            {
                Block_WriteUInt64(buffer, value.TargetId, ref actual_start);
                Block_WriteByte(buffer, (byte)value.Type, ref actual_start);
                ChainManager.Utils_Chain_WriteString(BlockId, ref actual_start, value.RefName, false);
            }
        }

        /// <summary>
        /// Tagged variant used for records; the overload below writes just the eight-byte value.
        /// </summary>
        protected virtual void Block_WriteUInt64([In][Out]byte[] buffer, ulong value, ref ulong actual_start, OnDiskType onDiskType)
        {
            Block_WriteDiskType(buffer, onDiskType, ref actual_start);
            Block_WriteUInt64(buffer, value, ref actual_start);
        }

        protected virtual void Block_WriteUInt64([In][Out]byte[] buffer, ulong value, ref ulong actual_start)
        {
            BitConvertionHelper.WriteUInt64(buffer, 0, value);
            // The position advances by the count Chain_Write reports, not by a fixed eight.
            actual_start += (ulong)ChainManager.Chain_Write(BlockId, buffer, 0, 8, actual_start);
        }

        public virtual ExtensoChainManager ChainManager { get; protected set; }

        public virtual ulong BlockId { get; protected set; }


        public virtual List<NodeRef> Childs { get; protected set; }
        public virtual List<NodeRef> SequentialNodes { get; protected set; }
        public virtual List<ulong> SequentialChilds { get; protected set; }

        public virtual NodeRef AlternativeChild { get; set; }
        public virtual ulong Blob { get; set; }

        /// <summary>
        /// Case-insensitive ordinal match; the first matching child wins, and children with a null
        /// name are skipped.
        /// </summary>
        public virtual bool TryGetChild(string childName, out NodeRef result)
        {
            foreach (NodeRef item in Childs)
            {
                if (item.RefName != null)
                {
                    if (item.RefName.Equals(childName, StringComparison.OrdinalIgnoreCase))
                    {
                        result = item;
                        return true;
                    }
                }
            }
            result = null;
            return false;
        }
        
        public virtual NodeRef GetChild(string childName)
        {
            // Creation is allowed only when the kernel is writable.
            return GetChild(childName, !ChainManager.Kernel.ReadOnly);
        }
        public virtual NodeRef GetChild(string childName, bool canCreate)
        {
            NodeRef node;
            if (!TryGetChild(childName, out node))
            {
                if (!canCreate) throw new KeyNotFoundException(string.Format("Clef introuvable : {0}", childName));

                NodeRef newNode = new NodeRef();
                newNode.RefName = childName;
                // The new child gets its own one-block chain, allocated in the page that holds
                // this node's block.
                newNode.TargetId = ChainManager.Chain_Alloc(ChainManager.Kernel.Page_GetPageForBlock(this.BlockId), 1);
                newNode.Type = NodeType.NormalNode;

                // The child is added in memory only; CommitBlock must run to persist the new
                // reference.
                Childs.Add(newNode);
                return newNode;
            }
            else return node;
        }
    }
}
