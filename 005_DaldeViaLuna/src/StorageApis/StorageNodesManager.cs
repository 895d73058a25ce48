/*
 * Manages a tree of nodes stored as block chains inside a storage partition, through the
 * StorageChainManager and StorageKernel given to the constructor. Each node's chain starts with
 * seven 8-byte header slots: name block, parent, child register, sequential-children register,
 * alternative root, sequential-nodes register and data length. The node's own data bytes follow
 * those slots. Registers hold a 4-byte count followed by 8-byte block ids, and the Node_List
 * methods that edit them carry the naming, deletion, sequential and compaction code. A separate
 * binary-tree index reuses a node's child-register block as a fixed record ordered by lowercase
 * names. Most members lock nodeOperations and then the shared MiniBuffer scratch array, and the
 * constructor validates or writes the file signature, format version and string encoding before
 * any node is touched.
 */
#pragma warning disable 1591
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DaldeVia.Luna.Commons;
using DaldeVia.Luna.Helpers;
using DaldeVia.Luna.Interfaces.Streams;


namespace DaldeVia.Luna.StorageApis
{
    /// <summary>
    ///     Fournit les méthodes pour gérer les nodes dans une partition de benchmark
    /// </summary>
    public class StorageNodesManager : IBTreeEnabledStorageNodesManager, IStorageNodesManager, IOrderedCommitObject
    {

        /// <summary>
        ///     Le bloc initial des Nodes
        /// </summary>
        protected const UInt64 NODES_INITIAL_BLOCK = 16;
        /// <summary>
        ///     Le bloc d'identifiant pour la racine des Nodes
        /// </summary>
        protected const UInt64 NODES_ROOT_BLOCK_ID = 17;
        /// <summary>
        ///     Les premiers octets du fichier servant d'entêtes, et ignorés lors des opérations d'allocations de blocks
        /// </summary>
        protected const UInt64 NODES_FILE_HEADER = 16;
        /// <summary>
        /// Sont enregistrés dans la première node de la partition 
        /// </summary>
        protected const String HEAD_SIGN = "DaldeVia FS";
        /// <summary>
        /// Bytes reserved for the signature at the start of the initial block; with
        /// HEAD_RESERVED_EXTENT it puts the version and encoding bytes at offset 32 + 16 = 48, so
        /// changing either moves where the constructor reads and writes them.
        /// </summary>
        protected static UInt16 HEAD_SIGN_EXTENT = 32;
        protected static UInt16 HEAD_RESERVED_EXTENT = 16;

        /// <summary>
        /// Scratch array of one addressable block, used as the staging area for almost every
        /// header, register and attribute read or write; methods lock on it, and nested calls that
        /// lock it again work because Monitor locks are reentrant on the same thread.
        /// </summary>
        private Byte[] miniBuffer = null;


        /// <summary>
        /// Set once by the constructor; a null kernel makes Closed report true.
        /// </summary>
        private StorageKernel kernel;

        /// <summary>
        /// True when there is no kernel or the kernel reports itself closed.
        /// </summary>
        public virtual Boolean Closed
        {
            get { return (Kernel == null || Kernel.Closed); }
        }

        public virtual StorageKernel Kernel
        {
            get { return this.kernel; }
        }


        private StorageChainManager chainManager;
        public virtual StorageChainManager ChainManager
        {
            get { return chainManager; }
        }

        protected virtual Byte[] MiniBuffer
        {
            get { return miniBuffer; }
        }




        /// <summary>
        /// Version actuelle du format des fichiers de partition
        /// </summary>
        public static Int32 CurrentFormatVersion
        { get { return 2; } }

        /// <summary>
        /// The constructor rejects any stored version below this value or above
        /// CurrentFormatVersion, so versions 0, 1 and 2 are accepted.
        /// </summary>
        public static Int32 MinSupportedVerison
        { get { return 0; } }

        /// <summary>
        /// Handlers consulted before a node block is moved or its chain defragmented during
        /// compaction.
        /// </summary>
        private List<INodeCanMoveHandler> canMoveHandlers = new List<INodeCanMoveHandler>();

        public virtual List<INodeCanMoveHandler> CanMoveHandlers
        {
            get { return canMoveHandlers; }
        }

        /// <summary>
        /// Passes the flag by reference through each non-null handler in list order, so every
        /// handler sees the verdict left by the previous one and the last change wins; with no
        /// handlers the original value comes back unchanged.
        /// </summary>
        protected virtual Boolean InvokeCanMoveHandler(UInt64 node, Boolean originalCanMove)
        {
            for (Int32 i = 0; i < CanMoveHandlers.Count; i++)
            {
                if (CanMoveHandlers[i] != null)
                {
                    CanMoveHandlers[i].CanMoveNode(node, ref originalCanMove);
                }
            }
            return originalCanMove;
        }

        /// <summary>
        /// Lock taken by the register methods after nodeOperations, so register edits are
        /// serialized with each other.
        /// </summary>
        public object listOperationsLock = new object();
        /// <summary>
        /// Main lock for node work; nearly every member takes it first and then MiniBuffer, which
        /// keeps the lock order the same across nested calls.
        /// </summary>
        protected object nodeOperations = new object();




        #region Node names cache stuff

        /// <summary>
        /// Maps a parent node block to a case-insensitive dictionary from child name to child
        /// block, built from the parent's child register.
        /// </summary>
        private Dictionary<UInt64, Dictionary<String, UInt64>> nodeNamesCache = new Dictionary<UInt64, Dictionary<String, UInt64>>();
        /// <summary>
        /// Recency order of cached parents, most recent at index 0; the entry at the end is the one
        /// evicted when the cache is full.
        /// </summary>
        private List<UInt64> nodeNamesCacheIndex = new List<UInt64>();
        protected virtual List<UInt64> NodeNamesCacheIndex
        {
            get { return nodeNamesCacheIndex; }
        }
        protected virtual Dictionary<UInt64, Dictionary<String, UInt64>> NodeNamesCache
        {
            get { return nodeNamesCache; }
        }
        /// <summary>
        /// At most eight parents keep a names dictionary at a time.
        /// </summary>
        protected static UInt16 Max_NamesCache_Count
        {
            get { return 8; }
        }

        /// <summary>
        /// Moves an already cached parent to the front without replacing its dictionary, so the
        /// dico argument only matters for a new entry; otherwise evicts the oldest parent when
        /// eight are cached and inserts the new one at the front. Example: with eight parents
        /// cached, adding a ninth drops the entry at index 7 from both the index list and the
        /// dictionary.
        /// </summary>
        protected virtual void Node_NamesCache_AppendCache(UInt64 node, Dictionary<String, UInt64> dico)
        {
            Int64 index;
            lock (nodeOperations)
            {
                // A limit of zero turns the cache off entirely.
                if (Max_NamesCache_Count > 0)
                {
                    index = NodeNamesCacheIndex.IndexOf(node);
                    if (index >= 0)
                    {
                        if (index > 0)
                        {
                            NodeNamesCacheIndex.RemoveAt((Int32)index);
                            NodeNamesCacheIndex.Insert(0, node);
                        }
                    }
                    else
                    {
                        if (!(NodeNamesCacheIndex.Count < StorageNodesManager.Max_NamesCache_Count))
                        {
                            NodeNamesCache.Remove(NodeNamesCacheIndex[NodeNamesCacheIndex.Count - 1]);
                            NodeNamesCacheIndex.RemoveAt(NodeNamesCacheIndex.Count - 1);
                        }
                        NodeNamesCacheIndex.Insert(0, node);
                        NodeNamesCache[node] = dico;
                    }
                }
            }
        }
        /// <summary>
        /// Drops a parent from both structures; a parent found in the index list but absent from
        /// the dictionary means the two went out of step, which is reported as a fault.
        /// </summary>
        protected virtual void Node_NamesCache_Invalidate(UInt64 node)
        {
            Int64 index;
            lock (nodeOperations)
            {
                index = NodeNamesCacheIndex.IndexOf(node);
                if (index >= 0)
                {
                    NodeNamesCacheIndex.RemoveAt((Int32)index);
                    if (!NodeNamesCache.Remove(node)) throw new StorageNodesManagerFaultException("Cache operation error");
                }
            }
        }
        /// <summary>
        /// Returns the cached dictionary or builds one by reading every child id from the child
        /// register and reading each child's name. A node without a child register gets an empty
        /// dictionary, which is cached as well. A count of Int32.MaxValue or more returns null,
        /// which makes callers fall back to a linear scan.
        /// </summary>
        protected virtual Dictionary<String, UInt64> Node_NamesCache_LoadCache(UInt64 node)
        {
            ChainManager.Chain_CheckInvalidBlock(node);

            Dictionary<String, UInt64> ret;
            UInt64 childs, value;
            UInt32 count, i;
            UInt64 pos;
            String name;
            lock (nodeOperations)
            {
                ret = null;
                if (this.NodeNamesCache.TryGetValue(node, out ret)) return ret;
                childs = this.Node_Direct_GetBlockForId(node, Node_FlatDataItem.ChildsBlock, false);
                if (childs == 0)
                {
                    ret = new Dictionary<string, ulong>(StringComparer.InvariantCultureIgnoreCase);
                    Node_NamesCache_AppendCache(node, ret);
                    return ret;
                }
                count = this.Node_List_GetLength(childs);
                if (count >= Int32.MaxValue) return null;
                ret = new Dictionary<String, UInt64>(StringComparer.InvariantCultureIgnoreCase);
                value = 0;
                // Entries start after the 4-byte count at the head of the register.
                pos = 4;
                name = null;
                lock (MiniBuffer)
                {
                    for (i = 0; i < count; i++)
                    {
                        ChainManager.Chain_Read(childs, MiniBuffer, 0, 8, pos);
                        value = MiniBuffer.ReadUInt64(0);
                        pos += 8;
                        // The chain block and offset are both updated by reference, and the next
                        // pass of the loop reads through the updated pair.
                        ChainManager.Chain_Seek_Closer(ref childs, ref pos, true);

                        name = this.Node_Get_Name(value);
                        // Indexer assignment so two children whose names match without regard to
                        // case keep the later one instead of throwing.
                        ret[name] = value;
                    }
                }
                Node_NamesCache_AppendCache(node, ret);
                return ret;
            }
        }

        #endregion




        #region constructor

        /// <summary>
        /// Construit un nouveau StorageNodesManager 
        /// </summary>
        /// <param name="kernel">Le kernel de stockage à associer</param>
        /// <exception cref="System.ArgumentNullException">Si un paramettre est nul</exception>
        public StorageNodesManager(StorageKernel kernel, StorageChainManager chainManager)
        {
            // Both fields are stored before the argument checks, which then throw
            // ArgumentNullException naming the absent argument.
            this.kernel = kernel;
            this.chainManager = chainManager;
            //check args
            if (kernel == null) throw new ArgumentNullException("kernel");
            if (chainManager == null) throw new ArgumentNullException("chainManager");
            // The scratch buffer holds exactly one block's addressable space, the largest single
            // transfer the members make through it.
            miniBuffer = new Byte[StorageChainManager.addresseableBlockSpace];
            // A partition needs at least one page before the reserved blocks in it can be checked
            // or marked.
            if (Kernel.Page_Count < 1) Kernel.Page_Extend();
            //Check for default blocks
            if (Kernel.ReadOnly)
            {
                // A read-only file cannot be repaired, so both reserved blocks (16 for the header,
                // 17 for the root node) must already be marked used.
                if (ChainManager.Bitmap.Bitmap_IsFreeBlock(NODES_INITIAL_BLOCK) || ChainManager.Bitmap.Bitmap_IsFreeBlock(NODES_ROOT_BLOCK_ID))
                {
                    throw new StorageNodesManagerFaultException("Le fichier spécifié n'est pas valide car les blocks par défaut ne sont pas alloués");
                }
            }
            else
            {
                // On a writable file both reserved blocks are marked used on every open, whether
                // the file is new or existing.
                ChainManager.Bitmap.Bitmap_SetFreeBlock(NODES_INITIAL_BLOCK, false);
                ChainManager.Bitmap.Bitmap_SetFreeBlock(NODES_ROOT_BLOCK_ID, false);
            }

            //Check for header
            ChainManager.Utils_StandardTextEncoding = Encoding.Unicode;
            String str;
            // The signature is read with Unicode set just above because the stored encoding flag
            // is not known yet; the flag at byte 4 of the version record decides the encoding
            // afterwards.
            str = ChainManager.Utils_Chain_ReadString(NODES_INITIAL_BLOCK, 0);
            if (str != HEAD_SIGN)
            {   //no signature
                // An empty string means a fresh file: it gets the signature, the current version
                // and encoding flag 0x01 (UTF-8), while a read-only fresh file is rejected.
                if (str == "")
                {   //empty file
                    if (Kernel.ReadOnly)
                    {
                        throw new StorageNodesManagerFaultException("Le fichier spécifié n'est pas valide et ne peut pas être modifié");
                    }
                    ChainManager.Utils_Chain_WriteString(NODES_INITIAL_BLOCK, 0, HEAD_SIGN, false);
                    BitConvertionHelper.WriteInt32(MiniBuffer, 0, CurrentFormatVersion);
                    MiniBuffer[4] = 0x01;
                    // Five bytes are written at offset 48: the Int32 version followed by the
                    // encoding flag.
                    ChainManager.Chain_Write(NODES_INITIAL_BLOCK, MiniBuffer, 0, 5, (UInt64)(HEAD_SIGN_EXTENT + HEAD_RESERVED_EXTENT), true);
                }
                else
                {   //invalid file
                    // Any other text in the signature slot means the file is not a partition of
                    // this format.
                    throw new InvalidSignatureException(String.Format("Header invalide : {0}", str));
                }
            }
            Array.Clear(MiniBuffer, 0, MiniBuffer.Length);
            // The buffer is cleared first so bytes not covered by the read are zero; six bytes are
            // read but only the first five are interpreted.
            ChainManager.Chain_Read(NODES_INITIAL_BLOCK, MiniBuffer, 0, 6, (UInt64)(HEAD_RESERVED_EXTENT + HEAD_SIGN_EXTENT));
            Int32 ver = BitConvertionHelper.ReadInt32(MiniBuffer, 0);
            // Versions outside the MinSupportedVerison..CurrentFormatVersion range throw before
            // any node is read.
            if (ver > CurrentFormatVersion || ver < MinSupportedVerison) throw new NotSupportedVersionException(String.Format("La version du fichier ( {0} ) n'est pas supportée", ver));
            Byte encodingKind = MiniBuffer[4];
            // Flag 0x00 selects Unicode and 0x01 UTF-8; new files always get 0x01, and any other
            // value stops the open.
            switch (encodingKind)
            {
                case 0x00:
                    ChainManager.Utils_StandardTextEncoding = Encoding.Unicode;
                    break;
                case 0x01:
                    ChainManager.Utils_StandardTextEncoding = Encoding.UTF8;
                    break;
                default:
                    throw new NotSupportedException(String.Format("Encodage des chaines non reconnu: {0}", encodingKind));
            }

            //Check faults
            if (!Kernel.ReadOnly)
            {
                // On a writable file the root node gets its child register, sequential-children
                // register and name block allocated if absent, and its parent set to itself, the
                // same self-parent mark Node_Create_Root uses for roots.
                Node_Direct_GetBlockForId(NODES_ROOT_BLOCK_ID, Node_FlatDataItem.ChildsBlock, true);
                Node_Direct_GetBlockForId(NODES_ROOT_BLOCK_ID, Node_FlatDataItem.IndexedChildsBlock, true);
                Node_Direct_GetBlockForId(NODES_ROOT_BLOCK_ID, Node_FlatDataItem.NameBlock, true);
                Node_Direct_SetParent(NODES_ROOT_BLOCK_ID, NODES_ROOT_BLOCK_ID);
            }
        }

        #endregion

        #region Binary tree indexing

        /// <summary>
        /// Indique si une node est initialisée pour le parcourt binaire
        /// </summary>
        /// <param name="node">Le block de la node initiale</param>
        public virtual Boolean BinaryTree_Node_IsBinaryTree(UInt64 node, Boolean autoInit)
        {
            // The tree record lives in the node's child-register block, tagged by UInt64.MaxValue
            // in its first 8 bytes. Without a child register, autoInit allocates and initializes
            // one and returns true; otherwise false. The block is read with Block_Low_Read, so
            // only the first block of the chain is consulted.
            ChainManager.Chain_CheckInvalidBlock(node);

            UInt64 bTreeBlock;
            lock (nodeOperations)
            {

                bTreeBlock = Node_Direct_GetBlockForId(node, Node_FlatDataItem.ChildsBlock, false);

                if (bTreeBlock == 0)
                {
                    if (autoInit)
                    {
                        BinaryTree_Node_Init(node);
                        return true;
                    }
                    return false;
                }

                lock (MiniBuffer)
                {
                    ChainManager.Kernel.Block_Low_Read(bTreeBlock, MiniBuffer, 0, sizeof(UInt64), 0);
                    // A plain register starts with a 4-byte count, so eight bytes of all ones
                    // distinguish a tree record from a register.
                    return MiniBuffer.ReadUInt64(0) == UInt64.MaxValue;
                }
            }
        }

        /// <summary>
        /// Réinitialise une node pour utilisation des méthodes de parcourt binaire
        /// </summary>
        /// <param name="node">La node à réinitialiser</param>
        public virtual void BinaryTree_Node_Init(UInt64 node)
        {
            // Allocates the child-register block if absent, then writes a whole block of zeros
            // with the marker in front, so parent, root owner, left, right, childs root and child
            // count all restart at 0 and any earlier register contents in that block are
            // overwritten.
            ChainManager.Chain_CheckInvalidBlock(node);

            UInt64 bTreeBlock;
            lock (nodeOperations)
            {
                bTreeBlock = Node_Direct_GetBlockForId(node, Node_FlatDataItem.ChildsBlock, true);
                lock (MiniBuffer)
                {
                    Array.Clear(MiniBuffer, 0, MiniBuffer.Length);
                    ulong flag = UInt64.MaxValue;
                    MiniBuffer.WriteUInt64(0, flag);
                    ChainManager.Kernel.Block_Low_Write(bTreeBlock, MiniBuffer, 0, MiniBuffer.Length, 0);
                }
            }
        }

        /// <summary>
        /// Obtient un élément d'une node sur un arbre binaire
        /// </summary>
        /// <param name="node">le block de la node</param>
        public virtual UInt64 BinaryTree_Node_GetElement(UInt64 node, BinaryTreeElement element)
        {
            // Record layout, 8 bytes each: marker at 0, parent 8, root owner 16, left 24, right
            // 32, childs root 40, child count 48. The node argument is replaced by its
            // child-register block, which is allocated if absent, so even a read can allocate.
            ChainManager.Chain_CheckInvalidBlock(node);

            UInt32 index;
            lock (nodeOperations)
            {
                node = Node_Direct_GetBlockForId(node, Node_FlatDataItem.ChildsBlock, true);
                lock (MiniBuffer)
                {
                    index = 0;
                    switch (element)
                    {
                        case BinaryTreeElement.ParentKey:
                            index = 8;
                            break;
                        case BinaryTreeElement.RootOwner:
                            index = 8 * 2;
                            break;
                        case BinaryTreeElement.LeftKey:
                            index = 8 * 3;
                            break;
                        case BinaryTreeElement.RightKey:
                            index = 8 * 4;
                            break;
                        case BinaryTreeElement.ChildsRoot:
                            index = 8 * 5;
                            break;
                        case BinaryTreeElement.ChildCount:
                            index = 8 * 6;
                            break;
                        default:
                            throw new NotSupportedException(element.ToString());
                    }
                    // Block_Low_Read works on the single block, so every offset here stays inside
                    // the first block of the chain.
                    ChainManager.Kernel.Block_Low_Read(node, MiniBuffer, 0, 8, index);
                    return MiniBuffer.ReadUInt64(0);
                }
            }
        }

        /// <summary>
        /// Modifie un élément d'une node sur un arbre binaire
        /// </summary>
        /// <param name="node">le block de la node</param>
        /// <param name="value">La nouvelle valeur</param>
        public virtual void BinaryTree_Node_SetElement(UInt64 node, BinaryTreeElement element, UInt64 value)
        {
            // Uses the same offsets as BinaryTree_Node_GetElement and writes only the chosen
            // 8-byte field; a node is refused as its own parent before anything is written.
            ChainManager.Chain_CheckInvalidBlock(node);
            if (element == BinaryTreeElement.ParentKey && node == value) throw new InvalidOperationException("Une node ne peut pas être son propre parent");

            UInt32 index;
            lock (nodeOperations)
            {
                node = Node_Direct_GetBlockForId(node, Node_FlatDataItem.ChildsBlock, true);
                lock (MiniBuffer)
                {
                    index = 0;
                    switch (element)
                    {
                        case BinaryTreeElement.ParentKey:
                            index = 8;
                            break;
                        case BinaryTreeElement.RootOwner:
                            index = 8 * 2;
                            break;
                        case BinaryTreeElement.LeftKey:
                            index = 8 * 3;
                            break;
                        case BinaryTreeElement.RightKey:
                            index = 8 * 4;
                            break;
                        case BinaryTreeElement.ChildsRoot:
                            index = 8 * 5;
                            break;
                        case BinaryTreeElement.ChildCount:
                            index = 8 * 6;
                            break;
                        default:
                            throw new NotSupportedException(element.ToString());
                    }
                    MiniBuffer.WriteUInt64(0, value);
                    ChainManager.Kernel.Block_Low_Write(node, MiniBuffer, 0, 8
                        , index);
                }
            }
        }

        /// Obtient le nombre d'élements contenus dans un arbre
        public virtual UInt32 BinaryTree_Node_GetChildCount(UInt64 node)
        {
            // The stored count is 64 bits wide; the cast keeps its low 32 bits.
            ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {
                return (UInt32)BinaryTree_Node_GetElement(node, BinaryTreeElement.ChildCount);
            }
        }

        /// Modifie le nombre d'élements contenus dans un arbre
        protected virtual void BinaryTree_Node_SetChildCount(UInt64 node, UInt32 newValue)
        {
            // Stores the count in the 8-byte ChildCount field of the owner's record.
            ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {
                BinaryTree_Node_SetElement(node, BinaryTreeElement.ChildCount, newValue);
            }
        }

        /// Ajoute un élement à l'arbre
        public virtual void BinaryTree_Node_Add(UInt64 target, UInt64 node)
        {
            // Inserts node into target's tree ordered by lowercase name: an empty tree makes it
            // the root with parent 0 and RootOwner target; otherwise the walk goes right on a
            // larger name and left on a smaller one until an empty slot is found. Example: adding
            // "b" under root "a" compares 1, finds a's right slot empty and links there. Only
            // results of exactly 1 or -1 descend; anything else, including 0, throws as a
            // duplicate.
            ChainManager.Chain_CheckInvalidBlock(target);
            UInt64 originalTarget = target;


            String nodeName;

            UInt64 root, right, left;
            Boolean failed = false;
            lock (nodeOperations)
            {
                nodeName = this.Node_Get_Name(node);
                // Tree ordering needs a key, so a nameless node is rejected before anything is
                // written.
                if (nodeName == null || nodeName == "") throw new ArgumentNullException("nodeName");
                // Lowercasing here and in BinaryTree_Node_Search keeps insertion order and lookup
                // order in agreement.
                nodeName = nodeName.ToLower();

                //Get root
                try
                {
                    root = BinaryTree_Node_GetElement(target, BinaryTreeElement.ChildsRoot);
                    if (root == 0)
                    {
                        BinaryTree_Node_SetElement(target, BinaryTreeElement.ChildsRoot, node);
                        // Parent 0 marks the tree root, and only the root stores RootOwner
                        // pointing back to the owner node.
                        BinaryTree_Node_SetElement(node, BinaryTreeElement.ParentKey, 0);
                        BinaryTree_Node_SetElement(node, BinaryTreeElement.RootOwner, target);
                        return;
                    }
                    else
                    {

                        target = root;
                        while (true)
                        {
                            switch (nodeName.CompareTo(Node_Get_Name(target).ToLower()))
                            {
                                case 1:
                                    right = BinaryTree_Node_GetElement(target, BinaryTreeElement.RightKey);
                                    if (right == 0)
                                    {
                                        BinaryTree_Node_SetElement(target, BinaryTreeElement.RightKey, node);
                                        BinaryTree_Node_SetElement(node, BinaryTreeElement.ParentKey, target);
                                        return;
                                    }
                                    target = right;
                                    break;
                                case -1:
                                    left = BinaryTree_Node_GetElement(target, BinaryTreeElement.LeftKey);
                                    if (left == 0)
                                    {
                                        BinaryTree_Node_SetElement(target, BinaryTreeElement.LeftKey, node);
                                        BinaryTree_Node_SetElement(node, BinaryTreeElement.ParentKey, target);
                                        return;
                                    }
                                    target = left;
                                    break;
                                case 0:
                                default:
                                    throw new InvalidOperationException(String.Format("Une clef nommée {0} existe déjà", nodeName));
                            }
                        }
                    }
                }
                catch
                {
                    // The flag stops the finally block from counting an insertion that threw; the
                    // exception is rethrown unchanged.
                    failed = true;
                    throw;
                }
                finally
                {
                    // The count increment sits in the finally block, so it runs on every normal exit
                    // from the try block, including the early root return.
                    if (!failed) BinaryTree_Node_SetChildCount(originalTarget, BinaryTree_Node_GetChildCount(originalTarget) + 1);
                }
            }
        }

        /// Supprime un élément de l'arbre
        public virtual Boolean BinaryTree_Node_Delete(UInt64 target, String nodeName)
        {
            // Looks the node up by name first; a name not in the tree gives block 0, for which the
            // delete returns false without changing the count.
            ChainManager.Chain_CheckInvalidBlock(target);

            UInt64 node;
            lock (nodeOperations)
            {
                node = BinaryTree_Node_Search(target, nodeName);
                return BinaryTree_Node_Delete(target, node);
            }
        }

        protected virtual Boolean BinaryTree_Node_Delete(UInt64 target, UInt64 node)
        {

            // Standard binary-search-tree removal split into leaf, single-child and two-child
            // cases, followed by a decrement of the owner's child count; the removed node's own
            // fields are left as they were.
            UInt64 originalTarget = target;
            if (node == 0)
            {
                return false;
            }

            // All three links are read before any case runs, because the helpers rewrite
            // neighbours' links and would otherwise change what is read.
            UInt64 right = BinaryTree_Node_GetElement(node, BinaryTreeElement.RightKey),
                left = BinaryTree_Node_GetElement(node, BinaryTreeElement.LeftKey),
                parent = BinaryTree_Node_GetElement(node, BinaryTreeElement.ParentKey);

            //1 - No left or right
            if (left == 0 && right == 0)
            {   //no left or right child
                BinaryTree_Node_DeleteWithZeroChild(target, node, parent);
            }
            else if (left == 0 || right == 0)
            {   //left or right
                BinaryTree_Node_DeleteWithOneChild(target, node, right, left, parent);
            }
            else
            {   //left and right
                BinaryTree_Node_DeleteWithTwoChilds(target, node, right, left, parent);
            }
            BinaryTree_Node_SetChildCount(originalTarget, BinaryTree_Node_GetChildCount(originalTarget) - 1);
            return true;
        }

        protected virtual void BinaryTree_Node_DeleteWithZeroChild(UInt64 target, UInt64 node, UInt64 parent)
        {
            // A leaf only has to vanish from the slot that points at it: the parent's left or
            // right field, or the owner's ChildsRoot when it was the tree root.
            if (parent != 0)
            {   //has left or right parent
                if (BinaryTree_Node_GetElement(parent, BinaryTreeElement.LeftKey) == node)
                {   //is left parent
                    BinaryTree_Node_SetElement(parent, BinaryTreeElement.LeftKey, 0);
                }
                else
                {   //is right parent
                    BinaryTree_Node_SetElement(parent, BinaryTreeElement.RightKey, 0);
                }
            }
            else
            {   //is root parent
                BinaryTree_Node_SetElement(target, BinaryTreeElement.ChildsRoot, 0);
            }
        }

        /// <summary>
        /// Splices the single child into the removed node's place; when the removed node was the
        /// tree root, the child becomes root with RootOwner set to target and parent 0, the same
        /// shape BinaryTree_Node_Add gives a new root.
        /// </summary>
        protected virtual void BinaryTree_Node_DeleteWithOneChild(UInt64 target, UInt64 node, UInt64 right, UInt64 left, UInt64 parent)
        {
            if (parent != 0)
            {   //has left or right parent
                if (BinaryTree_Node_GetElement(parent, BinaryTreeElement.LeftKey) == node)
                {   //is left parent
                    BinaryTree_Node_SetElement(parent, BinaryTreeElement.LeftKey, right != 0 ? right : left);
                }
                else
                {   //is right parent
                    BinaryTree_Node_SetElement(parent, BinaryTreeElement.RightKey, right != 0 ? right : left);
                }
                BinaryTree_Node_SetElement(right != 0 ? right : left, BinaryTreeElement.ParentKey, parent);
            }
            else
            {   //is root parent
                BinaryTree_Node_SetElement(target, BinaryTreeElement.ChildsRoot, right != 0 ? right : left);
                BinaryTree_Node_SetElement(right != 0 ? right : left, BinaryTreeElement.RootOwner, target);
                BinaryTree_Node_SetElement(right != 0 ? right : left, BinaryTreeElement.ParentKey, 0);
            }
        }

        /// <summary>
        /// Replaces the node with its in-order successor, the leftmost node of its right subtree.
        /// The successor has no left child, so the recursive delete takes the leaf or single-child
        /// path, after which it is hung in the removed node's place and given that node's left and
        /// right subtrees.
        /// </summary>
        protected virtual void BinaryTree_Node_DeleteWithTwoChilds(UInt64 target, UInt64 node, UInt64 right, UInt64 left, UInt64 parent)
        {
            UInt64 next = right;
            UInt64 tmp = 0;
            while (true)
            {
                tmp = BinaryTree_Node_GetElement(next, BinaryTreeElement.LeftKey);
                if (tmp != 0) next = tmp;
                else break;
            }
            // This recursive delete also lowers the owner's count, so it is raised back here, as
            // the outer delete lowers it again.
            BinaryTree_Node_Delete(target, next);
            BinaryTree_Node_SetChildCount(target, BinaryTree_Node_GetChildCount(target) + 1);
            if (parent != 0)
            { //has some parent
                if (BinaryTree_Node_GetElement(parent, BinaryTreeElement.LeftKey) == node)
                {   //is left parent
                    BinaryTree_Node_SetElement(parent, BinaryTreeElement.LeftKey, next);
                }
                else
                {   //is right parent
                    BinaryTree_Node_SetElement(parent, BinaryTreeElement.RightKey, next);
                }
                BinaryTree_Node_SetElement(next, BinaryTreeElement.ParentKey, parent);
            }
            else
            {   //is parent root
                BinaryTree_Node_SetElement(target, BinaryTreeElement.ChildsRoot, next);
                BinaryTree_Node_SetElement(next, BinaryTreeElement.RootOwner, target);
                BinaryTree_Node_SetElement(next, BinaryTreeElement.ParentKey, 0);
            }
            //finally affect node new childs and parent
            BinaryTree_Node_SetElement(next, BinaryTreeElement.LeftKey, left);
            // When the successor is the right child itself, it keeps its own right subtree;
            // otherwise the original right child, now without the successor, becomes its right
            // subtree. Example: removing m with right child t that has no left child makes next =
            // t, and t keeps its own right link.
            UInt64 tmpRight = next != right ? right : BinaryTree_Node_GetElement(right, BinaryTreeElement.RightKey);
            BinaryTree_Node_SetElement(next, BinaryTreeElement.RightKey, tmpRight);
            BinaryTree_Node_SetElement(left, BinaryTreeElement.ParentKey, next);
            if (tmpRight != 0)
            {
                BinaryTree_Node_SetElement(tmpRight, BinaryTreeElement.ParentKey, next);
            }
        }

        /// Recherche une node à partir de son nom
        public virtual UInt64 BinaryTree_Node_Search(UInt64 target, String nodeName)
        {
            // Walks from the tree root comparing lowercase names: equal returns the block,
            // otherwise it goes right or left and returns 0 on reaching an empty slot. An empty
            // name and an empty tree also give 0.
            ChainManager.Chain_CheckInvalidBlock(target);

            if (nodeName == null || nodeName == "") return 0;

            UInt64 node, left, right;

            lock (nodeOperations)
            {
                node = BinaryTree_Node_GetElement(target, BinaryTreeElement.ChildsRoot);

                nodeName = nodeName.ToLower();

                if (node == 0)
                {
                    return 0;
                }
                target = node;
                while (true)
                {
                    switch (nodeName.CompareTo(Node_Get_Name(target).ToLower()))
                    {
                        case 0:
                            return target;
                        case 1:
                            right = BinaryTree_Node_GetElement(target, BinaryTreeElement.RightKey);
                            if (right == 0)
                            {
                                return 0;
                            }
                            target = right;
                            break;
                        case -1:
                            left = BinaryTree_Node_GetElement(target, BinaryTreeElement.LeftKey);
                            if (left == 0)
                            {
                                return 0;
                            }
                            target = left;
                            break;
                        default:
                            // Any comparison result other than -1, 0 or 1 lands here.
                            throw new NotSupportedException("!!");
                    }
                }
            }
        }


        /// Recherche les <paramref name="maxcount"/> prochains élements de l'arbre depuis une node
        /// <remarks>Le premier élement est lui-même retourné</remarks>
        public virtual UInt64[] BinaryTree_Node_Traverse(UInt64 node, Int32 maxcount)
        {
            // Starts the in-order walk at the owner's tree root, so the first element returned is
            // the smallest name.
            return BinaryTree_Node_Traverse_Continue(BinaryTree_Node_GetElement(node, BinaryTreeElement.ChildsRoot), maxcount);
        }

        /// Recherche les <paramref name="maxcount"/> prochains élements de l'arbre depuis une node
        public virtual UInt64[] BinaryTree_Node_Traverse_Continue(UInt64 startNode, Int32 maxcount)
        {
            return BinaryTree_Node_Traverse_Continue_FromIndex(startNode, 0, maxcount);
        }

        /// Recherche les <paramref name="maxcount"/> prochains élements de l'arbre depuis une node en commencant à l'élement <paramref name="startIndex"/>
        public virtual UInt64[] BinaryTree_Node_Traverse_Continue_FromIndex(UInt64 startNode, UInt32 startIndex, Int32 maxcount)
        {
            // Iterative in-order walk using parent links and the previously visited node instead
            // of a stack: arriving from the parent it goes left, a node is emitted when it has no
            // left child or the walk returns from its left, then the walk goes right, then up.
            // Example: root m, left c, right t gives c, m, t, and the walk ends when it climbs
            // from m to parent 0. The first startIndex emitted nodes are skipped and at most
            // maxcount are returned.
            if (startNode < 1) return new UInt64[0];

            List<UInt64> blocks = new List<UInt64>();
            Int32 count = 0;
            UInt64 next = 0, last = 0, parent = 0, left = 0, right = 0;
            while (count < maxcount && startNode != 0)
            {
                left = BinaryTree_Node_GetElement(startNode, BinaryTreeElement.LeftKey);
                right = BinaryTree_Node_GetElement(startNode, BinaryTreeElement.RightKey);
                parent = BinaryTree_Node_GetElement(startNode, BinaryTreeElement.ParentKey);
                // Starting from an inner node, last is 0 and differs from its parent, so that
                // node's left subtree is skipped and the node is emitted first before the walk
                // continues through its right subtree and ancestors.
                if (last == parent)
                {
                    last = startNode;
                    next = left;
                }
                if (next == 0 || last == left)
                {
                    if (startIndex < 1)
                    {
                        blocks.Add(startNode);
                        count++;
                    }
                    else
                    {
                        startIndex--;
                    }
                    last = startNode;
                    next = right;
                }
                if (next == 0 || last == right)
                {
                    last = startNode;
                    next = parent;
                }
                startNode = next;
            }
            return blocks.ToArray();
        }

        /// Vérifie l'intégrité d'un arbre en vérifiant... tous ses élements un par un
        public virtual void BinaryTree_CheckIntegrity(UInt64 startNode)
        {
            // Recurses through both subtrees and throws at the first child whose stored parent
            // does not point back to the node it hangs under; recursion depth equals the tree's
            // height.
            ChainManager.Chain_CheckInvalidBlock(startNode);

            UInt64 right = 0, left = 0;
            lock (nodeOperations)
            {
                right = BinaryTree_Node_GetElement(startNode, BinaryTreeElement.RightKey);
                left = BinaryTree_Node_GetElement(startNode, BinaryTreeElement.LeftKey);
                if (right != 0)
                {
                    if (!(BinaryTree_Node_GetElement(right, BinaryTreeElement.ParentKey) == startNode)) throw new InvalidOperationException("Parent invalide");
                    BinaryTree_CheckIntegrity(right);
                }
                if (left != 0)
                {
                    if (!(BinaryTree_Node_GetElement(left, BinaryTreeElement.ParentKey) == startNode)) throw new InvalidOperationException("Parent invalide"); BinaryTree_CheckIntegrity(left);
                }
            }
        }

        #endregion

        #region Cache operations

        /// <summary>
        ///     Retrouve un cache valide pour la node spécifiée
        /// </summary>
        /// <param name="node">la node pour laquelle retrouver un cache</param>
        /// <returns>Un élément de cache</returns>
        public virtual NodeChainCacheItem Cache_RetrieveCacheForNode(UInt64 node)
        {
            // Creates a cache item stamped with the node and the chain manager's current DefragId,
            // so later reads and writes can check whether its positions still apply.
            lock (nodeOperations)
            {
                ChainManager.Chain_CheckInvalidBlock(node);
                return new NodeChainCacheItem()
                {
                    node = node
                    ,
                    defragId = ChainManager.DefragId
                };
            }
        }
        /// <summary>
        ///     Valide un cache
        /// </summary>
        /// <param name="node">La node associée</param>
        /// <param name="item">L'item de cache à vérifier</param>
        /// <returns>Vrai</returns>
        public virtual Boolean Cache_ValidateCache(UInt64 node, NodeChainCacheItem item)
        {
            // An item is only usable for the same node and while the chain manager's DefragId
            // still equals the value stamped into it.
            if (item == null || item.node != node || item.defragId != ChainManager.DefragId) return false;
            return true;
        }
        /// <summary>
        ///     Défragmente un cache et réinitialise ses valeurs internes
        /// </summary>
        /// <param name="node">la node asscocièe</param>
        /// <param name="item">le cache à défragmenter</param>
        protected virtual void Cache_CorrectCache(UInt64 node, NodeChainCacheItem item)
        {
            // A stale item is reset in place and restamped, so the caller's reference stays valid
            // while its positions start from zero.
            if (!Cache_ValidateCache(node, item))
            {
                item.Reset();
                item.node = node;
                item.defragId = ChainManager.DefragId;
            }
        }
        #endregion


        #region Node basics operations
        /// <summary>
        ///     Les différents éléments "cachés" dans le block de base d'une node
        /// </summary>
        protected enum Node_FlatDataItem : byte
        {
            /// <summary>
            ///     Le nom du node
            /// </summary>
            NameBlock = 0x00,
            /// <summary>
            ///     Le parent du node
            /// </summary>
            ParentBlock = 0x01,
            /// <summary>
            ///     Le registre de liste des childs du node
            /// </summary>
            ChildsBlock = 0x02,
            /// <summary>
            ///     Le registre de liste des sequential childs du node
            ///     <remarks>Une recherche est impossible ici</remarks>
            /// </summary>
            IndexedChildsBlock = 0x03,
            /// <summary>
            ///     La node alternative du node
            /// </summary>
            AlternativeRoot = 0x04,
            /// <summary>
            ///     Le registre indexé de node
            /// </summary>
            IndexedNodesBlock = 0x05,
            /// <summary>
            ///     La taille des données directes du node
            /// </summary>
            NodeDirectDataSize = 0x06,
        }

        /// <summary>
        /// Slot n of the header is at 8 × n, so the offsets run 0, 8, 16, 24, 32, 40 and 48.
        /// </summary>
        protected virtual UInt16 Node_FlatDataItem_GetOffset(Node_FlatDataItem item)
        {
            switch (item)
            {
                case Node_FlatDataItem.NameBlock:
                    return 0;
                case Node_FlatDataItem.ParentBlock:
                    return 8;
                case Node_FlatDataItem.ChildsBlock:
                    return 8 * 2;
                case Node_FlatDataItem.IndexedChildsBlock:
                    return 8 * 3;
                case Node_FlatDataItem.AlternativeRoot:
                    return 8 * 4;
                case Node_FlatDataItem.IndexedNodesBlock:
                    return 8 * 5;
                case Node_FlatDataItem.NodeDirectDataSize:
                    return 8 * 6;
                default:
                    throw new NotSupportedException(item.ToString());
            };
        }
        /// <summary>
        /// Seven 8-byte slots give 56 header bytes; the node's own data starts right after them.
        /// </summary>
        protected virtual UInt16 Node_FlatDataItem_TotalSize()
        {
            return 8 * 7;
        }

        /// <summary>
        /// Reads an 8-byte slot from the node's chain, where 0 means absent. With allocateIfNull
        /// the AlternativeRoot slot gets a new root node parented to this node, and any other slot
        /// gets a fresh one-block chain preferably on the node's page; the new id is written back
        /// to the slot. The data-length slot holds a length, not a block, so it is never allocated.
        /// </summary>
        protected virtual UInt64 Node_Direct_GetBlockForId(UInt64 node, Node_FlatDataItem item, Boolean allocateIfNull)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            //client can't set this
            if (item == Node_FlatDataItem.NodeDirectDataSize) allocateIfNull = false;
            else
                Node_Direct_CheckBlockIdIsChain(item);


            UInt64 toReturn = 0;
            lock (nodeOperations)
            {
                lock (MiniBuffer)
                {
                    ChainManager.Chain_Read(node, MiniBuffer, 0, 8, Node_FlatDataItem_GetOffset(item));
                    toReturn = MiniBuffer.ReadUInt64(0);
                    if (toReturn == 0 && allocateIfNull)
                    {
                        if (item == Node_FlatDataItem.AlternativeRoot)
                        {
                            toReturn = Node_Create_Root();
                            Node_Direct_SetParent(toReturn, node);
                        }
                        else
                        {
                            // Requesting the node's page keeps a node and its registers close
                            // together in the file.
                            toReturn = this.ChainManager.Chain_Alloc(Kernel.Page_GetPageForBlock(node), 1);
                        }
                        Node_Direct_SetBlockForId(node, item, toReturn);
                    }
                }
            }
            return toReturn;
        }

        /// <summary>
        /// Writes an 8-byte slot; the data-length slot is written too, without the chain-slot
        /// check, since it holds a byte count.
        /// </summary>
        protected virtual void Node_Direct_SetBlockForId(UInt64 node, Node_FlatDataItem item, UInt64 newBlock)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            //client can't set this
            if (item != Node_FlatDataItem.NodeDirectDataSize)
                Node_Direct_CheckBlockIdIsChain(item);


            lock (nodeOperations)
            {
                lock (MiniBuffer)
                {
                    MiniBuffer.WriteUInt64(0, newBlock);
                    ChainManager.Chain_Write(node, MiniBuffer, 0, 8, Node_FlatDataItem_GetOffset(item), true);
                }
            }
        }

        /// <summary>
        /// Only the two register slots that list children can be scanned by name.
        /// </summary>
        protected virtual void Node_Direct_CheckBlockIdIsEnumeration(Node_FlatDataItem item)
        {
            switch (item)
            {
                case Node_FlatDataItem.ChildsBlock:
                case Node_FlatDataItem.IndexedChildsBlock:
                    break;
                default:
                    throw new StorageNodesManagerFaultException(String.Format("{0} n'est pas valide pour cette opération", item));
            };
        }
        /// <summary>
        /// Accepts every slot except the data length, which is the only one that does not hold a
        /// block id.
        /// </summary>
        protected virtual void Node_Direct_CheckBlockIdIsChain(Node_FlatDataItem item)
        {
            switch (item)
            {
                case Node_FlatDataItem.NameBlock:
                case Node_FlatDataItem.ParentBlock:
                case Node_FlatDataItem.ChildsBlock:
                case Node_FlatDataItem.IndexedChildsBlock:
                case Node_FlatDataItem.AlternativeRoot:
                case Node_FlatDataItem.IndexedNodesBlock:
                    break;
                default:
                    throw new StorageNodesManagerFaultException(String.Format("{0} n'est pas valide pour cette opération", item));
            };
        }
        #endregion


        #region List operations

        /// <summary>  
        ///     Obtient le nombre de références d'un registre de node donné
        ///  </summary>
        ///<remarks>La première référence est en position à 4 octets</remarks>
        public virtual UInt32 Node_List_GetLength(UInt64 registerBlock)
        {
            // The count is the UInt32 in the first 4 bytes of the register chain.
            ChainManager.Chain_CheckInvalidBlock(registerBlock);

            UInt32 toReturn = 0;

            lock (this.nodeOperations)
            {
                lock (this.listOperationsLock)
                {
                    lock (MiniBuffer)
                    {
                        ChainManager.Chain_Read(registerBlock, MiniBuffer, 0, 4, 0);
                        toReturn = MiniBuffer.ReadUInt32(0);
                    }
                }
            }
            return toReturn;
        }
        /// <summary>  Permet de régler le nombre 
        /// de block servant de références dans 
        /// un register </summary>
        ///<remarks>La première référence est en position à 4 octets</remarks>
        public virtual void Node_List_SetLength(UInt64 registerBlock, UInt32 newLength)
        {
            // Rewrites the count only; the chain keeps its size until Node_List_Pack or
            // Node_List_Clear adjusts it.
            ChainManager.Chain_CheckInvalidBlock(registerBlock);

            lock (nodeOperations)
            {
                lock (listOperationsLock)
                {
                    lock (MiniBuffer)
                    {
                        MiniBuffer.WriteUInt32(0, newLength);
                        ChainManager.Chain_Write(registerBlock, MiniBuffer, 0, 4, 0, true);
                    }
                }
            }
        }

        /// <summary>
        /// Resizes the register chain to fit its entries: bytes = count × 8 + 4 and blocks = bytes
        /// / block space + 1. Example with a 512-byte block space: 100 entries need 804 bytes, so
        /// 804 / 512 + 1 = 2 blocks.
        /// </summary>
        public virtual void Node_List_Pack(UInt64 registerBlock)
        {

            UInt32 len;
            UInt64 newBlock;
            UInt64 newCnt;
            lock (nodeOperations)
            lock (this.listOperationsLock)
            {
                len = Node_List_GetLength(registerBlock);
                newBlock = ((UInt64)len * 8) + 4;
                newCnt = (newBlock / StorageChainManager.AddresseableBlockSpace) + 1;
                this.ChainManager.Chain_AdjustCount(registerBlock, newCnt);
            }
        }

        /// <summary> 
        /// Affecte une block à une entrée d'un register
        ///</summary>
        public virtual void Node_List_SetItem(UInt64 registerBlock, UInt32 index, UInt64 newValue)
        {
            lock (nodeOperations)
            {
                lock (listOperationsLock)
                {
                    lock (MiniBuffer)
                    {
                        if (!(index < Node_List_GetLength(registerBlock))) throw new ArgumentOutOfRangeException("index >= length");
                        Node_List_SetItem_NoCheck(registerBlock, index, newValue);
                    }
                }
            }
        }
        /// <summary>
        /// Returns every entry from startIndex to the end, capped at Int32.MaxValue entries, and an
        /// empty array when startIndex is at or past the count. The loop runs from index 0 and
        /// advances the offset by 8 for each entry, but reads only from startIndex on.
        /// </summary>
        public virtual UInt64[] Node_List_GetAllItems(UInt64 registerBlock, UInt32 startIndex)
        {
            UInt64 length, lenToCopy;
            UInt64[] blocks;
            UInt64 pos;
            UInt32 i;
            lock (nodeOperations)
            {
                lock (listOperationsLock)
                {
                    lock (MiniBuffer)
                    {
                        length = Node_List_GetLength(registerBlock);
                        lenToCopy = length;
                        if (!(startIndex < length)) return new UInt64[] { };
                        length -= startIndex;
                        // Arrays are limited to Int32 lengths, so a longer remainder is cut and
                        // callers loop on the returned length.
                        if (!(length < Int32.MaxValue)) length = Int32.MaxValue;

                        blocks = new UInt64[length];
                        pos = 4;
                        for (i = 0; i < lenToCopy; i++)
                        {
                            if (!(i < startIndex))
                            {
                                if (!(i - startIndex < length))
                                {
                                    break;
                                }
                                ChainManager.Chain_Read(registerBlock, MiniBuffer, 0, 8, pos);
                                blocks[i - startIndex] = MiniBuffer.ReadUInt64(0);
                                ChainManager.Chain_Seek_Closer(ref registerBlock, ref pos, true);
                            }
                            pos += 8;
                        }
                        return blocks;
                    }
                }
            }
        }
        /// <summary> 
        /// Obtient la block attribué à une entrée d'un register
        ///</summary>
        public virtual UInt64 Node_List_GetItem(UInt64 registerBlock, UInt32 index)
        {
            lock (nodeOperations)
            {
                lock (listOperationsLock)
                {
                    lock (MiniBuffer)
                    {
                        if (!(index < Node_List_GetLength(registerBlock))) throw new ArgumentOutOfRangeException("index >= length");
                        return Node_List_GetItem_NoCheck(registerBlock, index);
                    }
                }
            }
        }
        /// <summary>
        /// Reads entry index at byte 4 + 8 × index without consulting the count, so callers must
        /// already know the index is in range.
        /// </summary>
        public virtual UInt64 Node_List_GetItem_NoCheck(UInt64 registerBlock, UInt32 index)
        {
            lock (nodeOperations)
            {
                lock (listOperationsLock)
                {
                    lock (MiniBuffer)
                    {
                        ChainManager.Chain_Read(registerBlock, MiniBuffer, 0, 8, 4 + (8 * index));
                        return MiniBuffer.ReadUInt64(0);
                    }
                }
            }
        }
        /// <summary>
        /// Writes at byte 4 + 8 × index without consulting the count, so writes past it land in the
        /// chain but stay outside the list until the count is raised.
        /// </summary>
        public virtual void Node_List_SetItem_NoCheck(UInt64 registerBlock, UInt32 index, UInt64 value)
        {
            lock (nodeOperations)
            {
                lock (listOperationsLock)
                {
                    lock (MiniBuffer)
                    {
                        MiniBuffer.WriteUInt64(0, value);
                        ChainManager.Chain_Write(registerBlock, MiniBuffer, 0, 8, 4 + (8 * index), true);
                    }
                }
            }
        }

        /// <summary> 
        /// Vide un register
        ///</summary>
        public virtual void Node_List_Clear(UInt64 registerBlock)
        {
            // Sets the count to 0 and cuts the chain down to one block; the register block itself
            // stays allocated and referenced.
            lock (nodeOperations)
            lock (listOperationsLock)
            {
                Node_List_SetLength(registerBlock, 0);
                ChainManager.Chain_AdjustCount(registerBlock, 1);
            }
        }

        /// <summary> 
        /// Supprime une référence à un block d'un register
        ///</summary>
        public virtual void Node_List_RemoveItem(UInt64 registerBlock, UInt32 index, Boolean preserveOrder)
        {
            // Ordered removal shifts each later entry down by one; unordered removal moves the
            // last entry into the hole. Example: removing index 1 from [A, B, C, D] gives [A, C,
            // D] in order and [A, D, C] otherwise. The count then drops by one and the chain is
            // packed.
            UInt32 len, i;
            UInt64 temp;
            lock (nodeOperations)
            lock (listOperationsLock)
            {
                len = this.Node_List_GetLength(registerBlock);
                if (!(index < len)) throw new ArgumentOutOfRangeException("index");
                if (preserveOrder)
                {
                    for (i = index; i < len - 1; i++)
                    {
                        this.Node_List_SetItem(registerBlock, i, this.Node_List_GetItem(registerBlock, i + 1));
                    }
                }
                else
                {
                    if (index < len - 1)
                    {
                        temp = this.Node_List_GetItem(registerBlock, len - 1);
                        this.Node_List_SetItem(registerBlock, index, temp);
                    }
                }
                this.Node_List_SetLength(registerBlock, len - 1);
                Node_List_Pack(registerBlock);
            }
        }
        /// <summary> 
        /// Insert une référence à un block dans un register
        ///</summary>
        public virtual void Node_List_InsertItem(UInt64 registerBlock, UInt32 index, UInt64 value)
        {
            // Inserting at the count appends; otherwise the count grows by one, entries are
            // shifted up from the end, and the value is written at index. Example: inserting X at
            // 1 into [A, B, C] gives [A, X, B, C].
            uint i;
            uint l;
            lock (nodeOperations)
            lock (listOperationsLock)
            {
                l = this.Node_List_GetLength(registerBlock);
                if (index > l)
                {
                    throw new ArgumentOutOfRangeException("index");
                }
                else if (index == l)
                {
                    this.Node_List_AddItem(registerBlock, value);
                    return;
                }
                this.Node_List_SetLength(registerBlock, l + 1);
                // SetItem only accepts indexes below the stored count, so the count is raised
                // before the new last slot is written.
                this.Node_List_SetItem(registerBlock, l, 0);
                //sort
                for (i = l; i > index; i--)
                {
                    Node_List_SetItem(registerBlock, i, Node_List_GetItem(registerBlock, i - 1));
                }
                this.Node_List_SetItem(registerBlock, index, value);
            }
        }
        /// <summary> 
        /// Ajoute  une référence à un block à un register
        ///</summary>
        public virtual void Node_List_AddItem(UInt64 registerBlock, UInt64 value)
        {
            // The value is written at byte 4 + 8 × count before the count is raised, so if the
            // write throws the stored count still describes only the older entries.
            UInt32 l;
            lock (nodeOperations)
            {
                lock (MiniBuffer)
                {
                    l = this.Node_List_GetLength(registerBlock);
                    MiniBuffer.WriteUInt64(0, value);
                    this.ChainManager.Chain_Write(registerBlock, MiniBuffer, 0, 8, 4 + (8 * l), true);
                    this.Node_List_SetLength(registerBlock, l + 1);
                }
            }
        }
        /// <summary>
        /// Linear scan returning the first matching index, or UInt32.MaxValue when the value is
        /// absent.
        /// </summary>
        public virtual UInt32 Node_List_IndexOf(UInt64 registerBlock, UInt64 value)
        {
            UInt32 len, i;
            UInt64 pos;
            lock (nodeOperations)
            {
                lock (MiniBuffer)
                {
                    len = Node_List_GetLength(registerBlock);
                    pos = 4;
                    for (i = 0; i < len; i++)
                    {
                        this.ChainManager.Chain_Read(registerBlock, MiniBuffer, 0, 8, pos);
                        if (MiniBuffer.ReadUInt64(0) == value) return i;

                        this.ChainManager.Chain_Seek_Closer(ref registerBlock, ref pos, true);
                        pos += 8;
                    }
                    return UInt32.MaxValue;
                }
            }
        }

        /// <summary>
        /// UInt32.MaxValue is the not-found result of Node_List_IndexOf.
        /// </summary>
        public virtual Boolean Node_List_Contains(UInt64 registerBlock, UInt64 value)
        {
            return Node_List_IndexOf(registerBlock, value) < UInt32.MaxValue;
        }

        #endregion

        #region Node & basic operations

        /// <summary>
        /// Writes the parent slot; a node whose parent is itself is a root, and 0 means it hangs
        /// under nothing.
        /// </summary>
        protected virtual void Node_Direct_SetParent(UInt64 node, UInt64 newParent)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            Node_Direct_SetBlockForId(node, Node_FlatDataItem.ParentBlock, newParent);
        }
        protected virtual UInt64 Node_Direct_GetParent(UInt64 node)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            return Node_Direct_GetBlockForId(node, Node_FlatDataItem.ParentBlock, false);
        }
        /// <summary>
        /// Detaches a node from its parent: a standard node is either cleared from the parent's
        /// alternative-root slot or removed unordered from its child register; any other type is
        /// removed from the sequential-nodes register with order kept, so the remaining indexes
        /// stay in sequence. The parent slot is cleared in every case.
        /// </summary>
        protected virtual void Node_Direct_Unlink(UInt64 node)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {
                UInt64 parent = Node_Direct_GetParent(node),
                    blockForParent, indexedParent;
                UInt32 index;
                // Roots point at themselves and detached nodes at 0; neither has a parent list to
                // remove from.
                if (parent > 0 && parent != node)
                {
                    if (Node_Get_Type(node) == NodeType.StandardNode)
                    {
                        if (node == Node_Direct_GetBlockForId(parent, Node_FlatDataItem.AlternativeRoot, false)) Node_Direct_SetBlockForId(parent, Node_FlatDataItem.AlternativeRoot, 0);
                        else
                        {
                            blockForParent = Node_Direct_GetBlockForId(parent, Node_FlatDataItem.ChildsBlock, false);
                            if (blockForParent != 0)
                            {
                                index = Node_List_IndexOf(blockForParent, node);
                                if (index < UInt32.MaxValue)
                                {
                                    Node_List_RemoveItem(blockForParent, index, false);
                                }
                            }
                        }
                    }
                    else
                    {
                        indexedParent = Node_Direct_GetBlockForId(parent, Node_FlatDataItem.IndexedNodesBlock, false);
                        if (indexedParent != 0)
                        {
                            index = Node_List_IndexOf(indexedParent, node);
                            if (index < UInt32.MaxValue)
                            {
                                Node_List_RemoveItem(indexedParent, index, true);
                            }
                        }
                    }
                }
                Node_Direct_SetParent(node, 0);
            }
        }
        /// <summary>
        /// Sets the parent and appends the node to the parent's child register, allocating the
        /// register if needed; no name uniqueness check is made here.
        /// </summary>
        protected virtual void Node_Direct_Link(UInt64 node, UInt64 parent)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            ChainManager.Chain_CheckInvalidBlock(parent);
            lock (nodeOperations)
            {
                Node_Direct_SetParent(node, parent);
                Node_List_AddItem(Node_Direct_GetBlockForId(parent, Node_FlatDataItem.ChildsBlock, true), node);
            }
        }

        /// <summary>
        /// Scans the whole register and collects every entry whose name the chain manager considers
        /// equal, so several blocks can come back; this path never uses the names cache.
        /// </summary>
        protected virtual UInt64[] Node_Direct_GetNamedElementsNode_Array(UInt64 node, String name, Node_FlatDataItem item)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            Node_Direct_CheckBlockIdIsEnumeration(item);

            lock (nodeOperations)
            {
                UInt64 childs = this.Node_Direct_GetBlockForId(node, item, false);
                if (childs == 0) return new UInt64[] { };
                UInt32 count = this.Node_List_GetLength(childs);
                UInt64 value = 0;
                List<UInt64> ret = new List<ulong>();
                UInt64 position = 4;

                lock (MiniBuffer)
                {
                    for (UInt32 i = 0; i < count; i++)
                    {
                        ChainManager.Chain_Read(childs, MiniBuffer, 0, 8, position);
                        value = MiniBuffer.ReadUInt64(0);
                        position += 8;
                        this.ChainManager.Chain_Seek_Closer(ref childs, ref position, true);

                        if (ChainManager.StringEqual(name, Node_Get_Name(value)))
                        {
                            ret.Add(value);
                        }
                    }
                }
                return ret.ToArray();
            }
        }

        /// <summary>
        /// Tries the names cache first; that cache is always built from the child register whatever
        /// item is passed. The linear scan below only runs when the cache cannot be built, and it
        /// returns the first entry whose name matches.
        /// </summary>
        protected virtual UInt64 Node_Direct_GetNamedElementsNode(UInt64 node, String name, Node_FlatDataItem item)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            Node_Direct_CheckBlockIdIsEnumeration(item);
            Dictionary<String, UInt64> cache;
            UInt64 refBlockNode, value;
            UInt32 count, i;
            UInt64 pos;
            String currentName;
            lock (nodeOperations)
            {
                cache = this.Node_NamesCache_LoadCache(node);
                if (cache != null)
                {
                    if (cache.TryGetValue(name, out refBlockNode)) return refBlockNode;
                    return 0;
                }
                refBlockNode = this.Node_Direct_GetBlockForId(node, item, false);

                if (refBlockNode == 0) return 0;
                count = this.Node_List_GetLength(refBlockNode);
                value = 0;
                pos = 4;
                lock (MiniBuffer)
                {
                    for (i = 0; i < count; i++)
                    {
                        ChainManager.Chain_Read(refBlockNode, MiniBuffer, 0, 8, pos);
                        value = MiniBuffer.ReadUInt64(0);
                        pos += 8;
                        ChainManager.Chain_Seek_Closer(ref refBlockNode, ref pos, true);
                        currentName = this.Node_Get_Name(value);
                        if (ChainManager.StringEqual(name, currentName)) return value;
                    }
                }
                return 0;
            }
        }
        /// <summary>
        /// Block 0 is never a node, so a non-zero result means the name exists.
        /// </summary>
        protected virtual Boolean Node_Direct_ContainsNamedElement(UInt64 node, String name, Node_FlatDataItem item)
        {
            return this.Node_Direct_GetNamedElementsNode(node, name, item) != 0;
        }

        /// <summary>
        /// Offsets inside the name block: type at 0, compression method at 1, extra section count
        /// at 2, User1 at 6 and User2 at 7.
        /// </summary>
        protected virtual UInt64 Node_Get_Attribute_Offset(Node_AttributeItem item)
        {
            switch (item)
            {
                case Node_AttributeItem.Node_Type:
                    return 0x00;
                case Node_AttributeItem.Node_InformativeCompressionMethod:
                    return 0x01;
                case Node_AttributeItem.Node_AdditionnalSections:
                    return 0x02;
                case Node_AttributeItem.User1:
                    return 0x02 + 4;
                case Node_AttributeItem.User2:
                    return 0x02 + 5;
                default:
                    throw new NotSupportedException(item.ToString());
            }
        }

        /// <summary>
        /// A node without a name block reads every attribute as 0, which Node_Get_Type maps to
        /// StandardNode.
        /// </summary>
        public virtual Byte Node_Get_Attribute(UInt64 node, Node_AttributeItem item)
        {
            ChainManager.Chain_CheckInvalidBlock(node);

            UInt64 block;
            lock (nodeOperations)
            {
                lock (MiniBuffer)
                {
                    block = Node_Direct_GetBlockForId(node, Node_FlatDataItem.NameBlock, false);
                    if (block == 0)
                    {
                        return 0;
                    }
                    ChainManager.Chain_Read(block, MiniBuffer, 0, 1, this.Node_Get_Attribute_Offset(item));
                    return MiniBuffer[0];
                }
            }
        }
        /// <summary>
        /// Allocates the name block if needed, so setting an attribute on a new node also creates
        /// where its name will live.
        /// </summary>
        public virtual void Node_Set_Attribute(UInt64 node, Node_AttributeItem item, Byte newValue)
        {
            ChainManager.Chain_CheckInvalidBlock(node);

            UInt64 block;
            lock (nodeOperations)
            {
                lock (MiniBuffer)
                {
                    block = Node_Direct_GetBlockForId(node, Node_FlatDataItem.NameBlock, true);
                    MiniBuffer[0] = newValue;
                    ChainManager.Chain_Write(block, MiniBuffer, 0, 1, Node_Get_Attribute_Offset(item), true);
                }
            }
        }


        /// <summary>
        /// The name begins after 8 fixed bytes plus 8 per extra section. Example: 0 sections puts
        /// it at byte 8 and 2 sections at byte 24.
        /// </summary>
        protected virtual UInt16 Node_Name_Attributes_Count(UInt64 node)
        {
            return (UInt16)(8 + (this.Node_Get_Attribute(node, Node_AttributeItem.Node_AdditionnalSections) * 8));
        }
        protected virtual UInt64 Node_NameBlock_NameStart(UInt64 node)
        {
            return this.Node_Name_Attributes_Count(node);
        }

        /// <summary>
        /// A node without a name block has the empty name.
        /// </summary>
        public virtual String Node_Get_Name(UInt64 node)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            UInt64 block;
            lock (nodeOperations)
            {
                block = Node_Direct_GetBlockForId(node, Node_FlatDataItem.NameBlock, false);
                if (block == 0) return "";
                return ChainManager.Utils_Chain_ReadString(block, Node_NameBlock_NameStart(node));
            }
        }
        public virtual void Node_Set_Name(UInt64 node, String newName)
        {
            Node_Set_Name(node, newName, true);
        }
        /// <summary>
        /// A null name is treated as empty. Names the chain manager considers equal are only
        /// rewritten when the exact text differs and is not empty, with no duplicate check or cache
        /// change. A different name can be checked against the parent's children, is written to the
        /// name block, and is swapped in the parent's names cache.
        /// </summary>
        public virtual void Node_Set_Name(UInt64 node, String newName, Boolean checkForDuplicate)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            if (newName == null) newName = "";
            String oldName;
            UInt64 block;
            UInt64 parent;
            Dictionary<String, UInt64> cache;
            lock (nodeOperations)
            {
                oldName = Node_Get_Name(node);
                if (ChainManager.StringEqual(newName, oldName))
                {
                    // A change that the name comparison treats as equal cannot clash with any
                    // sibling, so only the stored text is updated.
                    if (newName != "" && newName != oldName)
                    {
                        block = this.Node_Direct_GetBlockForId(node, Node_FlatDataItem.NameBlock, true);
                        ChainManager.Utils_Chain_WriteString(block, this.Node_NameBlock_NameStart(node), newName, true);
                    }
                }
                else
                {
                    parent = this.Node_Direct_GetParent(node);
                    if (checkForDuplicate)
                    {
                        // Roots and detached nodes have no sibling list to clash with.
                        if (parent != node && parent != 0)
                        {
                            if (Node_Direct_ContainsNamedElement(parent, newName, Node_FlatDataItem.ChildsBlock))
                            {
                                throw new DuplicateEntryNameException(String.Format("Impossible de renommer \"{0}\" en \"{1}\" car un élément portant ce nom existe déjà", oldName, newName));
                            }
                        }
                    }
                    block = this.Node_Direct_GetBlockForId(node, Node_FlatDataItem.NameBlock, true);
                    ChainManager.Utils_Chain_WriteString(block, this.Node_NameBlock_NameStart(node), newName, true);
                    if (parent != 0 && parent != node)
                    {
                        // Loading builds the cache from disk when it is absent; removing the old
                        // key and setting the new one lets later lookups find the node under its
                        // new name.
                        cache = this.Node_NamesCache_LoadCache(parent);
                        if (cache != null)
                        {
                            cache.Remove(oldName);
                            cache[newName] = node;
                        }
                    }

                }

            }
        }

        /// <summary>
        /// Only stored values 0 (standard) and 1 (sequential) are accepted; any other byte is
        /// reported as a corrupt type.
        /// </summary>
        public virtual NodeType Node_Get_Type(UInt64 node)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            Byte type;
            lock (nodeOperations)
            {
                type = Node_Get_Attribute(node, Node_AttributeItem.Node_Type);
                switch (type)
                {
                    case 0x00:
                        return NodeType.StandardNode;
                    case 0x01:
                        return NodeType.SequentialNode;
                    default:
                        throw new StorageNodesManagerFaultException("Le type de node lu dans le fichier n'est pas correcte : " + type.ToString());
                }
            }
        }
        public virtual void Node_Set_Type(UInt64 node, NodeType newType)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {
                Node_Set_Attribute(node, Node_AttributeItem.Node_Type, (Byte)newType);
            }
        }

        /// <summary>
        /// The root node always lives in the reserved block 17.
        /// </summary>
        public virtual UInt64 Node_GetRoot()
        {
            return NODES_ROOT_BLOCK_ID;
        }
        /// <summary>
        /// Creates an unnamed standard node outside any register and marks it as a root by making
        /// it its own parent.
        /// </summary>
        public virtual UInt64 Node_Create_Root()
        {
            UInt64 ret = Node_Create_Node(0, "", false, NodeType.StandardNode);
            this.Node_Direct_SetParent(ret, ret);
            return ret;
        }

        protected virtual List<UInt64> NodeDeletionHistory
        {
            get { return nodeDeletionHistory; }
        }
        protected virtual Stack<UInt64> NodeDeletionStack
        {
            get { return nodeDeletionStack; }
        }
        /// <summary>
        /// Nodes already handled by the current Node_Delete_Node call; their header chains are
        /// released only after the walk, and the list is cleared at the end.
        /// </summary>
        private List<UInt64> nodeDeletionHistory = new List<UInt64>();
        /// <summary>
        /// Work list of nodes still to delete, shared by one Node_Delete_Node call at a time under
        /// its lock.
        /// </summary>
        private Stack<UInt64> nodeDeletionStack = new Stack<UInt64>();
        /// <summary>
        /// Deletes a node and everything reachable from it, depth first with an explicit stack:
        /// alternative root, sequential nodes and standard children are pushed in turn. Each node
        /// leaves the names cache, is unlinked from a parent that is not itself being deleted, and
        /// has its sequential-children chains, registers and name block released. Header chains are
        /// released only after the walk, so the slots of handled nodes stay readable meanwhile.
        /// </summary>
        public virtual void Node_Delete_Node(UInt64 node)
        {
            UInt64 childs;

            UInt32 count;
            UInt32 pos;
            UInt64[] childn;
            int i;
            UInt64[] toProcess;
            lock (this.nodeOperations)
            {
                lock (NodeDeletionStack)
                {
                    NodeDeletionStack.Push(node);
                    childs = 0;
                    count = 0;
                    pos = 0;
                    childn = null;
                    UInt64 currentNode = 0;
                    UInt64 altroot = 0, namesBlock = 0, parent;
                    while (NodeDeletionStack.Count > 0)
                    {
                        currentNode = NodeDeletionStack.Pop();
                        // A node reachable along two paths, for example listed in two registers,
                        // is handled only once.
                        if (NodeDeletionHistory.Contains(currentNode))
                        {
                            continue;
                        }
                        parent = Node_Get_Parent(currentNode);
                        Node_NamesCache_Invalidate(currentNode);
                        Node_NamesCache_Invalidate(parent);
                        // A parent already in the history has had its registers released, so
                        // unlinking from them is skipped; a parent outside the deletion keeps
                        // consistent lists.
                        if (parent != currentNode && parent != 0)
                        {
                            if (!NodeDeletionHistory.Contains(parent))
                            {
                                this.Node_Direct_Unlink(currentNode);
                            }
                        }
                        Node_Direct_SetParent(currentNode, 0);

                        altroot = Node_Direct_GetBlockForId(currentNode, Node_FlatDataItem.AlternativeRoot, false);
                        if (altroot != 0)
                        {
                            NodeDeletionStack.Push(altroot);
                        }
                        childs = Node_Direct_GetBlockForId(currentNode, Node_FlatDataItem.IndexedChildsBlock, false);
                        if (childs != 0)
                        {
                            count = Node_List_GetLength(childs);
                            pos = 0;
                            // Node_List_GetAllItems returns at most Int32.MaxValue entries, so
                            // longer registers are read in several batches, each continuing where
                            // the previous one ended.
                            while (count != 0)
                            {
                                childn = Node_List_GetAllItems(childs, pos);
                                count -= (UInt32)childn.Length;
                                for (i = 0; i < childn.Length; i++)
                                {
                                    ChainManager.Chain_Release(childn[i]);
                                }
                                if (count != 0)
                                {
                                    pos += (UInt32)childn.Length;
                                }
                            }
                            ChainManager.Chain_Release(childs);
                        }
                        childs = Node_Direct_GetBlockForId(currentNode, Node_FlatDataItem.IndexedNodesBlock, false);
                        if (childs != 0)
                        {
                            count = Node_List_GetLength(childs);
                            pos = 0;
                            while (count != 0)
                            {
                                toProcess = Node_List_GetAllItems(childs, pos);
                                count -= (UInt32)toProcess.Length;
                                for (i = 0; i < toProcess.Length; i++)
                                {
                                    NodeDeletionStack.Push(toProcess[i]);
                                }
                                if (count != 0)
                                {
                                    pos += (UInt32)toProcess.Length;
                                }
                            }
                            ChainManager.Chain_Release(childs);
                        }
                        childs = Node_Direct_GetBlockForId(currentNode, Node_FlatDataItem.ChildsBlock, false);
                        if (childs != 0)
                        {
                            count = Node_List_GetLength(childs);
                            pos = 0;
                            while (count != 0)
                            {
                                childn = Node_List_GetAllItems(childs, pos);
                                count -= (UInt32)childn.Length;
                                for (i = 0; i < childn.Length; i++)
                                {
                                    NodeDeletionStack.Push(childn[i]);
                                }
                                if (count != 0)
                                {
                                    pos += (UInt32)childn.Length;
                                }
                            }
                            ChainManager.Chain_Release(childs);
                        }
                        namesBlock = Node_Direct_GetBlockForId(currentNode, Node_FlatDataItem.NameBlock, false);
                        if (namesBlock != 0) ChainManager.Chain_Release(namesBlock);
                        NodeDeletionHistory.Add(currentNode);
                    }
                    // Each handled node's own header chain is released last, once no other step
                    // still reads its slots.
                    for (i = 0; i < NodeDeletionHistory.Count; i++)
                    {
                        ChainManager.Chain_Release(NodeDeletionHistory[i]);
                    }
                    NodeDeletionHistory.Clear();
                }
            }
        }

        public virtual UInt64 Node_Get_AlternativeRoot(UInt64 node)
        {
            return this.Node_Get_AlternativeRoot(node, true);
        }
        /// <summary>
        /// With canCreate an absent alternative root is created as a new root whose parent is this
        /// node.
        /// </summary>
        public virtual UInt64 Node_Get_AlternativeRoot(UInt64 node, Boolean canCreate)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            return Node_Direct_GetBlockForId(node, Node_FlatDataItem.AlternativeRoot, canCreate);
        }

        /// <summary>
        /// Only overwrites the slot; the previous alternative root is neither released nor
        /// re-parented.
        /// </summary>
        public virtual void Node_Set_AlternativeRoot(UInt64 node, UInt64 newBlock)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            Node_Direct_SetBlockForId(node, Node_FlatDataItem.AlternativeRoot, newBlock);
        }

        /// <summary>
        /// Refuses names containing separators, looks the child up by name, and creates a standard
        /// child when none exists and canCreate is set; creation repeats the uniqueness check.
        /// </summary>
        public virtual UInt64 Node_Get_SubItemWithPath(UInt64 parentNode, String childName, Boolean canCreate)
        {
            ChainManager.Chain_CheckInvalidBlock(parentNode);
            Node_Name_BanishSeperator(childName);
            lock (nodeOperations)
            {
                UInt64 ret = Node_Direct_GetNamedElementsNode(parentNode, childName, Node_FlatDataItem.ChildsBlock);
                if (ret == 0 && canCreate)
                {
                    return Node_Create_Node(parentNode, childName, false, NodeType.StandardNode);
                }
                return ret;
            }
        }

        public virtual void Node_Name_BanishSeperator(String name)
        {
            Static_Node_Name_BanishSeperator(name);
        }

        /// <summary>
        /// Null and empty names pass; any other name containing '\' or '/' throws
        /// NodeInvalidNameException, since those characters split paths.
        /// </summary>
        public static void Static_Node_Name_BanishSeperator(String name)
        {
            if (name != "" && name != null)
            {
                if (name.IndexOfAny(StorageNodesManager.nodePathSeparators) > -1) throw new NodeInvalidNameException();
            }
        }

        /// <summary>
        /// Only standard nodes get the sibling-name uniqueness check by default.
        /// </summary>
        public virtual UInt64 Node_Create_Node(UInt64 parentNode, String name, NodeType nodeType)
        {
            return Node_Create_Node(parentNode, name, (nodeType == NodeType.StandardNode), nodeType);
        }
        /// <summary>
        /// An AlternativeNode request returns the parent's alternative root, creating it if needed,
        /// instead of a new child. Otherwise a one-block chain is allocated on the parent's page,
        /// given parent, type and name, then appended to the parent's child register. With parent 0
        /// the node is created but listed nowhere, and uniqueness cannot be checked.
        /// </summary>
        public virtual UInt64 Node_Create_Node(UInt64 parentNode, String name, Boolean checkNameUnicity, NodeType nodeType)
        {

            Node_Name_BanishSeperator(name);

            UInt64 prefPage = 0;
            if (parentNode != 0)
            {
                // Without a parent, page 0 is requested.
                prefPage = Kernel.Page_GetPageForBlock(parentNode);
            }
            UInt64 ret = 0;
            lock (nodeOperations)
            {
                if (nodeType == NodeType.AlternativeNode) return Node_Direct_GetBlockForId(parentNode, Node_FlatDataItem.AlternativeRoot, true);
                if (checkNameUnicity)
                {
                    if (parentNode == 0) throw new StorageNodesManagerFaultException("Impossible de vérifier l'unicité du nom si il n'y a aucun parent");
                    if (Node_Direct_ContainsNamedElement(parentNode, name, Node_FlatDataItem.ChildsBlock)) throw new DuplicateEntryNameException(String.Format("Une entrée avec le nom {0} existe déjà dans l'entrée spécifiée", name));
                }
                ret = ChainManager.Chain_Alloc(prefPage, 1);
                Node_Direct_SetParent(ret, parentNode);
                Node_Set_Type(ret, nodeType);
                // The parent is set before the name, so Node_Set_Name also records the new child
                // in the parent's names cache; the duplicate check is skipped because it was done
                // above when requested.
                Node_Set_Name(ret, name, false);
                if (parentNode != 0)
                {
                    Node_List_AddItem(Node_Direct_GetBlockForId(parentNode, Node_FlatDataItem.ChildsBlock, true), ret);
                }
            }
            return ret;

        }

        public virtual UInt64 Node_Get_Parent(UInt64 node)
        {
            return Node_Direct_GetParent(node);
        }

        /// <summary>
        /// Builds a path by prepending each ancestor name and a '\' until it reaches a root, a
        /// detached node or a sequential node, whose name is the last one prepended. A sequential
        /// node alone returns just its name. Example: root with empty name, child "a", grandchild
        /// "b" gives "\a\b", the leading separator coming from the root's empty name.
        /// </summary>
        public virtual String Node_Get_FullName(UInt64 node)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            StringBuilder result = new StringBuilder(32);
            result.Append(Node_Get_Name(node));
            UInt64 parent = 0;
            parent = Node_Get_Parent(node);
            if (Node_Get_Type(node) == NodeType.SequentialNode || node == parent || parent == 0)
            {
                return result.ToString();
            }
            else
            {
                node = parent;
                for (; node != 0; node = parent)
                {
                    result.Insert(0, Node_Get_Name(node) + StorageNodesManager.nodePathSeparators[0]);
                    if (Node_Get_Type(node) == NodeType.SequentialNode)
                    {
                        break;
                    }
                    else
                    {
                        parent = Node_Get_Parent(node);
                        if (parent == node || parent == 0)
                        {
                            break;
                        }
                    }
                }
                return result.ToString();
            }
        }
        /// <summary>
        /// A node without a child register has zero elements.
        /// </summary>
        public virtual UInt32 Node_ElementsCount(UInt64 node)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            UInt64 block;
            lock (nodeOperations)
            {
                block = Node_Direct_GetBlockForId(node, Node_FlatDataItem.ChildsBlock, false);
                if (block == 0) return 0;
                return Node_List_GetLength(block);
            }
        }

        public virtual NodeArrayItem[] Node_EnumElements(UInt64 node)
        {
            return Node_EnumElements(node, 0);
        }

        /// <summary>
        /// Pairs each child block from startIndex onward with its name, reading every name from its
        /// own name block.
        /// </summary>
        public virtual NodeArrayItem[] Node_EnumElements(UInt64 node, UInt32 startIndex)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            UInt64 childs;
            UInt64[] values;
            NodeArrayItem[] ret;
            Int32 i, c;
            lock (nodeOperations)
            {
                childs = Node_Direct_GetBlockForId(node, Node_FlatDataItem.ChildsBlock, false);
                if (childs == 0)
                {
                    return new NodeArrayItem[] { };
                }
                values = Node_List_GetAllItems(childs, startIndex);
                ret = new NodeArrayItem[values.Length];
                c = values.Length;
                for (i = 0; i < c; i++)
                {
                    ret[i] = new NodeArrayItem(Node_Get_Name(values[i]), values[i]);
                }
                return ret;
            }
        }

        /// <summary>
        /// Both slash kinds split paths; the first one, '\', is the separator Node_Get_FullName
        /// writes.
        /// </summary>
        protected static readonly Char[] nodePathSeparators = new Char[] { '\\', '/' };
        public static Char[] NodePathSeparators
        {
            get
            {
                return StorageNodesManager.nodePathSeparators;
            }
        }

        /// <summary>
        /// Linear membership test; an empty array returns false.
        /// </summary>
        public virtual Boolean Node_IsIntoList(UInt64 node, UInt64[] list)
        {
            for (Int32 i = 0; i < list.Length; i++)
            {
                if (list[i] == node) return true;
            }
            return false;
        }

        /// <summary>
        /// Shared working list reused by Node_GetTree under nodeOperations; callers receive a copy
        /// via ToArray.
        /// </summary>
        protected List<UInt64> nodeParentConstruct = new List<UInt64>();
        /// <summary>
        /// Lists the node and then each ancestor up to its root. Example: b under a under root R
        /// gives [b, a, R]. The loop stops on parent 0 or on a block already listed, which ends it
        /// at a self-parented root and also on any loop in the parent links.
        /// </summary>
        public virtual UInt64[] Node_GetTree(UInt64 node)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {
                nodeParentConstruct.Clear();
                for (; node != 0 && !nodeParentConstruct.Contains(node); node = Node_Get_Parent(node))
                {
                    nodeParentConstruct.Add(node);
                }
                return nodeParentConstruct.ToArray();
            }
        }

        /// <summary>
        /// Climbs parent links from node; the node counts as a child of itself, reaching a root or
        /// a detached node ends the search, and the climb has no guard against loops other than a
        /// self-parented root.
        /// </summary>
        public virtual Boolean Node_IsChildOf(UInt64 node, UInt64 possibleParent)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            ChainManager.Chain_CheckInvalidBlock(possibleParent);
            UInt64 parent;
            lock (nodeOperations)
            {
                parent = 0;
                while (true)
                {
                    if (node == possibleParent)
                    {
                        return true;
                    }
                    parent = Node_Get_Parent(node);
                    if (parent == node)
                    {
                        return node == possibleParent;
                    }
                    if (parent == 0)
                    {
                        return false;
                    }
                    node = parent;
                }
            }
        }

        public virtual UInt64 Node_Get_AsPath(String path, Boolean canCreate)
        {
            return Node_Get_AsPath(Node_GetRoot(), path, canCreate);
        }

        /// <summary>
        /// Splits the path on both separators with empty parts dropped, so "a//b" and "/a/b/"
        /// resolve like "a/b", and walks one level per part. An absent part returns 0 unless
        /// canCreate creates it; a null or empty path returns root itself.
        /// </summary>
        public virtual UInt64 Node_Get_AsPath(UInt64 root, String path, Boolean canCreate)
        {
            ChainManager.Chain_CheckInvalidBlock(root);
            if (path == null || path == "") return root;



            String[] parts;
            parts = path.Split(StorageNodesManager.nodePathSeparators, StringSplitOptions.RemoveEmptyEntries);
            UInt64 newBlock;
            int index;
            lock (nodeOperations)
            {
                newBlock = root;

                for (index = 0; index < parts.Length; index++)
                {
                    newBlock = Node_Get_SubItemWithPath(root, parts[index], canCreate);

                    if (newBlock == 0) return 0;
                    root = newBlock;
                }
            }

            return root;
        }
        #endregion

        #region Data operations

        /// <summary>
        /// The data length is the raw value in header slot 6.
        /// </summary>
        public virtual UInt64 Node_Data_GetLength(UInt64 node)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            return Node_Direct_GetBlockForId(node, Node_FlatDataItem.NodeDirectDataSize, false);
        }

        /// <summary>
        /// Resizes the chain to hold the 56 header bytes plus the data: blocks = (newLength + 56) /
        /// block space + 1. Example with a 512-byte block space: 1000 bytes give 1056 / 512 + 1 = 3
        /// blocks. A cache item for this node is revalidated and any cached position past the new
        /// length is cleared.
        /// </summary>
        public virtual void Node_Data_SetLength(UInt64 node, UInt64 newLength, NodeChainCacheItem cache)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            //We must special wants our own node :
            //node
            //{name}
            //{Data Size = 0}
            //data....
            UInt64 tmp = (newLength + this.Node_FlatDataItem_TotalSize()) / StorageChainManager.addresseableBlockSpace + 1;
            lock (nodeOperations)
            {
                ChainManager.Chain_AdjustCount(node, tmp);
                Node_Direct_SetBlockForId(node, Node_FlatDataItem.NodeDirectDataSize, newLength);
                //Invalidate cache for lengthened or truncated part
                if (cache != null && cache.node == node)
                {
                    Cache_CorrectCache(node, cache);

                    // Clearing a position sends the next access back to a seek from the start of
                    // the chain instead of a block that may be gone.
                    if (newLength < cache.lastStarting)
                    {
                        cache.lastStarting = cache.lastChain = 0;
                    }
                    if (newLength < cache.actualStarting)
                    {
                        cache.actualStarting = cache.actualChain = 0;
                    }
                }
            }
        }
        /// <summary>
        /// Records the length without resizing the chain; writes use it after the chain has already
        /// grown.
        /// </summary>
        protected void Node_Data_SetLengthInternal(UInt64 node, UInt64 newLength)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {
                Node_Direct_SetBlockForId(node, Node_FlatDataItem.NodeDirectDataSize, newLength);
            }
        }


        /// <summary>
        /// Reads up to count data bytes at start, shifted past the 56-byte header. With a matching
        /// cache the seek begins from the cached block; afterwards the cache records the
        /// block-aligned offset holding the last byte read. Example with a 512-byte block space:
        /// 100 bytes from start 500 end at 599 + 56 = 655, stored as 655 / 512 × 512 = 512. Returns
        /// bytes read.
        /// </summary>
        public virtual Int32 Node_Data_Read(UInt64 node, [In, Out]Byte[] buffer, Int32 offset, Int32 count, UInt64 start, NodeChainCacheItem cache)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            if (count < 1) return 0;
            UInt64 originalStart = start, originalNode = node;
            UInt64 toRead = 0, toSeek;
            Int32 ret;
            lock (nodeOperations)
            {
                toRead = Node_Data_GetLength(node);
                if (start >= toRead) return 0;
                // Clamps to what remains. Example: length 10, start 8, count 5 reads 2 bytes.
                if (toRead - start < (UInt64)count) count = (Int32)(toRead - start);
                start += Node_FlatDataItem_TotalSize();
                toSeek = 0;
                // A read from data offset 0 starts in the first block, so no cached seek is
                // needed.
                if (start > Node_FlatDataItem_TotalSize())
                {
                    if (cache != null && cache.node == node)
                    {

                        Cache_CorrectCache(node, cache);
                        // The cached block is only usable when it lies at or before the target and
                        // was actually set.
                        if (start >= cache.lastStarting && cache.lastStarting != 0)
                        {
                            start -= cache.lastStarting;
                            node = cache.lastChain;
                        }

                        toSeek = 0;
                        // The code adds toSeek block spaces to lastStarting, treating toSeek as
                        // the number of blocks the seek moved forward.
                        ChainManager.Chain_Seek_Closer(ref node, ref start, false, out toSeek);

                        cache.lastStarting += toSeek * StorageChainManager.addresseableBlockSpace;
                        cache.lastChain = node;
                    }
                }
                ret = ChainManager.Chain_Read(ref node, buffer, offset, count, start);
                if (cache != null && cache.node == originalNode && ret > 0)
                {
                    // Remembers the block-aligned chain offset of the last byte read together with
                    // the chain reference the read ended on.
                    cache.lastStarting = (originalStart + (UInt64)(ret - 1) + Node_FlatDataItem_TotalSize()) / StorageChainManager.addresseableBlockSpace * StorageChainManager.addresseableBlockSpace;
                    cache.lastChain = node;
                }
                return ret;
            }
        }
        /// <summary>
        /// Writes count bytes at start, shifted past the 56-byte header, using the same cached seek
        /// as reads; the length only grows. Example: length 10 and 5 bytes written at 8 make the
        /// length 13. Afterwards the cache points at the block holding the last byte written.
        /// </summary>
        public virtual void Node_Data_Write(UInt64 node, [In]Byte[] buffer, Int32 offset, Int32 count, UInt64 start, NodeChainCacheItem cache)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            UInt64 originalNode = node, originalStart = start;
            UInt64 toRead, toSeek;
            lock (nodeOperations)
            {
                toRead = Node_Data_GetLength(node);
                start += Node_FlatDataItem_TotalSize();
                toSeek = 0;
                if (start > Node_FlatDataItem_TotalSize())
                {
                    if (cache != null && cache.node == node)
                    {

                        Cache_CorrectCache(node, cache);
                        if (start >= cache.lastStarting && cache.lastStarting != 0)
                        {
                            start -= cache.lastStarting;
                            node = cache.lastChain;
                        }

                        toSeek = 0;
                        ChainManager.Chain_Seek_Closer(ref node, ref start, false, out toSeek);

                        cache.lastStarting += toSeek * StorageChainManager.addresseableBlockSpace;
                        cache.lastChain = node;
                    }
                }
                ChainManager.Chain_Write(ref node, buffer, offset, count, start, true);
                // Writing inside the existing data leaves the length alone; only a write ending
                // past it extends it.
                if (toRead < originalStart + (UInt64)count)
                {
                    Node_Data_SetLengthInternal(originalNode, originalStart + (UInt64)count);
                }
                if (cache != null && cache.node == originalNode)
                {
                    cache.lastStarting = (originalStart + (UInt64)(count - 1) + Node_FlatDataItem_TotalSize()) / StorageChainManager.addresseableBlockSpace * StorageChainManager.addresseableBlockSpace;
                    cache.lastChain = node;
                }
            }
        }
        /// <summary>
        /// Copies count bytes from the stream into the node's data at start and extends the length
        /// when the copy ends past it; a count larger than what the stream has left is refused
        /// before anything is written.
        /// </summary>
        public virtual void Node_Data_ReadFrom(UInt64 node, IDSBasicStream source, UInt64 start, Int64 count)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            if (count > Math.Max(0, source.Length - source.Position)) throw new ArgumentException("count > source.Readable");
            UInt64 nodeLength;
            lock (nodeOperations)
            {
                nodeLength = Node_Data_GetLength(node);
                ChainManager.Utils_ReadToChain(source, node, start + Node_FlatDataItem_TotalSize(), count);
                if (nodeLength < (UInt64)((Int64)start + count))
                {
                    Node_Data_SetLengthInternal(node, start + (UInt64)count);
                }
            }
        }
        /// <summary>
        /// Copies count data bytes from start into the stream; a count of zero or less does nothing
        /// and a count beyond the data after start is refused.
        /// </summary>
        public virtual void Node_Data_WriteTo(UInt64 node, IDSBasicStream target, UInt64 start, Int64 count)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            if (count <= 0) return;
            if ((UInt64)count > Node_Data_GetLength(node) - start) throw new ArgumentException("count > nodeLength - start");
            lock (nodeOperations)
            {
                ChainManager.Utils_WriteFromChain(node, target, start + Node_FlatDataItem_TotalSize(), count);
            }
        }
        #endregion

        #region Sequential childs

        /// <summary>
        /// A sequential child chain begins with 8 attribute bytes (compression method at 0, User1
        /// at 6, User2 at 7), then an 8-byte length at offset 8, then its data from offset 16.
        /// </summary>
        protected virtual UInt16 Node_SequentialChilds_GetAttributeOffset(SequentialChildAttribute item)
        {
            switch (item)
            {
                case SequentialChildAttribute.InformativeCompressionMethod:
                    return 0x00;
                case SequentialChildAttribute.User1:
                    return 0x00 + 6;
                case SequentialChildAttribute.User2:
                    return 0x00 + 7;
                default:
                    throw new NotSupportedException(item.ToString());
            }
        }
        protected virtual UInt16 Node_SequentialChilds_AttributesSize()
        {
            return 0x00 + 8;
        }

        /// <summary>
        /// Reads a single attribute byte straight from the child's chain; unlike nodes, sequential
        /// children have no name block.
        /// </summary>
        public virtual Byte Node_SequentialChilds_GetAttribute(UInt64 sequentialChild, SequentialChildAttribute item)
        {
            ChainManager.Chain_CheckInvalidBlock(sequentialChild);

            lock (nodeOperations)
            {
                lock (MiniBuffer)
                {
                    ChainManager.Chain_Read(sequentialChild, MiniBuffer, 0, 1, Node_SequentialChilds_GetAttributeOffset(item));
                    return MiniBuffer[0];
                }
            }
        }

        /// <summary>
        /// Writes a single attribute byte into the child's 8-byte attribute area.
        /// </summary>
        public virtual void Node_SequentialChilds_SetAttribute(UInt64 sequentialChild, SequentialChildAttribute item, Byte newValue)
        {
            ChainManager.Chain_CheckInvalidBlock(sequentialChild);

            lock (nodeOperations)
            {
                lock (MiniBuffer)
                {
                    MiniBuffer[0] = newValue;
                    ChainManager.Chain_Write(sequentialChild, MiniBuffer, 0, 1, Node_SequentialChilds_GetAttributeOffset(item), true);
                }
            }
        }


        /// <summary>
        /// A node without a sequential-children register has none.
        /// </summary>
        public virtual UInt32 Node_SequentialChilds_Count(UInt64 node)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            UInt64 reg;

            lock (nodeOperations)
            {
                reg = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedChildsBlock, false);
                if (reg == 0)
                {
                    return 0;
                }

                return Node_List_GetLength(reg);
            }
        }

        public virtual Boolean Node_SequentialChilds_Contains(UInt64 node, UInt64 value)
        {
            return Node_SequentialChilds_IndexOf(node, value) < UInt32.MaxValue;
        }

        /// <summary>
        /// Returns UInt32.MaxValue when the node has no register or the block is not listed.
        /// </summary>
        public virtual UInt32 Node_SequentialChilds_IndexOf(UInt64 node, UInt64 value)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            UInt64 reg;
            lock (nodeOperations)
            {
                //indexedBlock
                reg = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedChildsBlock, false);
                if (reg == 0)
                {
                    return UInt32.MaxValue;
                }
                return Node_List_IndexOf(reg, value);
            }
        }

        /// <summary>
        /// With no register every index is out of range; otherwise the register's own bounds check
        /// applies.
        /// </summary>
        public virtual UInt64 Node_SequentialChilds_Get(UInt64 node, UInt32 index)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            UInt64 reg;
            lock (nodeOperations)
            {
                reg = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedChildsBlock, false);
                if (reg == 0)
                {
                    throw new ArgumentOutOfRangeException("index >= length");
                }

                return Node_List_GetItem(reg, index);
            }
        }
        /// <summary>
        /// Returns an empty array when no register exists yet.
        /// </summary>
        public virtual UInt64[] Node_SequentialChilds_GetAll(UInt64 node, UInt32 startIndex)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            UInt64 reg;
            lock (nodeOperations)
            {
                reg = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedChildsBlock, false);
                if (reg == 0)
                {
                    return new UInt64[] { };
                }

                return Node_List_GetAllItems(reg, startIndex);
            }
        }

        /// <summary>
        /// Releases every child chain and then empties the register, which stays allocated with one
        /// block.
        /// </summary>
        public virtual void Node_SequentialChilds_Clear(UInt64 node)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            UInt64 reg;
            UInt32 len, index;
            UInt64[] items;
            int i;
            lock (nodeOperations)
            {
                //indexedBlock
                reg = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedChildsBlock, false);

                if (reg == 0)
                {
                    return;
                }

                len = Node_List_GetLength(reg);
                index = 0;
                while (len != 0)
                {
                    items = Node_List_GetAllItems(reg, index);
                    for (i = 0; i < items.Length; i++)
                    {
                        ChainManager.Chain_Release(items[i]);
                    }
                    index += (UInt32)items.Length;
                    len -= (UInt32)items.Length;
                }
                Node_List_Clear(reg);
            }
        }

        /// <summary>
        /// Releases the child's chain and removes its entry with order kept, so later children move
        /// down one index.
        /// </summary>
        public virtual void Node_SequentialChilds_RemoveAt(UInt64 node, UInt32 index)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            UInt64 reg;
            UInt64 comp;
            lock (nodeOperations)
            {
                reg = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedChildsBlock, false);

                if (reg == 0)
                {
                    throw new ArgumentOutOfRangeException("index >= length");
                }

                comp = Node_List_GetItem(reg, index);
                ChainManager.Chain_Release(comp);
                Node_List_RemoveItem(reg, index, true);
            }
        }

        /// <summary>
        /// Refuses indexes past the count, allocates a one-block chain on the node's page, writes
        /// eight zero bytes at its offset 0 and inserts it at index.
        /// </summary>
        public virtual UInt64 Node_SequentialChilds_InsertNew(UInt64 node, UInt32 index)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            UInt64 reg, ret;
            lock (nodeOperations)
            {
                reg = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedChildsBlock, true);
                if (index > Node_List_GetLength(reg)) { throw new ArgumentOutOfRangeException("index > length"); }
                ret = ChainManager.Chain_Alloc(Kernel.Page_GetPageForBlock(node), 1);
                lock (MiniBuffer)
                {
                    MiniBuffer.WriteUInt64(0, 0);
                    ChainManager.Chain_Write(ret, MiniBuffer, 0, 8, 0, true);
                }
                Node_List_InsertItem(reg, index, ret);
                return ret;
            }
        }
        /// <summary>
        /// Allocates a one-block chain on the node's page and writes a zero length at offset 8, so
        /// the new child starts with no data, then appends it.
        /// </summary>
        public virtual UInt64 Node_SequentialChilds_AddNew(UInt64 node)
        {
            ChainManager.Chain_CheckInvalidBlock(node);

            UInt64 reg, ret;
            lock (nodeOperations)
            {

                reg = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedChildsBlock, true);

                ret = ChainManager.Chain_Alloc(Kernel.Page_GetPageForBlock(node), 1);
                lock (MiniBuffer)
                {
                    MiniBuffer.WriteUInt64(0, 0);
                    ChainManager.Chain_Write(ret, MiniBuffer, 0, 8, this.Node_SequentialChilds_AttributesSize(), true);
                }

                Node_List_AddItem(reg, ret);
                return ret;
            }
        }

        /// <summary>
        /// The length is the UInt64 right after the 8 attribute bytes.
        /// </summary>
        public virtual UInt64 Node_SequentialChilds_GetLength(UInt64 sequentialChild)
        {
            ChainManager.Chain_CheckInvalidBlock(sequentialChild);
            lock (this.nodeOperations)
            {
                lock (MiniBuffer)
                {
                    ChainManager.Chain_Read(sequentialChild, MiniBuffer, 0, 8, this.Node_SequentialChilds_AttributesSize());
                    return MiniBuffer.ReadUInt64(0);
                }
            }
        }
        /// <summary>
        /// Resizes the chain for attributes, length field and data: blocks = (8 + newLength + 8) /
        /// block space + 1. Example with a 512-byte block space: 1000 bytes give 1016 / 512 + 1 = 2
        /// blocks. A matching cache drops positions past the new length.
        /// </summary>
        public virtual void Node_SequentialChilds_SetLength(UInt64 sequentialChild, UInt64 newLength, NodeChainCacheItem cache)
        {
            ChainManager.Chain_CheckInvalidBlock(sequentialChild);
            UInt64 lengthToAlloc;
            lock (nodeOperations)
            {
                lengthToAlloc = (this.Node_SequentialChilds_AttributesSize() + newLength + 8) / StorageChainManager.AddresseableBlockSpace + 1;
                ChainManager.Chain_AdjustCount(sequentialChild, lengthToAlloc);
                Node_SequentialChilds_SetLengthInternal(sequentialChild, newLength);

                if (cache != null && cache.node == sequentialChild)
                {
                    Cache_CorrectCache(sequentialChild, cache);

                    if (newLength < cache.lastStarting)
                    {
                        cache.lastStarting = cache.lastChain = 0;
                    }
                    if (newLength < cache.actualStarting)
                    {
                        cache.actualStarting = cache.actualChain = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Records the length without resizing the chain.
        /// </summary>
        protected virtual void Node_SequentialChilds_SetLengthInternal(UInt64 sequentialChild, UInt64 newLength)
        {
            ChainManager.Chain_CheckInvalidBlock(sequentialChild);
            lock (nodeOperations)
            {
                lock (MiniBuffer)
                {
                    MiniBuffer.WriteUInt64(0, newLength);
                    ChainManager.Chain_Write(sequentialChild, MiniBuffer, 0, 8, this.Node_SequentialChilds_AttributesSize(), true);
                }
            }
        }

        /// <summary>
        /// Works like Node_Data_Read with a 16-byte prefix in place of the 56-byte header: clamps
        /// to the stored length, seeks from the cached block when possible and records the
        /// block-aligned offset of the last byte read.
        /// </summary>
        public virtual Int32 Node_SequentialChilds_Read(UInt64 sequentialChild, [In, Out]Byte[] buffer, Int32 offset, Int32 count, UInt64 start, NodeChainCacheItem cache)
        {
            ChainManager.Chain_CheckInvalidBlock(sequentialChild);
            if (count < 1) return 0;
            UInt64 originalChained = sequentialChild, originalStart = start;
            UInt64 toRead = 0, toSeek;
            Int32 ret;

            lock (nodeOperations)
            {
                toRead = Node_SequentialChilds_GetLength(sequentialChild);
                if (start >= toRead) return 0;
                if (toRead - start < (UInt64)count) count = (Int32)(toRead - start);
                start = start + Node_SequentialChilds_AttributesSize() + 8;
                toSeek = 0;
                // A read from data offset 0 starts in the first block and skips the cached seek.
                if (start > Node_SequentialChilds_AttributesSize() + 8UL)
                {
                    if (cache != null && cache.node == sequentialChild)
                    {

                        Cache_CorrectCache(sequentialChild, cache);
                        if (start >= cache.lastStarting && cache.lastStarting != 0)
                        {
                            start -= cache.lastStarting;
                            sequentialChild = cache.lastChain;
                        }

                        toSeek = 0;
                        ChainManager.Chain_Seek_Closer(ref sequentialChild, ref start, false, out toSeek);

                        cache.lastStarting += toSeek * StorageChainManager.addresseableBlockSpace;
                        cache.lastChain = sequentialChild;
                    }
                }
                ret = ChainManager.Chain_Read(ref sequentialChild, buffer, offset, count, start);
                if (cache != null && cache.node == originalChained && ret > 0)
                {
                    cache.lastStarting = (originalStart + (UInt64)(ret - 1) + Node_SequentialChilds_AttributesSize() + 8) / StorageChainManager.addresseableBlockSpace * StorageChainManager.addresseableBlockSpace;
                    cache.lastChain = sequentialChild;
                }
                return ret;
            }
        }
        /// <summary>
        /// Works like Node_Data_Write with a 16-byte prefix; an empty or negative count returns
        /// before any seek, and the stored length grows only when the write ends past it.
        /// </summary>
        public virtual void Node_SequentialChilds_Write(UInt64 sequentialChild, [In, Out]Byte[] buffer, Int32 offset, Int32 count, UInt64 start, NodeChainCacheItem cache)
        {
            ChainManager.Chain_CheckInvalidBlock(sequentialChild);
            if (count <= 0) return;
            UInt64 originalChained = sequentialChild, originalStart = start;
            UInt64 toRead = 0, toSeek;

            lock (nodeOperations)
            {
                toRead = Node_SequentialChilds_GetLength(sequentialChild);
                start = start + Node_SequentialChilds_AttributesSize() + 8;
                toSeek = 0;
                if (start > Node_SequentialChilds_AttributesSize() + 8UL)
                {
                    if (cache != null && cache.node == sequentialChild)
                    {

                        Cache_CorrectCache(sequentialChild, cache);

                        if (start >= cache.lastStarting && cache.lastStarting != 0)
                        {
                            start -= cache.lastStarting;
                            sequentialChild = cache.lastChain;
                        }

                        toSeek = 0;
                        ChainManager.Chain_Seek_Closer(ref sequentialChild, ref start, false, out toSeek);

                        cache.lastStarting += toSeek * StorageChainManager.addresseableBlockSpace;
                        cache.lastChain = sequentialChild;
                    }
                }
                ChainManager.Chain_Write(ref sequentialChild, buffer, offset, count, start, true);
                if (originalStart + (UInt64)count > toRead)
                {
                    Node_SequentialChilds_SetLengthInternal(originalChained, originalStart + (UInt64)count);
                }
                if (cache != null && cache.node == originalChained)
                {
                    cache.lastStarting = (originalStart + (UInt64)(count - 1) + Node_SequentialChilds_AttributesSize() + 8) / StorageChainManager.addresseableBlockSpace * StorageChainManager.addresseableBlockSpace;
                    cache.lastChain = sequentialChild;
                }
            }
        }
        /// <summary>
        /// Copies count bytes from the stream into the child at start, past its 16-byte prefix, and
        /// extends the length when the copy ends past it.
        /// </summary>
        public virtual void Node_SequentialChilds_ReadFrom(UInt64 sequentialChild, IDSBasicStream source, UInt64 start, Int64 count)
        {
            ChainManager.Chain_CheckInvalidBlock(sequentialChild);
            if (count > Math.Max(0, source.Length - source.Position)) throw new ArgumentException("count > source.Readable");
            UInt64 nodeLength;

            lock (nodeOperations)
            {
                nodeLength = Node_SequentialChilds_GetLength(sequentialChild);
                ChainManager.Utils_ReadToChain(source, sequentialChild, this.Node_SequentialChilds_AttributesSize() + start + 8, count);
                if (nodeLength < (UInt64)((Int64)start + count))
                {
                    Node_SequentialChilds_SetLengthInternal(sequentialChild, start + (UInt64)count);
                }
            }
        }
        /// <summary>
        /// Copies count bytes from start into the stream; the range must lie inside the stored
        /// length.
        /// </summary>
        public virtual void Node_SequentialChilds_WriteTo(UInt64 sequentialChild, IDSBasicStream target, UInt64 start, Int64 count)
        {
            ChainManager.Chain_CheckInvalidBlock(sequentialChild);
            if (count <= 0) return;
            if ((UInt64)count > Node_SequentialChilds_GetLength(sequentialChild) - start) throw new ArgumentException("count > nodeLength - start");
            lock (nodeOperations)
            {
                ChainManager.Utils_WriteFromChain(sequentialChild, target, Node_SequentialChilds_AttributesSize() + start + 8, count);
            }
        }
        #endregion

        #region  SequentialNodes

        /// <summary>
        /// Counts the sequential nodes listed in the node's register, 0 when none exists.
        /// </summary>
        public virtual UInt32 Node_SequentialNodes_GetCount(UInt64 node)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            UInt64 block;
            lock (nodeOperations)
            {
                block = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedNodesBlock, false);
                if (block == 0) return 0;
                return Node_List_GetLength(block);
            }
        }

        /// <summary>
        /// Without a register every index is out of range.
        /// </summary>
        public virtual UInt64 Node_SequentialNodes_Get(UInt64 node, UInt32 index)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            UInt64 block;
            lock (nodeOperations)
            {
                block = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedNodesBlock, false);
                if (block == 0)
                {
                    throw new ArgumentOutOfRangeException("index >= length");
                }
                return Node_List_GetItem(block, index);
            }
        }

        /// <summary>
        /// The register is only created when inserting at index 0, since any other index would be
        /// out of range in an empty list. The new node starts as a root, then is re-parented to
        /// this node and typed as sequential, so Node_Direct_Unlink later finds it in this
        /// register.
        /// </summary>
        public virtual UInt64 Node_SequentialNodes_InsertNew(UInt64 node, UInt32 index)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            UInt64 block, ret;
            lock (nodeOperations)
            {
                block = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedNodesBlock, index == 0);

                if (block == 0)
                {
                    throw new ArgumentOutOfRangeException("index > length");
                }

                if (index > Node_List_GetLength(block)) throw new ArgumentOutOfRangeException("index > length");
                ret = Node_Create_Root();
                Node_Direct_SetParent(ret, node);
                Node_Set_Type(ret, NodeType.SequentialNode);
                Node_List_InsertItem(block, index, ret);
                return ret;
            }
        }

        /// <summary>
        /// Creates the register if needed and appends a new sequential node parented to this node.
        /// </summary>
        public virtual UInt64 Node_SequentialNodes_AddNew(UInt64 node)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            UInt64 block, ret;
            lock (nodeOperations)
            {
                block = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedNodesBlock, true);

                ret = Node_Create_Root();
                Node_Direct_SetParent(ret, node);
                Node_Set_Type(ret, NodeType.SequentialNode);

                Node_List_AddItem(block, ret);

                return ret;
            }
        }

        /// <summary>
        /// Deletes the sequential node at index together with everything reachable from it; later
        /// entries move down one index.
        /// </summary>
        public virtual void Node_SequentialNodes_RemoveAt(UInt64 node, UInt32 index)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            UInt64 block, itemBlock;
            lock (nodeOperations)
            {
                block = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedNodesBlock, false);

                if (block == 0)
                {
                    throw new ArgumentOutOfRangeException("index >= length");
                }

                itemBlock = Node_List_GetItem(block, index);
                // The entry is removed first with order preserved, so the Unlink inside
                // Node_Delete_Node no longer finds it in the list.
                Node_List_RemoveItem(block, index, true);
                Node_Delete_Node(itemBlock);
            }
        }

        public virtual Boolean Node_SequentialNodes_Contains(UInt64 node, UInt64 value)
        {
            return Node_SequentialNodes_IndexOf(node, value) < UInt32.MaxValue;
        }

        /// <summary>
        /// Returns UInt32.MaxValue when there is no register or the node is not listed.
        /// </summary>
        public virtual UInt32 Node_SequentialNodes_IndexOf(UInt64 node, UInt64 value)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            UInt64 block;
            lock (nodeOperations)
            {
                block = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedNodesBlock, false);
                if (block == 0)
                {
                    return UInt32.MaxValue;
                }
                return Node_List_IndexOf(block, value);
            }
        }

        /// <summary>
        /// Returns an empty array when no register exists yet.
        /// </summary>
        public virtual UInt64[] Node_SequentialNodes_GetAll(UInt64 node, UInt32 startIndex)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            UInt64 block;
            lock (nodeOperations)
            {
                block = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedNodesBlock, false);
                if (block == 0)
                {
                    return new UInt64[] { };
                }

                return Node_List_GetAllItems(block, startIndex);
            }
        }
        /// <summary>
        /// Deletes every listed node's subtree, then empties the register. Each Node_Delete_Node
        /// also unlinks its node from this register because the parent is not being deleted, so the
        /// register shrinks while the snapshot array is processed.
        /// </summary>
        public virtual void Node_SequentialNodes_Clear(UInt64 node)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            UInt64 block;
            UInt32 len, index;
            UInt64[] items;
            int i;
            lock (nodeOperations)
            {
                //indexedBlock
                block = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedNodesBlock, false);

                if (block == 0)
                {
                    return;
                }

                len = Node_List_GetLength(block);
                index = 0;
                while (len != 0)
                {
                    items = Node_List_GetAllItems(block, index);
                    for (i = 0; i < items.Length; i++)
                    {
                        Node_Delete_Node(items[i]);
                    }
                    index += (UInt32)items.Length;
                    len -= (UInt32)items.Length;
                }
                Node_List_Clear(block);
            }
        }

        #endregion


        #region Compacting methods

        /// <summary>
        /// Defragments the node's chain, moves its alternative root to an earlier free block when
        /// handlers allow (otherwise only defragments it), compacts its three registers and moves
        /// its name block earlier; each moved block's new id is written back to its slot.
        /// </summary>
        public virtual void Node_Compact_Header(UInt64 root, Boolean canMove)
        {
            ChainManager.Chain_CheckInvalidBlock(root);
            UInt64 altroot;
            lock (nodeOperations)
            {
                ItemDefragChain(root);
                altroot = Node_Get_AlternativeRoot(root, false);
                if (altroot != 0)
                {
                    if (InvokeCanMoveHandler(altroot, canMove))
                    {
                        if (Compact_Element_MoveBlockIfPossible(0, ref altroot)) Node_Set_AlternativeRoot(root, altroot);
                    }
                    else
                    {
                        ItemDefragChain(altroot);
                    }
                }
                Compact_Element_List(root, Node_FlatDataItem.IndexedChildsBlock, canMove);
                Compact_Element_List(root, Node_FlatDataItem.IndexedNodesBlock, canMove);
                Compact_Element_List(root, Node_FlatDataItem.ChildsBlock, canMove);
                Compact_Element_Item(root, Node_FlatDataItem.NameBlock);
            }
        }

        /// <summary>
        /// Every handler can veto the defragmentation through the shared flag, which starts as
        /// allowed.
        /// </summary>
        protected virtual void ItemDefragChain(UInt64 root)
        {
            Boolean tmp = true;
            foreach (var item in CanMoveHandlers)
            {
                if (item != null) item.CanDefragChain(root, ref tmp);
            }
            if (tmp)
            {
                ChainManager.Chain_Defrag(root, true);
            }
        }
        /// <summary>
        /// Moves the block in one header slot earlier when a lower free block exists and writes the
        /// new id back.
        /// </summary>
        protected virtual void Compact_Element_Item(UInt64 root, Node_FlatDataItem item)
        {
            ChainManager.Chain_CheckInvalidBlock(root);
            UInt64 block;
            lock (nodeOperations)
            {
                block = Node_Direct_GetBlockForId(root, item, false);
                if (block != 0)
                {
                    if (Compact_Element_MoveBlockIfPossible(0, ref block)) Node_Direct_SetBlockForId(root, item, block);
                }
            }
        }


        /// <summary>
        /// Moves the register's first block earlier, then, when canMove is set, moves the listed
        /// entries as well.
        /// </summary>
        protected virtual void Compact_Element_List(UInt64 root, Node_FlatDataItem item, Boolean canMove)
        {
            ChainManager.Chain_CheckInvalidBlock(root);
            UInt64 list;
            lock (nodeOperations)
            {
                list = Node_Direct_GetBlockForId(root, item, false);
                if (list != 0)
                {
                    if (Compact_Element_MoveBlockIfPossible(0, ref list))
                    {
                        Node_Direct_SetBlockForId(root, item, list);
                    }
                    if (canMove)
                    {
                        Compact_MoveableElementList(root, item, canMove, list);
                    }
                }
            }
        }

        /// <summary>
        /// Moves each listed node block that handlers allow and that lies after the lowest free
        /// block onto that free block, updates the list entry and frees the old block. Because the
        /// id changed, names caches are invalidated and, for child and sequential-node registers,
        /// the parent links of the moved node, its alternative root, its children and its
        /// sequential nodes are rewritten. The search continues from the last page used.
        /// </summary>
        private void Compact_MoveableElementList(UInt64 root, Node_FlatDataItem item, Boolean canMove, UInt64 list)
        {
            UInt32 length = Node_List_GetLength(list), index = 0;
            if (length != 0)
            {
                UInt64 lastFreeBlock = ChainManager.Bitmap.Bitmap_LinearGetRealFirstFreeBlock(0, ChainManager.Kernel.Page_Count - 1);
                UInt64 firstFreePage = 0;
                if (lastFreeBlock != 0) { firstFreePage = Kernel.Page_GetPageForBlock(lastFreeBlock); }
                UInt64[] blocks = null;
                while (index < length)
                {
                    // Without a free block nothing can move lower, so the rest of the list is left
                    // in place.
                    if (lastFreeBlock == 0) { break; }
                    blocks = Node_List_GetAllItems(list, index);
                    for (Int32 i = 0; i < blocks.Length; i++)
                    {
                        if (lastFreeBlock != 0)
                        {
                            if (InvokeCanMoveHandler(blocks[i], canMove))
                            {
                                // Only moves toward the start of the file; blocks already before
                                // the free block stay put.
                                if (blocks[i] > lastFreeBlock)
                                {
                                    // Copying the first block and freeing the original moves the
                                    // node's header; all later steps update references to its new
                                    // id.
                                    ChainManager.Kernel.Block_Low_Copy(blocks[i], lastFreeBlock);
                                    Node_List_SetItem(list, (UInt32)(i + index), lastFreeBlock);
                                    ChainManager.Bitmap.Bitmap_SetFreeBlock(blocks[i], true);
                                    // Cached name dictionaries hold block ids, so both the
                                    // register owner's entry and the moved node's entry are
                                    // dropped.
                                    Node_NamesCache_Invalidate(root);
                                    Node_NamesCache_Invalidate(blocks[i]);
                                    blocks[i] = lastFreeBlock;
                                    if (item == Node_FlatDataItem.ChildsBlock || item == Node_FlatDataItem.IndexedNodesBlock)
                                    {
                                        Node_Direct_SetParent(blocks[i], root);
                                        UInt64 alt = Node_Get_AlternativeRoot(blocks[i], false);
                                        if (alt != 0) Node_Direct_SetParent(alt, blocks[i]);
                                        NodeArrayItem[] subItems = null;
                                        UInt32 elemCount = Node_ElementsCount(blocks[i]), elemIndex = 0;
                                        int iIterator;
                                        while (elemCount != 0)
                                        {
                                            subItems = Node_EnumElements(blocks[i], elemIndex);
                                            elemIndex += (UInt32)subItems.Length;
                                            for (iIterator = 0; iIterator < subItems.Length; iIterator++)
                                            {
                                                Node_Direct_SetParent(subItems[iIterator].ElementBlockId, blocks[i]);
                                            }
                                            elemCount -= elemIndex;
                                        }
                                        elemIndex = 0;
                                        elemCount = Node_SequentialNodes_GetCount(blocks[i]);
                                        UInt64[] nodes = null;
                                        while (elemCount != 0)
                                        {
                                            nodes = Node_SequentialNodes_GetAll(blocks[i], 0);
                                            elemIndex += (UInt32)nodes.Length;
                                            for (iIterator = 0; iIterator < nodes.Length; iIterator++)
                                            {
                                                Node_Direct_SetParent(nodes[iIterator], blocks[i]);
                                            }
                                            elemCount -= elemIndex;
                                        }
                                    }
                                    lastFreeBlock = ChainManager.Bitmap.Bitmap_LinearGetRealFirstFreeBlock(firstFreePage, ChainManager.Kernel.Page_Count - 1);
                                    if (lastFreeBlock != 0) { firstFreePage = Kernel.Page_GetPageForBlock(lastFreeBlock); }
                                }
                            }
                            else
                            {
                                // A handler veto ends moves for the rest of this batch; the
                                // defragmentation below still runs for every block in it.
                                break;
                            }
                        }
                    }
                    // Each entry's chain is defragmented whether or not it moved.
                    for (Int32 ii = 0; ii < blocks.Length; ii++)
                    {
                        ItemDefragChain(blocks[ii]);
                    }
                    index += (UInt32)blocks.Length;
                }
                // The free block found last but never used is marked free again before returning.
                if (lastFreeBlock != 0)
                {
                    ChainManager.Bitmap.Bitmap_SetFreeBlock(lastFreeBlock, true);
                }
            }
        }

        /// <summary>
        /// Looks for a free block between firstFreePage and the element's page; if one lies before
        /// the element, copies the block there, frees the old one, updates elem and returns true so
        /// the caller rewrites its reference. A found block that is not earlier is marked free
        /// again. Every path defragments the element's chain.
        /// </summary>
        protected virtual Boolean Compact_Element_MoveBlockIfPossible(UInt64 firstFreePage, ref UInt64 elem)
        {

            UInt64 elemPage = Kernel.Page_GetPageForBlock(elem);
            // An element on or before the starting page has no earlier page to move to; with
            // firstFreePage 0, elements on page 0 never move.
            if (firstFreePage >= elemPage)
            {
                ItemDefragChain(elem);
                return false;
            }
            UInt64 firstFreeBlock = ChainManager.Bitmap.Bitmap_LinearGetRealFirstFreeBlock(firstFreePage, elemPage);
            if (firstFreeBlock == 0)
            {
                ItemDefragChain(elem);
                return false;
            }
            if (firstFreeBlock < elem)
            {
                ChainManager.Kernel.Block_Low_Copy(elem, firstFreeBlock);
                ChainManager.Bitmap.Bitmap_SetFreeBlock(elem, true);
                elem = firstFreeBlock;
                ItemDefragChain(elem);
                return true;
            }
            ChainManager.Bitmap.Bitmap_SetFreeBlock(firstFreeBlock, true);
            ItemDefragChain(elem);
            return false;
        }

        /// <summary>
        ///     Exécute une méthode de commit de node virtuel, écrit automatiquement les elements en attente
        /// </summary>
        /// <param name="commitMethod">La méthode à éxécuter</param>
        public virtual void ExecuteCommitMethod(CommitContextMethod commitMethod)
        {
            // A null method is ignored; otherwise it runs under nodeOperations, so no node
            // operation of this manager interleaves with the commit.
            if (commitMethod != null)
            {
                lock (nodeOperations)
                {
                    ChainManager.ExecuteCommitMethod(commitMethod);
                }
            }
        }
        #endregion
    }
}
