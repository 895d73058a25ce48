/*
 * Opens a Luna storage, either from a file path or from a stream the caller supplies, and gives
 * access to its nodes by id. The constructor builds a StorageKernel over the stream, a chain
 * manager over the kernel and a bitmap manager, and a node manager over both, then reads the root
 * node id. Loaded nodes are cached as weak references keyed by id, so a live node is handed out
 * again rather than built twice. Cache changes, deletion, commits and Close all lock the shared
 * Sync object. After Close the kernel and manager fields are null and Closed reports true.
 */
using System;
using System.Collections.Generic;

using System.Text;
using System.IO;


using DaldeVia.Luna.BaseTypes;
using DaldeVia.Luna.StorageApis;
using DaldeVia.Luna.Interfaces.DbObjects;
using DaldeVia.Luna.Interfaces.Streams;
using DaldeVia.Luna.Commons;
using DaldeVia.Luna.CommonFS;


namespace DaldeVia.Luna.FS
{
    public class LunaFS: IDSCommitableObject, INodeCanMoveHandler, ILunaFS, ICommonFS, IDisposable
    {
        public virtual Encoding StandardTextEncoding
        {
            // Reads and writes go to the chain manager, so this property needs the file system to
            // be open.
            get { return Chain.Utils_StandardTextEncoding; }
            set { Chain.Utils_StandardTextEncoding = value; }
        }

        public virtual void Chain_CheckInvalidBlock(ulong id)
        {
            Chain.Chain_CheckInvalidBlock(id);
        }


        public virtual ulong PageCount
        {
            get { return Storage.Page_Count; }
        }

        public virtual ulong CacheFileSize
        {
            // The product of three ulong factors; for example 10 pages with a PageSize of 4 and a
            // BlockSize of 512 give 20480.
            get { return PageCount * StorageKernel.PageSize * StorageKernel.BlockSize; }
        }

        ulong compactId = 0;

        public virtual ulong CompactId
        {
            get
            {
                return compactId;
            }
            set
            {
                compactId = value;
            }
        }

        #region File Constructors


        public LunaFS(string fileName)
            : this(fileName, false)
        { }

        public LunaFS(string fileName, bool createIfNotExists)
            : this(fileName, createIfNotExists, false, false)
        { }

        public LunaFS(string fileName, bool createIfNotExists, bool readOnly, bool forceCreate)
            : this(CreateParametizedFileStream(fileName, createIfNotExists, readOnly, forceCreate), readOnly, true)
        { }

        /// <summary>
        /// Checks run in order: forceCreate with readOnly fails first, then a null or empty name,
        /// then a missing file that may not be created. For a missing file with createIfNotExists
        /// true and the other flags false, the checks pass and OpenOrCreate creates it read-write.
        /// </summary>
        protected static IDSStream CreateParametizedFileStream(string fileName, bool createIfNotExists, bool readOnly, bool forceCreate)
        {
            if (forceCreate && readOnly) throw new ArgumentException("forceCreate et readOnly ne peuvent pas être true en même temps");
            if (fileName.IsNull() || fileName == "") throw new ArgumentNullException("fileName");
            if (!File.Exists(fileName))
            {
                if (readOnly || !createIfNotExists) throw new FileNotFoundException(fileName);
                if (readOnly && createIfNotExists) throw new ArithmeticException("readOnly et createIfNotExists ne peuvent pas être true en même temps car le fichier n'existe pas");
            }
            FileStream fs = null;
            // forceCreate uses FileMode.Create, which truncates an existing file; readOnly opens
            // with read access only.
            if (forceCreate) fs = new FileStream(fileName, FileMode.Create);
            else if (readOnly) fs = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            else if (!readOnly && (File.Exists(fileName) || createIfNotExists))
                fs = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            else throw new InvalidOperationException("La combinaison de paramètres n'est pas valide pour l'accès au fichier : " + fileName);

            return new CLRStreamWrapper(fs, true, true);
        }

        #endregion

        #region Stream Constructors

        /// <summary>
        /// The stream's own CanWrite decides read-only mode, so a non-writable stream opens
        /// read-only.
        /// </summary>
        public LunaFS(IDSBasicStream stream) : this(stream, !stream.CanWrite) { }
        public LunaFS(IDSBasicStream stream, bool readOnly) : this(stream, readOnly, true) { }

        public LunaFS(IDSBasicStream stream, bool readOnly, bool closeStreamOnClose)
        {
            if (stream.IsNull()) throw new ArgumentNullException("stream");

            // If any step throws before done is set and this instance owns the stream, the stream
            // is closed so the caller is not left with an open handle. Errors from Close are
            // swallowed so the original exception is the one that propagates.
            bool done = false;
            try
            {
                this.closeStreamOnClose = closeStreamOnClose;
                // Order matters: the chain manager needs the kernel, and the node manager needs
                // both.
                this.storage = new StorageKernel(stream, readOnly);
                this.chain = new StorageChainManager(storage, new StorageBitmapManager(storage));
                // The B-node manager is tried first; when the stored data raises a version or
                // signature exception, the plain node manager is used on the same kernel and
                // chain.
                try { this.nodes = new StorageBNodesManager(storage, chain); }
                catch (NotSupportedVersionException) { this.nodes = new StorageNodesManager(storage, chain); }
                catch (InvalidSignatureException) { this.nodes = new StorageNodesManager(storage, chain); }
                this.rootNodeId = nodes.Node_GetRoot();
                done = true;
            }
            finally
            {
                if (!done && closeStreamOnClose)
                {
                    try { stream.Close(); }
                    catch { }
                }
            }
        }

        #endregion

        #region Public Properties

        protected ulong rootNodeId = 0;


        bool closeStreamOnClose = false;

        public virtual bool ReadOnly
        {
            get { return Storage.ReadOnly; }
        }

        public virtual bool CloseStreamOnClose
        {
            get { return closeStreamOnClose; }
            set { closeStreamOnClose = value; }
        }

        StorageKernel storage = null;
        public virtual StorageKernel Storage { get { return storage; } }

        StorageChainManager chain = null;
        public virtual StorageChainManager Chain { get { return chain; } }

        IStorageNodesManager nodes = null;
        public virtual IStorageNodesManager Nodes { get { return nodes; } }
        #endregion

        #region Commit

        public virtual void Commit()
        {
            FlushDisk();
        }

        /// <summary>
        /// Returns null when the node manager does not implement IOrderedCommitObject; the
        /// Commit(IDSStream), MoveStorageFile and StorageCopy methods rely on a non-null result.
        /// </summary>
        public virtual IOrderedCommitObject HigherLevelCommitObject
        {
            get
            {
                return Nodes as IOrderedCommitObject;
            }
        }

        public virtual long Commit(IDSStream targetStream)
        {
            lock (Sync)
            {
                // The delegate returns nothing, so the copied length is captured through this
                // local and read after the commit method returns.
                long result = 0;
                HigherLevelCommitObject.ExecuteCommitMethod(delegate()
                {
                    result = Storage.StorageCopy(targetStream);
                });
                return result;
            }
        }

        public virtual void MoveStorageFile(IDSBasicStream newStream)
        {
            lock (Sync)
            {
                HigherLevelCommitObject.ExecuteCommitMethod(delegate() { Storage.MoveStorageFile(newStream); });
            }
        }

        public virtual long StorageCopy(IDSBasicStream target)
        {
            lock (Sync)
            {
                long result = 0;
                HigherLevelCommitObject.ExecuteCommitMethod(delegate() { result = Storage.StorageCopy(target); });
                return result;
            }
        }

        /// <summary>
        /// FileMode.Create replaces any existing file. The inner Commit takes Sync again on the
        /// same thread, which the re-entrant lock allows.
        /// </summary>
        public virtual void Commit(string fileName)
        {
            lock (Sync)
            {
                using (FileStream fs = new FileStream(fileName, FileMode.Create))
                {
                    Commit(new CLRStreamWrapper(fs, false, true));
                    fs.Flush();
                }
            }
        }

        public virtual bool Changed
        {
            get { return Storage.Modified; }
        }
        #endregion

        public virtual void FlushDisk()
        {
            Storage.Flush();
        }

        public virtual void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Only drops the storage reference; closing and flushing are left to Close or Dispose.
        /// </summary>
        ~LunaFS()
        {
            storage = null;
        }

        #region Close

        public virtual bool Closed
        {
            get
            {
                // True once Close has nulled the kernel, or when the kernel itself reports closed.
                return Storage.IsNull() || Storage.Closed;
            }
        }

        public virtual void Close()
        {
            // Dispose comes here too, so both pass false to the kernel's Close.
            Close(false);
        }

        public virtual void Close(bool flush)
        {
            lock (Sync)
            {
                // The Closed check makes a second Close a no-op instead of calling into a null
                // kernel.
                if (!Closed)
                {
                    Storage.Close(flush);
                    // After these assignments Storage, Chain and Nodes return null, so members
                    // that use them need the file system open.
                    storage = null;
                    chain = null;
                    nodes = null;
                }
            }
        }

        #endregion

        #region RootNode

        public virtual ILunaNode Root
        {
            // Goes through LoadLunaNode with creation enabled, so each read returns the cached
            // live root node or loads a new one.
            get { return LoadLunaNode(rootNodeId); }
        }
        #endregion

        #region LunaNode Manager

        /// <summary>
        /// One lock guards the node cache, the deletion scratch list, commits and Close.
        /// </summary>
        object sync = new object();

        public virtual object Sync
        {
            get { return sync; }
        }

        #region Running Nodes

        /// <summary>
        /// Weak references let a node be collected when callers drop it; an entry whose target is
        /// gone stays until a load, unload, deletion or the node's finalize handler removes it.
        /// </summary>
        Dictionary<ulong, BaseTypes.WeakReference<LunaNode>> runningNodes = new Dictionary<ulong, BaseTypes.WeakReference<LunaNode>>();

        protected virtual Dictionary<ulong, BaseTypes.WeakReference<LunaNode>> RunningNodes
        {
            get { return runningNodes; }
        }
        #endregion

        #region IsRunningNode

        public virtual bool IsRunningNode(ulong node)
        {
            lock (Sync)
            {
                return RunningNodes.ContainsKey(node);
            }
        }
        #endregion

        #region LoadLunaNode

        public virtual ILunaNode LoadLunaNode(ulong node)
        {
            return LoadLunaNode(node, true);
        }

        public virtual ILunaNode LoadLunaNode(ulong node, bool createIfNotFound)
        {
            lock (Sync)
            {
                // A cached entry is reused only while its target is alive and not closed, deleted
                // or finalized; otherwise the entry is dropped and the node is rebuilt or null is
                // returned.
                if (RunningNodes.ContainsKey(node))
                {
                    BaseTypes.WeakReference<LunaNode> wnode = RunningNodes[node];
                    LunaNode n = wnode.Target;
                    if (n.IsNotNull() && !n.Closed && !n.Deleted && !n.Finalized)
                        return n;
                    RunningNodes.Remove(node);

                }

                if (createIfNotFound)
                {
                    // The parent id is read from storage when the node object is built.
                    LunaNode newNode = new LunaNode(this, node, Nodes.Node_Get_Parent(node));
                    BaseTypes.WeakReference<LunaNode> entry = BaseTypes.WeakReference<LunaNode>.Create(newNode);
                    RunningNodes[node] = entry;
                    // When a node is finalized it removes its own entry, and not the entry of a
                    // newer node loaded for the same id, so the dictionary does not keep keys
                    // whose targets are gone. The handler takes Sync, so it must not run while
                    // another thread holds Sync and waits on it.
                    newNode.OnBeforeFinalize += delegate(object sender, EventArgs e)
                    {
                        lock (Sync)
                        {
                            BaseTypes.WeakReference<LunaNode> current;
                            if (RunningNodes.TryGetValue(node, out current) && object.ReferenceEquals(current, entry))
                                RunningNodes.Remove(node);
                        }
                    };
                    return newNode;
                }

                // Reached only when createIfNotFound is false and no usable cached node exists.
                return null;
            }
        }
        #endregion

        #region UnLoad LunaNode
        public virtual void UnLoadLunaNode(ILunaNode node)
        {
            UnLoadLunaNode(node.LunaElement);
        }

        /// <summary>
        /// Unknown ids are ignored; a cached live node is closed before its entry is removed.
        /// </summary>
        public virtual void UnLoadLunaNode(ulong node)
        {
            lock (Sync)
            {
                if (RunningNodes.ContainsKey(node))
                {
                    LunaNode n = RunningNodes[node].Target;
                    // The target is read before the IsAlive check, so the null check on it still
                    // guards against collection in between.
                    if (RunningNodes[node].IsAlive)
                    {
                        if (n.IsNotNull() && !n.Closed) n.Close();
                    }
                    RunningNodes.Remove(node);

                }
            }
        }
        #endregion

        #region DeleteLunaNode
        public virtual void DeleteLunaNode(ulong node)
        {
            lock (Sync)
            {
                ulong parentNode = Nodes.Node_Get_Parent(node);
                if (parentNode == 0 || parentNode == node) parentNode = 0;


                // When the node has no alternative root, no elements and no sequential nodes, the
                // scan of the other loaded nodes is skipped.
                bool skipUnloading = Nodes.Node_Get_AlternativeRoot(node, false) == 0 && Nodes.Node_ElementsCount(node) == 0 && Nodes.Node_SequentialNodes_GetCount(node) == 0;

                // The node itself is unloaded first, which is why the scan below skips its own
                // key.
                UnLoadLunaNode(node);
                toUnloadDeletion.Clear();

                if (!skipUnloading)
                {
                    BaseTypes.WeakReference<LunaNode> wnode = null;
                    // Ids are collected first and unloaded after the loop, because UnLoadLunaNode
                    // removes dictionary entries and that would break this enumeration.
                    foreach (KeyValuePair<ulong, BaseTypes.WeakReference<LunaNode>> kv in RunningNodes)
                    {
                        if (kv.Key == node) continue;
                        wnode = kv.Value;
                        if (wnode.IsNull()) continue;
                        LunaNode n = wnode.Target;

                        // Stale entries found during the scan are purged along with loaded
                        // children of the deleted node.
                        if (n.IsNull() || n.Closed || n.Deleted)
                        {
                            toUnloadDeletion.Add(kv.Key);
                        }
                        else
                        {
                            if (n.IsChildOf(node))
                            {
                                toUnloadDeletion.Add(kv.Key);
                            }
                        }
                    }

                    for (int i = 0; i < toUnloadDeletion.Count; i++)
                    {
                        UnLoadLunaNode(toUnloadDeletion[i]);
                    }
                }

                // The storage record is deleted only after the in-memory nodes tied to it are
                // closed.
                Nodes.Node_Delete_Node(node);
            }
        }
        #endregion


        /// <summary>
        /// Scratch list reused by each DeleteLunaNode call; it is cleared at the start and only
        /// touched under Sync.
        /// </summary>
        protected List<ulong> toUnloadDeletion = new List<ulong>();
        #endregion

        #region Node Moving

        public virtual void CanMoveNode(ulong node, ref bool canMove)
        {
            // Can only narrow the answer: false stays false, and true becomes false while the node
            // is loaded.
            if (canMove) canMove = !IsRunningNode(node);
        }

        /// <summary>
        /// Leaves canDefrag as the caller passed it.
        /// </summary>
        public virtual void CanDefragChain(ulong chain, ref bool canDefrag)
        {
        }

        #endregion

    }
}
