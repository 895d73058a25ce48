/*
 * Represents one stored node of a LunaFS as a stream object. Every property and child operation
 * reads or writes through the NodesManager using this node's id (LunaElement), under a lock on the
 * instance, and structural changes also take the file system's Sync lock. Named children are
 * resolved by path and loaded through FS.LoadLunaNode, while sequential nodes are ordered id lists
 * read from the nodes manager. Sequential childs are instead kept as live LunaSequentialChild
 * objects in a per-node dictionary, which Close, the finalizer and the unload methods close and
 * empty. The ancestor id list is cached and reloaded whenever the file system's CompactId changes.
 */
using System;
using System.Collections.Generic;
using DaldeVia.Luna.Commons;

namespace DaldeVia.Luna.FS
{
    /// <summary>
    /// Closed depends on the id alone: Delete zeroes node and parentNode, so after a delete Closed
    /// is true and any later call passes id 0 to the nodes manager.
    /// </summary>
    public class LunaNode : LunaStream, ILunaNode
    {
        private EventHandler onBeforeFinalize;
        /// <summary>
        /// Fetched once in the constructor from fs.Nodes for this node id and not refreshed
        /// afterwards.
        /// </summary>
        private NodeChainCacheItem cache = null;

        public override DaldeVia.Luna.Commons.NodeChainCacheItem Cache
        {
            get { return cache; }
        }

        private ulong node = 0;
        private ulong parentNode = 0;
        private LunaFS ownerFS = null;
        protected bool finalized = false;
        protected bool deleted = false;

        /// <summary>
        /// Keyed by the sequential child's id, so repeated loads return the same open
        /// LunaSequentialChild until it is closed or unloaded.
        /// </summary>
        private Dictionary<ulong, ILunaSequentialChild> runningSequentialChilds = new Dictionary<ulong, ILunaSequentialChild>();

        /// <summary>
        /// Set only by GetAlternativeRoot(true); Delete removes this node from storage as well, but
        /// only when it has already been loaded here.
        /// </summary>
        protected LunaNode alternativeRoot = null;
        /// <summary>
        /// Ancestor ids from Node_GetTree; compactId records the FS.CompactId they were read under,
        /// so ParentList can tell when a compaction made them stale.
        /// </summary>
        protected ulong[] parentList = null;
        protected ulong compactId = 0;

        /// <summary>
        /// Order matters: the block id is checked before it is stored, and node must be set before
        /// IsSequentialNode runs because that reads the node type by LunaElement. A sequential node
        /// with parent id 0 is rejected with ArgumentNullException("parentNode").
        /// </summary>
        public LunaNode(LunaFS fs, ulong lunaNode, ulong parentNode)
        {
            if (fs == null)
                throw new ArgumentNullException("fs");
            fs.Chain.Chain_CheckInvalidBlock(lunaNode);
            this.ownerFS = fs;
            node = lunaNode;
            this.parentNode = parentNode;
            if (this.IsSequentialNode && this.ParentLunaNode == 0)
                throw new ArgumentNullException("parentNode");
            LoadParentList();
            cache = fs.Nodes.Cache_RetrieveCacheForNode(lunaNode);
        }

        /// <summary>
        /// Reads or writes one attribute byte of this node, chosen by item, under the instance
        /// lock.
        /// </summary>
        public virtual byte this[Node_AttributeItem item]
        {
            get
            {
                lock (this)
                {
                    return this.NodesManager.Node_Get_Attribute(this.LunaElement, item);
                }
            }
            set
            {
                lock (this)
                {
                    this.NodesManager.Node_Set_Attribute(this.LunaElement, item, value);
                }
            }
        }

        protected virtual ulong ParentLunaNode
        {
            get { return parentNode; }
        }

        /// <summary>
        /// Walks upward past every parent that is an alternative root and returns the first one
        /// that is not, or null when the chain runs out. For example, if the parent A is B's
        /// alternative root and B is not an alternative root, the result is B. The reference check
        /// stops the loop if a node returns itself as its parent.
        /// </summary>
        public virtual ILunaNode GetFirstNonAlternativeParent()
        {
            lock (this)
            {
                ILunaNode p = ParentNode;
                ILunaNode last = null;
                while ((p != null) && p.IsAlternativeRoot)
                {
                    last = p.ParentNode;
                    if (p == last)
                        break;
                    p = last;
                }
                return p;
            }
        }

        public virtual bool IsAlternativeRoot
        {
            get
            {
                lock (this)
                {
                    if (ParentNode != null)
                    {
                        // Compared by id, read without creating it: a parent node reloaded after
                        // being collected has not cached its alternative root instance.
                        return NodesManager.Node_Get_AlternativeRoot(ParentLunaNode, false) == LunaElement;
                    }
                    return false;
                }
            }
        }
        /// <summary>
        /// A root is marked either by parent id 0 or by a parent id equal to its own id; both give
        /// null. Any other parent is loaded through FS.LoadLunaNode on every call.
        /// </summary>
        public virtual ILunaNode ParentNode
        {

            get
            {
                lock (this)
                {
                    if ((ParentLunaNode == LunaElement) || (ParentLunaNode == 0))
                        return null;
                    return FS.LoadLunaNode(ParentLunaNode);
                }
            }
        }
        /// <summary>
        /// Read from storage on each call rather than cached.
        /// </summary>
        public virtual bool IsSequentialNode
        {
            get { lock (this) { return this.NodesManager.Node_Get_Type(LunaElement) == DaldeVia.Luna.Commons.NodeType.SequentialNode; } }
        }
        public override ILunaFS FS
        {
            get { return ownerFS; }
        }
        protected virtual LunaFS ThisFS
        {
            get { return (LunaFS)FS; }
        }

        public override LunaStreamType StreamType
        {
            get { return LunaStreamType.Node; }
        }

        public override ulong LunaElement
        {
            get { return node; }
        }

        /// <summary>
        /// Same storage as the indexer with Node_AttributeItem.Node_InformativeCompressionMethod.
        /// </summary>
        public override byte CompressionMethod
        {
            get
            {
                lock (this)
                {
                    return this.NodesManager.Node_Get_Attribute(LunaElement, Node_AttributeItem.Node_InformativeCompressionMethod);
                }
            }
            set
            {
                lock (this)
                {
                    this.NodesManager.Node_Set_Attribute(LunaElement, Node_AttributeItem.Node_InformativeCompressionMethod, value);
                }
            }
        }

        /// <summary>
        /// Open sequential childs are closed before the base stream, so none is left open after
        /// this node closes.
        /// </summary>
        public override void Close()
        {
            finalized = true;
            lock (this)
            {
                UnloadAllSequentialChilds();
                base.Close();
            }

        }
        /// <summary>
        /// Does nothing for a node that is already deleted or closed. Storage is changed only while
        /// the file system is open, under its Sync lock, and a loaded alternative root is removed
        /// before the node itself. The local state is cleared in every case, and zeroing node makes
        /// Closed true, so a second Delete returns at once.
        /// </summary>
        public virtual void Delete()
        {
            lock (this)
            {
                if (!Deleted)
                    if (!Closed)
                    {
                        ulong t = LunaElement;
                        lock (this.ThisFS.Sync)
                            if (!this.FS.Closed)
                            {
                                if (alternativeRoot != null)
                                {
                                    this.FS.DeleteLunaNode(alternativeRoot.LunaElement);
                                }

                                this.FS.DeleteLunaNode(t);
                            }
                        Close();
                        deleted = true;
                        alternativeRoot = null;
                        parentNode = node = 0;
                    }
            }
        }
        /// <summary>
        /// Synchronized accessors lock on this instance, the same monitor used by lock(this) in the
        /// other members.
        /// </summary>
        public event EventHandler OnBeforeFinalize
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                onBeforeFinalize += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                onBeforeFinalize -= value;
            }
        }

        public virtual bool Finalized
        {
            get { return finalized; }
        }
        /// <summary>
        /// Subscribers to OnBeforeFinalize run first, then any live sequential childs are closed.
        /// </summary>
        ~LunaNode()
        {
            finalized = true;
            lock (this)
            {
                if (onBeforeFinalize != null)
                    onBeforeFinalize(this, EventArgs.Empty);
                UnloadAllSequentialChilds();
            }
        }

        public override bool Closed
        {
            get { return LunaElement == 0; }
        }

        public virtual bool Deleted
        {
            get { return deleted; }
        }

        public virtual string Name
        {
            get { return this.NodesManager.Node_Get_Name(LunaElement); }
            set
            {
                // Null or empty names are rejected before reaching storage.
                if ((value == null) || (value == ""))
                    throw new ArgumentNullException("value");
                this.NodesManager.Node_Set_Name(LunaElement, value);
            }
        }
        public virtual string FullName
        {
            get { return this.NodesManager.Node_Get_FullName(LunaElement); }
        }

        /// <summary>
        /// Deletes every named child by its block id. The instance lock is taken before Sync, the
        /// same order as in Delete, TryGetChild and SequentialNodes_Clear.
        /// </summary>
        public virtual void ClearChilds()
        {
            lock (this)
            {
                lock (ThisFS.Sync)
                {
                    NodeArrayItem[] childs = this.NodesManager.Node_EnumElements(LunaElement);
                    for (int i = 0; i < childs.Length; i++)
                    {
                        this.FS.DeleteLunaNode(childs[i].ElementBlockId);
                    }
                }
            }
        }

        public virtual int ChildCount
        {
            get { lock (this) { return (int)this.NodesManager.Node_ElementsCount(LunaElement); } }
        }
        /// <summary>
        /// The element array is taken under the lock; copying the names out of it happens after the
        /// lock is released.
        /// </summary>
        public virtual string[] ChildNames
        {
            get
            {
                NodeArrayItem[] chl = null;
                lock (this)
                {
                    chl = this.NodesManager.Node_EnumElements(LunaElement);
                }
                string[] names = new string[chl.Length];
                for (int i = 0; i < chl.Length; i++)
                {
                    names[i] = chl[i].ElementName;
                }
                return names;
            }
        }
        /// <summary>
        /// Never creates anything, because CanCreate is passed as false.
        /// </summary>
        public virtual bool ChildExists(string ChildPath)
        {
            ILunaNode output;
            return TryGetChild(ChildPath, false, out output);
        }
        /// <summary>
        /// Throws KeyNotFoundException with the path when the child is missing and CanCreate does
        /// not create it.
        /// </summary>
        public virtual ILunaNode Child(string ChildPath, bool CanCreate)
        {
            ILunaNode output;
            if (!TryGetChild(ChildPath, CanCreate, out output))
                throw new System.Collections.Generic.KeyNotFoundException(ChildPath);
            return output;
        }
        /// <summary>
        /// Node_Get_AsPath yields 0 when the path does not resolve, which becomes false with a null
        /// Node; any other id is loaded through FS.
        /// </summary>
        public virtual bool TryGetChild(string ChildPath, bool CanCreate, out ILunaNode Node)
        {
            ulong node = 0;
            lock (this)
            {
                lock (ThisFS.Sync)
                {
                    node = this.NodesManager.Node_Get_AsPath(LunaElement, ChildPath, CanCreate);
                    if (node == 0)
                    {
                        Node = null;
                        return false;
                    }
                    Node = FS.LoadLunaNode(node);
                    return true;
                }
            }
        }
        /// <summary>
        /// Each name from ChildNames is resolved again by path through Child, one lookup per child.
        /// </summary>
        public virtual ILunaNode[] Childs
        {
            get
            {
                lock (this)
                {
                    string[] names = ChildNames;
                    ILunaNode[] chlds = new ILunaNode[names.Length];
                    for (int i = 0; i < chlds.Length; i++)
                    {
                        chlds[i] = Child(names[i], false);
                    }
                    return chlds;
                }
            }
        }

        /// <summary>
        /// All sequential node ids are read from index 0 first, then each node is deleted through
        /// FS under Sync.
        /// </summary>
        public virtual void SequentialNodes_Clear()
        {
            lock (this)
            {
                ulong[] childs = this.NodesManager.Node_SequentialNodes_GetAll(LunaElement, 0);
                lock (this.ThisFS.Sync)
                {
                    for (int i = 0; i < childs.Length; i++)
                    {
                        FS.DeleteLunaNode(childs[i]);
                    }
                }
            }
        }
        /// <summary>
        /// Negative indexes are rejected before the cast to UInt32, which would otherwise turn them
        /// into very large values.
        /// </summary>
        public virtual ILunaNode SequentialNodes_Get(int index)
        {
            lock (this)
            {
                if (index < 0)
                    throw new ArgumentOutOfRangeException("index < 0");
                return FS.LoadLunaNode(this.NodesManager.Node_SequentialNodes_Get(LunaElement, (UInt32)index));
            }
        }
        public virtual ILunaNode[] SequentialNodes
        {
            get
            {
                lock (this)
                {
                    ulong[] childs = this.NodesManager.Node_SequentialNodes_GetAll(LunaElement, 0);
                    ILunaNode[] ret = new ILunaNode[childs.Length];
                    for (int i = 0; i < ret.Length; i++)
                    {
                        ret[i] = FS.LoadLunaNode(childs[i]);
                    }
                    return ret;
                }
            }
        }
        public virtual int SequentialNodes_Count
        {
            get
            {
                lock (this)
                {
                    return (int)this.NodesManager.Node_SequentialNodes_GetCount(this.LunaElement);
                }
            }
        }
        public virtual ILunaNode SequentialNodes_Insert(int index)
        {
            lock (this)
            {
                if (index < 0)
                    throw new ArgumentOutOfRangeException("index < 0");
                ulong ret = this.NodesManager.Node_SequentialNodes_InsertNew(LunaElement, (UInt32)index);
                return FS.LoadLunaNode(ret);
            }
        }
        public virtual ILunaNode SequentialNodes_Add()
        {
            lock (this)
            {
                ulong ret = this.NodesManager.Node_SequentialNodes_AddNew(LunaElement);
                return FS.LoadLunaNode(ret);
            }
        }
        /// <summary>
        /// Looks up the id at the index and deletes that node through FS.
        /// </summary>
        public virtual void SequentialNodes_RemoveAt(int index)
        {
            lock (this)
            {
                if (index < 0)
                    throw new ArgumentOutOfRangeException("index < 0");
                ulong ret = this.NodesManager.Node_SequentialNodes_Get(LunaElement, (UInt32)index);
                FS.DeleteLunaNode(ret);
            }
        }



        /// <summary>
        /// Returns false for null, for a node whose parent id is not this node, and for a node that
        /// is not sequential; only then is it located and removed by index.
        /// </summary>
        public virtual bool SequentialNodes_Remove(ILunaNode sequentialNode)
        {
            lock (this)
            {
                if (sequentialNode == null)
                    return false;
                if ((sequentialNode as LunaNode).ParentLunaNode != this.LunaElement)
                    return false;
                if (!sequentialNode.IsSequentialNode)
                    return false;
                int i = this.SequentialNodes_IndexOf(sequentialNode);
                if (i >= 0)
                {
                    this.SequentialNodes_RemoveAt(i);
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// uint.MaxValue from the nodes manager is the not-found value and is mapped to -1.
        /// </summary>
        public virtual int SequentialNodes_IndexOf(ILunaNode sequentialNode)
        {
            lock (this)
            {
                if (sequentialNode == null) return -1;
                UInt32 ret = this.NodesManager.Node_SequentialNodes_IndexOf(LunaElement, sequentialNode.LunaElement);
                if (ret == uint.MaxValue) return -1;
                return (int)ret;
            }
        }

        /// <summary>
        /// Loading all childs creates live objects for them, which are then closed and dropped.
        /// Storage entries are removed from the last index down so the remaining indexes stay
        /// valid: with three entries the order is 2, 1, 0.
        /// </summary>
        public virtual void SequentialChilds_Clear()
        {
            lock (this)
            {
                ILunaSequentialChild[] childs = this.SequentialChilds;
                for (int i = 0; i < childs.Length; i++)
                {
                    this.UnloadSequentialChild(childs[i].LunaElement);
                }
                for (int i = childs.Length - 1; i >= 0; i--)
                    this.NodesManager.Node_SequentialChilds_RemoveAt(this.LunaElement, (UInt32)i);
            }
        }
        public virtual ILunaSequentialChild SequentialChilds_Get(int index)
        {
            lock (this)
            {
                if (index < 0)
                    throw new ArgumentOutOfRangeException("index < 0");
                return LoadSequentialChild(this.NodesManager.Node_SequentialChilds_Get(LunaElement, (UInt32)index));
            }
        }
        public virtual ILunaSequentialChild[] SequentialChilds
        {
            get
            {
                lock (this)
                {
                    ulong[] childs = this.NodesManager.Node_SequentialChilds_GetAll(LunaElement, 0);
                    ILunaSequentialChild[] ret = new ILunaSequentialChild[childs.Length];
                    for (int i = 0; i < ret.Length; i++)
                    {
                        ret[i] = LoadSequentialChild(childs[i]);
                    }
                    return ret;
                }
            }
        }
        public virtual int SequentialChilds_Count
        {
            get
            {
                lock (this)
                {
                    return (int)this.NodesManager.Node_SequentialChilds_Count(this.LunaElement);
                }
            }
        }
        public virtual ILunaSequentialChild SequentialChilds_Insert(int index)
        {
            lock (this)
            {
                if (index < 0)
                    throw new ArgumentOutOfRangeException("index < 0");
                ulong ret = this.NodesManager.Node_SequentialChilds_InsertNew(LunaElement, (UInt32)index);
                return LoadSequentialChild(ret);
            }
        }
        public virtual ILunaSequentialChild SequentialChilds_Add()
        {
            lock (this)
            {
                ulong ret = this.NodesManager.Node_SequentialChilds_AddNew(LunaElement);
                return LoadSequentialChild(ret);
            }
        }
        /// <summary>
        /// The live object is closed and dropped before its storage entry is removed.
        /// </summary>
        public virtual void SequentialChilds_RemoveAt(int index)
        {
            lock (this)
            {
                if (index < 0)
                    throw new ArgumentOutOfRangeException("index < 0");
                ulong ret = this.NodesManager.Node_SequentialChilds_Get(LunaElement, (UInt32)index);
                UnloadSequentialChild(ret);
                this.NodesManager.Node_SequentialChilds_RemoveAt(LunaElement, (UInt32)index);
            }
        }

        public virtual int SequentialChilds_IndexOf(ILunaSequentialChild sequentialNode)
        {
            lock (this)
            {
                if (sequentialNode == null) return -1;
                UInt32 ret = this.NodesManager.Node_SequentialChilds_IndexOf(LunaElement, sequentialNode.LunaElement);
                if (ret == uint.MaxValue) return -1;
                return (int)ret;
            }
        }
        /// <summary>
        /// Only a child currently held in the live dictionary can be removed this way; others
        /// return false without a storage lookup.
        /// </summary>
        public virtual bool SequentialChilds_Remove(ILunaSequentialChild sequentialNode)
        {
            lock (this)
            {
                if (!this.RunningSequentialChilds.ContainsValue(sequentialNode)) return false;
                int i = this.SequentialChilds_IndexOf(sequentialNode);
                if (i >= 0)
                {
                    this.SequentialChilds_RemoveAt(i);
                    return true;
                }
                return false;
            }
        }
        protected virtual Dictionary<ulong, ILunaSequentialChild> RunningSequentialChilds
        {
            get { return runningSequentialChilds; }
        }
        protected virtual ILunaSequentialChild LoadSequentialChild(ulong sequentialChild)
        {
            return LoadSequentialChild(sequentialChild, true);
        }
        /// <summary>
        /// Values are copied into a list first so the dictionary is not being enumerated while each
        /// child's Close runs; then it is emptied in one step. The casts hold for entries added by
        /// LoadSequentialChild.
        /// </summary>
        public virtual void UnloadAllSequentialChilds()
        {
            lock (this)
            {
                List<LunaSequentialChild> c = new List<LunaSequentialChild>();
                LunaSequentialChild chd;
                foreach (ILunaSequentialChild t in this.RunningSequentialChilds.Values)
                {
                    chd = (LunaSequentialChild)t;
                    c.Add(chd);
                }
                foreach (LunaSequentialChild t in c)
                {
                    chd = t;
                    if (chd != null)
                    {
                        if (!chd.Closed)
                        {
                            chd.Close();
                        }
                    }
                }
                RunningSequentialChilds.Clear();
            }
        }
        /// <summary>
        /// Looks the child up without loading it from storage, so only a live, open entry is closed
        /// and removed.
        /// </summary>
        protected virtual void UnloadSequentialChild(ulong sequentialChild)
        {
            lock (this)
            {
                ILunaSequentialChild t = LoadSequentialChild(sequentialChild, false);
                if (t != null)
                {
                    if (!t.Closed)
                    {
                        t.Close();
                    }
                    RunningSequentialChilds.Remove(sequentialChild);
                }
            }
        }
        /// <summary>
        /// Returns the cached instance while it is open. If it is missing or closed, a new
        /// LunaSequentialChild replaces it when canLoadFromStorage is true; otherwise the result is
        /// null.
        /// </summary>
        protected virtual ILunaSequentialChild LoadSequentialChild(ulong sequentialChild, bool canLoadFromStorage)
        {
            lock (this)
            {
                ILunaSequentialChild t;
                if (this.RunningSequentialChilds.TryGetValue(sequentialChild, out t))
                {
                    if (!t.Closed)
                        return t;
                }

                if (canLoadFromStorage)
                {
                    t = new LunaSequentialChild(ThisFS, sequentialChild, this.LunaElement, this);
                    RunningSequentialChilds[sequentialChild] = t;
                    return t;
                }
                return null;
            }
        }

        /// <summary>
        /// Loads the alternative root once and keeps it; with canCreate false the result stays null
        /// until some call has loaded it.
        /// </summary>
        protected virtual LunaNode GetAlternativeRoot(bool canCreate)
        {
            lock (this)
            {
                if ((alternativeRoot == null) && canCreate)
                {
                    alternativeRoot = (LunaNode)FS.LoadLunaNode(this.NodesManager.Node_Get_AlternativeRoot(LunaElement));
                }
                return alternativeRoot;
            }
        }

        public virtual ILunaNode GetAlternativeRoot()
        {
            return GetAlternativeRoot(true);
        }

        public virtual bool IsChildOf(ILunaNode node)
        {
            return IsChildOf(node.LunaElement);
        }
        /// <summary>
        /// The constructor loads the list but leaves compactId at 0, so the first access reloads
        /// unless FS.CompactId is also 0. For example, with FS.CompactId 5 the list is read again
        /// and 5 is stored, and the next reload happens only after CompactId changes.
        /// </summary>
        public virtual ulong[] ParentList
        {
            get
            {
                if ((parentList == null) || (compactId != FS.CompactId))
                {
                    compactId = FS.CompactId;
                    LoadParentList();
                }
                return parentList;
            }
        }
        private void LoadParentList()
        {
            lock (this)
            {
                parentList = this.NodesManager.Node_GetTree(LunaElement);
            }
        }

        /// <summary>
        /// A node never counts as a child of itself. Otherwise the id is looked up in the cached
        /// ancestor list under the file system's Sync lock.
        /// </summary>
        public virtual bool IsChildOf(ulong node)
        {
            if (FS == null) return false;
            lock (ThisFS.Sync)
                return (node != this.LunaElement) && this.NodesManager.Node_IsIntoList(node, ParentList);
        }
    }
}
