/*
 * Opens a storage stream and builds layered managers on it: a StorageKernel, a block bitmap, a
 * chain manager rooted at block 16 and a tree manager whose header lives in block 17. It then
 * loads the user and system root nodes. Loaded nodes are cached by id through weak references, so
 * repeated LoadNode calls for a live id return the same instance. Before every storage commit,
 * each live cached node is committed. Close releases the kernel and clears the managers, and every
 * later operation depends on them being set.
 */
using System;
using System.IO;
using DaldeVia.Luna;
using DaldeVia.Luna.Extenso;
using DaldeVia.Luna.Interfaces.Streams;
using DaldeVia.Luna.Interfaces.DbObjects;
using DaldeVia.Luna.StorageApis;
using DaldeVia.Luna.BaseTypes;
using DaldeVia.Luna.BaseTypes.Collections;

namespace DaldeVia.Luna.FS.ExtensoFS
{
    public class ExtensoFS : IDSCommitableObject, IDSObject, IDisposable
    {
        /// <summary>
        /// Reserved block handed to the chain manager. It is marked allocated on a writable open
        /// and checked for allocation on a read-only open.
        /// </summary>
        protected const ulong GarbageRootId = 16UL;
        /// <summary>
        /// Reserved block holding the tree header. The header is initialized there only when the
        /// stream starts empty.
        /// </summary>
        protected const ulong TreeHeaderBlock = 17UL;

        // Fields
        private StorageKernel storage;
        private StorageBitmapManager bitmap;
        private IStorageChainManager chainManager;
        private ExtensoTreeManager treeManager;
        private bool closeStreamOnClose;
        private ExtensoNode root;
        private ExtensoNode systemRoot;
        /// <summary>
        /// Cache from node id to weak reference. An entry can outlive its node, so readers must
        /// check IsAlive. Every access locks on the dictionary itself.
        /// </summary>
        private SortedDictionary<ulong, BaseTypes.WeakReference<ExtensoNode>> runningElements;

        // Properties
        public virtual StorageKernel Storage
        {
            get { return storage; }
            protected set { storage = value; }
        }

        public virtual StorageBitmapManager Bitmap
        {
            get { return bitmap; }
            protected set { bitmap = value; }
        }

        public virtual IStorageChainManager ChainManager
        {
            get { return chainManager; }
            protected set { chainManager = value; }
        }

        public virtual ExtensoTreeManager TreeManager
        {
            get { return treeManager; }
            protected set { treeManager = value; }
        }

        public ExtensoFS(string fileName)
            : this(fileName, false)
        {
        }

        public ExtensoFS(string fileName, bool createIfNotExists)
            : this(fileName, createIfNotExists, false, false)
        {
        }

        /// <summary>
        /// Every path-based constructor ends here and passes closeStreamOnClose as true, so a
        /// stream opened by this class is closed if construction fails.
        /// </summary>
        public ExtensoFS(string fileName, bool createIfNotExists, bool readOnly, bool forceCreate)
            : this((IDSBasicStream)CreateParametizedFileStream(fileName, createIfNotExists, readOnly, forceCreate), readOnly, true)
        {
        }

        /// <summary>
        /// Rejects forceCreate combined with readOnly, and rejects a null or empty name. A missing
        /// file is accepted only when createIfNotExists is true and readOnly is false.
        /// </summary>
        protected static IDSStream CreateParametizedFileStream(string fileName, bool createIfNotExists, bool readOnly, bool forceCreate)
        {
            if (forceCreate && readOnly)
                throw new ArgumentException("forceCreate et readOnly ne peuvent pas être true en même temps");
            if (fileName == null || fileName == "")
                throw new ArgumentNullException("fileName");
            if (!File.Exists(fileName))
            {
                if (readOnly || !createIfNotExists)
                    throw new FileNotFoundException(fileName);
                if (readOnly && createIfNotExists)
                    throw new ArithmeticException("readOnly et createIfNotExists ne peuvent pas être true en même temps car le fichier n'existe pas");
            }
            FileStream fs = null;
            // The mode is chosen in priority order: forceCreate uses FileMode.Create, then
            // readOnly opens with read access, otherwise OpenOrCreate with read-write access.
            // Example: an existing file with all flags false skips the first two branches and
            // opens read-write.
            if (forceCreate)
                fs = new FileStream(fileName, FileMode.Create);
            else if (readOnly)
                fs = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            else if (!readOnly && (File.Exists(fileName) || createIfNotExists))
                fs = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            else
                throw new InvalidOperationException("La combinaison de paramètres n'est pas valide pour l'accès au fichier : " + fileName);
            return new CLRStreamWrapper(fs, true, true);
        }

        /// <summary>
        /// The read-only flag is derived from the stream, so a non-writable stream is always opened
        /// read-only.
        /// </summary>
        public ExtensoFS(IDSBasicStream stream)
            : this(stream, !stream.CanWrite)
        {
        }

        public ExtensoFS(IDSBasicStream stream, bool readOnly)
            : this(stream, readOnly, true)
        {
        }

        public virtual bool CloseStreamOnClose
        {
            get { return closeStreamOnClose; }
            protected set { closeStreamOnClose = value; }
        }

        /// <summary>
        /// The main lock, taken by commit, unload, trim and close, and briefly by the cache lookup
        /// in LoadNode.
        /// </summary>
        private object sync = new object();
        /// <summary>
        /// Held for the whole of LoadNode so that two threads cannot each create a separate
        /// instance for the same id.
        /// </summary>
        protected object load_node_lock = new object();

        /// <summary>
        /// The order of steps matters. The kernel must exist before ReadOnly and the bitmap can be
        /// used, the chain manager needs the bitmap, the tree manager needs the chain manager, and
        /// the cache must exist before the roots go through LoadNode.
        /// </summary>
        public ExtensoFS(IDSBasicStream stream, bool readOnly, bool closeStreamOnClose)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");
            bool successful = false;
            try
            {
                CloseStreamOnClose = closeStreamOnClose;
                // Sampled before the kernel is built on the stream. A zero length is the only
                // signal that the tree header must be initialized.
                bool creatingFile = stream.Length < 1L; // nouveau fichier?
                Storage = new StorageKernel(stream, readOnly);
                Bitmap = new StorageBitmapManager(Storage);
                if (!ReadOnly)
                {
                    // Passing false marks both reserved blocks as used, so the bitmap will not
                    // hand them out as free space.
                    Bitmap.Bitmap_SetFreeBlock(GarbageRootId, false);
                    Bitmap.Bitmap_SetFreeBlock(TreeHeaderBlock, false);
                }
                else
                {
                    // A read-only store cannot mark blocks. It can only verify that both reserved
                    // blocks are already allocated, and it refuses the data otherwise.
                    if (Bitmap.Bitmap_IsFreeBlock(GarbageRootId) || Bitmap.Bitmap_IsFreeBlock(TreeHeaderBlock))
                        throw new InvalidDataException("Une des bloc système n'a pas été alloué correctement");
                }
                ChainManager = new ExtensoChainManager(Bitmap, GarbageRootId);
                if (creatingFile)
                    ExtensoTreeManager.InitializeHeader(ChainManager as ExtensoChainManager, TreeHeaderBlock);
                // The cast always succeeds because ChainManager was just assigned an
                // ExtensoChainManager.
                TreeManager = new ExtensoTreeManager(ChainManager as ExtensoChainManager, TreeHeaderBlock);
                RunningElements = new SortedDictionary<ulong, BaseTypes.WeakReference<ExtensoNode>>();
                // The roots are loaded through the cache, so they are committed with every other
                // live node.
                Root = LoadNode(TreeManager.Root_UserNode);
                SystemRoot = LoadNode(TreeManager.Root_SystemNode);
                // portion of code which have to be executed at the last until successful execution
                Storage.OnBeforeCommit += Storage_OnBeforeCommit;
                successful = true;
            }
            finally
            {
                // Runs only on failure. Any exception from Close is swallowed so the original
                // exception is the one that propagates.
                if (!successful && closeStreamOnClose)
                {
                    try
                    {
                        stream.Close();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Live nodes are first copied into a list under the dictionary lock, so that lock is
        /// released before any node commits. Each node is then committed under its own SyncRoot,
        /// and nodes whose finalizer has already started are skipped.
        /// </summary>
        protected virtual void Storage_OnBeforeCommit(object sender, EventArgs e)
        {
            lock (Sync)
            {
                var elementList = new System.Collections.Generic.List<ExtensoNode>();
                ExtensoNode node = null;
                lock (RunningElements)
                {
                    foreach (var kvp in RunningElements)
                    {
                        if (kvp.Value != null)
                        {
                            // Target is read into a local before IsAlive is checked. The local
                            // holds the node, so a true IsAlive means the node added to the list
                            // is non-null.
                            node = kvp.Value.Target;
                            if (kvp.Value.IsAlive)
                                elementList.Add(node);
                        }
                    }
                }
                for (int i = 0; i < elementList.Count; i++)
                {
                    node = elementList[i];
                    lock (node.SyncRoot)
                    {
                        if (!node.FinalizerEntered)
                            node.Commit();
                    }
                }
            }
        }

        public virtual bool ReadOnly
        {
            get { return Storage.ReadOnly; }
        }

        public virtual object Sync
        {
            get { return sync; }
        }

        public virtual void Commit()
        {
            FlushDisk();
        }

        /// <summary>
        /// The tree is flushed first so the copy written to targetStream includes pending changes.
        /// Returns the value given by StorageCopy.
        /// </summary>
        public virtual long Commit(IDSStream targetStream)
        {
            lock (Sync)
            {
                FlushDisk();
                return Storage.StorageCopy(targetStream);
            }
        }

        /// <summary>
        /// Creates or truncates the file, writes a full copy of the storage into it and flushes it.
        /// The FileStream is disposed even when the copy fails.
        /// </summary>
        public virtual void Commit(string fileName)
        {
            lock (Sync)
            {
                FileStream fs = new FileStream(fileName, FileMode.Create);
                try
                {
                    Commit((IDSStream)new CLRStreamWrapper(fs, false, true));
                    fs.Flush();
                }
                finally
                {
                    if (fs != null)
                        fs.Dispose();
                }
            }
        }

        // IDSCommitableObject

        public virtual bool Changed
        {
            // Taken directly from the kernel's Modified flag.
            get { return Storage.Modified; }
        }

        public virtual void FlushDisk()
        {
            TreeManager.Flush();
        }

        // IDSCloseableObject

        public virtual void Dispose()
        {
            Close();
        }

        ~ExtensoFS()
        {
            Storage = null;
        }

        public virtual bool Closed
        {
            // Also true once Close has cleared Storage, which lets Close run again without effect.
            get { return Storage == null || Storage.Closed; }
        }

        public virtual void Close()
        {
            Close(false);
        }

        /// <summary>
        /// Close() passes false here, so flushing on close happens only when asked for. The
        /// managers are cleared after the kernel closes.
        /// </summary>
        public virtual void Close(bool flush)
        {
            lock (Sync)
            {
                if (!Closed)
                {
                    Storage.Close(flush);
                    Storage = null;
                    ChainManager = null;
                    TreeManager = null;
                }
            }
        }

        // ExtensoFS public methods

        public virtual ExtensoNode Root
        {
            get { return root; }
            protected set { root = value; }
        }

        public virtual ExtensoNode SystemRoot
        {
            get { return systemRoot; }
            protected set { systemRoot = value; }
        }

        protected virtual SortedDictionary<ulong, BaseTypes.WeakReference<ExtensoNode>> RunningElements
        {
            get { return runningElements; }
            private set { runningElements = value; }
        }

        /// <summary>
        /// A zero id is rejected. A live cached node whose finalizer has not started is flagged and
        /// returned. Otherwise any stale entry is removed, and a fresh node is created, hooked for
        /// cleanup and cached.
        /// </summary>
        public virtual ExtensoNode LoadNode(ulong NodeId)
        {
            if (NodeId == 0UL)
                throw new ArgumentNullException("NodeId");
            lock (load_node_lock)
            {
                // On cherche d'abord un noeuf déjà en mémoire
                ExtensoNode result = null;
                BaseTypes.WeakReference<ExtensoNode> weakRef = null;
                bool success = false;
                lock (Sync)
                {
                    lock (RunningElements)
                    {
                        success = RunningElements.Retrieve(NodeId, out weakRef);
                    }
                    if (success)
                    {
                        ExtensoNode weakNode = weakRef.Target;
                        if (weakRef.IsAlive)
                            result = weakNode;
                    }
                }
                if (result != null)
                {
                    lock (result.SyncRoot)
                    {
                        if (!result.FinalizerEntered)
                        {
                            result.DiscardFinalizer = true;
                            return result;
                        }
                    }
                }
                // Reached when the entry exists but its node is collected or finalizing. The stale
                // entry is dropped before a replacement is stored.
                if (success)
                {
                    lock (RunningElements)
                    {
                        RunningElements.Remove(NodeId);
                    }
                }

                result = new ExtensoNode(this, NodeId);
                var entry = BaseTypes.WeakReference<ExtensoNode>.Create(result, true);
                // When the node finalizes, its own entry is removed from the cache. A NodeId of zero
                // is skipped because zero is never a valid id here.
                result.OnAfterFinalize += (sender, e) =>
                {
                    if (result.NodeId != 0UL)
                    {
                        lock (RunningElements)
                        {
                            BaseTypes.WeakReference<ExtensoNode> current;
                            // The reference check keeps a newer entry. Example: entry A for id 42
                            // goes stale, LoadNode stores entry B for 42, then A's node finalizes;
                            // Retrieve returns B, which is not A, so B stays cached.
                            if (RunningElements.Retrieve(result.NodeId, out current) && object.ReferenceEquals(current, entry))
                                RunningElements.Remove(result.NodeId);
                        }
                    }
                };
                lock (RunningElements)
                {
                    RunningElements[NodeId] = entry;
                }
                return result;
            }
        }

        /// <summary>
        /// Uses the same snapshot pattern as the commit handler. DirectUnload is called on the
        /// cached node with this id and on every cached node that IsChildOf reports as its
        /// descendant. Nodes that are not loaded are not touched.
        /// </summary>
        public virtual void UnLoadNode(ulong NodeId)
        {
            if (NodeId == 0UL)
                throw new ArgumentNullException("NodeId");
            lock (Sync)
            {
                var elementList = new System.Collections.Generic.List<ExtensoNode>();
                ExtensoNode node = null;
                lock (RunningElements)
                {
                    foreach (var kvp in RunningElements)
                    {
                        if (kvp.Value != null)
                        {
                            node = kvp.Value.Target;
                            if (kvp.Value.IsAlive)
                                elementList.Add(node);
                        }
                    }
                }
                for (int i = 0; i < elementList.Count; i++)
                {
                    node = elementList[i];
                    lock (node.SyncRoot)
                    {
                        if (!node.FinalizerEntered)
                        {
                            if (node.NodeId == NodeId || node.IsChildOf(NodeId))
                                node.DirectUnload();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the NormalNode sub-arc child of NodeId and unloads it with its loaded
        /// descendants. A result of zero means there is nothing to unload.
        /// </summary>
        public virtual void UnLoadChildNodes(ulong NodeId)
        {
            if (NodeId == 0UL)
                throw new ArgumentNullException("NodeId");
            lock (Sync)
            {
                ulong childArcNode = TreeManager.Node_Safe_GetSubArcChild(NodeId, ExtensoTreeManager.NodeType.NormalNode, false);
                if (childArcNode != 0UL)
                    UnLoadNode(childArcNode);
            }
        }

        /// <summary>
        /// Works like UnLoadChildNodes, but it follows the IndexedNode sub-arc child instead.
        /// </summary>
        public virtual void UnLoadSequentialNodes(ulong NodeId)
        {
            if (NodeId == 0UL)
                throw new ArgumentNullException("NodeId");
            lock (Sync)
            {
                ulong childIndexedNode = TreeManager.Node_Safe_GetSubArcChild(NodeId, ExtensoTreeManager.NodeType.IndexedNode, false);
                if (childIndexedNode != 0UL)
                    UnLoadNode(childIndexedNode);
            }
        }

        /// <summary>
        /// Trims pages from the end while the last page has at least 510 free blocks. It stops at
        /// the first page below that count and always keeps one page. Example: with 5 pages, page 4
        /// having 512 free and page 3 having 400 free, one page is trimmed.
        /// </summary>
        public virtual void TrimDatabase()
        {
            lock (Sync)
            {
                while (Storage.Page_Count > 1UL)
                {
                    if (Bitmap.Stat_GetPageFreeBlockCount(Storage.Page_Count - 1UL) >= 510UL)
                        Storage.Page_Trim();
                    else
                        break;
                }
            }
        }
    }
}
