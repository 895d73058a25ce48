/*
 * Keeps an ordered map from nonzero ulong keys to data block numbers as an AVL tree in which every
 * node occupies one block of a StorageKernel. A header block holds the format version, the root
 * node's block and the element count. The root and the count are cached in fields under a small
 * lock and written through to the header on every change. Insert, delete, search and in-order
 * traversal are all sequences of single-field reads and writes made through the DA_ helpers, which
 * address fixed offsets inside a node block. Public operations take avl_structure_lock first; node
 * blocks come from and return to the IExtensoAllocator, and the bitmap is used both to refuse
 * bitmap blocks and, while packing, to find lower free blocks for relocated nodes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

using DaldeVia.Luna.Commons;
using DaldeVia.Luna.Helpers;
using DaldeVia.Luna.StorageApis;

namespace DaldeVia.Luna.Extenso
{
    /// <summary>
    /// Implementation d'un arbre AVL avec stockage des noeuds dans un StorageKernel
    /// </summary>
    /// <remarks>
    /// Structure des données :
    /// Bloc d'entête :
    ///  + 0 (4) : VERSION
    ///  + 4 (8) : Noeud-Racine
    /// + 12 (8) : Nombre d'éléments
    /// </remarks>
    public class AVLTreeImplementation
    {
        /// <summary>
        /// Names the fixed 8-byte fields of a node block; DA_GetDataOffset maps each one to its
        /// byte offset (index times 8), so NodeId sits at 0 and Data_BlockId at 32, with the int
        /// balance factor following at 40 and a free ulong attribute in the last 8 bytes of the
        /// block.
        /// </summary>
        protected enum dataIndex
        {
            NodeId = 0,
            Parent_BlockId = 1,
            Left_BlockId = 2,
            Right_BlockId = 3,
            Data_BlockId = 4,
        }

        public virtual StorageBitmapManager Bitmap { get; protected set; }
        /// <summary>
        /// Kernel is always taken from the bitmap manager given to the constructor, so the bitmap
        /// and the node blocks refer to the same storage.
        /// </summary>
        public virtual StorageKernel Kernel { get; protected set; }
        public virtual IExtensoAllocator Allocator { get; protected set; }
        /// <summary>
        /// Block holding the tree header (version at 0, root block at 4, count at 12); set by
        /// InitializeHeader and used by every cached read and write-through of the root and count.
        /// </summary>
        public virtual ulong HeadBlock { get; protected set; }

        /// <summary>
        /// minisync guards both caches and minibuff, the 8-byte scratch array shared by the Count
        /// and RootNode_BlockId accessors; holding it across the cache test and the block read
        /// means two threads never use minibuff at the same time.
        /// </summary>
        private object minisync = new object();
        private byte[] minibuff = new byte[8];

        // En cache pour gagner du temps, modifiés seulement avec les locks
        private ulong? _count = null;   // ecriture : Count, Lecture : Count
        private ulong? _rootNode = null;// Ecriture : RootNode_BlockId, Lecture RootNode_BlockId

        /// <summary>
        /// Validates the arguments, creates the two block-sized scratch buffers and then formats or
        /// checks the header, so the tree is usable as soon as construction returns.
        /// </summary>
        public AVLTreeImplementation(StorageBitmapManager bitmap, ulong headBlock, IExtensoAllocator allocator)
        {
            // A head block of 0 is refused because 0 means "no block" everywhere in this class: an
            // empty root, a missing child, a key not found.
            if (headBlock == 0) throw new ArgumentNullException("rootBlock");
            if (bitmap == null) throw new ArgumentNullException("bitmap");
            if (allocator == null) throw new ArgumentNullException("allocator");
            // The header may not be placed in a block the bitmap manager uses for its own
            // allocation map.
            if (bitmap.Bitmap_IsBitmapBlock(headBlock)) throw new ArgumentException("headBlock est un bitmap");

            // Both buffers must exist before InitializeHeader runs, since it reads the header into
            // InternalBuffer.
            InternalBuffer = new byte[StorageKernel.BlockSize];
            DA_Buffer = new byte[StorageKernel.BlockSize];
            Allocator = allocator;
            Bitmap = bitmap;
            Kernel = Bitmap.Kernel;

            InitializeHeader(headBlock);
        }

        /// <summary>
        /// Nombre d'éléments dans l'arbre
        /// </summary>
        public virtual ulong Count
        {
            // Returns the cached count, loading the 8 bytes at header offset 12 the first time it
            // is read after the cache was cleared.
            get
            {
                ulong cnt;
                lock (minisync)
                {
                    if (!_count.HasValue)
                    { // Pas en cache
                        Kernel.Block_Low_Read(HeadBlock, minibuff, 0, 8, 12);
                        _count = BitConvertionHelper.ReadUInt64(minibuff, 0);
                    }
                    cnt = _count.Value;
                }
                return cnt;
            }
            // Write-through: the cache is updated and the value is written to header offset 12 at
            // once, so `Count += 1` costs one cached read and one block write; callers that change
            // it hold avl_structure_lock, so the read and the write are not interleaved with
            // another change.
            protected set
            {
                lock (minisync)
                {
                    _count = value;
                    BitConvertionHelper.WriteUInt64(minibuff, 0, value);
                    Kernel.Block_Low_Write(HeadBlock, minibuff, 0, 8, 12);
                }
            }
        }

        /// <summary>
        /// Block number of the root node, cached like Count but stored at header offset 4; 0 means
        /// the tree is empty, which AVL_InsertNode, AVL_SearchNode and the traversal code rely on.
        /// </summary>
        protected virtual ulong RootNode_BlockId
        {
            get
            {
                ulong node;
                lock (minisync)
                {
                    if (!_rootNode.HasValue)
                    { // Pas en cache
                        Kernel.Block_Low_Read(HeadBlock, minibuff, 0, 8, 4);
                        _rootNode = BitConvertionHelper.ReadUInt64(minibuff, 0);
                    }
                    node = _rootNode.Value;
                }
                return node;
            }
            set
            {
                // The check comes before the lock and the cache update, so on a read-only kernel
                // neither the cached root nor the header changes.
                if (Kernel.ReadOnly) throw new ReadOnlyException();
                lock (minisync)
                {
                    _rootNode = value;
                    BitConvertionHelper.WriteUInt64(minibuff, 0, value);
                    Kernel.Block_Low_Write(HeadBlock, minibuff, 0, 8, 4);
                }
            }
        }

        /// <summary>
        /// Format version written into the first 4 bytes of a newly formatted header; only 0
        /// (unformatted) and 1 are accepted when opening.
        /// </summary>
        public static int ActualVersion
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// Verifie et initialise un bloc d'entête
        /// </summary>
        public virtual void InitializeHeader(ulong headBlock)
        {
            int version;

            // The tree lock keeps every other operation out while the header is set up, and the
            // nested lock protects the shared InternalBuffer.
            lock (avl_structure_lock)
            {
                // Read header info
                HeadBlock = headBlock;

                lock (InternalBuffer)
                {
                    // Reads the start of the head block; only the 4-byte version at offset 0 is
                    // examined.
                    Kernel.Block_Low_Read(HeadBlock, InternalBuffer, 0, StorageKernel.PageSize, 0);

                    // Get infos
                    version = BitConvertionHelper.ReadInt32(InternalBuffer, 0);
                    switch (version)
                    {
                        // Version 0 is taken as an unformatted block: the buffer is zeroed and
                        // written back with the current version, then root and count are written
                        // as 0 through their properties so that the caches match the disk.
                        case 0: // Default
                            Array.Clear(InternalBuffer, 0, InternalBuffer.Length);
                            BitConvertionHelper.WriteInt32(InternalBuffer, 0, ActualVersion);
                            Kernel.Block_Low_Write(HeadBlock, InternalBuffer, 0, InternalBuffer.Length, 0);
                            RootNode_BlockId = 0;
                            Count = 0;
                            break;

                        case 1: // normal, sans allocation buffer
                            // An existing header: the caches are dropped so that the first access
                            // to root or count reloads them from this head block, which matters
                            // when InitializeHeader is called again for a different block.
                            _rootNode = null;
                            _count = null;
                            break;

                        // Any other version stops the open with NotSupportedVersionException;
                        // HeadBlock has already been set, and the caches are left as they were.
                        default: // Version non reconnue
                            throw new NotSupportedVersionException("Version non supportée : " + version);
                    }
                }
            }
        }

        #region Buffers
        /// <summary>
        /// Block-sized scratch used by InitializeHeader and the attribute accessors; each use locks
        /// the array itself.
        /// </summary>
        protected virtual byte[] InternalBuffer { get; private set; }
        /// <summary>
        /// Block-sized scratch for the DA_ node accessors, also locked on the array itself, so node
        /// field reads and writes are serialized per tree instance.
        /// </summary>
        protected virtual byte[] DA_Buffer { get; private set; }
        #endregion

        #region Acces aux Données

        /// <summary>
        /// Retourne l'offset array de l'index de donnée
        /// </summary>
        protected virtual uint DA_GetDataOffset(dataIndex index)
        {
            // The fields are consecutive 8-byte slots: NodeId 0, Parent 8, Left 16, Right 24, Data
            // 32; the balance factor at 40 lies outside this enum and is reached through
            // Data_BlockId's offset plus 8.
            switch (index)
            {
                case dataIndex.NodeId: return 0;
                case dataIndex.Parent_BlockId: return 8;
                case dataIndex.Left_BlockId: return 16;
                case dataIndex.Right_BlockId: return 24;
                case dataIndex.Data_BlockId: return 32;
                default: throw new NotSupportedException(index.ToString());
            }
        }

        /// <summary>
        /// Acces à une des donnees d'un noeud
        /// </summary>
        protected virtual ulong DA_GetData(ulong node, dataIndex index)
        {
            // Every node block number is checked against the bitmap before access, so a link that
            // points into a bitmap block raises ArgumentException instead of being read or
            // overwritten.
            if (Bitmap.Bitmap_IsBitmapBlock(node)) throw new ArgumentException("node est un bitmap");

            lock (DA_Buffer)
            {
                // The whole block is read even though only one 8-byte field is needed; the field
                // is then decoded at its offset within DA_Buffer.
                Kernel.Block_Low_Read(node, DA_Buffer, 0, StorageKernel.BlockSize, 0);
                return BitConvertionHelper.ReadUInt64(DA_Buffer, (int)DA_GetDataOffset(index));
            }
        }


        /// <summary>
        /// Definit une donnee d'un noeud
        /// </summary>
        protected virtual void DA_SetData(ulong node, dataIndex index, ulong value)
        {
            if (Bitmap.Bitmap_IsBitmapBlock(node)) throw new ArgumentException("node est un bitmap");

            lock (DA_Buffer)
            {
                // Unlike the getter, only the 8 bytes of the field are written, at the field's
                // offset in the node block, so the other fields of the block keep their stored
                // values.
                BitConvertionHelper.WriteUInt64(DA_Buffer, 0, value);
                Kernel.Block_Low_Write(node, DA_Buffer, 0, 8, DA_GetDataOffset(index));
            }
        }

        #endregion

        #region Optimisés
        /// <summary>
        /// Lit la valeur de balance dans le bloc de donnée
        /// </summary>
        protected virtual int DA_GetBalanceFactor(ulong node)
        {
            // The balance factor is a 4-byte int at offset 40; insertion lowers it for a new left
            // child and raises it for a right one, so it is right height minus left height, and -1
            // means the left side is one level taller.
            if (Bitmap.Bitmap_IsBitmapBlock(node)) throw new ArgumentException("node est un bitmap");

            lock (DA_Buffer)
            {
                // Only the 4 bytes of the factor are read, not the whole block.
                Kernel.Block_Low_Read(node, DA_Buffer, 0, 4, DA_GetDataOffset(dataIndex.Data_BlockId) + 8);
                return BitConvertionHelper.ReadInt32(DA_Buffer, 0);
            }
        }

        /// <summary>
        /// Define la balance dans le bloc de donnée
        /// </summary>
        protected virtual void DA_SetBalanceFactor(ulong node, int newFactor)
        {
            if (Bitmap.Bitmap_IsBitmapBlock(node)) throw new ArgumentException("node est un bitmap");

            lock (DA_Buffer)
            {
                BitConvertionHelper.WriteInt32(DA_Buffer, 0, newFactor);
                Kernel.Block_Low_Write(node, DA_Buffer, 0, 4, DA_GetDataOffset(dataIndex.Data_BlockId) + 8);
            }
        }

        /// <summary>
        /// Soustrais 1 au facteur d'equilibrage
        /// </summary>
        protected virtual void DA_DecreaseBalanceFactor(ulong node)
        {
            if (Bitmap.Bitmap_IsBitmapBlock(node)) throw new ArgumentException("node est un bitmap");

            // The lock on DA_Buffer is reentrant with the locks taken inside the get and set
            // calls, so the read, the change and the write happen with no other DA_ call using the
            // buffer in between.
            lock (DA_Buffer)
            {
                DA_SetBalanceFactor(node, DA_GetBalanceFactor(node) - 1);
            }
        }

        /// <summary>
        /// Ajoute 1 au facteur d'equilibrage
        /// </summary>
        protected virtual void DA_IncreaseBalanceFactor(ulong node)
        {
            if (Bitmap.Bitmap_IsBitmapBlock(node)) throw new ArgumentException("node est un bitmap");

            lock (DA_Buffer)
            {
                DA_SetBalanceFactor(node, DA_GetBalanceFactor(node) + 1);
            }
        }

        #endregion

        #region Acces Simplifies

        /// <summary>
        /// Thin wrappers over DA_GetData for the tree links; each returns a block number, or 0 for
        /// an empty link, except DA_GetId, which returns the key.
        /// </summary>
        protected virtual ulong DA_GetLeft(ulong node)
        {
            return DA_GetData(node, dataIndex.Left_BlockId);
        }

        protected virtual ulong DA_GetRight(ulong node)
        {
            return DA_GetData(node, dataIndex.Right_BlockId);
        }

        protected virtual ulong DA_GetParent(ulong node)
        {
            return DA_GetData(node, dataIndex.Parent_BlockId);
        }

        protected virtual ulong DA_GetId(ulong node)
        {
            return DA_GetData(node, dataIndex.NodeId);
        }


        /// <summary>
        /// Matching setters; each writes only its own field, so changing one link never disturbs
        /// the other fields of the block.
        /// </summary>
        protected virtual void DA_SetLeft(ulong node, ulong value)
        {
            DA_SetData(node, dataIndex.Left_BlockId, value);
        }

        protected virtual void DA_SetRight(ulong node, ulong value)
        {
            DA_SetData(node, dataIndex.Right_BlockId, value);
        }

        protected virtual void DA_SetParent(ulong node, ulong value)
        {
            DA_SetData(node, dataIndex.Parent_BlockId, value);
        }

        protected virtual void DA_SetId(ulong node, ulong value)
        {
            DA_SetData(node, dataIndex.NodeId, value);
        }
        /// <summary>
        /// Verrou de synchro pour les operations sur l'arbre
        /// </summary>
        protected object avl_structure_lock = new object();
        #endregion

        /// <summary>
        /// Allocates a node
        /// </summary>
        /// <param name="preferedNeighbour">prefered neighbour (for tree balance optimization)</param>
        /// <returns>blockId</returns>
        protected virtual ulong Allocator_AllocateNode(ulong preferedNeighbour)
        {
            // Procedure normale
            if (preferedNeighbour == 0)
            {
                // Without a neighbour the allocator gets 0 as its page hint.
                return Allocator.Allocator_AllocateBlock(0);
            }
            else
            {
                // The neighbour's page is passed as a hint so that a new child can be placed near
                // its parent; AVL_InsertNode passes the parent block here.
                return Allocator.Allocator_AllocateBlock(Kernel.Page_GetPageForBlock(preferedNeighbour));
            }
        }

        /// <summary>
        /// Deallocates a node
        /// </summary>
        /// <param name="node">noeud</param>
        protected virtual void Allocator_DeAllocateNode(ulong node)
        {
            // Returns the node block to the allocator; callers must read every link they still
            // need from the block before this call.
            Allocator.Allocator_FreeBlock(node);
        }


        /// <summary>
        /// Recherche un noeud dans l'AVL
        /// </summary>
        /// <returns>Block des donnees</returns>
        public virtual ulong AVL_SearchNode(ulong nodeId)
        {
            // Binary-search descent from the root that returns the block of the matching node, or
            // 0. Example: with key 5 at the root and 8 as its right child, searching 8 moves right
            // and returns that block, while searching 6 moves right, then left onto an empty link,
            // and ends.
            ulong node, lnodeid;

            lock (avl_structure_lock)
            {
                node = RootNode_BlockId;
                lnodeid = 0;
                // Rechercher l'emplacement
                while (node != 0)
                {
                    lnodeid = DA_GetData(node, dataIndex.NodeId);
                    // ulong.CompareTo yields -1, 0 or 1, so the default branch only guards against
                    // any other result.
                    switch (nodeId.CompareTo(lnodeid))
                    {
                        case -1:
                            node = DA_GetData(node, dataIndex.Left_BlockId);
                            break;

                        case 0:
                            return node;

                        case 1:
                            node = DA_GetData(node, dataIndex.Right_BlockId);
                            break;

                        default:
                            throw new InvalidOperationException("Impossible ! SearchNode");
                    }
                }
            }
            // Reached when the descent runs off a leaf or the tree is empty.
            return 0;
        }


        /// <summary>
        /// Supprime tous les noeuds et leurs données de l'arbre dans l'espace de stockage
        /// </summary>
        public virtual void AVL_Clear()
        {
            ulong firstNode, next;

            lock (avl_structure_lock)
            {
                // Suppression des blocks de données
                firstNode = AVL_GetFirstNodeBlockId();
                next = 0;
                // Frees every node block in key order, starting from the smallest; only node
                // blocks go back to the allocator here, and the blocks named by Data_BlockId are
                // not touched.
                while (firstNode != 0)
                {
                    // The successor is computed before the current block is freed, because the
                    // Right and Parent links used to find it are read from that block.
                    next = AVL_Traverse_Next_Block(firstNode);
                    Allocator_DeAllocateNode(firstNode);
                    firstNode = next;
                }

                // Root and count are reset through their properties, so both the header and the
                // caches show an empty tree.
                RootNode_BlockId = 0;
                Count = 0;
            }
        }

        /// <summary>
        /// Delete a node
        /// </summary>
        /// <param name="nodeId">ID du noeud</param>
        /// <returns>success</returns>
        public virtual bool AVL_DeleteNode(ulong nodeId)
        {
            // Zero is never stored as a key because insertion refuses it, so it is refused here as
            // well.
            if (nodeId == 0) { throw new ArgumentNullException("nodeId"); };

            ulong node;
            int compareCoef;
            ulong subNode, ChildTarget, currNode, temp;

            lock (avl_structure_lock)
            {
                // Rechercher l'emplacement
                node = RootNode_BlockId;
                // Same descent as AVL_SearchNode; once the key matches, the node is unlinked, its
                // ancestors are rebalanced and the method returns from inside the loop.
                while (node != 0)
                {
                    compareCoef = nodeId.CompareTo(DA_GetId(node));
                    if (compareCoef < 0)
                    {
                        node = DA_GetLeft(node);
                    }
                    else if (compareCoef > 0)
                    {
                        node = DA_GetRight(node);
                    }
                    else
                    {
                        // The removed block is remembered so that the finally block can free it
                        // after all its links have been read, even if a later step throws.
                        temp = node;
                        // Three shapes are handled: no right child (the left child moves up), a
                        // right child without a left child (the right child moves up), and
                        // otherwise the in-order successor, the leftmost node of the right
                        // subtree, takes the removed node's place.
                        try
                        {
                            // Search if node is a leaf
                            if (DA_GetRight(node) == 0)
                            {
                                // set left child parent to parent
                                if (DA_GetLeft(node) != 0)
                                {
                                    // The left child, if any, is reattached to the removed node's
                                    // parent before the parent's own link is changed.
                                    DA_SetParent(DA_GetLeft(node), DA_GetParent(node));
                                }

                                // node > root
                                if (DA_GetParent(node) == 0)
                                {
                                    // Removing a root that has no right child: its left child, or
                                    // 0, becomes the root, and there is no ancestor to rebalance.
                                    RootNode_BlockId = DA_GetLeft(node);
                                    goto deletingDone;
                                }

                                // When the removed node was a left child, control falls straight
                                // into balanceCurNode below, because the parent's left subtree is
                                // now one level shorter; the right-child branch jumps to
                                // balanceCurNodeL instead.
                                if (node == DA_GetLeft(DA_GetParent(node)))
                                {
                                    DA_SetLeft(DA_GetParent(node), DA_GetLeft(node));
                                    currNode = DA_GetParent(node);
                                }
                                else
                                {
                                    DA_SetRight(DA_GetParent(node), DA_GetLeft(node));
                                    currNode = DA_GetParent(node);
                                    goto balanceCurNodeL;
                                }
                            }
                            else
                            {
                                // if right child has no left child
                                if (DA_GetLeft(DA_GetRight(node)) == 0)
                                {
                                    // The right child takes the removed node's place: it adopts
                                    // the removed node's left subtree, its balance factor and its
                                    // parent.
                                    if (DA_GetLeft(node) != 0)
                                    {
                                        DA_SetParent(DA_GetLeft(node), DA_GetRight(node));
                                        DA_SetLeft(DA_GetRight(node), DA_GetLeft(node));
                                    }
                                    // The copied factor describes the removed node's old shape;
                                    // because the replacement's own right subtree is one level
                                    // shorter than the old right side, rebalancing starts at it
                                    // through balanceCurNodeL.
                                    DA_SetBalanceFactor(DA_GetRight(node), DA_GetBalanceFactor(node));
                                    DA_SetParent(DA_GetRight(node), DA_GetParent(node));

                                    if (DA_GetParent(node) == 0)
                                    {
                                        RootNode_BlockId = DA_GetRight(node);
                                    }
                                    else
                                    {

                                        if (node == DA_GetLeft(DA_GetParent(node)))
                                        {
                                            DA_SetLeft(DA_GetParent(node), DA_GetRight(node));
                                        }
                                        else
                                        {
                                            DA_SetRight(DA_GetParent(node), DA_GetRight(node));
                                        }
                                    }
                                    currNode = DA_GetRight(node);
                                    goto balanceCurNodeL;
                                }
                                // right child has a left child, traverse min node for replacement.
                                else
                                {
                                    // Walks to the leftmost node of the right subtree, which is
                                    // the successor and has no left child.
                                    subNode = DA_GetLeft(DA_GetRight(node));
                                    while (DA_GetLeft(subNode) != 0) subNode = DA_GetLeft(subNode);

                                    // The removed node's left subtree is moved under the
                                    // successor.
                                    if (DA_GetLeft(node) != 0)
                                    {
                                        DA_SetParent(DA_GetLeft(node), subNode);
                                        DA_SetLeft(subNode, DA_GetLeft(node));
                                    }

                                    // The successor is detached: its right subtree, possibly
                                    // empty, becomes the left child of the successor's old parent.
                                    DA_SetLeft(DA_GetParent(subNode), DA_GetRight(subNode));

                                    if (DA_GetRight(subNode) != 0)
                                    {
                                        DA_SetParent(DA_GetRight(subNode), DA_GetParent(subNode));
                                    }

                                    // The successor takes over the removed node's right subtree.
                                    DA_SetParent(DA_GetRight(node), subNode);
                                    DA_SetRight(subNode, DA_GetRight(node));

                                    // The successor's old parent is read here, before the
                                    // successor's parent link is overwritten just below; that
                                    // node's left side has shrunk, so control falls through into
                                    // balanceCurNode.
                                    currNode = DA_GetParent(subNode);

                                    // The successor inherits the removed node's balance factor and
                                    // parent, and the parent or the root is pointed at it.
                                    DA_SetBalanceFactor(subNode, DA_GetBalanceFactor(node));
                                    DA_SetParent(subNode, DA_GetParent(node));

                                    if (DA_GetParent(node) == 0)
                                    {
                                        RootNode_BlockId = subNode;
                                    }
                                    else
                                    {
                                        if (node == DA_GetLeft(DA_GetParent(node)))
                                        {
                                            DA_SetLeft(DA_GetParent(node), subNode);
                                        }
                                        else
                                        {
                                            DA_SetRight(DA_GetParent(node), subNode);
                                        }
                                    }
                                }
                            }

                        // Entered when currNode's left subtree has just become one level shorter,
                        // so its factor rises by one. Example: 0 becomes 1 and the subtree height
                        // is unchanged, so deletion stops; -1 becomes 0 and the subtree shrank, so
                        // the walk goes on upward through goNextChild; 1 becomes 2 and a rotation
                        // is needed.
                        balanceCurNode:
                            DA_IncreaseBalanceFactor(currNode);

                            if (DA_GetBalanceFactor(currNode) == 1)
                            {
                                goto deletingDone;
                            }
                            else if (DA_GetBalanceFactor(currNode) == 2)
                            {
                                // The right side is now two levels taller than the left, so the
                                // tree is rotated around the right child; that child's own factor
                                // chooses between a single and a double rotation.
                                subNode = DA_GetRight(currNode);
                                // A left-leaning right child needs a right-left double rotation:
                                // its left child ChildTarget is lifted into currNode's place, with
                                // subNode as its right child and currNode as its left.
                                if (DA_GetBalanceFactor(subNode) == -1)
                                {
                                    ChildTarget = DA_GetLeft(subNode);

                                    DA_SetParent(ChildTarget, DA_GetParent(currNode));
                                    if (DA_GetParent(currNode) == 0)
                                    {
                                        RootNode_BlockId = ChildTarget;
                                    }
                                    else
                                    {
                                        if (DA_GetLeft(DA_GetParent(currNode)) == currNode)
                                        {
                                            DA_SetLeft(DA_GetParent(currNode), ChildTarget);
                                        }
                                        else
                                        {
                                            DA_SetRight(DA_GetParent(currNode), ChildTarget);
                                        }
                                    }

                                    // ChildTarget's subtrees are shared between its new children:
                                    // its right subtree becomes subNode's left, its left subtree
                                    // becomes currNode's right, and the parent links of both moved
                                    // subtrees are repaired.
                                    DA_SetLeft(subNode, DA_GetRight(ChildTarget));
                                    if (DA_GetLeft(subNode) != 0)
                                    {
                                        DA_SetParent(DA_GetLeft(subNode), subNode);
                                    }
                                    DA_SetRight(currNode, DA_GetLeft(ChildTarget));
                                    if (DA_GetRight(currNode) != 0)
                                    {
                                        DA_SetParent(DA_GetRight(currNode), currNode);
                                    }
                                    DA_SetRight(ChildTarget, subNode);
                                    DA_SetLeft(ChildTarget, currNode);

                                    DA_SetParent(subNode, ChildTarget);
                                    DA_SetParent(currNode, ChildTarget);

                                    // The new factors follow from ChildTarget's old factor: 1
                                    // means its right side was taller, so currNode, which receives
                                    // the shorter left side, becomes -1 and subNode 0; 0 gives
                                    // both 0; -1 gives subNode 1 and currNode 0; the lifted node
                                    // always ends at 0.
                                    if (DA_GetBalanceFactor(ChildTarget) == 1)
                                    {
                                        DA_SetBalanceFactor(subNode, 0);
                                        DA_SetBalanceFactor(currNode, -1);
                                    }
                                    else if (DA_GetBalanceFactor(ChildTarget) == 0)
                                    {
                                        DA_SetBalanceFactor(subNode, 0);
                                        DA_SetBalanceFactor(currNode, 0);
                                    }
                                    else
                                    {
                                        DA_SetBalanceFactor(subNode, 1);
                                        DA_SetBalanceFactor(currNode, 0);
                                    }
                                    DA_SetBalanceFactor(ChildTarget, 0);
                                    // A double rotation always lowers the subtree's height, so the
                                    // walk goes on from the lifted node.
                                    currNode = ChildTarget;
                                }
                                else
                                {
                                    // Single left rotation: subNode replaces currNode under the
                                    // old parent or as the root, takes currNode as its left child,
                                    // and currNode adopts subNode's former left subtree as its
                                    // right.
                                    DA_SetParent(subNode, DA_GetParent(currNode));
                                    if (DA_GetParent(currNode) != 0)
                                    {
                                        if (DA_GetLeft(DA_GetParent(currNode)) == currNode)
                                        {
                                            DA_SetLeft(DA_GetParent(currNode), subNode);
                                        }
                                        else
                                        {
                                            DA_SetRight(DA_GetParent(currNode), subNode);
                                        }
                                    }
                                    else
                                    {
                                        RootNode_BlockId = subNode;
                                    }
                                    DA_SetRight(currNode, DA_GetLeft(subNode));
                                    if (DA_GetRight(currNode) != 0)
                                    {
                                        DA_SetParent(DA_GetRight(currNode), currNode);
                                    }
                                    DA_SetLeft(subNode, currNode);
                                    DA_SetParent(currNode, subNode);

                                    // If subNode was balanced, the rotated subtree keeps its
                                    // former height, so the factors become -1 and 1 and deletion
                                    // ends; otherwise both become 0, the height dropped, and the
                                    // walk continues from subNode.
                                    if (DA_GetBalanceFactor(subNode) == 0)
                                    {
                                        DA_SetBalanceFactor(subNode, -1);
                                        DA_SetBalanceFactor(currNode, 1);
                                        goto deletingDone;
                                    }
                                    else
                                    {
                                        DA_SetBalanceFactor(subNode, 0);
                                        DA_SetBalanceFactor(currNode, 0);
                                        currNode = subNode;
                                    }
                                }
                            }
                            // Reached when the factor became 0 or after a rotation that lowered
                            // the height; the change must be passed on to the parent.
                            goto goNextChild;

                        // Mirror of balanceCurNode for a right subtree that became one level
                        // shorter: the factor drops by one; -1 means the height is unchanged, -2
                        // needs a rotation, and 0 means the subtree shrank and the walk continues.
                        balanceCurNodeL:
                            DA_DecreaseBalanceFactor(currNode);
                            if (DA_GetBalanceFactor(currNode) == -1)
                            {
                                goto deletingDone;
                            }
                            else if (DA_GetBalanceFactor(currNode) == -2)
                            {
                                subNode = DA_GetLeft(currNode);
                                // A right-leaning left child needs a left-right double rotation:
                                // its right child is lifted, with subNode on its left and currNode
                                // on its right.
                                if (DA_GetBalanceFactor(subNode) == 1)
                                {
                                    ChildTarget = DA_GetRight(subNode);

                                    DA_SetParent(ChildTarget, DA_GetParent(currNode));
                                    if (DA_GetParent(currNode) == 0)
                                    {
                                        RootNode_BlockId = ChildTarget;
                                    }
                                    else
                                    {
                                        if (DA_GetLeft(DA_GetParent(currNode)) == currNode)
                                        {
                                            DA_SetLeft(DA_GetParent(currNode), ChildTarget);
                                        }
                                        else
                                        {
                                            DA_SetRight(DA_GetParent(currNode), ChildTarget);
                                        }
                                    }

                                    DA_SetRight(subNode, DA_GetLeft(ChildTarget));
                                    if (DA_GetRight(subNode) != 0)
                                    {
                                        DA_SetParent(DA_GetRight(subNode), subNode);
                                    }
                                    DA_SetLeft(currNode, DA_GetRight(ChildTarget));
                                    if (DA_GetLeft(currNode) != 0)
                                    {
                                        DA_SetParent(DA_GetLeft(currNode), currNode);
                                    }
                                    DA_SetLeft(ChildTarget, subNode);
                                    DA_SetRight(ChildTarget, currNode);

                                    DA_SetParent(subNode, ChildTarget);
                                    DA_SetParent(currNode, ChildTarget);

                                    // Factors mirror the right-left case: an old -1 gives currNode
                                    // 1, an old 1 gives subNode -1, and 0 leaves both balanced.
                                    if (DA_GetBalanceFactor(ChildTarget) == -1)
                                    {
                                        DA_SetBalanceFactor(subNode, 0);
                                        DA_SetBalanceFactor(currNode, 1);
                                    }
                                    else if (DA_GetBalanceFactor(ChildTarget) == 0)
                                    {
                                        DA_SetBalanceFactor(subNode, 0);
                                        DA_SetBalanceFactor(currNode, 0);
                                    }
                                    else
                                    {
                                        DA_SetBalanceFactor(subNode, -1);
                                        DA_SetBalanceFactor(currNode, 0);
                                    }
                                    DA_SetBalanceFactor(ChildTarget, 0);
                                    currNode = ChildTarget;
                                }
                                else
                                {
                                    // Single right rotation: subNode takes currNode's place and
                                    // currNode becomes its right child, adopting subNode's former
                                    // right subtree as its left.
                                    DA_SetParent(subNode, DA_GetParent(currNode));
                                    if (DA_GetParent(currNode) != 0)
                                    {
                                        if (DA_GetLeft(DA_GetParent(currNode)) == currNode)
                                        {
                                            DA_SetLeft(DA_GetParent(currNode), subNode);
                                        }
                                        else
                                        {
                                            DA_SetRight(DA_GetParent(currNode), subNode);
                                        }
                                    }
                                    else
                                    {
                                        RootNode_BlockId = subNode;
                                    }
                                    DA_SetLeft(currNode, DA_GetRight(subNode));
                                    if (DA_GetLeft(currNode) != 0)
                                    {
                                        DA_SetParent(DA_GetLeft(currNode), currNode);
                                    }
                                    DA_SetRight(subNode, currNode);
                                    DA_SetParent(currNode, subNode);

                                    // A balanced subNode keeps the height, so deletion ends with
                                    // factors 1 and -1; otherwise both become 0 and the walk
                                    // continues from subNode.
                                    if (DA_GetBalanceFactor(subNode) == 0)
                                    {
                                        DA_SetBalanceFactor(subNode, 1);
                                        DA_SetBalanceFactor(currNode, -1);
                                        goto deletingDone;
                                    }
                                    else
                                    {
                                        DA_SetBalanceFactor(subNode, 0);
                                        DA_SetBalanceFactor(currNode, 0);
                                        currNode = subNode;
                                    }
                                }
                            }
                        // Moves to the parent and enters the handler for the side currNode hangs
                        // from: a shrinking left child raises the parent's factor, a shrinking
                        // right child lowers it. When currNode is the root the walk ends by
                        // falling through to deletingDone.
                        goNextChild:
                            // go to parent
                            if (DA_GetParent(currNode) != 0)
                            {
                                if (currNode == DA_GetLeft(DA_GetParent(currNode)))
                                {
                                    currNode = DA_GetParent(currNode);
                                    goto balanceCurNode;
                                }
                                else
                                {
                                    currNode = DA_GetParent(currNode);
                                    goto balanceCurNodeL;
                                }
                            }

                        // Every successful path ends here; the finally block then frees the
                        // removed node's block.
                        deletingDone:
                            Count--;
                            return true;
                        }
                        finally
                        {
                            // As we deallocate a Node Bloc, we first retrieve Left and Right bloc
                            // If we didn't retrieve them before deallocating node, it will fail !
                            Allocator_DeAllocateNode(temp);
                        }
                    }
                }
            }
            // No node carries the key, so nothing is changed or freed.
            return false;
        }

        /// <summary>
        /// Insert a node with his data
        /// Si cet <paramref name="nodeId"/> est unique, et le bloc de donnee valide.
        /// </summary>
        /// <param name="nodeId">BlockId du noeud <see cref="AVL_SearchNode"/></param>
        /// <param name="dataBlockId">Block des données</param>
        /// <returns>Si l'insertion a reussi</returns>
        public virtual bool AVL_InsertNode(ulong nodeId, ulong dataBlockId)
        {
            // Zero is reserved as the empty link and as the "not found" result of AVL_SearchNode,
            // so it cannot be a key.
            if (nodeId == 0) throw new ArgumentNullException("nodeId");

            // Les modifications etant atomiques, nous devons verrouiller le
            // Système pour éviter que deux personnes fassent n'importe quoi.
            ulong currNode;   // pointeur sur le noeud courant
            ulong cmpNodeId;  // Id du noeud courant
            ulong subNode;    // Fils du Noeud courant
            bool done;

            ulong leftOfRight, rightOfLeft;

            lock (avl_structure_lock)
            {
                // Si l'arbre est vide
                if (RootNode_BlockId == 0)
                {
                    // The first node becomes the root and is allocated without a neighbour hint.
                    RootNode_BlockId = Allocator_AllocateNode(0);
                    DA_SetData(RootNode_BlockId, dataIndex.NodeId, nodeId);
                    DA_SetData(RootNode_BlockId, dataIndex.Data_BlockId, dataBlockId);

                    Count += 1;
                    return true;
                }

                // sinon
                currNode = RootNode_BlockId;
                cmpNodeId = 0;
                subNode = 0;
                done = false;

                // Rechercher l'emplacement
                while (currNode != 0 && !done)
                {
                    // Descends like AVL_SearchNode until an empty child slot is found; currNode
                    // then stays on the new node's parent, where rebalancing starts.
                    cmpNodeId = DA_GetData(currNode, dataIndex.NodeId);
                    switch (nodeId.CompareTo(cmpNodeId))
                    {
                        case -1:
                            // Aller à Left
                            subNode = DA_GetData(currNode, dataIndex.Left_BlockId);
                            if (subNode != 0)
                            {
                                // Go Left
                                currNode = subNode;
                            }
                            else
                            {
                                // Alors on peut inserer ici lol~
                                subNode = Allocator_AllocateNode(currNode);
                                // The child link and the new node's parent link are both set, so
                                // the links stay symmetric, which the successor walk and deletion
                                // depend on.
                                DA_SetData(currNode, dataIndex.Left_BlockId, subNode);
                                DA_SetData(subNode, dataIndex.Parent_BlockId, currNode);

                                DA_SetData(subNode, dataIndex.NodeId, nodeId);
                                DA_SetData(subNode, dataIndex.Data_BlockId, dataBlockId);

                                // Actualiser balanceFactor
                                DA_DecreaseBalanceFactor(currNode);
                                // A node with an empty left slot had a factor of 0 or 1, so after
                                // the decrement it is -1 (it grew) or 0 (its height is unchanged);
                                // done ends the descent.
                                done = true;
                            }
                            break;

                        case 1:
                            // Aller à Right
                            subNode = DA_GetData(currNode, dataIndex.Right_BlockId);
                            if (subNode != 0)
                            {
                                // Go Right
                                currNode = subNode;
                            }
                            else
                            {
                                // Alors on peut inserer ici lol~
                                subNode = Allocator_AllocateNode(currNode);
                                DA_SetData(currNode, dataIndex.Right_BlockId, subNode);
                                DA_SetData(subNode, dataIndex.Parent_BlockId, currNode);

                                DA_SetData(subNode, dataIndex.NodeId, nodeId);
                                DA_SetData(subNode, dataIndex.Data_BlockId, dataBlockId);

                                // Actualiser balanceFactor
                                DA_IncreaseBalanceFactor(currNode);
                                // Mirror for a right insertion: 0 becomes 1 or -1 becomes 0.
                                done = true;
                            }
                            break;

                        // A key already present makes the insert fail without allocating anything
                        // or changing the count.
                        case 0:
                            // déja existant
                            return false;

                        default:
                            throw new InvalidOperationException("Impossible ! InsertNode");
                    }
                }
                // Rééquilibrer l'arbre - Si currNode.BalanceFactor == 0, alors on à fini


                while (DA_GetBalanceFactor(currNode) != 0 && DA_GetParent(currNode) != 0)
                {
                    // Remonter
                    if (DA_GetLeft(DA_GetParent(currNode)) == currNode)
                    {
                        // The loop climbs while the current subtree has grown (nonzero factor) and
                        // has a parent: the parent's factor moves toward the side that grew, and a
                        // parent that reaches 0 ends the loop at the next test because its height
                        // did not change.
                        DA_DecreaseBalanceFactor(DA_GetParent(currNode));
                    }
                    else
                    {
                        DA_IncreaseBalanceFactor(DA_GetParent(currNode));
                    }

                    currNode = DA_GetParent(currNode);

                    // A parent at -2 is left-heavy by two levels; one rotation restores balance
                    // and brings the subtree back to its height before the insert, so the loop
                    // breaks afterwards.
                    if (DA_GetBalanceFactor(currNode) == -2)
                    {
                        // Rotation
                        subNode = DA_GetLeft(currNode);
                        // A left child leaning left needs one right rotation, after which subNode
                        // and currNode are both balanced. Example: inserting 3, 2, 1 leaves 3 at
                        // -2 and 2 at -1, and 2 becomes the root with 1 and 3 as its children.
                        if (DA_GetBalanceFactor(subNode) == -1)
                        {
                            // Rotation Simple
                            // Subnode PREND LA PLACE DE CurrNode
                            DA_SetParent(subNode, DA_GetParent(currNode));
                            if (DA_GetParent(currNode) == 0)
                            {
                                RootNode_BlockId = subNode;
                            }
                            else
                            {
                                if (DA_GetLeft(DA_GetParent(currNode)) == currNode)
                                {
                                    DA_SetLeft(DA_GetParent(currNode), subNode);
                                }
                                else
                                {
                                    DA_SetRight(DA_GetParent(currNode), subNode);
                                }
                            }

                            // currNode takes subNode's right subtree as its new left child, and
                            // that subtree's parent link is repaired.
                            DA_SetLeft(currNode, DA_GetRight(subNode));
                            if (DA_GetLeft(currNode) != 0)
                            {
                                DA_SetParent(DA_GetLeft(currNode), currNode);
                            }

                            DA_SetRight(subNode, currNode);
                            DA_SetParent(currNode, subNode);

                            DA_SetBalanceFactor(subNode, 0);
                            DA_SetBalanceFactor(currNode, 0);
                        }
                        else
                        {
                            // Rotation Gauche-Droite
                            rightOfLeft = DA_GetRight(subNode);

                            // Left-right case: the left child's right child, rightOfLeft, is
                            // lifted into currNode's place.
                            DA_SetParent(rightOfLeft, DA_GetParent(currNode));
                            if (DA_GetParent(currNode) == 0)
                            {
                                RootNode_BlockId = rightOfLeft;
                            }
                            else
                            {
                                if (DA_GetLeft(DA_GetParent(currNode)) == currNode)
                                {
                                    DA_SetLeft(DA_GetParent(currNode), rightOfLeft);
                                }
                                else
                                {
                                    DA_SetRight(DA_GetParent(currNode), rightOfLeft);
                                }
                            }

                            // rightOfLeft's left subtree goes to subNode's right and its right
                            // subtree to currNode's left, with the parent links of the moved
                            // subtrees repaired.
                            DA_SetRight(subNode, DA_GetLeft(rightOfLeft));
                            if (DA_GetRight(subNode) != 0)
                            {
                                DA_SetParent(DA_GetRight(subNode), subNode);
                            }
                            DA_SetLeft(currNode, DA_GetRight(rightOfLeft));
                            if (DA_GetLeft(currNode) != 0)
                            {
                                DA_SetParent(DA_GetLeft(currNode), currNode);
                            }
                            DA_SetLeft(rightOfLeft, subNode);
                            DA_SetRight(rightOfLeft, currNode);

                            DA_SetParent(subNode, rightOfLeft);
                            DA_SetParent(currNode, rightOfLeft);

                            // New factors follow from rightOfLeft's factor before the rotation: -1
                            // means its left side was taller, and that side ends under subNode, so
                            // currNode gets 1; 1 gives subNode -1; 0, as when rightOfLeft is the
                            // node just inserted, leaves both at 0.
                            if (DA_GetBalanceFactor(rightOfLeft) == -1)
                            {
                                DA_SetBalanceFactor(subNode, 0);
                                DA_SetBalanceFactor(currNode, 1);
                            }
                            else if (DA_GetBalanceFactor(rightOfLeft) == 0)
                            {
                                DA_SetBalanceFactor(subNode, 0);
                                DA_SetBalanceFactor(currNode, 0);
                            }
                            else
                            {
                                DA_SetBalanceFactor(subNode, -1);
                                DA_SetBalanceFactor(currNode, 0);
                            }

                            DA_SetBalanceFactor(rightOfLeft, 0);
                        }
                        // Done
                        break;
                    }

                    // Verifier aussi Balance == 2 - Balance les noeuds droit
                    if (DA_GetBalanceFactor(currNode) == 2)
                    {
                        // Mirror for a parent that is right-heavy by two levels.
                        subNode = DA_GetRight(currNode);
                        // Example: inserting 1, 2, 3 leaves 1 at 2 and 2 at 1; a single left
                        // rotation makes 2 the root with 1 and 3 as its children, and both factors
                        // become 0.
                        if (DA_GetBalanceFactor(subNode) == 1)
                        {
                            // Rotation Simple
                            // Subnode PREND LA PLACE DE CurrNode
                            DA_SetParent(subNode, DA_GetParent(currNode));
                            if (DA_GetParent(currNode) == 0)
                            {
                                RootNode_BlockId = subNode;
                            }
                            else
                            {
                                if (DA_GetLeft(DA_GetParent(currNode)) == currNode)
                                {
                                    DA_SetLeft(DA_GetParent(currNode), subNode);
                                }
                                else
                                {
                                    DA_SetRight(DA_GetParent(currNode), subNode);
                                }
                            }

                            DA_SetRight(currNode, DA_GetLeft(subNode));
                            if (DA_GetRight(currNode) != 0)
                            {
                                DA_SetParent(DA_GetRight(currNode), currNode);
                            }

                            DA_SetLeft(subNode, currNode);
                            DA_SetParent(currNode, subNode);

                            DA_SetBalanceFactor(subNode, 0);
                            DA_SetBalanceFactor(currNode, 0);
                        }
                        else
                        {
                            // Rotation Droite-Gauche
                            leftOfRight = DA_GetLeft(subNode);

                            // Right-left case: subNode's left child is lifted, and its subtrees
                            // are shared out as the mirror of the left-right case.
                            DA_SetParent(leftOfRight, DA_GetParent(currNode));
                            if (DA_GetParent(currNode) == 0)
                            {
                                RootNode_BlockId = leftOfRight;
                            }
                            else
                            {
                                if (DA_GetLeft(DA_GetParent(currNode)) == currNode)
                                {
                                    DA_SetLeft(DA_GetParent(currNode), leftOfRight);
                                }
                                else
                                {
                                    DA_SetRight(DA_GetParent(currNode), leftOfRight);
                                }
                            }

                            DA_SetLeft(subNode, DA_GetRight(leftOfRight));
                            if (DA_GetLeft(subNode) != 0)
                            {
                                DA_SetParent(DA_GetLeft(subNode), subNode);
                            }
                            DA_SetRight(currNode, DA_GetLeft(leftOfRight));
                            if (DA_GetRight(currNode) != 0)
                            {
                                DA_SetParent(DA_GetRight(currNode), currNode);
                            }
                            DA_SetRight(leftOfRight, subNode);
                            DA_SetLeft(leftOfRight, currNode);

                            DA_SetParent(subNode, leftOfRight);
                            DA_SetParent(currNode, leftOfRight);

                            // 1 means the lifted node's right side was taller, so currNode, which
                            // receives the shorter left side as its right child, becomes -1.
                            if (DA_GetBalanceFactor(leftOfRight) == 1)
                            {
                                DA_SetBalanceFactor(subNode, 0);
                                DA_SetBalanceFactor(currNode, -1);
                            }
                            else if (DA_GetBalanceFactor(leftOfRight) == 0)
                            {
                                DA_SetBalanceFactor(subNode, 0);
                                DA_SetBalanceFactor(currNode, 0);
                            }
                            else
                            {
                                DA_SetBalanceFactor(subNode, 1);
                                DA_SetBalanceFactor(currNode, 0);
                            }

                            DA_SetBalanceFactor(leftOfRight, 0);
                        }
                        // Done
                        break;
                    }
                }


                // Done
                Count += 1;
                return true;
            }
        }

        /// <summary>
        /// Obtient le premier noeud de l'arbre
        /// </summary>
        /// <returns>Sa position en bloc</returns>
        protected virtual ulong AVL_GetFirstNodeBlockId()
        {
            ulong currNode, x;

            lock (avl_structure_lock)
            {
                // The count, not the root link, decides emptiness; with a nonzero count the
                // leftmost node holds the smallest key.
                if (Count < 1) { return 0; }

                currNode = RootNode_BlockId;
                x = 0;
                while (currNode != 0)
                {
                    x = DA_GetData(currNode, dataIndex.Left_BlockId);
                    if (x != 0)
                    {
                        currNode = x;
                    }
                    else
                    {
                        return currNode;
                    }
                }
            }
            // Reached only when the count says nodes exist but the root link is 0, that is when
            // the header and the tree disagree.
            throw new InvalidDataException("Arhitecture error");
        }

        /// <summary>
        /// Obtient le noeud racine de l'arbre
        /// </summary>
        /// <returns>le noeud racine</returns>
        public virtual ulong AVL_GetRootNode()
        {
            lock (avl_structure_lock)
            {
                if (Count < 1) return 0;
                // Returns the root's key, not its block.
                return DA_GetData(RootNode_BlockId, dataIndex.NodeId);
            }
        }

        /// <summary>
        /// Obtient le premier noeud de l'arbre
        /// </summary>
        /// <returns>Son Id</returns>
        public virtual ulong AVL_GetFirstNode()
        {
            ulong node;

            lock (avl_structure_lock)
            {
                // Translates the leftmost block into its key, or returns 0 when the tree is empty.
                node = AVL_GetFirstNodeBlockId();

                if (node == 0) return 0;
                return DA_GetData(node, dataIndex.NodeId);
            }
        }

        /// <summary>
        /// Traverse the tree and returns an array containing NodeIds and BlockIds from <paramref name="startNodeId"/> to <paramref name="count"/>
        /// </summary>
        /// <param name="startNodeId">NodeId to start, Default (0) is first node</param>
        /// <param name="destIds">array that received NodeIds</param>
        /// <param name="destBlockIds">array that received BlockIds</param>
        /// <param name="count">Max results to retrieve</param>
        /// <returns>Count of results in <b>destNodeID</b> and <b>destNodeBlock</b></returns>
        public virtual int AVL_Traversal(ulong startNodeId, ulong[] destIds, ulong[] destBlockIds, int count)
        {
            ulong node, subNode, left;
            int scan = 0;

            lock (avl_structure_lock)
            {
                // An empty tree or a count below 1 returns 0 without touching the arrays.
                if (Count < 1 || count < 1) return 0;

                node = 0;
                // A nonzero start must be an existing key and is itself included in the results; 0
                // starts at the smallest key.
                if (startNodeId != 0)
                {
                    // get block of node
                    node = AVL_SearchNode(startNodeId);
                    if (node == 0) throw new KeyNotFoundException(startNodeId.ToString());
                }
                else
                {
                    // ROOT -> FIRST NODE
                    node = AVL_GetFirstNodeBlockId();
                    if (node == 0) throw new InvalidDataException("Architecture error Traversal");
                }

                subNode = node;
                left = 0;
                // With a start of 0, this descends left from the chosen node until no left child
                // remains; with a nonzero start it is skipped.
                while (startNodeId == 0)
                {
                    left = DA_GetData(subNode, dataIndex.Left_BlockId);
                    if (left != 0)
                    {
                        subNode = left;
                    }
                    else
                    {
                        break;
                    }
                }

                // Walks successors from the start node, writing the block into destBlockIds and
                // the key into destIds at the same index, until count items are written or the
                // keys run out.
                for (; subNode != 0 && count > 0; subNode = AVL_Traverse_Next_Block(subNode))
                {
                    // Both arrays need room for each result; otherwise ArgumentException is thrown
                    // after the earlier slots have already been filled.
                    if (destBlockIds.Length <= scan || destIds.Length <= scan)
                    {
                        throw new ArgumentException("Tableau trop court : " + (destIds.Length <= scan ? "destIds" : "destBlockIds"));
                    }

                    destBlockIds[scan] = subNode;
                    destIds[scan] = DA_GetData(subNode, dataIndex.NodeId);
                    scan++;
                    count--;
                    if (count == 0) break;
                }

                // Example: with keys 10, 20 and 30, a start of 20 and a count of 5 fill two slots
                // (20 and 30) and return 2.
                return scan;
            }
        }

        /// <summary>
        /// Obtient la suite du noeud sur l'arbre
        /// </summary>
        /// <param name="actualNodeId">Id du noeud courant</param>
        /// <returns>Id du noeud suivant</returns>
        public virtual ulong AVL_Traverse_NextNodeId(ulong actualNodeId)
        {
            if (actualNodeId == 0) throw new ArgumentNullException("actualNodeId");

            ulong node, next;
            lock (avl_structure_lock)
            {
                // Finds the block of the given key, then its in-order successor, and returns the
                // successor's key, or 0 when the given key is the largest.
                node = AVL_SearchNode(actualNodeId);
                if (node == 0) throw new KeyNotFoundException(actualNodeId.ToString());

                next = AVL_Traverse_Next_Block(node);

                if (next == 0) return 0;
                return DA_GetData(next, dataIndex.NodeId);
            }
        }

        /// <summary>
        /// Obtient le noeud suivant dans l'arbre
        /// </summary>
        /// <param name="actual">Noeud Actuel</param>
        /// <returns>Noeud Suivant</returns>
        protected virtual ulong AVL_Traverse_Next_Block(ulong actual)
        {
            ulong node, prev, p;

            lock (avl_structure_lock)
            {
                // In-order successor by block: the leftmost node of the right subtree if one
                // exists, otherwise the first ancestor reached from a left child.
                node = DA_GetData(actual, dataIndex.Right_BlockId);
                if (node != 0)
                {
                    // aller en bas à gauche de Right
                    for (p = node; p != 0; p = DA_GetData(actual, dataIndex.Left_BlockId))
                        actual = p;
                    // The loop steps actual into the right child and then along Left links until
                    // one is 0, so actual ends on the smallest key of that subtree.
                    return actual;
                }

                // Remonter en zigzag
                prev = 0;
                // Without a right child, the walk climbs while arriving from a right child; the
                // first parent entered from its left side is the successor, and reaching 0 means
                // actual held the largest key.
                while (true)
                {
                    prev = actual;
                    actual = DA_GetData(actual, dataIndex.Parent_BlockId);
                    // A node that names itself as parent would make this walk loop forever, so it
                    // stops with an error.
                    if (actual == prev) throw new InvalidDataException("Architecture Error : AVL_Traverse_Next");
                    if (actual == 0) return 0;

                    // Si je suis venu de Right, on remonte
                    if (DA_GetData(actual, dataIndex.Right_BlockId) == prev)
                    {
                        continue;
                    }
                    // Sinon, celui-ci est le suivant
                    return actual;
                }
            }
        }




        /// <summary>
        /// Verifie la présence d'un Id dans l'AVL.
        /// </summary>
        /// <param name="nodeId">Id de noeud à tester</param>
        /// <returns>
        /// Si la clé est présente</returns>
        public virtual bool AVL_Contains(ulong nodeId)
        {
            // Turns the search result into a bool; since 0 is never stored as a key, an id of 0
            // gives false.
            return (AVL_SearchNode(nodeId) != 0);
        }

        /// <summary>
        /// Verifie si l'arbre peut être mal construit
        /// </summary>
        public virtual void Check_AVL()
        {
            ulong RootNodeId;
            Queue<ulong> Queue;
            ulong subNode, left, right;
            int BalanceFactor;

            lock (avl_structure_lock)
            {
                // The root's key is looked up again to get its block, and the tree is then walked
                // breadth first from there.
                RootNodeId = AVL_GetRootNode();
                if (RootNodeId != 0)
                {
                    RootNodeId = AVL_SearchNode(RootNodeId);
                    Queue = new Queue<ulong>();
                    Queue.Enqueue(RootNodeId);

                    subNode = 0;
                    left = 0;
                    right = 0;
                    BalanceFactor = 0;
                    while (Queue.Count > 0)
                    {
                        subNode = Queue.Dequeue();
                        BalanceFactor = DA_GetBalanceFactor(subNode);

                        // Only the stored factors are checked, and each must lie between -1 and 1;
                        // heights are not recomputed, so a factor that is wrong but inside that
                        // range passes.
                        if (Math.Abs(BalanceFactor) > 1) throw new InvalidDataException("L'arbre AVL n'est pas valide");

                        left = DA_GetData(subNode, dataIndex.Left_BlockId);
                        right = DA_GetData(subNode, dataIndex.Right_BlockId);

                        if (left != 0) Queue.Enqueue(left);
                        if (right != 0) Queue.Enqueue(right);
                    }
                }
            }
        }

        #region Infos
        /// <summary>
        /// Obtient des information sur le noeud
        /// </summary>
        /// <param name="nodeId">noeud</param>
        /// <param name="dataBlockId">Clé du bloc de donnée</param>
        /// <param name="parentNodeId">noeud parent</param>
        /// <param name="leftNodeId">noeud sur la gauche</param>
        /// <param name="rightNodeId">noeud sur la droite</param>
        /// <returns>Si noeud trouvé</returns>
        public virtual bool Infos_GetNodeInfos(ulong nodeId, out ulong dataBlockId, out ulong parentNodeId, out ulong leftNodeId, out ulong rightNodeId)
        {
            if (nodeId == 0) throw new ArgumentNullException(nodeId.ToString());
            ulong blockId;

            lock (avl_structure_lock)
            {
                // An unknown key returns false with every output set to 0; otherwise the data
                // block and the keys, not the block numbers, of the parent and children are filled
                // in.
                blockId = AVL_SearchNode(nodeId);
                if (blockId == 0)
                {
                    dataBlockId = parentNodeId = leftNodeId = rightNodeId = 0;
                    return false;
                }

                dataBlockId = DA_GetData(blockId, dataIndex.Data_BlockId);
                // Links are stored as block numbers, so each one is turned into the key held by
                // that block; an empty link stays 0.
                parentNodeId = Infos_SafeGetId(DA_GetData(blockId, dataIndex.Parent_BlockId));
                leftNodeId = Infos_SafeGetId(DA_GetData(blockId, dataIndex.Left_BlockId));
                rightNodeId = Infos_SafeGetId(DA_GetData(blockId, dataIndex.Right_BlockId));

                return true;
            }
        }

        protected virtual ulong Infos_SafeGetId(ulong p)
        {
            lock (avl_structure_lock)
            {
                if (p == 0) return 0;
                return DA_GetData(p, dataIndex.NodeId);
            }
        }
        #endregion

        #region Tree Management

        /// <summary>
        /// Number of nodes read per traversal batch in Man_PackTree, which sizes both cache arrays
        /// to at most this many entries.
        /// </summary>
        protected virtual uint MaxPackIterationSize { get { return 65536; } }

        /// <summary>
        /// Met en tête du stockage l'Arbre et les données, pour augmenter la vitesse de parcours.
        /// </summary>
        public virtual void Man_PackTree()
        {
            int cacheMaxSize;
            ulong totalScanned;
            ulong[] cachedRids, cachedBlocks;
            ulong rid, maxRead;
            int cachedRead;
            ulong freeStart;
            bool hasPacked;

            lock (avl_structure_lock)
            {
                if (Count == 0) return;

                // Batches hold up to 65536 entries, fewer when the tree is smaller: with 1000
                // nodes, both arrays have 1000 slots.
                cacheMaxSize = (int)Math.Min(MaxPackIterationSize, Count);

                totalScanned = 0;
                cachedRids = new ulong[cacheMaxSize];
                cachedBlocks = new ulong[cacheMaxSize];

                // The walk is driven by keys, which are copied along with each node, rather than
                // by block numbers, which change as nodes are relocated.
                rid = AVL_GetFirstNode();
                maxRead = Count;
                cachedRead = 0;
                freeStart = 0;
                hasPacked = false;
                while (totalScanned < maxRead)
                {
                    // Each batch asks for at most the number of nodes still unvisited out of the
                    // count taken at the start.
                    cachedRead = AVL_Traversal(rid, cachedRids, cachedBlocks, (int)Math.Min((ulong)cacheMaxSize, maxRead - totalScanned));

                    if (cachedRead == 0)
                    {
                        /* On termine l'iteration car augmentant le contenu
                         * de l'arbre source, affaiblit les performances ! */
                        break;
                    }
                    totalScanned += (ulong)cachedRead;

                    // The key that follows the batch's last entry is fetched before the batch is
                    // moved; 0 means the batch reached the largest key.
                    rid = AVL_Traverse_NextNodeId(cachedRids[cachedRead - 1]);

                    // Déplacer le contenu
                    for (int l = 0; l < cachedRead; l++)
                    {
                        // freeStart and hasPacked are carried from block to block, so the search
                        // for low free space resumes where the previous node left it.
                        Man_MoveHeaderToBegining_Block(ref freeStart, ref hasPacked, cachedBlocks[l]);
                    }


                    // After the largest key the loop stops, even if totalScanned is still below
                    // maxRead.
                    if (rid == 0) break;
                }
            }
        }

        /// <summary>
        /// Déplace le contenu géré de <paramref name="nodeId"/> dans le MemoryPool, au début du stockage.
        /// </summary>
        /// <param name="nodeId">noeud</param>
        /// <returns>Nouvelle adresse du contenu</returns>
        public virtual ulong Man_MoveHeaderToBegining(ulong nodeId, ulong freeStart, out bool moved)
        {
            ulong node;

            lock (avl_structure_lock)
            {
                // Single-node form: resolves the key to its block and relocates it; freeStart is a
                // page number passed by value, so the caller learns the outcome only from the
                // returned page and moved.
                moved = false;
                node = AVL_SearchNode(nodeId);
                if (node == 0) throw new KeyNotFoundException(nodeId.ToString());

                return Man_MoveHeaderToBegining_Block(ref freeStart, ref moved, node);
            }
        }

        /// <summary>
        /// Méthode interne pour traiter une info de noeud.
        /// Si le Noeud <paramref name="nodeBlock"/> est dans une page supérieur à <paramref name="freeStart"/>,
        /// et si le premier block libre inférieur à <paramref name="freeStart"/>
        /// </summary>
        protected virtual ulong Man_MoveHeaderToBegining_Block(ref ulong freeStart, ref bool moved, ulong nodeBlock)
        {
            ulong actualPage, firstBlockFree;
            ulong parentBlock, left, right;
            // Relocates one node block to the first free block found in the pages from freeStart
            // up to the page just below the node's own, then repairs every link that points to it.
            // Example: a node on page 9 with freeStart 2 is copied into the first free block of
            // pages 2 to 8; if none is free, freeStart becomes 10 (or Page_Count if that is
            // smaller) and the node stays where it is.
            lock (avl_structure_lock)
            {
                // Vérifier la page du BlockOFS
                actualPage = Kernel.Page_GetPageForBlock(nodeBlock);

                // si la page est au dessus de BlockFreeIndex
                if (actualPage > freeStart)
                {
                    // On cherche un block libre en dessous de cette page
                    firstBlockFree = Bitmap.Bitmap_LinearGetRealFirstFreeBlock(freeStart, actualPage - 1);

                    // Dans le cas contraire on change pas d'emplacement
                    if (firstBlockFree != 0)
                    {
                        // Récuperer le parent
                        if (RootNode_BlockId == nodeBlock)
                        {
                            // The root is recognised by comparing with the cached root block, and
                            // for it only the header link is changed.
                            RootNode_BlockId = firstBlockFree;
                        }
                        else
                        {
                            // Otherwise the parent's child link that held the old block is
                            // redirected to the new one.
                            parentBlock = DA_GetData(nodeBlock, dataIndex.Parent_BlockId);

                            // Informer le parent
                            if (DA_GetData(parentBlock, dataIndex.Left_BlockId) == nodeBlock)
                            {
                                DA_SetData(parentBlock, dataIndex.Left_BlockId, firstBlockFree);
                            }
                            else
                            {
                                DA_SetData(parentBlock, dataIndex.Right_BlockId, firstBlockFree);
                            }
                        }

                        // Informer les enfants de ce block
                        left = DA_GetData(nodeBlock, dataIndex.Left_BlockId);
                        // Children point back to their parent, so both of their parent links are
                        // redirected to the new block.
                        right = DA_GetData(nodeBlock, dataIndex.Right_BlockId);

                        if (left != 0)
                        {
                            DA_SetData(left, dataIndex.Parent_BlockId, firstBlockFree);
                        }
                        if (right != 0)
                        {
                            DA_SetData(right, dataIndex.Parent_BlockId, firstBlockFree);
                        }

                        // Deplacer l'arbre, into a block now marked as taken so that no later node
                        // is moved onto it
                        Bitmap.Bitmap_SetFreeBlock(firstBlockFree, false);
                        // The copy carries the key, links, balance factor, data block id and
                        // attribute over unchanged; the data block itself stays in place, and the
                        // old node block is released afterwards.
                        Kernel.Block_Low_Copy(nodeBlock, firstBlockFree);
                        Allocator_DeAllocateNode(nodeBlock);

                        moved = true;
                        // Returns the page the node now occupies; freeStart is not advanced on
                        // this path.
                        return Kernel.Page_GetPageForBlock(firstBlockFree);
                    }
                    // No free block below: later nodes are searched from the page after this one,
                    // capped at the page count.
                    freeStart = Math.Min(actualPage + 1, Kernel.Page_Count);
                }
                // A node already at or below freeStart stays where it is, and its page is
                // returned.
                return actualPage;
            }
        }
        #endregion

        #region New AVL 5
        /// <summary>
        /// Nouvelle methode pour verifier l'existance d'un noeud
        /// </summary>
        /// <param name="nodeId">noeud</param>
        /// <returns>Si le noeud existe</returns>
        public virtual bool Node_Exists(ulong nodeId)
        {
            return AVL_Contains(nodeId);
        }

        /// <summary>
        /// Crée un noeud dans l'avl. L'Id doit être unique.
        /// </summary>
        /// <param name="nodeId">noeud</param>
        /// <param name="dataBlock">block de données</param>
        /// <returns>si le noeud est créé</returns>
        public virtual bool Node_Create(ulong nodeId, ulong dataBlock)
        {
            // Delegates to AVL_InsertNode, which also refuses 0 and returns false for an existing
            // key.
            if (nodeId == 0) throw new ArgumentNullException("nodeId");
            return AVL_InsertNode(nodeId, dataBlock);
        }

        /// <summary>
        /// Obtient les attributs du noeud.
        /// Palce faisable de 8 byte dans le block privé de <paramref name="nodeId"/>
        /// d'une valeur <b>ulong</b>.
        /// </summary>
        /// <param name="nodeId">noeud</param>
        /// <returns>valeur</returns>
        public virtual ulong Node_GetAttribute(ulong nodeId)
        {
            if (nodeId == 0) throw new ArgumentNullException("nodeId");
            ulong block;

            lock (avl_structure_lock)
            {
                block = AVL_SearchNode(nodeId);
                if (block == 0) throw new KeyNotFoundException(nodeId.ToString());

                lock (InternalBuffer)
                {
                    // The attribute is the last 8 bytes of the node block, outside every tree
                    // field, and it travels with the node when packing copies the block.
                    Kernel.Block_Low_Read(block, InternalBuffer, 0, StorageKernel.BlockSize, 0);

                    // The whole block is read and the value is decoded from offset BlockSize - 8.
                    return BitConvertionHelper.ReadUInt64(InternalBuffer, StorageKernel.BlockSize - 8);
                }
            }
        }

        /// <summary>
        /// Definit les attributs du noeud.
        /// Palce faisable de 8 byte dans le block privé de <paramref name="nodeId"/>
        /// d'une valeur <b>ulong</b>.
        /// </summary>
        /// <param name="nodeId">noeud</param>
        /// <param name="value">valeur</param>
        public virtual void Node_SetAttribute(ulong nodeId, ulong value)
        {
            if (nodeId == 0) throw new ArgumentNullException("nodeId");
            ulong block;

            lock (avl_structure_lock)
            {
                block = AVL_SearchNode(nodeId);
                if (block == 0) throw new KeyNotFoundException(nodeId.ToString());

                lock (InternalBuffer)
                {
                    BitConvertionHelper.WriteUInt64(InternalBuffer, 0, value);
                    // Only those 8 bytes are written, at BlockSize - 8 in the node block, so the
                    // tree fields keep their values.
                    Kernel.Block_Low_Write(block, InternalBuffer, 0, 8, (ulong)(StorageKernel.BlockSize - 8));
                }
            }
        }

        /// <summary>
        /// Obtient le block de données liés au noeud
        /// </summary>
        /// <param name="nodeId">noeud</param>
        /// <returns>block de données</returns>
        public virtual ulong Node_GetDataBlock(ulong nodeId)
        {
            if (nodeId == 0) throw new ArgumentNullException("nodeId");
            ulong block;
            lock (avl_structure_lock)
            {
                block = AVL_SearchNode(nodeId);
                if (block == 0) throw new KeyNotFoundException(nodeId.ToString());

                // Returns the stored Data_BlockId; an unknown key raises KeyNotFoundException.
                return DA_GetData(block, dataIndex.Data_BlockId);
            }
        }

        /// <summary>
        /// Définit le block de données liés au noeud
        /// </summary>
        /// <param name="nodeId">noeud</param>
        /// <param name="blockId">block de données</param>
        public virtual void Node_SetDataBlock(ulong nodeId, ulong blockId)
        {
            if (nodeId == 0) throw new ArgumentNullException("nodeId");
            ulong block;
            lock (avl_structure_lock)
            {
                block = AVL_SearchNode(nodeId);
                if (block == 0) throw new KeyNotFoundException(nodeId.ToString());

                // Only the reference is replaced; the block it named before is not freed here.
                DA_SetData(block, dataIndex.Data_BlockId, blockId);
            }
        }

        /// <summary>
        /// Supprime le Noeud de l'arbre
        /// </summary>
        /// <param name="nodeId">noeud</param>
        /// <returns>Si supprimé</returns>
        public virtual bool Node_Delete(ulong nodeId)
        {
            // Delegates to AVL_DeleteNode, including its ArgumentNullException for a key of 0 and
            // its false result for an unknown key.
            return AVL_DeleteNode(nodeId);
        }

        #endregion
    }
}
