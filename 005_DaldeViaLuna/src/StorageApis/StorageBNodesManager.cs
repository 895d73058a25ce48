/*
 * Stores a tree of named nodes inside chains of blocks run by a StorageKernel and a
 * StorageChainManager. Each node gets byte data, ordered lists of sub-chains and sub-nodes, and
 * one alternative root. A node chain opens with seven 8-byte fields, so its data starts at byte
 * 56. Named children form an unbalanced binary search tree keyed on lower-cased names, and list
 * blocks go through a 64-entry cache that is written back on eviction and before commits. Deleted
 * nodes are unlinked at once and queued, and a background thread or a pre-commit drain later
 * releases their blocks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DaldeVia.Luna.Commons;
using DaldeVia.Luna.Helpers;
using DaldeVia.Luna.BaseTypes.Collections;

namespace DaldeVia.Luna.StorageApis
{
    public class StorageBNodesManager : IBTreeEnabledStorageNodesManager, IOrderedCommitObject
    {

        /// <summary>
        /// Taken by the deleter thread and by WaitForAsyncronCompletion, in both cases after
        /// nodeOperations, so that only one of them runs deletion steps at a time and the two
        /// cannot wait on each other in opposite order.
        /// </summary>
        protected object thread_deleter_sync = new object();

        /// <summary>
        /// Fixed block numbers: block 16 holds the file header (signature, format version and name
        /// encoding byte) and block 17 is the root node returned by Node_GetRoot; the constructor
        /// claims both on a writable file and demands both on a read-only one.
        /// </summary>
        protected const ulong NODES_INITIAL_BLOCK = 16;
        protected const ulong NODES_ROOT_BLOCK_ID = 17;

        protected const ulong NODES_FILE_HEADER = 16;

        /// <summary>
        /// The signature gets 32 bytes at the start of block 16 and 16 reserved bytes follow it, so
        /// the version and encoding byte are stored at offset 32 + 16 = 48 of that block.
        /// </summary>
        protected static ushort HEAD_SIGN_EXTENT=32;
        protected static ushort HEAD_RESERVED_EXTENT = 16;

        protected const string HEAD_SIGN = "DaldeVia FSX";

        private StorageKernel kernel;
        private StorageChainManager chainManager;

        /// <summary>
        /// Node chains waiting to be released. DelayedDeleteNode fills it, DeleteQueueStep adds the
        /// descendants of the node it is releasing, and each step removes one entry; every access
        /// locks the queue object itself.
        /// </summary>
        private Queue<ulong> deletionQueue;

	/// <summary>
	/// True only while DeleteQueueStep is running; it is set at the start of a step and cleared in
	/// that step's finally block.
	/// </summary>
	private bool stepQueueWorking;

        protected virtual void StartDeleterThread()
        {
            // The queue is created even for read-only files so that DelayedDeleteNode and
            // WaitForAsyncronCompletion always find one; only the background thread is skipped.
            DeletionQueue = new Queue<ulong>();
            if (ReadOnly) return;
            // As a background thread it does not keep the process alive; the loop in ThreadedStart
            // also stops by itself once the kernel closes or the runtime starts shutting down.
            new System.Threading.Thread(new System.Threading.ThreadStart(ThreadedStart))
            {
                Name = "StorageBNodesManager Deleter Thread",
                IsBackground = true
            }.Start();
        }

        /// <summary>
        /// Deleter loop: each outer pass drains the whole queue one step at a time and then sleeps
        /// 500 ms. It ends when the kernel is gone or closed, when runtime shutdown starts, or when
        /// the close handler sets do_break.
        /// </summary>
        protected virtual void ThreadedStart()
        {
            StepQueueWorking = false;
            bool do_break = false;
            try
            {
                // is_in_while tells the close handler whether the loop is still running; the
                // finally block below clears it whether the loop ends normally or through an
                // exception.
                bool is_in_while = true;
                // The close handler holds the closing thread until the loop has exited, polling
                // every 50 ms and writing a trace line after every 100 polls (about 5 seconds), so
                // the kernel is not closed in the middle of a deletion step.
                this.Kernel.OnBeforeClose += delegate(object a, EventArgs b)
                {
                    do_break = true;
                    int max = 100;
                    while (is_in_while)
                    {
                        max--;
                        if (max <= 0)
                        {
                            System.Diagnostics.Trace.WriteLine("Attente de l'abandon du processus de suppression des nodes");
                            max = 100;
                        }

                        System.Threading.Thread.Sleep(50);
                    }
                };
                try
                {
                    for (/*Do_Nothing*/; !do_break && this.Kernel != null && !this.Kernel.Closed && !Environment.HasShutdownStarted;)
                    {
                        try
                        {
                            while (true)
                            {
                                // nodeOperations is taken before thread_deleter_sync, the same
                                // order WaitForAsyncronCompletion uses. Both are taken again for
                                // each single step, so other node operations can run between steps
                                // of a long drain.
                                lock (nodeOperations)
                                {
                                    lock (thread_deleter_sync)
                                    {
                                        // This break leaves only the inner while(true); the outer
                                        // loop then sleeps and checks its stop conditions again.
                                        if (DeletionQueue.Count < 1) break;
                                        DeleteQueueStep();
                                        lock (DeletionQueue)
                                        {
                                            // The queue storage is shrunk after every step, so a
                                            // burst of queued descendants does not leave the queue
                                            // at its peak capacity.
                                            this.DeletionQueue.TrimExcess();
                                        }
                                    }
                                }
                            }
                            System.Threading.Thread.Sleep(500);
                        }
                        catch (Exception ex)
                        {
                            // The exception is traced and rethrown. It is then caught by the empty
                            // outer catch, which ends the thread after the finally block has
                            // cleared is_in_while.
                            System.Diagnostics.Trace.WriteLine(ex);
                            throw;
                        }
                    }
                }
                finally
                {
                    is_in_while = false;
                }
            }
            catch (Exception)
            {
            }
        }

        protected virtual bool StepQueueWorking
        {
            get { return this.stepQueueWorking; }
            set { this.stepQueueWorking = value; }
        }

        public virtual StorageKernel Kernel
        {
            get { return this.kernel; }
        }

        public virtual StorageChainManager ChainManager
        {
            get { return this.chainManager; }
        }

        public virtual bool Closed
        {
            // Reported as closed when there is no kernel or the kernel itself reports closed.
            get { return this.Kernel == null || this.Kernel.Closed; }
        }
       
        /// <summary>
        /// The version written into new headers. Since MinSupportedVerison is also 2, version 2 is
        /// the only one the constructor accepts.
        /// </summary>
        public static int CurrentFormatVersion
        {
            get { return 2; }
        }
        public static int MinSupportedVerison
        {
            get { return 2; } 
        }

        /// <summary>
        /// Scratch buffer the size of one block's addressable space, shared by nearly every method.
        /// Each use locks it because the deleter thread runs at the same time as callers.
        /// </summary>
        private byte[] miniBuffer = null;
        protected virtual byte[] MiniBuffer
        {
            get { return this.miniBuffer; }
        }

        /// <summary>
        /// Opens or initialises the node area. It makes sure a page exists, claims or checks blocks
        /// 16 and 17, and checks the header or writes a new one. It then picks the name encoding
        /// from the header, prepares the root node on writable files, hooks the commit event and
        /// starts the deleter.
        /// </summary>
        public StorageBNodesManager(StorageKernel kernel, StorageChainManager chainManager)
        {
            this.kernel = kernel;
            this.chainManager = chainManager;

            // Both arguments are stored before these checks, but a null argument still throws
            // before either one is used.
            if (kernel == null) throw new ArgumentNullException("kernel");
            if (chainManager == null) throw new ArgumentNullException("chainManager");

            this.miniBuffer = new byte[StorageChainManager.addresseableBlockSpace];

            // A file without any page is extended by one, so the bitmap checks and block clears
            // below have a page to work on.
            if (Kernel.Page_Count < 1) Kernel.Page_Extend();


            if (Kernel.ReadOnly)
            {
                // Besoin d'au minimum ces deux blocks, chargés par défaut à la base
                if (ChainManager.Bitmap.Bitmap_IsFreeBlock(NODES_INITIAL_BLOCK) || ChainManager.Bitmap.Bitmap_IsFreeBlock(NODES_ROOT_BLOCK_ID))
                {
                    throw new StorageNodesManagerFaultException("Le fichier spécifié n'est pas valide car les blocks par défaut ne sont pas alloués");
                }
            }
            else
            {
                // On a writable file each reserved block that is still free is marked used and
                // zeroed. A new file therefore starts with an empty header block and an empty root
                // node.
                if (ChainManager.Bitmap.Bitmap_IsFreeBlock(NODES_INITIAL_BLOCK))
                {
                    ChainManager.Bitmap.Bitmap_SetFreeBlock(NODES_INITIAL_BLOCK, false);
                    Kernel.Block_Low_Clear(NODES_INITIAL_BLOCK);
                }
                if (ChainManager.Bitmap.Bitmap_IsFreeBlock(NODES_ROOT_BLOCK_ID))
                {
                    ChainManager.Bitmap.Bitmap_SetFreeBlock(NODES_ROOT_BLOCK_ID, false);
                    Kernel.Block_Low_Clear(NODES_ROOT_BLOCK_ID);
                }
            }

            // The signature is always read and written as UTF-16 (Encoding.Unicode); the encoding
            // for node names is chosen only after the header has been read below.
            ChainManager.Utils_StandardTextEncoding = System.Text.Encoding.Unicode;
            string signCheck = ChainManager.Utils_Chain_ReadString(NODES_INITIAL_BLOCK, 0);
            // An empty signature means a fresh header block: it is initialised on a writable file
            // and rejected on a read-only one. Any other mismatch throws
            // InvalidSignatureException.
            if (signCheck != HEAD_SIGN)
            {
                if (signCheck == "")
                {
                    if (Kernel.ReadOnly)
                    {
                        // File is empty, can't create signature because of rights 
                        throw new StorageNodesManagerFaultException("Le fichier spécifié n'est pas valide et ne peut pas être modifié");
                    }
                    // File is empty, should write a new signature 

                    ChainManager.Utils_Chain_WriteString(NODES_INITIAL_BLOCK, 0, HEAD_SIGN, false);
                    // New files get the current version and encoding byte 1, so their node names
                    // are stored as UTF-8. The five bytes (a 4-byte version and the encoding byte)
                    // go at offset 48 of block 16.
                    BitConvertionHelper.WriteInt32(MiniBuffer, 0, StorageBNodesManager.CurrentFormatVersion);
                    MiniBuffer[4] = 1; // UTF8

                    ChainManager.Chain_Write(NODES_INITIAL_BLOCK, MiniBuffer, 0, 5, (ushort)(StorageBNodesManager.HEAD_SIGN_EXTENT + StorageBNodesManager.HEAD_RESERVED_EXTENT), true);
                }
                else
                {
                    throw new DaldeVia.Luna.Commons.InvalidSignatureException(string.Format("Header invalide : {0}", signCheck));
                }
            }

            Array.Clear(MiniBuffer, 0, MiniBuffer.Length);
            // The version and encoding byte are read back from offset 48 whether they were written
            // just above or were already in the file.
            ChainManager.Chain_Read(NODES_INITIAL_BLOCK, MiniBuffer, 0, 6, (ushort)(StorageBNodesManager.HEAD_RESERVED_EXTENT + StorageBNodesManager.HEAD_SIGN_EXTENT));

            int verCheck = BitConvertionHelper.ReadInt32(MiniBuffer, 0);
            // Example: a file with version 1 or 3 fails here, since both the upper and the lower
            // bound are 2.
            if (verCheck > StorageBNodesManager.CurrentFormatVersion || verCheck < StorageBNodesManager.MinSupportedVerison)
                throw new DaldeVia.Luna.Commons.NotSupportedVersionException(string.Format("La version du fichier ( {0} ) n'est pas supportée", verCheck));

            byte textEncoding = MiniBuffer[4];
            // Byte 0 selects UTF-16 and byte 1 selects UTF-8 for every string the chain manager
            // reads or writes from now on, node names included; any other byte stops the open.
            switch (textEncoding)
            {
                case 0: ChainManager.Utils_StandardTextEncoding = System.Text.Encoding.Unicode; break;
                case 1: ChainManager.Utils_StandardTextEncoding = System.Text.Encoding.UTF8; break;
                default: throw new NotSupportedException(string.Format("Encodage des chaines non reconnu: {0}", textEncoding));
            }

            if (!Kernel.ReadOnly)
            {
                // The root gets its children tree block, its indexed children list and its name
                // block allocated up front. It is then made its own parent, which
                // Node_Direct_Unlink, Node_GetTree, Node_IsChildOf and Node_Get_FullName read as
                // the mark of a root.
                Node_Direct_GetBlockForId(StorageBNodesManager.NODES_ROOT_BLOCK_ID, StorageBNodesManager.Node_FlatDataItem.ChildsBlock, true);
                Node_Direct_GetBlockForId(StorageBNodesManager.NODES_ROOT_BLOCK_ID, StorageBNodesManager.Node_FlatDataItem.IndexedChildsBlock, true);
                Node_Direct_GetBlockForId(StorageBNodesManager.NODES_ROOT_BLOCK_ID, StorageBNodesManager.Node_FlatDataItem.NameBlock, true);
                Node_Direct_SetParent(StorageBNodesManager.NODES_ROOT_BLOCK_ID, StorageBNodesManager.NODES_ROOT_BLOCK_ID);
            }

            // Before each commit, all pending deletions are finished and changed cached lists are
            // written back. The committed state therefore holds no half-released nodes and no list
            // blocks older than their cached contents.
            this.Kernel.OnBeforeCommit += delegate(object a, EventArgs b)
            {
                this.WaitForAsyncronCompletion();
                this.Node_List_Cache_DumpAll();
            };
            // Started last, once header and root are valid, because the thread begins serving the
            // deletion queue at once.
            StartDeleterThread();
        }
        public virtual bool ReadOnly
        {
            get { return Kernel.ReadOnly; }
        }

        /** Methodes pour la gestion des suppressions de nodes **/
        protected virtual Queue<ulong> DeletionQueue
        {
            get { return this.deletionQueue; }
            set { this.deletionQueue = value; }
        }

        /// <summary>
        /// Releases one queued node: its sequential child chains and their list, its indexed node
        /// list, its children tree block, its name block and finally the node chain itself. The
        /// alternative root, the indexed nodes and the tree children are queued for later steps. A
        /// deep subtree is therefore removed level by level, without recursion.
        /// </summary>
        protected virtual void DeleteQueueStep()
        {
            this.StepQueueWorking = true;
            try
            {
                ulong node = 0;

                lock (DeletionQueue)
                {
                    if (DeletionQueue.Count < 1) return;
                    node = DeletionQueue.Dequeue();
                }

                // Block 0 is never a node, so a 0 taken from the queue ends the step without doing
                // anything.
                if (node == 0) return;

                ulong IndicesBlock = 0;
                uint totalItems = 0, startIndex = 0;
                ulong currentBlock = 0, nextBlock = 0;
                ulong[] treeItems;
                
                // Release childs 
                IndicesBlock = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedChildsBlock, false);
                // Sequential child chains hold only data and have no children of their own, so
                // they are released at once rather than queued.
                if (IndicesBlock != 0)
                {
                    totalItems = Node_List_GetLength(IndicesBlock);
                    startIndex = 0;
                    // The list is read in slices until totalItems reaches zero.
                    // Node_List_GetAllItems returns every item from startIndex on, so for a list
                    // of 5 the first pass takes all 5 and totalItems drops to 0.
                    while (totalItems != 0)
                    {
                        treeItems = Node_List_GetAllItems(IndicesBlock, startIndex);
                        totalItems -= (uint)treeItems.Length;
                        foreach (ulong b in treeItems)
                        {
                            ChainManager.Chain_Release(b);
                        }
                        if (totalItems != 0)
                            startIndex += (uint)treeItems.Length;
                    }
                    // The cache entry is dropped without being written back, because the list
                    // block is released right after.
                    Node_List_Cache_RemoveDiscard(IndicesBlock); // Unload cache
                    ChainManager.Chain_Release(IndicesBlock);
                }

                // The alternative root is a full node with its own blocks, so it is queued to get
                // a step of its own.
                IndicesBlock = Node_Direct_GetBlockForId(node, Node_FlatDataItem.AlternativeRoot, false);
                if (IndicesBlock != 0)
                {
                    lock (DeletionQueue)
                    {
                        DeletionQueue.Enqueue(IndicesBlock);
                    }
                }

                // Sequential sub-nodes are whole nodes too. They are queued for later steps, and
                // only the list block that holds their numbers is released here.
                IndicesBlock = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedNodesBlock, false);
                if (IndicesBlock != 0)
                {
                    totalItems = Node_List_GetLength(IndicesBlock);
                    startIndex = 0;
                    while (totalItems != 0)
                    {
                        treeItems = Node_List_GetAllItems(IndicesBlock, startIndex);
                        totalItems -= (uint)treeItems.Length;
                        foreach (ulong b in treeItems)
                        {
                            lock (DeletionQueue)
                            {
                                DeletionQueue.Enqueue(b);
                            }
                        }
                        if (totalItems != 0)
                            startIndex += (uint)treeItems.Length;
                    }
                    Node_List_Cache_RemoveDiscard(IndicesBlock); // Unload cache
                    ChainManager.Chain_Release(IndicesBlock);
                }

                nextBlock = Node_Direct_GetBlockForId(node, Node_FlatDataItem.ChildsBlock, false);
                if (nextBlock != 0)
                {
                    #region BinaryTreeRelease with IndicesBinTree
                    // Children are gathered in batches of 32768 by in-order traversal. When a
                    // batch is full, the walk continues from its last node, which is skipped as it
                    // is already queued. A shorter batch means the tree has been exhausted. The
                    // children are only queued here; their tree links are not undone, because the
                    // whole ChildsBlock is released afterwards.
                    currentBlock = BinaryTree_Node_GetElement(node, BinaryTreeElement.ChildsRoot);
                    bool continued = false;
                    while (true)
                    {
                        treeItems = BinaryTree_Node_Traverse_Continue_FromIndex(currentBlock, continued ? 1u : 0u, 32768);
                        foreach (ulong item in treeItems)
                        {
                            lock (DeletionQueue)
                            {
                                DeletionQueue.Enqueue(item);
                            }
                        }
                        if (treeItems.Length < 1)
                        {
                            break;
                        }

                        if (treeItems.Length == 32768)
                        {
                            currentBlock = treeItems[treeItems.Length - 1];
                            continued = true;
                        }
                        else
                        {
                            break;
                        }
                    }
                    // The children block is released only after the walk, because the walk starts
                    // from the ChildsRoot stored in this block.
                    ChainManager.Chain_Release(nextBlock);
                    #endregion
                }

                currentBlock = Node_Direct_GetBlockForId(node, Node_FlatDataItem.NameBlock, false);
                if (currentBlock != 0) ChainManager.Chain_Release(currentBlock);

                // The node chain goes last, because every lookup above reads the field table at
                // its start.
                ChainManager.Chain_Release(node);
            }
            finally
            {
                StepQueueWorking = false;
            }
        }

        /// <summary>
        /// Prepare une node pour la suppression
        /// </summary>
        /// <param name="node"></param>
        protected virtual void DelayedDeleteNode(ulong node)
        {
            // This only queues the chain. Nothing is released until a deletion step reaches it on
            // the deleter thread, in WaitForAsyncronCompletion or in the pre-commit handler.
            lock (DeletionQueue)
            {
                DeletionQueue.Enqueue(node);
            }
        }

        /// <summary>
        /// Drains the queue on the calling thread, including every descendant the steps themselves
        /// queue, and returns once the queue is empty; the same two locks keep the deleter thread
        /// out meanwhile.
        /// </summary>
        public virtual void WaitForAsyncronCompletion()
        {
            // Same lock order as the deleter thread: nodeOperations, then thread_deleter_sync.
            lock (nodeOperations)
            lock (thread_deleter_sync)
            {
                while (DeletionQueue.Count > 0)
                {
                    DeleteQueueStep();
                }
            }
        }

        /// <summary>
        /// A node owns a tree when its children block exists and starts with the ulong.MaxValue
        /// marker written by BinaryTree_Node_Init. With autoInit, a missing block is created and
        /// initialised, and true is returned.
        /// </summary>
        public virtual bool BinaryTree_Node_IsBinaryTree(ulong node, bool autoInit)
        {
            this.ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {
                ulong root = Node_Direct_GetBlockForId(node, Node_FlatDataItem.ChildsBlock, false);
                if (root == 0)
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
                    // Only the first 8 bytes of the children block's first block are read, since
                    // the marker sits at offset 0.
                    this.ChainManager.Kernel.Block_Low_Read(root, this.MiniBuffer, 0, 8, 0);
                    return BitConvertionHelper.ReadUInt64(this.MiniBuffer, 0) == ulong.MaxValue;
                }
            }
        }

        /// <summary>
        /// Allocates the children block if needed and overwrites a full buffer of it with the
        /// marker followed by zeros. This clears the node's tree links, its children root and its
        /// child count.
        /// </summary>
        public virtual void BinaryTree_Node_Init(ulong node)
        {
            this.ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {
                ulong root = Node_Direct_GetBlockForId(node, Node_FlatDataItem.ChildsBlock, true);
                lock (MiniBuffer)
                {
                    Array.Clear(MiniBuffer, 0, MiniBuffer.Length);
                    BitConvertionHelper.WriteUInt64(MiniBuffer, 0, ulong.MaxValue);
                    this.ChainManager.Kernel.Block_Low_Write(root, MiniBuffer, 0, MiniBuffer.Length, 0);
                }
            }
        }
        /// <summary>
        /// Reads one 8-byte field of the node's children block. That block holds the node's own
        /// place in its parent's tree (ParentKey, RootOwner, LeftKey, RightKey) and its own
        /// children (ChildsRoot, ChildCount). The block is allocated on first access, so even a
        /// read creates it.
        /// </summary>
        public virtual ulong BinaryTree_Node_GetElement(ulong node, BinaryTreeElement element)
        {
            this.ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {
                uint j;
                node = Node_Direct_GetBlockForId(node, Node_FlatDataItem.ChildsBlock, true);
                lock (MiniBuffer)
                {
                    j = 0;
                    // Field offsets: marker 0, ParentKey 8, RootOwner 16, LeftKey 24, RightKey 32,
                    // ChildsRoot 40, ChildCount 48. BinaryTree_Node_SetElement uses the same
                    // table.
                    switch (element)
                    {
                        case BinaryTreeElement.ParentKey: j = 8; break;
                        case BinaryTreeElement.RootOwner: j = 16; break;
                        case BinaryTreeElement.LeftKey: j = 24; break;
                        case BinaryTreeElement.RightKey: j = 32; break;
                        case BinaryTreeElement.ChildsRoot: j = 40; break;
                        case BinaryTreeElement.ChildCount: j = 48; break;
                        default: throw new NotSupportedException(element.ToString());
                    }
                    ChainManager.Kernel.Block_Low_Read(node, MiniBuffer, 0, 8, j);
                    return BitConvertionHelper.ReadUInt64(MiniBuffer, 0);
                }
            }
        }
        /// <summary>
        /// Writes the same fields at the same offsets as BinaryTree_Node_GetElement. A node given
        /// itself as ParentKey is refused before any lock is taken; a ParentKey of 0 marks the top
        /// of a tree.
        /// </summary>
        public virtual void BinaryTree_Node_SetElement(ulong node, BinaryTreeElement element, ulong value)
        {
            this.ChainManager.Chain_CheckInvalidBlock(node);
            if (element == BinaryTreeElement.ParentKey && node == value) throw new InvalidOperationException("Une node ne peut pas être son propre parent");
            lock (nodeOperations)
            {
                uint j;
                node = Node_Direct_GetBlockForId(node, Node_FlatDataItem.ChildsBlock, true);
                lock (MiniBuffer)
                {
                    j = 0;
                    switch (element)
                    {
                        case BinaryTreeElement.ParentKey: j = 8; break;
                        case BinaryTreeElement.RootOwner: j = 16; break;
                        case BinaryTreeElement.LeftKey: j = 24; break;
                        case BinaryTreeElement.RightKey: j = 32; break;
                        case BinaryTreeElement.ChildsRoot: j = 40; break;
                        case BinaryTreeElement.ChildCount: j = 48; break;
                        default: throw new NotSupportedException(element.ToString());
                    }
                    BitConvertionHelper.WriteUInt64(MiniBuffer, 0, value);
                    ChainManager.Kernel.Block_Low_Write(node, MiniBuffer, 0, 8, j);
                }
            }
        }
        /// <summary>
        /// The count is stored in 8 bytes but returned as a uint, so only its low 32 bits are kept.
        /// </summary>
        public virtual uint BinaryTree_Node_GetChildCount(ulong node)
        {
            this.ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {
                return (uint)this.BinaryTree_Node_GetElement(node, BinaryTreeElement.ChildCount);
            }
        }
        /// <summary>
        /// Stores the count widened to 8 bytes; it is raised by BinaryTree_Node_Add and lowered by
        /// BinaryTree_Node_Delete.
        /// </summary>
        protected virtual void BinaryTree_Node_SetChildCount(ulong node, uint newValue)
        {
            this.ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {
                this.BinaryTree_Node_SetElement(node, BinaryTreeElement.ChildCount, newValue);
            }
        }
        /// <summary>
        /// Inserts node into target's name tree, which is a plain unbalanced binary search tree. An
        /// empty tree makes node the top, with ParentKey 0 and RootOwner target. Otherwise the walk
        /// goes right for greater lower-cased names and left for smaller ones until it finds a free
        /// slot. The node needs a non-empty name, and its own LeftKey and RightKey are not reset
        /// here.
        /// </summary>
        public virtual void BinaryTree_Node_Add(ulong target, ulong node)
        {
            this.ChainManager.Chain_CheckInvalidBlock(target);
            ulong lastTarget = target;
            string nodeName;
            bool duplicate = false;
            lock (nodeOperations)
            {
                nodeName = Node_Get_Name(node);
                if (nodeName == null || nodeName == "") throw new ArgumentNullException("nodeName");
                // Names are compared in lower case, so Data and data collide.
                // BinaryTree_Node_Search lowers names the same way, so lookups follow the order
                // used for insertion.
                nodeName = nodeName.ToLower();
                try
                {
                    ulong ss = BinaryTree_Node_GetElement(target, BinaryTreeElement.ChildsRoot);
                    if (ss == 0)
                    {
                        BinaryTree_Node_SetElement(target, BinaryTreeElement.ChildsRoot, node);
                        BinaryTree_Node_SetElement(node, BinaryTreeElement.ParentKey, 0);
                        BinaryTree_Node_SetElement(node, BinaryTreeElement.RootOwner, target);
                    }
                    else
                    {
                        target = ss;

                        while (true)
                        {
                            // Only 1 and -1 lead left or right; any other result goes to the
                            // duplicate branch together with 0. Example: adding b under a top node
                            // named a gives 1, and if a has no right child, b becomes it.
                            switch (nodeName.CompareTo(Node_Get_Name(target).ToLower()))
                            {
                                case 1:
                                    {
                                        ulong right = BinaryTree_Node_GetElement(target, BinaryTreeElement.RightKey);
                                        if (right == 0)
                                        {
                                            BinaryTree_Node_SetElement(target, BinaryTreeElement.RightKey, node);
                                            BinaryTree_Node_SetElement(node, BinaryTreeElement.ParentKey, target);
                                            return; // On arrete la danse
                                        }
                                        else target = right;
                                        break;
                                    }
                                case -1:
                                    {
                                        ulong left = BinaryTree_Node_GetElement(target, BinaryTreeElement.LeftKey);
                                        if (left == 0)
                                        {
                                            BinaryTree_Node_SetElement(target, BinaryTreeElement.LeftKey, node);
                                            BinaryTree_Node_SetElement(node, BinaryTreeElement.ParentKey, target);
                                            return; // On arrete la danse
                                        }
                                        else target = left;
                                        break;
                                    }
                                case 0:
                                default:
                                    {
                                        duplicate = true;
                                        throw new InvalidOperationException(string.Format("Une clef nommée {0} existe déjà", nodeName));
                                    }
                            }
                        }
                    }
                }
                finally
                {
                    // The finally block also runs on both return paths, so a successful insert
                    // raises target's ChildCount by one (3 becomes 4). It is skipped only for a
                    // duplicate name, and it still runs if any other exception escapes the walk.
                    if (!duplicate) BinaryTree_Node_SetChildCount(lastTarget,BinaryTree_Node_GetChildCount(lastTarget)+1);
                }
            }
        }
        /// <summary>
        /// Looks the name up in target's tree and removes that child, returning false when there is
        /// none. The removed node's chain is not released.
        /// </summary>
        public virtual bool BinaryTree_Node_Delete(ulong target, string nodeName)
        {
            this.ChainManager.Chain_CheckInvalidBlock(target);
            lock (nodeOperations)
            {
                ulong enod = BinaryTree_Node_Search(target, nodeName);
                if (enod == 0) return false;
                return BinaryTree_Node_Delete(target, enod);
            }
        }

        /// <summary>
        /// Supprimer une node de l'arbre binaire target via le bloc node
        /// </summary>
        /// <param name="target"></param>
        /// <param name="node"></param>
        /// <returns></returns>
        protected virtual bool BinaryTree_Node_Delete(ulong target, ulong node)
        {
            // The removal case is picked from the node's two links, and target's ChildCount is
            // then lowered by one. The removed node's own link fields are left as they were.
            ulong lastTarget = target;
            if (node == 0) return false;
            ulong r = BinaryTree_Node_GetElement(node, BinaryTreeElement.RightKey);
            ulong l = BinaryTree_Node_GetElement(node, BinaryTreeElement.LeftKey);
            ulong p = BinaryTree_Node_GetElement(node, BinaryTreeElement.ParentKey);

            if (l == 0 && r == 0)
            {
                BinaryTree_Node_DeleteWithZeroChild(target, node, p);
            }
            else if (l == 0 || r == 0)
            {
                BinaryTree_Node_DeleteWithOneChild(target, node, r, l, p);
            }
            else // L&R != 0
            {
                BinaryTree_Node_DeleteWithTwoChilds(target, node, r, l, p);
            }
            BinaryTree_Node_SetChildCount(lastTarget, BinaryTree_Node_GetChildCount(lastTarget) - 1);
            return true;
        }

        /// <summary>
        /// A leaf is cut from whichever side of its parent holds it. With no parent it was the top
        /// of the tree, which becomes empty.
        /// </summary>
        protected virtual void BinaryTree_Node_DeleteWithZeroChild(ulong target, ulong node, ulong parent)
        {
            if (parent != 0)
            {
                if (BinaryTree_Node_GetElement(parent, BinaryTreeElement.LeftKey) == node)
                {
                    BinaryTree_Node_SetElement(parent, BinaryTreeElement.LeftKey, 0);
                }
                else
                {
                    BinaryTree_Node_SetElement(parent, BinaryTreeElement.RightKey, 0);
                }
            }
            else
            {
                BinaryTree_Node_SetElement(target, BinaryTreeElement.ChildsRoot, 0);
            }
        }
        /// <summary>
        /// The single child (the right one if present, otherwise the left) takes the node's place.
        /// It is hung on the parent's matching side or, when the node was the top, becomes target's
        /// ChildsRoot with ParentKey 0 and RootOwner target.
        /// </summary>
        protected virtual void BinaryTree_Node_DeleteWithOneChild(ulong target, ulong node, ulong right, ulong left, ulong parent)
        {
            if (parent != 0)
            {

                if (BinaryTree_Node_GetElement(parent, BinaryTreeElement.LeftKey) == node)
                {
                    BinaryTree_Node_SetElement(parent, BinaryTreeElement.LeftKey, (right != 0) ? right : left);
                }
                else
                {
                    BinaryTree_Node_SetElement(parent, BinaryTreeElement.RightKey, (right != 0) ? right : left);
                }
                BinaryTree_Node_SetElement((right != 0) ? right : left, BinaryTreeElement.ParentKey, parent);
            }
            else
            {
                BinaryTree_Node_SetElement(target, BinaryTreeElement.ChildsRoot, ((right != 0) ? right : left));
                BinaryTree_Node_SetElement((right != 0) ? right : left, BinaryTreeElement.RootOwner, target);
                BinaryTree_Node_SetElement((right != 0) ? right : left, BinaryTreeElement.ParentKey, 0);
            }
        }
        /// <summary>
        /// The successor is the leftmost node of the right subtree. It has no left child, so
        /// detaching it first uses the zero- or one-child case. It is then linked where the
        /// removed node was.
        /// </summary>
        protected virtual void BinaryTree_Node_DeleteWithTwoChilds(ulong target, ulong node, ulong right, ulong left, ulong parent)
        {
            // Example: when deleting N whose right child R has no left child, next is R. R is
            // detached by the zero- or one-child case, takes N's place and keeps its own right
            // subtree.
            ulong next = right;
            ulong gotoLeft;
            while (true)
            {
                gotoLeft = BinaryTree_Node_GetElement(next, BinaryTreeElement.LeftKey);
                if (gotoLeft != 0) next = gotoLeft;
                else break;
            }

            // L'element final ne possede plus de gauche
            ulong nextRight = BinaryTree_Node_GetElement(next, BinaryTreeElement.RightKey);
            ulong nextParent = BinaryTree_Node_GetElement(next, BinaryTreeElement.ParentKey);
            if (nextRight == 0) BinaryTree_Node_DeleteWithZeroChild(target, next, nextParent);
            else BinaryTree_Node_DeleteWithOneChild(target, next, nextRight, 0, nextParent);
			
			// The Parent hook
            if (parent != 0)
            {
                if (BinaryTree_Node_GetElement(parent, BinaryTreeElement.LeftKey) == node)
                {
                    BinaryTree_Node_SetElement(parent, BinaryTreeElement.LeftKey, next);
                }
                else
                {
                    BinaryTree_Node_SetElement(parent, BinaryTreeElement.RightKey, next);
                }
                BinaryTree_Node_SetElement(next, BinaryTreeElement.ParentKey, parent);
            }
            else
            {
                BinaryTree_Node_SetElement(target, BinaryTreeElement.ChildsRoot, next);
                BinaryTree_Node_SetElement(next, BinaryTreeElement.RootOwner, target);
                BinaryTree_Node_SetElement(next, BinaryTreeElement.ParentKey, 0);
            }
			
			// The right and left hook
            BinaryTree_Node_SetElement(next, BinaryTreeElement.LeftKey, left);
            // When the successor was the direct right child, its new right link is its own right
            // child, read back from right, which is next itself. Otherwise the original right
            // subtree is kept under next.
            ulong curright = (next != right)?right:BinaryTree_Node_GetElement(right, BinaryTreeElement.RightKey);
            BinaryTree_Node_SetElement(next, BinaryTreeElement.RightKey, curright);
            // left is not 0 here, since this case is only reached when the node has both children.
            BinaryTree_Node_SetElement(left, BinaryTreeElement.ParentKey, next);
            if (curright != 0)
            {
                BinaryTree_Node_SetElement(curright, BinaryTreeElement.ParentKey, next);
            }
        }

        /// <summary>
        /// Retourne le premier enfant d'une node
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        public virtual ulong BinaryTree_Node_GetFirstChild(ulong target)
        {
            // Walks LeftKey links down from the top of the tree, giving the child with the
            // smallest lower-cased name, or 0 for an empty tree.
            this.ChainManager.Chain_CheckInvalidBlock(target);
            lock (nodeOperations)
            {
                ulong root = BinaryTree_Node_GetElement(target, BinaryTreeElement.ChildsRoot);
                if (root == 0) return 0;
                ulong left;
                while ((left = BinaryTree_Node_GetElement(root, BinaryTreeElement.LeftKey)) != 0) root = left;
                return root;
            }
        }
        /// <summary>
        /// Recherche
        /// </summary>
        /// <param name="target"></param>
        /// <param name="nodeName"></param>
        /// <returns></returns>
        public virtual ulong BinaryTree_Node_Search(ulong target, string nodeName)
        {
            // Returns 0 for a null or empty name, for an empty tree and for a miss; otherwise it
            // follows the same lower-cased comparison as BinaryTree_Node_Add. Example: searching B
            // lowers it to b, so a child stored as b matches.
            this.ChainManager.Chain_CheckInvalidBlock(target);
            if (nodeName == null || nodeName == "") return 0;
            lock (nodeOperations)
            {
                ulong nSearch = BinaryTree_Node_GetElement(target, BinaryTreeElement.ChildsRoot), goLeft, goRight;
                nodeName = nodeName.ToLower();
                if (nSearch == 0) return 0;

                target = nSearch;
                while (true)
                {
                    switch (nodeName.CompareTo(Node_Get_Name(target).ToLower()))
                    {
                        case 0: return target;
                        case 1:
                            goRight = BinaryTree_Node_GetElement(target, BinaryTreeElement.RightKey);
                            if (goRight == 0) return 0;
                            else target = goRight;
                            break;
                        case -1:
                            goLeft = BinaryTree_Node_GetElement(target, BinaryTreeElement.LeftKey);
                            if (goLeft == 0) return 0;
                            else target = goLeft;
                            break;
                        default: throw new NotSupportedException("!!");
                    }
                }
            }
        }

        /// <summary>
        /// Lists the children of node in name order, starting from the top of its tree, up to
        /// maxcount entries.
        /// </summary>
        public virtual ulong[] BinaryTree_Node_Traverse(ulong node, int maxcount)
        {
            return BinaryTree_Node_Traverse_Continue(
                BinaryTree_Node_GetElement(node, BinaryTreeElement.ChildsRoot),
                maxcount);
        }
        public virtual ulong[] BinaryTree_Node_Traverse_Continue(ulong startNode, int maxcount)
        {
            return this.BinaryTree_Node_Traverse_Continue_FromIndex(startNode, 0, maxcount);
        }
        /// <summary>
        /// In-order walk without a stack: lastNode records where the walk came from. Coming from
        /// the parent it descends left; coming from the left, or having no left child, it emits the
        /// node and descends right; coming from the right, or having no right child, it climbs to
        /// the parent. The first startIndex nodes reached are skipped. Started at a non-top node,
        /// it emits that node and every later one, ending at ParentKey 0 or after maxcount nodes.
        /// </summary>
        public virtual ulong[] BinaryTree_Node_Traverse_Continue_FromIndex(ulong startNode, uint startIndex, int maxcount)
		{
			if (startNode > 0)
			{
				List<ulong> returned = new List<ulong>();
				int count = 0;
				ulong lastNode = 0, leftChild, rightChild, parent = 0, next = 0, rightLink = 0;
				for (/* none */; count < maxcount && startNode != 0; startNode = next)
				{
					// rightLink holds the node's LeftKey and leftChild holds its RightKey; the
					// walk uses them consistently and goes down rightLink first.
					rightLink = BinaryTree_Node_GetElement(startNode, BinaryTreeElement.LeftKey);
					leftChild = BinaryTree_Node_GetElement(startNode, BinaryTreeElement.RightKey);
					parent = BinaryTree_Node_GetElement(startNode, BinaryTreeElement.ParentKey);
                    if (lastNode == parent)
					{
						lastNode = startNode;
						next = rightLink;
					}
					
					if (next == 0 || lastNode == rightLink)
					{
                        if (startIndex < 1)
                        {
                            returned.Add(startNode);
                            count++;
                        }
                        else
                        {
                            startIndex--;
                        }
						lastNode = startNode;
						next = leftChild;
                    }
                    if (next == 0 || lastNode == leftChild)
					{
						lastNode = startNode;
						next = parent;
					}

				}
				return returned.ToArray();
			}
			else return new ulong[0];
		}

        /// <summary>
        /// Recursively checks that every child below startNode points back to its parent through
        /// ParentKey, throwing at the first mismatch. The recursion depth equals the height of the
        /// unbalanced tree.
        /// </summary>
        public virtual void BinaryTree_CheckIntegrity(ulong startNode)
        {
            this.ChainManager.Chain_CheckInvalidBlock(startNode);
            lock(nodeOperations){
            ulong right = BinaryTree_Node_GetElement(startNode, BinaryTreeElement.RightKey);
            ulong left = BinaryTree_Node_GetElement(startNode, BinaryTreeElement.LeftKey);

            if (right != 0)
            {
                if (BinaryTree_Node_GetElement(right, BinaryTreeElement.ParentKey) != startNode) throw new InvalidOperationException("Parent invalide");
                BinaryTree_CheckIntegrity(right);
            }

            if (left != 0)
            {
                if (BinaryTree_Node_GetElement(left, BinaryTreeElement.ParentKey) != startNode) throw new InvalidOperationException("Parent invalide");
                BinaryTree_CheckIntegrity(left);
            }
        }
        }

        /// <summary>
        /// List methods take locks in this order: nodeOperations, then listOperationsLock, then
        /// node_list_cache_sync inside the cache methods, with MiniBuffer innermost.
        /// </summary>
        public object listOperationsLock = new object();
        /// <summary>
        /// Main lock for node, tree and list operations. The deleter thread takes it for each step,
        /// so a caller holding it keeps queued deletions from running.
        /// </summary>
        protected object nodeOperations=new object();

        private List<ulong> nodeDeletionHistory = new List<ulong>();
        private Stack<ulong> nodeDeletionStack = new Stack<ulong>();



        /// <summary>
        /// Capacity of the list cache: once 64 list blocks are cached, loading another one evicts
        /// the least recently used entry.
        /// </summary>
        protected readonly int Node_List_Cache_MaxLength = 64;
        protected object node_list_cache_sync = new object();
		/// <summary>
		/// Cached list blocks in order of use, the most recent at index 0 and the least recent at
		/// the end. The methods that add or remove entries change it together with
		/// node_list_cache_items.
		/// </summary>
		protected List<ulong> node_list_cache_registers_usage = new List<ulong>();
        /// <summary>
        /// Cached list contents, keyed by list block. Each list carries a Changed flag that tells
        /// whether it differs from what was last loaded or written.
        /// </summary>
        protected DaldeVia.Luna.BaseTypes.Collections.SortedDictionary<ulong, ChangedMonitoredList<ulong>> node_list_cache_items = new DaldeVia.Luna.BaseTypes.Collections.SortedDictionary<ulong, ChangedMonitoredList<ulong>>();

        /// <summary>
        /// Makes a seek cache for one node's data, stamped with the chain manager's current
        /// DefragId. Later reads and writes can then tell whether its saved block positions still
        /// apply.
        /// </summary>
        public virtual NodeChainCacheItem Cache_RetrieveCacheForNode(ulong node)
		{
            lock (nodeOperations)
            {
                this.ChainManager.Chain_CheckInvalidBlock(node);
                return new NodeChainCacheItem()
                {
                    node = node,
                    defragId = this.ChainManager.DefragId
                };
            }
        }
		public virtual bool Cache_ValidateCache(ulong node, NodeChainCacheItem item) {
			if(item == null											// le cache doit être effectif
				|| item.node != node									// le cache ne doit pas concerner un autre flux
				|| item.defragId != this.ChainManager.DefragId) return false;	// Le cache doit être cohérent avec la chain.
			return true;
		}
		/// <summary>
		/// A cache that fails validation is reset and rebound to this node and the current DefragId
		/// rather than rejected, so callers can keep passing the same object.
		/// </summary>
		protected virtual void Cache_CorrectCache(ulong node, NodeChainCacheItem item)
		{
			if(!Cache_ValidateCache(node, item))
			{
				item.Reset();
				item.node = node;
				item.defragId = this.ChainManager.DefragId;
			}
		}
		
		/** Données de base concernant les nodes **/
		protected enum Node_FlatDataItem : byte
		{
			/// <summary>
			/// Each member's value times 8 is its byte offset in a node chain's field table.
			/// NodeDirectDataSize holds the data length rather than a block number.
			/// </summary>
			NameBlock = 0,
			ParentBlock = 1,
			ChildsBlock = 2,
			IndexedChildsBlock = 3,
			AlternativeRoot = 4,
			IndexedNodesBlock = 5,
			NodeDirectDataSize = 6
		}
		/// <summary>
		/// Offsets for the seven 8-byte fields at the start of every node chain; they match the
		/// enum values times 8.
		/// </summary>
		protected virtual ushort Node_FlatDataItem_GetOffset(Node_FlatDataItem item) {
			switch(item)
			{
				case Node_FlatDataItem.NameBlock: return 0;
				case Node_FlatDataItem.ParentBlock: return 8;
				case Node_FlatDataItem.ChildsBlock: return 16;
				case Node_FlatDataItem.IndexedChildsBlock: return 24;
				case Node_FlatDataItem.AlternativeRoot: return 32;
				case Node_FlatDataItem.IndexedNodesBlock: return 40;
				case Node_FlatDataItem.NodeDirectDataSize: return 48;
				default: throw new NotSupportedException(item.ToString());
			}
		}
		/// <summary>
		/// Seven 8-byte fields at offsets 0 to 48 make 56 bytes. Node data is addressed from this
		/// offset in the Node_Data read and write methods.
		/// </summary>
		protected virtual ushort Node_FlatDataItem_TotalSize() {
			return 56;
		}
		/// <summary>
		/// Reads one field of the node's table. When the field is 0 and allocateIfNull is set, its
		/// target is created: for AlternativeRoot a new root node typed AlternativeNode and
		/// parented to node, otherwise a one-block chain on the node's page. For NodeDirectDataSize
		/// the stored length is returned and nothing is allocated.
		/// </summary>
		protected virtual ulong Node_Direct_GetBlockForId(ulong node, Node_FlatDataItem item, bool allocateIfNull)
		{
		    this.ChainManager.Chain_CheckInvalidBlock(node);
			if(item == Node_FlatDataItem.NodeDirectDataSize) allocateIfNull = false;
			else Node_Direct_CheckBlockIdIsChain(item);

		    ulong newBlockId=0;
            lock (nodeOperations)
            {
                lock (MiniBuffer)
                {
                    ChainManager.Chain_Read(node, MiniBuffer, 0, 8, Node_FlatDataItem_GetOffset(item));
                    newBlockId = BitConvertionHelper.ReadUInt64(MiniBuffer, 0);
                    if (newBlockId == 0 && allocateIfNull)
                    {
                        if (item == Node_FlatDataItem.AlternativeRoot)
                        {
                            newBlockId = Node_Create_Root();
                            // The new root starts out as its own parent (from Node_Create_Root)
                            // and is re-parented here to the owning node. Node_Direct_Unlink
                            // relies on that parent to clear this field again.
                            Node_Direct_SetParent(newBlockId, node);
                            Node_Set_Type(newBlockId, NodeType.AlternativeNode);
                        }
                        else
                        {
                            newBlockId = ChainManager.Chain_Alloc(Kernel.Page_GetPageForBlock(node), 1);
                        }
                        // The new block number is written back into the field, so the next lookup
                        // finds it instead of allocating again.
                        Node_Direct_SetBlockForId(node, item, newBlockId);
                    }
                }
            }
            return newBlockId;
		}
		/// <summary>
		/// Writes one 8-byte field of the node's table; it also stores the data length into
		/// NodeDirectDataSize.
		/// </summary>
		protected virtual void Node_Direct_SetBlockForId(ulong node, Node_FlatDataItem item, ulong newBlock)
		{
            this.ChainManager.Chain_CheckInvalidBlock(node);
			if(item != Node_FlatDataItem.NodeDirectDataSize) Node_Direct_CheckBlockIdIsChain(item);
			lock (nodeOperations)
			{
                lock (MiniBuffer)
                {
                    BitConvertionHelper.WriteUInt64(MiniBuffer, 0, newBlock);
                    ChainManager.Chain_Write(node, MiniBuffer, 0, 8, Node_FlatDataItem_GetOffset(item), true);
                }
			}
		}


		/// <summary>
		/// Only ChildsBlock and IndexedChildsBlock pass, the two fields used by the name-based
		/// enumeration methods.
		/// </summary>
		protected virtual void Node_Direct_CheckBlockIdIsEnumeration(Node_FlatDataItem item)
		{
			switch(item)
			{
				case Node_FlatDataItem.ChildsBlock:
				case Node_FlatDataItem.IndexedChildsBlock: 
					return;
				default: throw new StorageNodesManagerFaultException(string.Format("{0} n'est pas valide pour cette opération", item));
			}
		}
		/// <summary>
		/// Every field except NodeDirectDataSize passes, since the data length is not a block
		/// number.
		/// </summary>
		protected virtual void Node_Direct_CheckBlockIdIsChain(Node_FlatDataItem item)
		{
			switch(item)
			{
				case Node_FlatDataItem.NameBlock:
				case Node_FlatDataItem.ParentBlock:
				case Node_FlatDataItem.ChildsBlock:
				case Node_FlatDataItem.IndexedChildsBlock:
				case Node_FlatDataItem.AlternativeRoot:
				case Node_FlatDataItem.IndexedNodesBlock:
					return;
				default: throw new StorageNodesManagerFaultException(string.Format("{0} n'est pas valide pour cette opération", item));
			}
		}

		/// <summary>
		/// Returns the cached list for a list block, loading it on a miss. A hit at the front
		/// returns at once, and a hit elsewhere moves to the front. On a miss with 64 entries
		/// cached, the last entry is written back if changed and evicted, and the new list goes to
		/// the front. Example: with A, B, C cached in that order, loading C leaves C, A, B.
		/// </summary>
		protected virtual ChangedMonitoredList<ulong> Node_List_Cache_Load(ulong registerBlock)
		{
			int id;
			ulong a;
			ChangedMonitoredList<ulong> b;
            lock (node_list_cache_sync)
            {
                if (node_list_cache_registers_usage.Count > 0)
                {
                    if (node_list_cache_registers_usage[0] == registerBlock)
                    {
                        return node_list_cache_items[registerBlock];
                    }
                    id = node_list_cache_registers_usage.IndexOf(registerBlock);
                    if (id >= 0)
                    {
                        node_list_cache_registers_usage.RemoveAt(id);
                        node_list_cache_registers_usage.Insert(0, registerBlock);
                        return node_list_cache_items[registerBlock];
                    }
                }
                if (node_list_cache_registers_usage.Count >= this.Node_List_Cache_MaxLength)
                {
                    a = node_list_cache_registers_usage[Node_List_Cache_MaxLength - 1];
                    b = node_list_cache_items[a];
                    if (b.Changed)
                    {
                        Node_List_Cache_Dump(a, b);
                    }
                    // ReadOnly is lifted so the evicted list can be emptied in place; any
                    // reference still held elsewhere then sees an empty list.
                    b.ReadOnly = false;
                    b.Clear();
                    node_list_cache_items.Remove(a);
                    node_list_cache_registers_usage.RemoveAt(Node_List_Cache_MaxLength - 1);
                }
                // A freshly loaded list is stored under its block and placed first as the most
                // recently used entry.
                ChangedMonitoredList<ulong> returned = node_list_cache_items[registerBlock] = Node_List_Cache_InternalLoad(registerBlock);
                node_list_cache_registers_usage.Insert(0, registerBlock);
                return returned;
            }
		}
		/// <summary>
		/// Reads the stored list: a uint count at offset 0, then that many 8-byte items from offset
		/// 4. Between items, Chain_Seek_Closer moves registerBlock and the offset forward along the
		/// chain.
		/// </summary>
		protected virtual ChangedMonitoredList<ulong> Node_List_Cache_InternalLoad(ulong registerBlock)
		{
			ChangedMonitoredList<ulong> returner;
			uint a;
			ulong c;
            uint b;
            lock (node_list_cache_sync)
            {
                returner = new ChangedMonitoredList<ulong>(false);
                a = 0;
                lock (MiniBuffer)
                {
                    Array.Clear(MiniBuffer, 0, MiniBuffer.Length);
                    ChainManager.Chain_Read(registerBlock, MiniBuffer, 0, 4, 0);
                    a = BitConvertionHelper.ReadUInt32(MiniBuffer, 0);
                }
                returner.Changed = false;
                returner.ReadOnly = false;
                // An empty list needs no further reads; it only takes on the file's ReadOnly
                // state.
                if (a == 0)
                {
                    returner.ReadOnly = this.ReadOnly;
                    return returner;
                }
                // The count must fit a list index, so a stored value of int.MaxValue or more is
                // rejected as invalid data.
                if (a >= int.MaxValue)
                    throw new System.IO.InvalidDataException(string.Format("Trop d'éléments dans la liste : {0}", a));
                c = 4;
                for (b = 0; b < a; b++)
                {
                    lock (MiniBuffer)
                    {
                        Array.Clear(MiniBuffer, 0, MiniBuffer.Length);
                        ChainManager.Chain_Read(registerBlock, MiniBuffer, 0, 8, c);
                        returner.Add(BitConvertionHelper.ReadUInt64(MiniBuffer, 0));
                    }
                    ChainManager.Chain_Seek_Closer(ref registerBlock, ref c, false);
                    c += 8;
                }
                // Changed is cleared again after the Add calls so that a freshly loaded list
                // counts as unmodified, and ReadOnly follows the manager's ReadOnly.
                returner.Changed = false;
                returner.ReadOnly = this.ReadOnly;
                return returner;
            }
		}
        /// <summary>
        /// Writes back every cached list whose Changed flag is set, keeping all entries in the
        /// cache; the pre-commit handler calls it.
        /// </summary>
        protected virtual void Node_List_Cache_DumpAll(){
            lock (node_list_cache_sync)
            {
                foreach (DaldeVia.Luna.BaseTypes.Collections.KeyValuePair<ulong, ChangedMonitoredList<ulong>> kp in node_list_cache_items)
                {
                    if (kp.Value.Changed)
                    {
                        Node_List_Cache_Dump(kp.Key, kp.Value);
                    }
                }
            }
        }
		/// <summary>
		/// Writes back one list if it is cached; a block that is not in the cache is left
		/// untouched.
		/// </summary>
		protected virtual void Node_List_Cache_Dump(ulong registerBlock)
		{
			ChangedMonitoredList<ulong> data;
            lock (node_list_cache_sync)
            {
                if (node_list_cache_registers_usage.Contains(registerBlock))
                {
                    data = node_list_cache_items[registerBlock];
                    Node_List_Cache_Dump(registerBlock, data);
                }
            }
		}
		/// <summary>
		/// Writes the count at offset 0 and each item from offset 4, the layout
		/// Node_List_Cache_InternalLoad reads. It then calls Chain_AdjustCount with 1 and clears
		/// Changed.
		/// </summary>
		protected virtual void Node_List_Cache_Dump(ulong registerBlock, ChangedMonitoredList<ulong> data)
		{	
			ulong b;
			int count, i;
            lock (node_list_cache_sync)
            {
                lock (MiniBuffer)
                {
                    BitConvertionHelper.WriteUInt32(MiniBuffer, 0, (uint)data.Count);
                    ChainManager.Chain_Write(registerBlock, MiniBuffer, 0, 4, 0);
                }
                b = 4;
                count = data.Count;
                for (i = 0; i < count; i++)
                {
                    lock (MiniBuffer)
                    {
                        BitConvertionHelper.WriteUInt64(MiniBuffer, 0, data[i]);
                        ChainManager.Chain_Write(registerBlock, MiniBuffer, 0, 8, b);
                    }
                    ChainManager.Chain_Seek_Closer(ref registerBlock, ref b, false);
                    b += 8;
                }
                ChainManager.Chain_AdjustCount(registerBlock, 1);
                data.Changed = false;
            }
		}
		/// <summary>
		/// Drops a list from the cache without writing it back. It is used where the block is about
		/// to be released or cleared, so the old contents are not written again.
		/// </summary>
		protected virtual void Node_List_Cache_RemoveDiscard(ulong registerBlock)
		{
			int bc;
            lock (node_list_cache_sync)
            {
                bc = this.node_list_cache_registers_usage.IndexOf(registerBlock);
                if (bc >= 0)
                {
                    this.node_list_cache_registers_usage.RemoveAt(bc);
                    this.node_list_cache_items.Remove(registerBlock);
                }
            }
		}

		/// <summary>
		/// The length comes from the cached list, so it includes changes that have not been written
		/// back yet.
		/// </summary>
		public virtual uint Node_List_GetLength(ulong registerBlock)
		{
            this.ChainManager.Chain_CheckInvalidBlock(registerBlock);
            lock (nodeOperations)
            {

                lock (listOperationsLock)
                {
                    return (uint)Node_List_Cache_Load(registerBlock).Count;
                }
            }
		}
        [Obsolete]
		public virtual void Node_List_SetLength(ulong registerBlock, uint newLength)
		{
			this.ChainManager.Chain_CheckInvalidBlock(registerBlock);
		}
		[Obsolete]
		public virtual void Node_List_Pack(ulong registerBlock)
		{
		}
		/// <summary>
		/// Changes only the cached list; the block itself is written when the entry is evicted or
		/// before a commit.
		/// </summary>
		public virtual void Node_List_SetItem(ulong registerBlock, uint index, ulong newValue)
		{
            lock (nodeOperations)
            {
                lock (listOperationsLock)
                {
                    Node_List_Cache_Load(registerBlock)[(int)index] = newValue;
                }
            }
		}
		/// <summary>
		/// Returns a copy of the items from startIndex to the end, so callers may change the list
		/// while using it. A startIndex at or past the count gives an empty array. Example: 5 items
		/// from startIndex 2 give items 2, 3 and 4.
		/// </summary>
		public virtual ulong[] Node_List_GetAllItems(ulong registerBlock, uint startIndex) {
		    		ChangedMonitoredList<ulong> d1;
		    		int length;
		    		ulong[] returner;
            lock (nodeOperations)
            {
                lock (listOperationsLock)
                {
                    d1 = Node_List_Cache_Load(registerBlock);
                    if (startIndex >= (d1.Count))
                    {
                        return new ulong[0];
                    }
                    length = (int)(d1.Count - startIndex);
                    returner = new ulong[length];
                    d1.CopyTo((int)startIndex, returner, 0, length);
                    return returner;
                }
            }
		}
		/// <summary>
		/// Reads through the cache, so a value set by Node_List_SetItem is seen before it reaches
		/// the block.
		/// </summary>
		public virtual ulong Node_List_GetItem(ulong registerBlock, uint index)
		{
            lock (nodeOperations)
            {
                lock (listOperationsLock)
                {
                    return Node_List_Cache_Load(registerBlock)[(int)index];
                }
            }
		}
        [Obsolete]
		public virtual ulong Node_List_GetItem_NoCheck(ulong registerBlock, uint index)
		{
			return Node_List_GetItem(registerBlock, index);
		}
        [Obsolete]
        public virtual void Node_List_SetItem_NoCheck(ulong registerBlock, uint index, ulong value)
		{
			Node_List_SetItem(registerBlock, index, value);
		}

        /// <summary>
        /// Drops the cached list unwritten, shrinks the chain to one block and zeroes its first 8
        /// bytes, so the stored count reads as 0 on the next load.
        /// </summary>
        public virtual void Node_List_Clear(ulong registerBlock)
		{
            lock (nodeOperations)
            {
                lock (listOperationsLock)
                {
                    this.Node_List_Cache_RemoveDiscard(registerBlock);
                    ChainManager.Chain_AdjustCount(registerBlock, 1);
                    lock (MiniBuffer)
                    {
                        Array.Clear(MiniBuffer, 0, 8);
                        ChainManager.Chain_Write(registerBlock, MiniBuffer, 0, 8, 0);
                    }
                }
            }
		}
		/// <summary>
		/// Checks the index against the cached length, then removes the item from the cached list;
		/// the remaining items keep their order.
		/// </summary>
		public virtual void Node_List_RemoveItem(ulong registerBlock, uint index, bool preserveOrder)
		{
            lock (nodeOperations)
            {
                uint length;
                lock (listOperationsLock)
                {
                    length = Node_List_GetLength(registerBlock);
                    if (index >= length) throw new ArgumentOutOfRangeException("index");
                    Node_List_Cache_Load(registerBlock).RemoveAt((int)index);
                }
            }
		}
		/// <summary>
		/// Accepts an index from 0 to the length, and an index equal to the length appends.
		/// Example: a list of 3 accepts 0 to 3, while 4 throws.
		/// </summary>
		public virtual void Node_List_InsertItem(ulong registerBlock, uint index, ulong value)
		{
            lock (nodeOperations)
            {
                uint length;
                lock (listOperationsLock)
                {
                    length = Node_List_GetLength(registerBlock);
                    if (index > length)
                    {
                        throw new ArgumentOutOfRangeException("index");
                    }
                    if (index == length)
                    {
                        Node_List_AddItem(registerBlock, value);
                        return;
                    }
                    Node_List_Cache_Load(registerBlock).Insert((int)index, value);
                }
            }
        }
		/// <summary>
		/// Appends to the cached list; the new length reaches the block on write-back.
		/// </summary>
		public virtual void Node_List_AddItem(ulong registerBlock, ulong value)
		{
            lock (nodeOperations)
            {
                lock (listOperationsLock)
                {
                    Node_List_Cache_Load(registerBlock).Add(value);
                }
            }
        }

		/// <summary>
		/// Linear search of the cached list. uint.MaxValue stands for not found, which the Contains
		/// methods and Node_Direct_Unlink test against.
		/// </summary>
		public virtual uint Node_List_IndexOf(ulong registerBlock, ulong value)
		{
			int i;
		    lock (nodeOperations)
		    {
		        lock (listOperationsLock)
		        {
		            i = Node_List_Cache_Load(registerBlock).IndexOf(value);
		            if (i < 0) return uint.MaxValue;
		            return (uint)i;
		        }
		    }
		}
		public virtual bool Node_List_Contains(ulong registerBlock, ulong value)
		{
			return Node_List_IndexOf(registerBlock, value) < uint.MaxValue;
		}

		
		/// <summary>
		/// Writes the ParentBlock field; a node that is its own parent is treated as a root
		/// elsewhere, and 0 as detached.
		/// </summary>
		protected virtual void Node_Direct_SetParent(ulong node, ulong newParent)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);
			Node_Direct_SetBlockForId(node, Node_FlatDataItem.ParentBlock, newParent);
		}
		protected virtual ulong Node_Direct_GetParent(ulong node)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);
			return Node_Direct_GetBlockForId(node, Node_FlatDataItem.ParentBlock, false);
		}

		/**
		 * Procedure de déliaison direct des nodes
		 */
		protected virtual void Node_Direct_Unlink(ulong node) {
			this.ChainManager.Chain_CheckInvalidBlock(node);

            lock (nodeOperations)
            {

                ulong parent = Node_Direct_GetParent(node), nodeListBlock;
                // A parent of 0 or of the node itself marks a detached node or a root, which has
                // no container to leave. Any other node is taken out of the container that matches
                // its type.
                if (parent > 0 && parent != node)
                {
                    // Alternative roots are held in the parent's AlternativeRoot field, standard
                    // nodes in its name tree, and the remaining type, sequential nodes, in its
                    // indexed node list.
                    switch (Node_Get_Type(node))
                    {
                        case NodeType.AlternativeNode: Node_Direct_SetBlockForId(parent, Node_FlatDataItem.AlternativeRoot, 0); break;
                        case NodeType.StandardNode: 
                            BinaryTree_Node_Delete(parent, node);
							break;
                        default:
                            nodeListBlock = Node_Direct_GetBlockForId(parent, Node_FlatDataItem.IndexedNodesBlock, false);
                            if (nodeListBlock != 0)
                            {
                                uint i = Node_List_IndexOf(nodeListBlock, node);
                                if (i < uint.MaxValue)
                                {
                                    Node_List_RemoveItem(nodeListBlock, i, true);
                                }
                            }
                            break;
                    }
                }

                // The parent is cleared in every case, so a second unlink finds nothing to remove.
                Node_Direct_SetParent(node, 0);

            }
		}
		
		/// <summary>
		/// Collects every item of a list field whose node name matches name by
		/// ChainManager.StringEqual. The count comes from Node_List_GetLength, and the items are
		/// read straight from the list chain from offset 4 onward.
		/// </summary>
		protected virtual ulong[] Node_Direct_GetNamedElementsNode_Array(ulong node, string name, Node_FlatDataItem item)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);
			Node_Direct_CheckBlockIdIsEnumeration(item);
            lock (nodeOperations)
            {
                ulong items = Node_Direct_GetBlockForId(node, item, false);
                if (items == 0) return new ulong[0];

                uint length = Node_List_GetLength(items);
                ulong innerLength;
                System.Collections.Generic.List<ulong> returned = new System.Collections.Generic.List<ulong>();
                ulong dataSeek = 4;
                lock (MiniBuffer)
                {
                    for (uint i = 0; i < length; i++)
                    {
                        ChainManager.Chain_Read(items, MiniBuffer, 0, 8, dataSeek);
                        innerLength = BitConvertionHelper.ReadUInt64(MiniBuffer, 0);
                        dataSeek += 8;
                        ChainManager.Chain_Seek_Closer(ref items, ref dataSeek, true);
                        if (ChainManager.StringEqual(name, Node_Get_Name(innerLength)))
                        {
                            returned.Add(innerLength);
                        }
                    }
                }
                return returned.ToArray();
            }
		}
		/// <summary>
		/// Only the children tree can be searched by name here; IndexedChildsBlock passes the
		/// enumeration check but then throws NotSupportedException.
		/// </summary>
		protected virtual ulong Node_Direct_GetNamedElementsNode(ulong node, string name, Node_FlatDataItem item)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);
			Node_Direct_CheckBlockIdIsEnumeration(item);
            lock (nodeOperations)
            {
                if (item == Node_FlatDataItem.ChildsBlock) return BinaryTree_Node_Search(node,name);
                throw new NotSupportedException(item.ToString());
            }
		}
		protected virtual bool Node_Direct_ContainsNamedElement(ulong node, string name, Node_FlatDataItem item)
		{
			return Node_Direct_GetNamedElementsNode(node, name, item) != 0;
		}

		
		/// <summary>
		/// Attribute bytes at the start of a node's name block: type 0, compression method 1,
		/// additional section count 2, User1 6, User2 7.
		/// </summary>
		protected virtual ulong Node_Get_Attribute_Offset(Node_AttributeItem item) {
			switch(item)
			{
				case Node_AttributeItem.Node_Type: return 0;
                case Node_AttributeItem.Node_InformativeCompressionMethod: return 1;
                case Node_AttributeItem.Node_AdditionnalSections: return 2;
                case Node_AttributeItem.User1: return 6;
                case Node_AttributeItem.User2: return 7;
				default: throw new NotSupportedException(item.ToString());
			}
		}
		/// <summary>
		/// A node without a name block reads every attribute as 0, which Node_Get_Type maps to
		/// StandardNode.
		/// </summary>
		public virtual byte Node_Get_Attribute(ulong node, Node_AttributeItem item)
		{
            this.ChainManager.Chain_CheckInvalidBlock(node);

            lock (nodeOperations)
            {

                ulong name_block;
                lock (MiniBuffer)
                {
                    name_block = Node_Direct_GetBlockForId(node, Node_FlatDataItem.NameBlock, false);
                    if (name_block == 0)
                    {
                        return 0;
                    }
                    ChainManager.Chain_Read(name_block, MiniBuffer, 0, 1, Node_Get_Attribute_Offset(item));
                    return MiniBuffer[0];
                }
            }
		}
		/// <summary>
		/// Allocates the name block if it is missing, so setting the type of a new node also
		/// creates the block its name will be written into.
		/// </summary>
		public virtual void Node_Set_Attribute(ulong node, Node_AttributeItem item, byte newValue)
		{
            this.ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {
                ulong name_block;
                lock (MiniBuffer)
                {
                    name_block = Node_Direct_GetBlockForId(node, Node_FlatDataItem.NameBlock, true);
                    MiniBuffer[0] = newValue;
                    ChainManager.Chain_Write(name_block, MiniBuffer, 0, 1, Node_Get_Attribute_Offset(item), true);
                }
            }
		}


        /** Gestion des noms des nodes **/
		/*
		Name_Data Block{
			Node_Attributes;
			Node_Content{
				Name;
			}
		}
		*/
		
		protected virtual ushort Node_Name_Attributes_Count(ulong node) {
			// The name starts after 8 attribute bytes plus 8 bytes for each additional section.
			// Example: a count of 2 in attribute byte 2 puts the name at 8 + 2 * 8 = 24.
			return (ushort)(8 + (Node_Get_Attribute(node, Node_AttributeItem.Node_AdditionnalSections) * 8));
		}
		
		protected virtual ulong Node_NameBlock_NameStart(ulong node) {
			return Node_Name_Attributes_Count(node);
		}
		
		/// <summary>
		/// Returns an empty string when the node has no name block; otherwise it reads the string
		/// stored after the attribute area, in the encoding picked from the header.
		/// </summary>
		public virtual string Node_Get_Name(ulong node)
		{
            this.ChainManager.Chain_CheckInvalidBlock(node);

            lock (nodeOperations)
            {

                ulong name_block = Node_Direct_GetBlockForId(node, Node_FlatDataItem.NameBlock, false);
                if (name_block == 0) return "";
                return ChainManager.Utils_Chain_ReadString(name_block, Node_NameBlock_NameStart(node));
            }
		}
		/// <summary>
		/// If ChainManager.StringEqual finds the new name equal to the current one, the text is
		/// rewritten in place only when the exact strings differ, and the tree position is kept. A
		/// really new name is allowed only for standard nodes. A node with a parent must get a
		/// non-empty name not used by a sibling; it is taken out of the parent's tree, renamed and
		/// inserted again, so the tree stays ordered.
		/// </summary>
		public virtual void Node_Set_Name(ulong node, string newName)
		{
            this.ChainManager.Chain_CheckInvalidBlock(node);
            if (newName == null) newName = "";
            lock (nodeOperations)
            {
                ulong result;
                string current = Node_Get_Name(node);
                if (ChainManager.StringEqual(newName, current))
                {
                    if (newName != "" && newName != current)
                    {
                        result = Node_Direct_GetBlockForId(node, Node_FlatDataItem.NameBlock, true);
                        ChainManager.Utils_Chain_WriteString(result, this.Node_NameBlock_NameStart(node), newName, true);
                    }
                }
                else
                {
                    switch (Node_Get_Type(node))
                    {
                        case NodeType.AlternativeNode: throw new NotSupportedException("Impossible de renommer la racine alternative");
                        case NodeType.SequentialNode: throw new NotSupportedException("Impossible de renommer une node séquentielle");
                        case NodeType.StandardNode: break;
                        default: throw new NotSupportedException(Node_Get_Type(node).ToString());
                    }
                    ulong parent = Node_Direct_GetParent(node);
                    // A node that is its own parent is a root and has no tree to reorder.
                    if (parent == node) parent = 0;
                    // Does it have a parent
                    if (parent != 0)
                    {
                        // Does the name really were specified ? 
                        if (newName == "") throw new ArgumentNullException("newName");
                        // We check if the name exits already in the parent
                        if (BinaryTree_Node_Search(parent, newName) != 0) throw new DuplicateEntryNameException(newName);

                        // We reunlink the node, and clear its tree links so the re-add below does
                        // not bring back the siblings it held
                        BinaryTree_Node_Delete(parent, node);
                        BinaryTree_Node_SetElement(node, BinaryTreeElement.LeftKey, 0);
                        BinaryTree_Node_SetElement(node, BinaryTreeElement.RightKey, 0);
                    }

                    // We set the new name
                    result = Node_Direct_GetBlockForId(node, Node_FlatDataItem.NameBlock, true);
                    ChainManager.Utils_Chain_WriteString(result, this.Node_NameBlock_NameStart(node), newName, true);

                    // If the node has a parent, we reconnect it
                    if (parent != 0)
                    {
                        // Inserting again restores the parent's ChildCount, which the delete above
                        // had lowered by one.
                        BinaryTree_Node_Add(parent, node);
                    }
                }
            }
		}
		
		
		/// <summary>
		/// Maps attribute byte 0 to StandardNode, 1 to SequentialNode and 2 to AlternativeNode; any
		/// other byte is reported as an invalid node type read from the file.
		/// </summary>
		public virtual NodeType Node_Get_Type(ulong node)
		{
		    this.ChainManager.Chain_CheckInvalidBlock(node);
		    lock (nodeOperations)
		    {
		        byte type = Node_Get_Attribute(node, Node_AttributeItem.Node_Type);
		        switch (type)
		        {
		            case 0: return NodeType.StandardNode;
		            case 1: return NodeType.SequentialNode;
		            case 2: return NodeType.AlternativeNode;
		            default: throw new StorageNodesManagerFaultException("Le type de node lu dans le fichier n'est pas correcte : " + type);
		        }
		    }
		}
		/// <summary>
		/// Stores the enum's numeric value directly, so the enum values must match the mapping in
		/// Node_Get_Type.
		/// </summary>
		public virtual void Node_Set_Type(ulong node, NodeType newType)
		{
		    this.ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {
                Node_Set_Attribute(node, Node_AttributeItem.Node_Type, (byte)newType);
            }
		}
		
		/// <summary>
		/// The root is always block 17, set up by the constructor.
		/// </summary>
		public virtual ulong Node_GetRoot()
		{
			return StorageBNodesManager.NODES_ROOT_BLOCK_ID;
		}
		/// <summary>
		/// Creates an unnamed standard node outside any tree and makes it its own parent, the mark
		/// of a root. Alternative roots and sequential nodes are created this way and then
		/// re-parented to their owner.
		/// </summary>
		public virtual ulong Node_Create_Root()
		{
            ulong returned = Node_Create_Node(0, "", NodeType.StandardNode, false);
            Node_Direct_SetParent(returned, returned);
			return returned;
		}

		protected virtual List<ulong> NodeDeletionHistory{
			get {return this.nodeDeletionHistory;}
		}
		protected virtual Stack<ulong> NodeDeletionStack{
			get {return this.nodeDeletionStack;}
		}
		
		/// <summary>
		/// Unlinks first, so the node disappears from its parent at once, and then leaves releasing
		/// its blocks and its descendants to the deletion queue.
		/// </summary>
		public virtual void Node_Delete_Node(ulong node)
		{
            this.ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {
                Node_Direct_Unlink(node);
                this.DelayedDeleteNode(node);
            }
		}

        /** AlternativeRoot **/
		public virtual ulong Node_Get_AlternativeRoot(ulong node)
		{
		    return Node_Get_AlternativeRoot(node, true);
		}
        /// <summary>
        /// With canCreate, the alternative root is created on the first request; without it, 0
        /// means the node has none.
        /// </summary>
        public virtual ulong Node_Get_AlternativeRoot(ulong node, bool canCreate)
        {
            this.ChainManager.Chain_CheckInvalidBlock(node);
            return Node_Direct_GetBlockForId(node, Node_FlatDataItem.AlternativeRoot, canCreate);
        }
		public virtual void Node_Set_AlternativeRoot(ulong node, ulong newBlock)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);
            Node_Direct_SetBlockForId(node, Node_FlatDataItem.AlternativeRoot, newBlock);
		}

        /// <summary>
        /// The name is checked for separators first. With canCreate, an existing child is returned
        /// and a missing one is created; without it, a missing child gives 0.
        /// </summary>
        public virtual ulong Node_Get_SubItemWithPath(ulong parentNode, string childName, bool canCreate)
        {
            this.ChainManager.Chain_CheckInvalidBlock(parentNode);
            this.Node_Name_BanishSeperator(childName);
            lock (nodeOperations)
            {

                if (canCreate)
                {
                    return Node_Create_Node(parentNode, childName, NodeType.StandardNode, true);
                }
                return Node_Direct_GetNamedElementsNode(parentNode, childName, Node_FlatDataItem.ChildsBlock);
            }
        }

        #region Name_BanishSeperator
        /// <summary>
        /// Vérifie que le nom spécifié ne contient pas les caractères invalides
        /// </summary>
        /// <param name="name"></param>
        public virtual void Node_Name_BanishSeperator(string name)
        {
            Static_Node_Name_BanishSeperator(name);

        }

        /// <summary>
        /// Vérifie que le nom spécifié ne contient pas les caractères invalides
        /// </summary>
        /// <param name="name"></param>
        public static void Static_Node_Name_BanishSeperator(string name)
        {
            // Null and empty names pass; any other name must not contain a backslash or a slash.
            if (name != "" && name != null)
            {
                if (name.IndexOfAny(StorageBNodesManager.nodePathSeparators) > -1)
                    throw new NodeInvalidNameException();
            }
        }
        #endregion

        /// <summary>
        /// Both characters split paths in Node_Get_AsPath; the first one, the backslash, joins
        /// names in Node_Get_FullName.
        /// </summary>
        protected static readonly char[] nodePathSeparators = new char[] {
            '\\', '/'
        };
		public virtual ulong Node_Create_Node(ulong parentNode, string name, NodeType nodeType)
		{
			return Node_Create_Node(parentNode, name, nodeType, false);
		}
		public virtual ulong Node_Create_Node(ulong parentNode, string name, NodeType nodeType, bool returnExistingIfAlreadyExists)
		{
			return Node_Create_Node(parentNode, name, nodeType, returnExistingIfAlreadyExists, false);
		}

		/// <summary>
		/// Creates a node of the given type under parentNode, on the parent's page. A StandardNode
		/// under a parent needs a non-empty name not used by a sibling. On a clash it returns the
		/// existing node if returnExistingIfAlreadyExists is set, else 0 if ignoreErrors is set,
		/// else it throws. Without a parent, the node is created on page 0 and linked nowhere.
		/// </summary>
		public virtual ulong Node_Create_Node(ulong parentNode, string name, NodeType nodeType, bool returnExistingIfAlreadyExists, bool ignoreErrors)
		{
			this.Node_Name_BanishSeperator(name);
			ulong page = 0;

            if (parentNode != 0)
            {
                page = Kernel.Page_GetPageForBlock(parentNode);
            }
            
			ulong item = 0;
            lock (nodeOperations)
            {
                switch (nodeType)
                {
                    // An AlternativeNode request does not create a separate child: it returns the
                    // parent's single alternative root, creating it on the first request, and
                    // ignores the name and the flags.
                    case NodeType.AlternativeNode: return Node_Get_AlternativeRoot(parentNode);
                    case NodeType.SequentialNode: break;
                    case NodeType.StandardNode:
					if(parentNode != 0){
                        if (name == "" || name == null) throw new ArgumentNullException("name");
						ulong superTmp = BinaryTree_Node_Search(parentNode, name);
						if(superTmp != 0)
						{
							if(returnExistingIfAlreadyExists) return superTmp;
							if(ignoreErrors) return 0;
							throw new DuplicateEntryNameException(name);
						}
					}
					break;
                    default: throw new NotSupportedException(nodeType.ToString());
                }
                // The type is written before the name because Node_Set_Name branches on the node's
                // type whenever the name changes.
                item = this.ChainManager.Chain_Alloc(page, 1);
                this.Node_Set_Type(item, nodeType);
                this.Node_Set_Name(item, name);

                this.Node_Direct_SetParent(item, parentNode);

                if (parentNode != 0)
                {
                    switch (nodeType)
                    {
                        case NodeType.AlternativeNode: throw new InvalidOperationException("Déjà filtré, impossible !");
                        // Sequential nodes are appended to the parent's indexed node list, which
                        // is created on demand. Standard nodes are inserted into the parent's name
                        // tree, which also raises its ChildCount.
                        case NodeType.SequentialNode: Node_List_AddItem(Node_Direct_GetBlockForId(parentNode, Node_FlatDataItem.IndexedNodesBlock, true), item); break;
                        case NodeType.StandardNode: this.BinaryTree_Node_Add(parentNode, item); break;
                        default: throw new NotSupportedException(nodeType.ToString());
                    }
                }
            }

			return item;
		}

        public virtual ulong Node_Get_Parent(ulong node)
        {
            return Node_Direct_GetParent(node);
        }

        /// <summary>
        /// Builds the path by prefixing the name of each ancestor and a backslash. It stops after a
        /// sequential node, at a root that is its own parent or at parent 0. Example: root R with
        /// an empty name, holding A, holding B, gives \A\B for B. A sequential node on its own
        /// gives just its name.
        /// </summary>
        public virtual string Node_Get_FullName(ulong node)
        {
            this.ChainManager.Chain_CheckInvalidBlock(node);
            StringBuilder sb = new StringBuilder(32);
            sb.Append(Node_Get_Name(node));
            ulong p = 0;
            p = Node_Get_Parent(node);
            if (Node_Get_Type(node) != NodeType.SequentialNode && node != p && p != 0)
            {
                node = p;
                while (node != 0)
                {
                    sb.Insert(0, Node_Get_Name(node) + StorageBNodesManager.nodePathSeparators[0]);
                    if (Node_Get_Type(node) == NodeType.SequentialNode) break;
                    p = Node_Get_Parent(node);
                    if (p == node || p == 0) break;
                    node = p;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns 0 without allocating when the node has no children block; otherwise it returns
        /// the stored ChildCount, whose read would create the block if it did not exist.
        /// </summary>
        public virtual uint Node_ElementsCount(ulong node)
        {
            this.ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {
                ulong items = Node_Direct_GetBlockForId(node, Node_FlatDataItem.ChildsBlock, false);
                if (items == 0) return 0;
                return BinaryTree_Node_GetChildCount(node);
            }
        }

        public virtual NodeArrayItem[] Node_EnumElements(ulong node)
        {
            return Node_EnumElements(node, 0);
        }
        /// <summary>
        /// Lists the children in name order, each paired with its name, skipping the first
        /// startIndex; the limit of 2147483646 lets the walk run to the end. Example: startIndex 2
        /// over children a, b, c, d returns c and d.
        /// </summary>
        public virtual NodeArrayItem[] Node_EnumElements(ulong node, uint startIndex)
        {
            this.ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {
                ulong items = Node_Direct_GetBlockForId(node, Node_FlatDataItem.ChildsBlock, false);
                if (items == 0)
                {
                    return new NodeArrayItem[0];
                }
                node = BinaryTree_Node_GetElement(node, BinaryTreeElement.ChildsRoot);
                ulong[] fitems = BinaryTree_Node_Traverse_Continue_FromIndex(node, startIndex, 2147483646);
                NodeArrayItem[] retitems = new NodeArrayItem[fitems.Length];
                int length = fitems.Length;
                for (int c = 0; c < length; c++)
                {
                    retitems[c] = new NodeArrayItem(Node_Get_Name(fitems[c]), fitems[c]);
                }
                return retitems;
            }
        }

        public static char[] NodePathSeparators
        {
            get { return StorageBNodesManager.nodePathSeparators; }
        }




        /// <summary>
        /// Linear scan; true as soon as node occurs anywhere in list.
        /// </summary>
        public virtual bool Node_IsIntoList(ulong node, ulong[] list)
        {
            for (int i = 0; i < list.Length; i++)
            {
                if (list[i] == node) return true;
            }
            return false;
        }

        /// <summary>
        /// Shared working list for Node_GetTree. It is used only under nodeOperations, and a new
        /// array is returned, so callers never hold the list itself.
        /// </summary>
        protected List<ulong> nodeParentConstruct = new List<ulong>();
        /// <summary>
        /// Returns the node followed by its ancestors up to the root. The repeat check stops at a
        /// root that is its own parent, which appears once. Example: B under A under root R gives
        /// B, A, R.
        /// </summary>
        public virtual ulong[] Node_GetTree(ulong node)
		{
            this.ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {
                nodeParentConstruct.Clear();
                while (node != 0 && !nodeParentConstruct.Contains(node))
                {
                    nodeParentConstruct.Add(node);
                    node = Node_Get_Parent(node);
                    if (node == 0) break;
                }

                return nodeParentConstruct.ToArray();
            }
		}
        /// <summary>
        /// True when possibleParent is the node itself or any of its ancestors; the walk stops with
        /// false at a root that is its own parent or at parent 0.
        /// </summary>
        public virtual bool Node_IsChildOf(ulong node, ulong possibleParent)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            ChainManager.Chain_CheckInvalidBlock(possibleParent);
            lock (nodeOperations)
            {
                ulong prec = 0;
                ulong parent = 0;
                parent = possibleParent;

                while (true)
                {
                    if (node == possibleParent) return true;
                    prec = Node_Get_Parent(node);
                    if (prec == node) return node == possibleParent;

                    if (prec == 0) return false;
                    node = prec;
                }
            }
        }

        public virtual ulong Node_Get_AsPath(string path, bool canCreate)
        {
            return Node_Get_AsPath(Node_GetRoot(), path, canCreate);
        }
        /// <summary>
        /// Splits the path on both separators, drops empty parts and resolves each part from the
        /// node found for the previous one; a null or empty path returns root. Example: a//b/
        /// resolves a, then b, and without canCreate a missing part gives 0.
        /// </summary>
        public virtual ulong Node_Get_AsPath(ulong root, string path, bool canCreate)
        {
            ChainManager.Chain_CheckInvalidBlock(root);
            if (path == "" || path == null) return root;
            string[] objects = path.Split(StorageBNodesManager.nodePathSeparators, StringSplitOptions.RemoveEmptyEntries);
            lock (nodeOperations)
            {
                ulong result = root;
                for (int i = 0; i < objects.Length; i++)
                {

                    result = Node_Get_SubItemWithPath(root, objects[i], canCreate);
                    if (result == 0) return 0;
                    root = result;
                }

                return root;
            }
        }

        /// <summary>
        /// The data length is read from the NodeDirectDataSize field, not worked out from the size
        /// of the chain.
        /// </summary>
        public virtual ulong Node_Data_GetLength(ulong node)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            return Node_Direct_GetBlockForId(node, Node_FlatDataItem.NodeDirectDataSize, false);
        }
        /// <summary>
        /// Resizes the chain to hold the 56-byte field table plus newLength bytes, stores the new
        /// length and resets cached seek positions that lie past the new end.
        /// </summary>
        public virtual void Node_Data_SetLength(ulong node, ulong newLength, NodeChainCacheItem cache)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {

                // The block count is (newLength + 56) / S + 1 for a block space S. Example:
                // newLength 0 gives 56 / S + 1, which is one block whenever S is larger than 56.
                ulong nodeData = (newLength + Node_FlatDataItem_TotalSize()) / StorageChainManager.addresseableBlockSpace + 1;
                ChainManager.Chain_AdjustCount(node, nodeData);

                Node_Direct_SetBlockForId(node, Node_FlatDataItem.NodeDirectDataSize, newLength);

                // Adjust cache
                if (cache != null && cache.node == node)
                {
                    this.Cache_CorrectCache(node, cache);
                    // A cached position beyond the new length is reset to the start of the chain.
                    if (newLength < cache.lastStarting)
                    {/** Recherche invalide **/
                        cache.lastStarting = cache.lastChain = 0;
                    }
                    if (newLength < cache.actualStarting)
                    {/** Recherche invalide **/
                        cache.actualStarting = cache.actualChain = 0;
                    }
                }
            }
        }
        /// <summary>
        /// Stores the length only, without resizing the chain or touching any seek cache; the write
        /// paths call it once data has gone past the old end.
        /// </summary>
        protected void Node_Data_SetLengthInternal(ulong node, ulong newLength)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {
                Node_Direct_SetBlockForId(node, Node_FlatDataItem.NodeDirectDataSize, newLength);
            }
        }

        /// <summary>
        /// Reads up to count bytes from data offset start, clamped to the stored length. It returns
        /// 0 when count is 0 or less, or when start is at or past the end. Offsets are shifted past
        /// the 56-byte field table before the chain is read.
        /// </summary>
        public virtual int Node_Data_Read(ulong node, [System.Runtime.InteropServices.In()]
        [System.Runtime.InteropServices.Out()]byte[] buffer, int offset, int count, ulong start, NodeChainCacheItem cache)
        {
            this.ChainManager.Chain_CheckInvalidBlock(node);
            if (count <= 0) return 0;
            ulong startWST = start, nodeWST = node;
            ulong nodeLength, seekRead;
            int returner;
            lock (nodeOperations)
            {
                nodeLength = Node_Data_GetLength(node);
                if (start >= nodeLength) return 0;
                // Example: with length 100, start 90 and count 20, only 10 bytes are read.
                if (nodeLength - start < (ulong)count) count = (int)(nodeLength - start);
                start += Node_FlatDataItem_TotalSize();
                // Check if the cache is valid
                if (start > Node_FlatDataItem_TotalSize())
                {
                    // Seek caching is used only for reads past the table start. If the cached
                    // position lies at or before the target, the search resumes from the cached
                    // block with a relative offset. Chain_Seek_Closer then moves node and start
                    // forward, and lastStarting grows by seekRead times the block space.
                    if (cache != null && cache.node == node)
                    {
                        this.Cache_CorrectCache(node, cache);

                        if (start >= cache.lastStarting && cache.lastStarting != 0)
                        {
                            start -= cache.lastStarting;
                            node = cache.lastChain;
                        }

                        seekRead = 0;
                        ChainManager.Chain_Seek_Closer(ref node, ref start, false, out seekRead);
                        // Debug checks: when any block was crossed, the seek must have landed at
                        // offset 0 of a real block.
                        System.Diagnostics.Debug.Assert(seekRead == 0 || (start == 0 && node != 0));
                        System.Diagnostics.Debug.Assert(nodeLength > (((seekRead * StorageChainManager.addresseableBlockSpace) + cache.lastStarting + (ulong)count) - StorageChainManager.addresseableBlockSpace));
                        cache.lastStarting += seekRead * StorageChainManager.addresseableBlockSpace;
                        cache.lastChain = node;
                    }
                }
                returner = ChainManager.Chain_Read(ref node, buffer, offset, count, start);

                if (cache != null && cache.node == nodeWST)
                {
                    if (returner > 0)
                    {
                        // The cache then records the block-aligned chain offset that holds the
                        // last byte read. Example: start 0 with 10 bytes read gives (0 + 9 + 56) /
                        // S * S, which is 0 whenever S is larger than 65.
                        cache.lastStarting = (startWST + (ulong)(returner - 1) + Node_FlatDataItem_TotalSize()) / StorageChainManager.addresseableBlockSpace * StorageChainManager.addresseableBlockSpace;
                        cache.lastChain = node;
                    }
                }
            }
            return returner;
        }
        /// <summary>
        /// Writes count bytes at data offset start, using and updating the seek cache the way
        /// Node_Data_Read does. The stored length grows when the write ends past it and is never
        /// lowered here.
        /// </summary>
        public virtual void Node_Data_Write(ulong node, [System.Runtime.InteropServices.In()]byte[] buffer,
            int offset, int count, ulong start, NodeChainCacheItem cache)
        {
            this.ChainManager.Chain_CheckInvalidBlock(node);
            ulong nodeWST = node;
            ulong startWST = start;
            ulong currentLength,
                seekRead;
            lock (nodeOperations)
            {
                currentLength = Node_Data_GetLength(node);
                start += Node_FlatDataItem_TotalSize();
                // Check if the cache is valid
                if (start > Node_FlatDataItem_TotalSize())
                {
                    if (cache != null && cache.node == node)
                    {
                        this.Cache_CorrectCache(node, cache);

                        if (start >= cache.lastStarting && cache.lastStarting != 0)
                        {
                            start -= cache.lastStarting;
                            node = cache.lastChain;
                        }

                        seekRead = 0;
                        ChainManager.Chain_Seek_Closer(ref node, ref start, false, out seekRead);
                        System.Diagnostics.Debug.Assert(seekRead == 0 || (start == 0 && node != 0));
                        System.Diagnostics.Debug.Assert(currentLength > (((seekRead * StorageChainManager.addresseableBlockSpace) + cache.lastStarting) - StorageChainManager.addresseableBlockSpace));
                        cache.lastStarting += (seekRead * StorageChainManager.addresseableBlockSpace);
                        cache.lastChain = node;
                    }
                }
                ChainManager.Chain_Write(ref node, buffer, offset, count, start, true);

                // Example: length 100 and 20 bytes written at 90 set the length to 110; a write
                // that stays inside the data leaves it at 100.
                if (currentLength < (startWST + (ulong)count))
                {
                    Node_Data_SetLengthInternal(nodeWST, startWST + (ulong)count);
                }

                if (cache != null && cache.node == nodeWST)
                {
                    // The same block-aligned formula as in Node_Data_Read, applied to the last
                    // byte written.
                    cache.lastStarting = (startWST + (ulong)(count - 1) + Node_FlatDataItem_TotalSize()) / StorageChainManager.addresseableBlockSpace * StorageChainManager.addresseableBlockSpace;
                    cache.lastChain = node;
                }
            }
        }


        /// <summary>
        /// Copies count bytes from the stream's current position into the node's data at start,
        /// then extends the stored length if the copy ends past it. count may not exceed the bytes
        /// left in the stream.
        /// </summary>
        public virtual void Node_Data_ReadFrom(ulong node, DaldeVia.Luna.Interfaces.Streams.IDSBasicStream source, ulong start, long count)
        {
            this.ChainManager.Chain_CheckInvalidBlock(node);
            if (count > Math.Max(0, (source.Length - source.Position))) throw new ArgumentException("count > source.Readable");
            ulong nodeLength;
            lock (nodeOperations)
            {
                nodeLength = Node_Data_GetLength(node);
                ChainManager.Utils_ReadToChain(source, node, start + Node_FlatDataItem_TotalSize(), count);
                if (nodeLength < start + (ulong)count)
                {
                    this.Node_Data_SetLengthInternal(node, start + (ulong)count);
                }
            }
        }
        /// <summary>
        /// Copies count bytes of node data, starting at start, into the stream; count must fit in
        /// the data that follows start.
        /// </summary>
        public virtual void Node_Data_WriteTo(ulong node, DaldeVia.Luna.Interfaces.Streams.IDSBasicStream target, ulong start, long count)
        {
            this.ChainManager.Chain_CheckInvalidBlock(node);
            if (count <= 0) return;
            if ((ulong)count > (Node_Data_GetLength(node) - start)) throw new ArgumentException("count > nodeLength - start");
            lock (nodeOperations)
            {
                ChainManager.Utils_WriteFromChain(node, target, start + Node_FlatDataItem_TotalSize(), count);
            }
        }

        /** Gestion des données des noeuds séquentiels **/

        protected virtual ushort Node_SequentialChilds_GetAttributeOffset(SequentialChildAttribute item)
        {
            // A sequential child chain starts with 8 attribute bytes (compression method 0, User1
            // 6, User2 7). Its data length follows as a ulong at offset 8, and its data begins at
            // offset 16.
            switch (item)
            {
                case SequentialChildAttribute.InformativeCompressionMethod: return 0;
                case SequentialChildAttribute.User1: return 6;
                case SequentialChildAttribute.User2: return 7;
                default: throw new NotSupportedException(item.ToString());
            }
        }
        protected virtual ushort Node_SequentialChilds_AttributesSize() { return 8; }

        public virtual byte Node_SequentialChilds_GetAttribute(ulong sequentialChild, SequentialChildAttribute item)
        {
            this.ChainManager.Chain_CheckInvalidBlock(sequentialChild);
            lock (nodeOperations)
            {
                lock (MiniBuffer)
                {
                    this.ChainManager.Chain_Read(sequentialChild, MiniBuffer, 0, 1, Node_SequentialChilds_GetAttributeOffset(item));
                    return MiniBuffer[0];
                }
            }
        }
        public virtual void Node_SequentialChilds_SetAttribute(ulong sequentialChild, SequentialChildAttribute item, byte newValue)
        {
            this.ChainManager.Chain_CheckInvalidBlock(sequentialChild);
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
        /// Counts sequential child chains; a node whose list was never created gives 0 without the
        /// list being created.
        /// </summary>
        public virtual uint Node_SequentialChilds_Count(ulong node)
        {
            this.ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {
                ulong el = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedChildsBlock, false);
                if (el == 0)
                {
                    return 0;
                }

                return Node_List_GetLength(el);
            }
        }
        public virtual bool Node_SequentialChilds_Contains(ulong node, ulong value)
        {
            return Node_SequentialChilds_IndexOf(node, value) < uint.MaxValue;
        }
        public virtual uint Node_SequentialChilds_IndexOf(ulong node, ulong value)
        {
            this.ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {
                ulong el = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedChildsBlock, false);
                if (el == 0)
                {
                    return uint.MaxValue;
                }
                return Node_List_IndexOf(el, value);
            }
        }

        /// <summary>
        /// A node without a list throws the same way as an index past the end.
        /// </summary>
        public virtual ulong Node_SequentialChilds_Get(ulong node, uint index)
        {
            this.ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {
                ulong el = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedChildsBlock, false);
                if (el == 0)
                {
                    throw new ArgumentOutOfRangeException("index >= length");
                }
                return Node_List_GetItem(el, index);
            }
        }
        public virtual ulong[] Node_SequentialChilds_GetAll(ulong node, uint startIndex)
        {
            this.ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {
                ulong el = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedChildsBlock, false);
                if (el == 0)
                {
                    return new ulong[0];
                }

                return Node_List_GetAllItems(el, startIndex);
            }
        }
        /// <summary>
        /// Releases every child chain and then clears the list block, which stays allocated for
        /// later use.
        /// </summary>
        public virtual void Node_SequentialChilds_Clear(ulong node)
        {
            this.ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {
                ulong el = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedChildsBlock, false);
                if (el == 0)
                {
                    return;
                }

                uint total = Node_List_GetLength(el);
                uint cstartp = 0;
                while (total != 0)
                {
                    ulong[] items = Node_List_GetAllItems(el, cstartp);
                    for (int i = 0; i < items.Length; i++)
                    {
                        ChainManager.Chain_Release(items[i]);
                    }
                    cstartp += (uint)items.Length;
                    total -= (uint)items.Length;
                }
                Node_List_Clear(el);
            }
        }
        /// <summary>
        /// Releases the child chain first and then removes its list entry; later entries keep their
        /// order.
        /// </summary>
        public virtual void Node_SequentialChilds_RemoveAt(ulong node, uint index)
        {
            this.ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {
                ulong el = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedChildsBlock, false);
                if (el == 0)
                {
                    throw new ArgumentOutOfRangeException("index >= length");
                }

                ulong chain = Node_List_GetItem(el, index);
                ChainManager.Chain_Release(chain);
                this.Node_List_RemoveItem(el, index, true);
            }
        }
        /// <summary>
        /// Creates the list if needed, checks that index is between 0 and the length, and allocates
        /// a one-block chain on the node's page. It writes 8 zero bytes at offset 0 of that chain
        /// and inserts the chain at index.
        /// </summary>
        public virtual ulong Node_SequentialChilds_InsertNew(ulong node, uint index)
        {
            this.ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {
                ulong el = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedChildsBlock, true);
                if (index > Node_List_GetLength(el))
                {
                    throw new ArgumentOutOfRangeException("index > length");
                }

                ulong chain = ChainManager.Chain_Alloc(Kernel.Page_GetPageForBlock(node), 1);
                lock (MiniBuffer)
                {
                    BitConvertionHelper.WriteUInt64(MiniBuffer, 0, 0);
                    ChainManager.Chain_Write(chain, MiniBuffer, 0, 8, 0, true);
                }
                Node_List_InsertItem(el, index, chain);
                return chain;
            }
        }
        /// <summary>
        /// Creates the list if needed and appends a new one-block child chain whose length field at
        /// offset 8 is written as 0.
        /// </summary>
        public virtual ulong Node_SequentialChilds_AddNew(ulong node)
        {
            this.ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {
                ulong el = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedChildsBlock, true);

                ulong chain = ChainManager.Chain_Alloc(Kernel.Page_GetPageForBlock(node), 1);
                lock (MiniBuffer)
                {
                    BitConvertionHelper.WriteUInt64(MiniBuffer, 0, 0);
                    ChainManager.Chain_Write(chain, MiniBuffer, 0, 8, Node_SequentialChilds_AttributesSize(), true);
                }
                Node_List_AddItem(el, chain);
                return chain;
            }
        }


        /// <summary>
        /// Reads the data length stored after the 8 attribute bytes.
        /// </summary>
        public virtual ulong Node_SequentialChilds_GetLength(ulong sequentialChild)
        {
            this.ChainManager.Chain_CheckInvalidBlock(sequentialChild);
            lock (nodeOperations)
            {
                lock (MiniBuffer)
                {
                    this.ChainManager.Chain_Read(sequentialChild, MiniBuffer, 0, 8, Node_SequentialChilds_AttributesSize());
                    return BitConvertionHelper.ReadUInt64(MiniBuffer, 0);
                }
            }
        }
        /// <summary>
        /// Resizes the chain for the 8 attribute bytes, the 8-byte length and newLength data bytes.
        /// It then stores the length and resets cached seek positions past the new end.
        /// </summary>
        public virtual void Node_SequentialChilds_SetLength(ulong sequentialChild, ulong newLength, NodeChainCacheItem cache)
        {
            this.ChainManager.Chain_CheckInvalidBlock(sequentialChild);
            ulong nodeData;
            lock (nodeOperations)
            {
                // Example: newLength 0 gives 16 / S + 1 blocks, which is one block whenever the
                // block space S is larger than 16.
                nodeData = (Node_SequentialChilds_AttributesSize() + newLength + 8) / StorageChainManager.addresseableBlockSpace + 1;
                ChainManager.Chain_AdjustCount(sequentialChild, nodeData);

                Node_SequentialChilds_SetLengthInternal(sequentialChild, newLength);

                if (cache != null && cache.node == sequentialChild)
                {
                    this.Cache_CorrectCache(sequentialChild, cache);
                    if (newLength < cache.lastStarting)
                    {/** Recherche invalide **/
                        cache.lastStarting = cache.lastChain = 0;
                    }
                    if (newLength < cache.actualStarting)
                    {/** Recherche invalide **/
                        cache.actualStarting = cache.actualChain = 0;
                    }
                }
            }
        }
        protected virtual void Node_SequentialChilds_SetLengthInternal(ulong sequentialChild, ulong newLength)
        {
            this.ChainManager.Chain_CheckInvalidBlock(sequentialChild);
            lock (nodeOperations)
            {
                lock (MiniBuffer)
                {
                    BitConvertionHelper.WriteUInt64(MiniBuffer, 0, newLength);
                    ChainManager.Chain_Write(sequentialChild, MiniBuffer, 0, 8, Node_SequentialChilds_AttributesSize(), true);
                }
            }
        }

        /// <summary>
        /// Works like Node_Data_Read, with a 16-byte prefix (attributes and length) in place of the
        /// 56-byte field table. Example: length 40, start 30 and count 20 read 10 bytes, starting
        /// at chain offset 46.
        /// </summary>
        public virtual int Node_SequentialChilds_Read(ulong sequentialChild, [System.Runtime.InteropServices.In()]
        [System.Runtime.InteropServices.Out()]byte[] buffer, int offset, int count, ulong start, NodeChainCacheItem cache)
        {
            this.ChainManager.Chain_CheckInvalidBlock(sequentialChild);
            if (count <= 0) return 0;
            ulong sequentialChildWST = sequentialChild,
                startWST = start,
                nodeLength,
                seekRead;
            int returner;
            lock (nodeOperations)
            {
                nodeLength = Node_SequentialChilds_GetLength(sequentialChild);
                if (start >= nodeLength) return 0;
                if (nodeLength - start < (ulong)count) count = (int)(nodeLength - start);
                start += (ulong)Node_SequentialChilds_AttributesSize() + 8;
                // Check if the cache is valid
                if (start > (ulong)Node_SequentialChilds_AttributesSize() + 8)
                {
                    if (cache != null && cache.node == sequentialChild)
                    {
                        this.Cache_CorrectCache(sequentialChild, cache);

                        if (start >= cache.lastStarting && cache.lastStarting != 0)
                        {
                            start -= cache.lastStarting;
                            sequentialChild = cache.lastChain;
                        }

                        seekRead = 0;
                        ChainManager.Chain_Seek_Closer(ref sequentialChild, ref start, false, out seekRead);
                        System.Diagnostics.Debug.Assert(seekRead == 0 || (start == 0 && sequentialChild != 0));
                        System.Diagnostics.Debug.Assert(nodeLength > (((seekRead * StorageChainManager.addresseableBlockSpace) + cache.lastStarting + (ulong)count) - StorageChainManager.addresseableBlockSpace));
                        cache.lastStarting += (seekRead * StorageChainManager.addresseableBlockSpace);
                        cache.lastChain = sequentialChild;
                    }
                }
                returner = ChainManager.Chain_Read(ref sequentialChild, buffer, offset, count, start);

                if (cache != null && cache.node == sequentialChildWST)
                {
                    if (returner > 0)
                    {
                        cache.lastStarting = (startWST + (ulong)(returner - 1) + Node_SequentialChilds_AttributesSize() + 8) / StorageChainManager.addresseableBlockSpace * StorageChainManager.addresseableBlockSpace;
                        cache.lastChain = sequentialChild;
                    }
                }
            }
            return returner;
        }
        /// <summary>
        /// Works like Node_Data_Write with the 16-byte prefix. A count of 0 or less does nothing,
        /// and the stored length grows when the write ends past it.
        /// </summary>
        public virtual void Node_SequentialChilds_Write(ulong sequentialChild, [System.Runtime.InteropServices.In()]
        [System.Runtime.InteropServices.Out()]byte[] buffer, int offset, int count, ulong start, NodeChainCacheItem cache)
        {
            this.ChainManager.Chain_CheckInvalidBlock(sequentialChild);
            if (count <= 0) return;
            ulong sequentialChildWST = sequentialChild,
                startWST = start,
                currentLength,
                seekRead;
            lock (nodeOperations)
            {
                currentLength = Node_SequentialChilds_GetLength(sequentialChild);
                start += (ulong)Node_SequentialChilds_AttributesSize() + 8;

                // Check if the cache is valid
                if (start > (ulong)Node_SequentialChilds_AttributesSize() + 8)
                {
                    if (cache != null && cache.node == sequentialChild)
                    {
                        this.Cache_CorrectCache(sequentialChild, cache);

                        if (start >= cache.lastStarting && cache.lastStarting != 0)
                        {
                            start -= cache.lastStarting;
                            sequentialChild = cache.lastChain;

                        }

                        seekRead = 0;
                        ChainManager.Chain_Seek_Closer(ref sequentialChild, ref start, false, out seekRead);
                        System.Diagnostics.Debug.Assert(seekRead == 0 || (start == 0 && sequentialChild != 0));
                        System.Diagnostics.Debug.Assert(currentLength > (((seekRead * StorageChainManager.addresseableBlockSpace) + cache.lastStarting) - StorageChainManager.addresseableBlockSpace));
                        cache.lastStarting += (seekRead * StorageChainManager.addresseableBlockSpace);
                        cache.lastChain = sequentialChild;
                    }
                }
                ChainManager.Chain_Write(ref sequentialChild, buffer, offset, count, start, true);

                if (startWST + (ulong)count > currentLength)
                {
                    Node_SequentialChilds_SetLengthInternal(sequentialChildWST, startWST + (ulong)count);
                }

                if (cache != null && cache.node == sequentialChildWST)
                {
                    cache.lastStarting = (startWST + (ulong)(count - 1) + Node_SequentialChilds_AttributesSize() + 8) / StorageChainManager.addresseableBlockSpace * StorageChainManager.addresseableBlockSpace;
                    cache.lastChain = sequentialChild;
                }
            }
        }

        /// <summary>
        /// Copies count bytes from the stream into the child's data at chain offset start + 16,
        /// then extends the stored length if the copy ends past it.
        /// </summary>
        public virtual void Node_SequentialChilds_ReadFrom(ulong sequentialChild, DaldeVia.Luna.Interfaces.Streams.IDSBasicStream source, ulong start, long count)
        {
            this.ChainManager.Chain_CheckInvalidBlock(sequentialChild);
            if (count > Math.Max(0, (source.Length - source.Position))) throw new ArgumentException("count > source.Readable");
            ulong nodeLength;
            lock (nodeOperations)
            {
                nodeLength = Node_SequentialChilds_GetLength(sequentialChild);
                ChainManager.Utils_ReadToChain(source, sequentialChild, Node_SequentialChilds_AttributesSize() + start + 8, count);
                if (nodeLength < start + (ulong)count)
                {
                    this.Node_SequentialChilds_SetLengthInternal(sequentialChild, start + (ulong)count);
                }
            }
        }
        /// <summary>
        /// Copies child data from chain offset start + 16 into the stream; count must fit in the
        /// data that follows start.
        /// </summary>
        public virtual void Node_SequentialChilds_WriteTo(ulong sequentialChild, DaldeVia.Luna.Interfaces.Streams.IDSBasicStream target, ulong start, long count)
        {
            this.ChainManager.Chain_CheckInvalidBlock(sequentialChild);
            if (count <= 0) return;
            if ((ulong)count > (Node_SequentialChilds_GetLength(sequentialChild) - start)) throw new ArgumentException("count > nodeLength - start");
            lock (nodeOperations)
            {
                ChainManager.Utils_WriteFromChain(sequentialChild, target, Node_SequentialChilds_AttributesSize() + start + 8, count);
            }
        }

        /** Gestion des noeuds des noeuds séquentiels **/
        public virtual uint Node_SequentialNodes_GetCount(ulong node)
        {
            // Sequential nodes are full nodes, held by number in the IndexedNodesBlock list; a
            // node without that list has 0 of them.
            this.ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {

                ulong el = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedNodesBlock, false);
                if (el == 0) return 0;

                return Node_List_GetLength(el);
            }
        }
        public virtual ulong Node_SequentialNodes_Get(ulong node, uint index)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {

                ulong el = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedNodesBlock, false);
                if (el == 0)
                {
                    throw new ArgumentOutOfRangeException("index >= length");
                }
                return Node_List_GetItem(el, index);

            }
        }
        /// <summary>
        /// The list is created only when index is 0, so inserting at any other index into a node
        /// without a list throws. Each new entry is a new root, typed SequentialNode and parented
        /// to node.
        /// </summary>
        public virtual ulong Node_SequentialNodes_InsertNew(ulong node, uint index)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {

                ulong el = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedNodesBlock, (index == 0)), root;
                if (el == 0)
                {
                    throw new ArgumentOutOfRangeException("index > length");
                }
                if(index > Node_List_GetLength(el)) throw new ArgumentOutOfRangeException("index > length");
                root = Node_Create_Root();
                Node_Direct_SetParent(root, node);
                Node_Set_Type(root, NodeType.SequentialNode);
                this.Node_List_InsertItem(el, index, root);
                return root;

            }
        }
        /// <summary>
        /// Creates the list when it is missing and appends a new root, typed SequentialNode and
        /// parented to node.
        /// </summary>
        public virtual ulong Node_SequentialNodes_AddNew(ulong node)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {


                ulong el = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedNodesBlock, true), root;


                root = Node_Create_Root();
                Node_Direct_SetParent(root, node);
                Node_Set_Type(root, NodeType.SequentialNode);
                this.Node_List_AddItem(el, root);
                return root;

            }
        }
        public virtual void Node_SequentialNodes_RemoveAt(ulong node, uint index)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {


                ulong el = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedNodesBlock, false);
                if (el == 0)
                {
                    throw new ArgumentOutOfRangeException("index >= length");
                }

                // The entry is removed by index first, so the unlink inside Node_Delete_Node no
                // longer finds it in the list and touches no other element.
                ulong chain = Node_List_GetItem(el, index);
                this.Node_List_RemoveItem(el, index, true);
                this.Node_Delete_Node(chain);

            }
        }
        public virtual bool Node_SequentialNodes_Contains(ulong node, ulong value)
        {
            return Node_SequentialNodes_IndexOf(node, value) < uint.MaxValue;
        }
        public virtual uint Node_SequentialNodes_IndexOf(ulong node, ulong value)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {

                ulong el = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedNodesBlock, false);
                if (el == 0)
                {
                    return uint.MaxValue;
                }
                return Node_List_IndexOf(el, value);

            }
        }
        /// <summary>
        /// Returns a copy of the sequential node numbers from startIndex on; a node without a list
        /// gives an empty array.
        /// </summary>
        public virtual ulong[] Node_SequentialNodes_GetAll(ulong node, uint startIndex)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {
                ulong el = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedNodesBlock, false);
                if (el == 0)
                {
                    return new ulong[0];
                }

                return Node_List_GetAllItems(el, startIndex);
            }
        }

        /// <summary>
        /// Deletes every sequential node, and each one also removes itself from this list through
        /// Node_Direct_Unlink. The loop works on the array copy from Node_List_GetAllItems, and the
        /// final clear empties the list block.
        /// </summary>
        public virtual void Node_SequentialNodes_Clear(ulong node)
        {
            ChainManager.Chain_CheckInvalidBlock(node);
            lock (nodeOperations)
            {

                ulong el = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedNodesBlock, false);
                if (el == 0) return;

                uint total = Node_List_GetLength(el);
                uint cstartp = 0;
                while (total != 0)
                {
                    ulong[] items = Node_List_GetAllItems(el, cstartp);
                    for (int i = 0; i < items.Length; i++)
                    {
                        Node_Delete_Node(items[i]);
                    }
                    cstartp += (uint)items.Length;
                    total -= (uint)items.Length;
                }
                Node_List_Clear(el);
            }
        }

        /// <summary>
        /// Runs the commit method under nodeOperations, so no node operation or deletion step runs
        /// in between; a null method does nothing.
        /// </summary>
        public virtual void ExecuteCommitMethod(CommitContextMethod commitMethod)
        {
            if (commitMethod != null)
            {
                lock (nodeOperations)
                    ChainManager.ExecuteCommitMethod(commitMethod);
            }
        }
    }
}
