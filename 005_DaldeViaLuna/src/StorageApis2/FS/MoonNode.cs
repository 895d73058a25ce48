/*
 * Wraps one stored node of a MoonFS tree and forwards attribute, name, child and sequential-list
 * operations to NodesManager using that node's id. Every storage call reads the id through
 * LunaElement, which throws ObjectDisposedException once the node is finalized or the owning file
 * system no longer reports the id as running. Most members take the shared sync lock. Sequential
 * children are kept as live MoonSequentialChild instances in a per-node dictionary, so repeated
 * lookups return the same open object; they are closed when removed, cleared, or when this node
 * closes or is finalized. Sequential nodes and ordinary children are loaded through the file
 * system on each request.
 */
using System;
using System.Collections.Generic;
using DaldeVia.Luna.Commons;
using DaldeVia.Luna.Interfaces.DbObjects;
using DaldeVia.Luna.Interfaces.Streams;
using System.Runtime.CompilerServices;
using DaldeVia.Luna.FS;

namespace DaldeVia.Luna.StorageApis2.FS
{
    public class MoonNode : LunaStream, ILunaNode
    {
        /// <summary>
        /// Lock shared by nearly every member; the running-children dictionary and the lazily
        /// loaded alternative root depend on it staying consistent between threads.
        /// </summary>
        protected object sync = new object();

        public override DaldeVia.Luna.Commons.NodeChainCacheItem Cache
        {
            get { return cache; }
        }

        /// <summary>
        /// Raised only from the finalizer, before running sequential children are unloaded; its add
        /// and remove accessors synchronize on the instance, not on sync.
        /// </summary>
        event EventHandler _OnBeforeFinalize = null;

        protected DaldeVia.Luna.Commons.NodeChainCacheItem cache = null;
        /// <summary>
        /// Set as the last constructor step; until then LunaElement skips the IsRunningNode check,
        /// so calls made inside the constructor, such as LoadParentList and IsSequentialNode, do
        /// not depend on whether the file system already reports this id as running.
        /// </summary>
        private bool constructed = false;

        private MoonFS _OwnerFS = null;
        public virtual MoonFS OwnerFS
        {
            get { return _OwnerFS; }
            protected set { _OwnerFS = value; }
        }

        private UInt64 _IdNode = 0;
        public virtual UInt64 IdNode
        {
            get { return _IdNode; }
            protected set { _IdNode = value; }
        }

        private UInt64 _ParentLunaNode = 0;
        public virtual UInt64 ParentLunaNode
        {
            get { return _ParentLunaNode; }
            protected set { _ParentLunaNode = value; }
        }

        /// <summary>
        /// Set at the start of Close and of the finalizer, before the lock is taken; once true,
        /// LunaElement throws, so every later storage access on this instance fails.
        /// </summary>
        protected bool finalized = false;
        /// <summary>
        /// Set by Delete only after Close has run, and exposed through Deleted.
        /// </summary>
        protected bool deleted = false;
        /// <summary>
        /// Keyed by sequential-child id; holds the instances handed out by LoadSequentialChild so
        /// an open child is returned again instead of being rebuilt.
        /// </summary>
        private Dictionary<UInt64, ILunaSequentialChild> runningSequentialChilds = new Dictionary<ulong, ILunaSequentialChild>();

        /// <summary>
        /// Cache for GetAlternativeRoot, filled on first successful lookup; Delete removes this
        /// stored node as well as the current one and then clears the field.
        /// </summary>
        protected MoonNode alternativeRoot = null;
        /// <summary>
        /// Ancestor id list from Node_GetTree, loaded in the constructor and reloaded by ParentList
        /// when null; IsChildOf searches it.
        /// </summary>
        protected UInt64[] parentList = null;

        public MoonNode(MoonFS fs, UInt64 lunaNode, UInt64 parentNode)
        {
            if (fs == null) throw new ArgumentNullException("fs");
            // The id is validated by the file system before any field is set, so an invalid block
            // fails without a half-built instance.
            fs.Chain_CheckInvalidBlock(lunaNode);

            OwnerFS = fs;
            IdNode = lunaNode;

            ParentLunaNode = parentNode;
            // IsSequentialNode reads the stored node type through LunaElement, so IdNode must
            // already be assigned here; a sequential node given parent 0 is rejected.
            if (IsSequentialNode && ParentLunaNode == 0) throw new ArgumentNullException("parentNode");

            LoadParentList();

            cache = ((MoonFS)fs).Nodes.Cache_RetrieveCacheForNode(lunaNode);

            constructed = true;
        }

        public virtual byte this[Node_AttributeItem item]
        {
            get
            {
                lock (sync)
                {
                    return NodesManager.Node_Get_Attribute(LunaElement, item);
                }
            }
            set
            {
                lock (sync)
                {
                    NodesManager.Node_Set_Attribute(LunaElement, item, value);
                }
            }
        }

        /// <summary>
        /// Climbs ParentNode while the current parent is the alternative root of its own parent and
        /// returns the first ancestor that is not, or null when there is no parent. The equality
        /// test ends the walk if a node reports itself as its own parent. Example: if parent P is
        /// the alternative root of G, and G is not an alternative root, the result is G.
        /// </summary>
        public virtual ILunaNode GetFirstNonAlternativeParent()
        {
            lock (sync)
            {
                ILunaNode parent = ParentNode;
                ILunaNode parent_parent = null;
                while (parent != null && parent.IsAlternativeRoot)
                {
                    parent_parent = parent.ParentNode;
                    if (parent == parent_parent)
                        break;
                    parent = parent_parent;
                }

                return parent;
            }
        }

        public virtual bool IsAlternativeRoot
        {
            get
            {
                lock (sync)
                {
                    if (ParentNode != null)
                    {
                        // Uses GetAlternativeRoot(false), so the check never creates an
                        // alternative root; the comparison is by reference, so it is true only
                        // when the parent's loaded alternative root is this exact object.
                        ILunaNode pA = (ParentNode as MoonNode).GetAlternativeRoot(false);
                        return pA == this;
                    }
                    else return false;
                }
            }
        }

        public virtual ILunaNode ParentNode
        {
            get
            {
                lock (sync)
                {
                    // A parent id of 0 or of this node's own id marks a root with no parent;
                    // otherwise the parent is loaded through the file system on every call.
                    if (ParentLunaNode == LunaElement || ParentLunaNode == 0) return null;
                    return FS.LoadLunaNode(ParentLunaNode);
                }
            }
        }

        public virtual bool IsSequentialNode
        {
            get
            {
                lock (sync)
                {
                    return NodesManager.Node_Get_Type(LunaElement) == NodeType.SequentialNode;
                }
            }
        }

        public override ILunaFS FS
        {
            get { return OwnerFS; }
        }

        public override LunaStreamType StreamType
        {
            get { return LunaStreamType.Node; }
        }

        public override UInt64 LunaElement
        {
            get
            {
                // Guard for every storage call: a finalized node, or one the file system no longer
                // reports as running after construction, throws instead of returning a stale id.
                if (finalized) throw new ObjectDisposedException("MoonNode");
                if (constructed && !((MoonFS)FS).IsRunningNode(IdNode))
                    throw new ObjectDisposedException("MoonNode");

                return IdNode;
            }
        }

        public override byte CompressionMethod
        {
            get
            {
                lock (sync)
                {
                    return NodesManager.Node_Get_Attribute(LunaElement, Node_AttributeItem.Node_InformativeCompressionMethod);
                }
            }
            set
            {
                lock (sync)
                {
                    NodesManager.Node_Set_Attribute(LunaElement, Node_AttributeItem.Node_InformativeCompressionMethod, value);
                }
            }
        }

        public override void Close()
        {
            // Set before taking the lock, so any call that reads LunaElement, including one
            // waiting on the lock, fails from now on; running sequential children are then closed
            // before the base stream closes.
            finalized = true;
            lock (sync)
            {
                UnloadAllSequentialChilds();
                base.Close();
            }
        }

        public virtual void Delete()
        {
            UInt64 oldIdNode;
            lock (sync)
            {
                // The condition order matters: Closed reads LunaElement, which throws once
                // finalized is set, so the finalized test must short-circuit it.
                if (!Deleted && !finalized && !Closed)
                {
                    oldIdNode = LunaElement;
                    // Storage is only touched while the owner file system is open; in either case
                    // the instance is closed and its ids reset.
                    if (OwnerFS != null && !OwnerFS.Closed)
                    {
                        if (alternativeRoot != null)
                        {
                            // The alternative root is deleted before this node itself.
                            OwnerFS.DeleteLunaNode(alternativeRoot.LunaElement);
                        }
                        OwnerFS.DeleteLunaNode(LunaElement);
                    }

                    Close();
                    deleted = true;
                    alternativeRoot = null;
                    // After these resets IdNode and ParentLunaNode are 0, and any further
                    // LunaElement read throws because Close set finalized.
                    ParentLunaNode = 0;
                    IdNode = 0;
                }
            }
        }

        public event EventHandler OnBeforeFinalize
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _OnBeforeFinalize += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _OnBeforeFinalize -= value; }
        }

        public virtual bool Finalized
        {
            get { return finalized; }
        }

        ~MoonNode()
        {
            // Unlike Close, the finalizer raises OnBeforeFinalize and unloads running children but
            // does not call base.Close.
            finalized = true;
            lock (sync)
            {
                if (_OnBeforeFinalize != null) _OnBeforeFinalize(this, EventArgs.Empty);
                UnloadAllSequentialChilds();
            }
        }

        public override string ToString()
        {
            // A finalized node is formatted without reading Closed, since Closed goes through
            // LunaElement and would throw.
            if (Finalized) return string.Format("MoonNode Finalized, Id:{0}", IdNode);
            else return string.Format("MoonNode Finalized:{0}, Closed:{1}, Id:{2}, Deleted:{3}", Finalized, Closed, IdNode, Deleted);
        }

        public override bool Closed
        {
            // True when the id is 0; once the node is finalized, reading it throws
            // ObjectDisposedException through LunaElement instead of returning a value.
            get { return LunaElement == 0; }
        }

        public virtual bool Deleted
        {
            get { return deleted; }
        }

        public virtual string Name
        {
            get
            {
                lock (sync)
                {
                    return NodesManager.Node_Get_Name(LunaElement);
                }
            }
            set
            {
                lock (sync)
                {
                    // Null and empty names are rejected before storage is touched.
                    if (value == null || value == "") throw new ArgumentNullException("value");
                    NodesManager.Node_Set_Name(LunaElement, value);
                }
            }
        }

        public virtual string FullName
        {
            get
            {
                lock (sync)
                {
                    return NodesManager.Node_Get_FullName(LunaElement);
                }
            }
        }

        public virtual void ClearChilds()
        {
            lock (sync)
            {
                // Only named children are collected; sequential nodes and sequential children are
                // left in place.
                NodeArrayItem[] vs = NodesManager.Node_EnumElements(LunaElement);
                UInt64[] nouv = new ulong[vs.Length];
                for (int i = 0; i < vs.Length; i++)
                {
                    nouv[i] = vs[i].ElementBlockId;
                }

                // All collected block ids are deleted through the owning file system in one call.
                OwnerFS.DeleteLunaNodeArray(nouv);
            }
        }

        public virtual int ChildCount
        {
            get
            {
                lock (sync)
                {
                    return (int)NodesManager.Node_ElementsCount(LunaElement);
                }
            }
        }

        public virtual string[] ChildNames
        {
            get
            {
                NodeArrayItem[] vs = null;
                lock (sync)
                {
                    // Only the storage enumeration runs under the lock; copying the names out
                    // happens after it is released.
                    vs = NodesManager.Node_EnumElements(LunaElement);
                }

                string[] nouv = new string[vs.Length];
                for (int i = 0; i < vs.Length; i++)
                {
                    nouv[i] = vs[i].ElementName;
                }

                return nouv;
            }
        }

        public virtual bool ChildExists(string ChildPath)
        {
            ILunaNode temp;
            return TryGetChild(ChildPath, false, out temp);
        }

        public virtual ILunaNode Child(string ChildPath, bool CanCreate)
        {
            ILunaNode temp;
            if (!TryGetChild(ChildPath, CanCreate, out temp)) throw new KeyNotFoundException(ChildPath);
            return temp;
        }

        public virtual bool TryGetChild(string ChildPath, bool CanCreate, out ILunaNode Node)
        {
            UInt64 idnodeOut = 0;
            ILunaNode temp;
            lock (sync)
            {
                // The path is resolved relative to this node; CanCreate is passed through, so
                // ChildExists never creates, while Child(path, true) throws KeyNotFoundException
                // only if the lookup still fails.
                if (((MoonFS)OwnerFS).LocateAndLoadNodePath(LunaElement, ChildPath, CanCreate, out idnodeOut, out temp))
                {
                    Node = temp;
                    return true;
                }
                else
                {
                    Node = null;
                    return false;
                }
            }
        }

        public virtual ILunaNode[] Childs
        {
            get
            {
                lock (sync)
                {

                    var names = ChildNames;
                    var vs = new ILunaNode[names.Length];
                    for (int i = 0; i < vs.Length; i++)
                    {
                        // Each name is resolved again through Child with CanCreate false, so every
                        // entry is a separate path lookup and a name that cannot be found raises
                        // KeyNotFoundException.
                        vs[i] = Child(names[i], false);
                    }
                    return vs;
                }
            }
        }

        public virtual void SequentialNodes_Clear()
        {
            lock (sync)
            {
                UInt64[] tm = NodesManager.Node_SequentialNodes_GetAll(LunaElement, 0);
                // Sequential nodes are removed by deleting them as nodes through the file system,
                // whereas SequentialChilds_Clear clears its list inside NodesManager.
                OwnerFS.DeleteLunaNodeArray(tm);
            }
        }

        public virtual ILunaNode SequentialNodes_Get(int index)
        {
            lock (sync)
            {
                // Only the lower bound is checked here; the index is converted to uint for the
                // storage call.
                if (index < 0) throw new ArgumentOutOfRangeException("index < 0");
                return FS.LoadLunaNode(NodesManager.Node_SequentialNodes_Get(LunaElement, Convert.ToUInt32(index)));
            }
        }

        public virtual ILunaNode[] SequentialNodes
        {
            get
            {
                lock (sync)
                {
                    UInt64[] ret = NodesManager.Node_SequentialNodes_GetAll(LunaElement, 0);
                    var vs = new ILunaNode[ret.Length];
                    for (int i = 0; i < vs.Length; i++)
                    {
                        vs[i] = FS.LoadLunaNode(ret[i]);
                    }
                    return vs;
                }
            }
        }

        public virtual int SequentialNodes_Count
        {
            get
            {
                lock (sync)
                {
                    return (int)NodesManager.Node_SequentialNodes_GetCount(LunaElement);
                }
            }
        }

        public virtual ILunaNode SequentialNodes_Insert(int index)
        {
            lock (sync)
            {
                // A negative int cast to uint would wrap to a huge value, for example -1 becoming
                // 4294967295, so it is rejected before the cast.
                if (index < 0) throw new ArgumentOutOfRangeException("index < 0");

                UInt64 idNew = NodesManager.Node_SequentialNodes_InsertNew(LunaElement, (uint)index);
                return FS.LoadLunaNode(idNew);
            }
        }

        public virtual ILunaNode SequentialNodes_Add()
        {
            lock (sync)
            {
                UInt64 idNew = NodesManager.Node_SequentialNodes_AddNew(LunaElement);
                return FS.LoadLunaNode(idNew);
            }
        }

        public virtual void SequentialNodes_RemoveAt(int index)
        {
            lock (sync)
            {
                if (index < 0) throw new ArgumentOutOfRangeException("index < 0");

                // The id at the index is looked up and that node is deleted through the file
                // system.
                UInt64 remb = NodesManager.Node_SequentialNodes_Get(LunaElement, Convert.ToUInt32(index));
                FS.DeleteLunaNode(remb);
            }
        }

        public virtual bool SequentialNodes_Remove(ILunaNode sequentialNode)
        {
            lock (sync)
            {
                if (sequentialNode == null) return false;
                // Only a node whose stored parent id equals this node's id and whose type is
                // sequential qualifies; anything else returns false without touching storage.
                if ((sequentialNode as MoonNode).ParentLunaNode != LunaElement) return false;
                if (!sequentialNode.IsSequentialNode) return false;

                int ix = SequentialNodes_IndexOf(sequentialNode);
                if (ix >= 0)
                {
                    SequentialNodes_RemoveAt(ix);
                    return true;
                }
                return false;
            }
        }

        public virtual int SequentialNodes_IndexOf(ILunaNode sequentialNode)
        {
            lock (sync)
            {
                if (sequentialNode == null) return -1;
                uint ix = NodesManager.Node_SequentialNodes_IndexOf(LunaElement, sequentialNode.LunaElement);
                // uint.MaxValue is the not-found result from storage and maps to -1.
                if (ix == uint.MaxValue) return -1;
                return (int)ix;
            }
        }

        /// <summary>
        /// Running children are closed and dropped from the cache before storage is cleared, so no
        /// open handle points at freed blocks. The storage call used is Node_SequentialChilds_Clear.
        /// </summary>
        public virtual void SequentialChilds_Clear()
        {
            lock (sync)
            {
                //Desconectar todos los chain entities
                ILunaSequentialChild[] vdat = SequentialChilds;
                for (int i = 0; i < vdat.Length; i++)
                {
                    UnloadSequentialChild(vdat[i].LunaElement);
                }

                NodesManager.Node_SequentialChilds_Clear(LunaElement);
            }
        }

        public virtual ILunaSequentialChild SequentialChilds_Get(int index)
        {
            lock (sync)
            {
                if (index < 0) throw new ArgumentOutOfRangeException("index < 0");
                return LoadSequentialChild(NodesManager.Node_SequentialChilds_Get(LunaElement, Convert.ToUInt32(index)));
            }
        }

        public virtual ILunaSequentialChild[] SequentialChilds
        {
            get
            {
                lock (sync)
                {
                    UInt64[] ret = NodesManager.Node_SequentialChilds_GetAll(LunaElement, 0);
                    var vs = new ILunaSequentialChild[ret.Length];
                    for (int i = 0; i < vs.Length; i++)
                    {
                        vs[i] = LoadSequentialChild(ret[i]);
                    }
                    return vs;
                }
            }
        }

        public virtual int SequentialChilds_Count
        {
            get
            {
                lock (sync)
                {
                    return (int)NodesManager.Node_SequentialChilds_Count(LunaElement);
                }
            }
        }

        public virtual ILunaSequentialChild SequentialChilds_Insert(int index)
        {
            lock (sync)
            {
                if (index < 0) throw new ArgumentOutOfRangeException("index < 0");

                UInt64 idNew = NodesManager.Node_SequentialChilds_InsertNew(LunaElement, (uint)index);
                return LoadSequentialChild(idNew);
            }
        }

        public virtual ILunaSequentialChild SequentialChilds_Add()
        {
            lock (sync)
            {
                UInt64 idNew = NodesManager.Node_SequentialChilds_AddNew(LunaElement);
                return LoadSequentialChild(idNew);
            }
        }

        public virtual void SequentialChilds_RemoveAt(int index)
        {
            // This method locks the instance itself rather than sync.
            lock (this)
            {
                if (index < 0) throw new ArgumentOutOfRangeException("index < 0");

                UInt64 oldSeq = NodesManager.Node_SequentialChilds_Get(LunaElement, Convert.ToUInt32(index));
                // The running instance is closed and dropped before the storage entry is removed,
                // so no open child outlives its entry.
                UnloadSequentialChild(oldSeq);

                NodesManager.Node_SequentialChilds_RemoveAt(LunaElement, (uint)index);
            }
        }

        public virtual int SequentialChilds_IndexOf(ILunaSequentialChild sequentialNode)
        {
            lock (sync)
            {
                if (sequentialNode == null) return -1;
                uint ix = NodesManager.Node_SequentialChilds_IndexOf(LunaElement, sequentialNode.LunaElement);
                if (ix == uint.MaxValue) return -1;
                return (int)ix;
            }
        }

        public virtual bool SequentialChilds_Remove(ILunaSequentialChild sequentialNode)
        {
            lock (sync)
            {
                // Only an instance tracked in this node's running dictionary can be removed; one
                // from another node returns false.
                if (!RunningSequentialChilds.ContainsValue(sequentialNode))
                    return false;

                int ix = SequentialChilds_IndexOf(sequentialNode);
                if (ix >= 0)
                {
                    SequentialChilds_RemoveAt(ix);
                    return true;
                }
                return false;
            }
        }

        protected virtual Dictionary<ulong, ILunaSequentialChild> RunningSequentialChilds
        {
            get { return runningSequentialChilds; }
        }

        protected virtual ILunaSequentialChild LoadSequentialChild(UInt64 sequentialChild)
        {
            return LoadSequentialChild(sequentialChild, true);
        }

        public virtual void UnloadAllSequentialChilds()
        {
            lock (sync)
            {
                // Values are copied to a list first so the dictionary is not enumerated while
                // children are being closed; each entry is cast to MoonSequentialChild.
                List<MoonSequentialChild> failures = new List<MoonSequentialChild>();
                foreach (var item in RunningSequentialChilds.Values)
                {
                    var rse = (MoonSequentialChild)item;
                    failures.Add(rse);
                }
                foreach (var item in failures)
                {
                    var rsem = item;
                    if (rsem != null && !rsem.Closed)
                    {
                        rsem.Close();
                    }
                }
                // Emptied after closing, so later loads build fresh instances.
                RunningSequentialChilds.Clear();
            }
        }

        protected virtual void UnloadSequentialChild(UInt64 sequentialChild)
        {
            lock (sync)
            {
                // Called with canLoadFromStorage false, so an id with no open tracked instance is
                // ignored rather than loaded just to be closed.
                var seq = LoadSequentialChild(sequentialChild, false);
                if (seq != null)
                {
                    if (!seq.Closed)
                    {
                        seq.Close();
                    }
                    RunningSequentialChilds.Remove(sequentialChild);
                }
            }
        }

        /// <summary>
        /// Returns the tracked instance while it is open; otherwise, when allowed, builds a
        /// MoonSequentialChild with this node as parent and overwrites the dictionary entry, else
        /// returns null. Example: after child 42 is closed, a load of 42 with true builds a new
        /// instance and replaces entry 42.
        /// </summary>
        protected virtual ILunaSequentialChild LoadSequentialChild(UInt64 sequentialChild, bool canLoadFromStorage)
        {
            lock (sync)
            {
                ILunaSequentialChild ret;
                if (RunningSequentialChilds.TryGetValue(sequentialChild, out ret))
                {
                    if (!ret.Closed) return ret;
                }

                if (canLoadFromStorage)
                {
                    ret = new MoonSequentialChild(OwnerFS, sequentialChild, LunaElement, this);
                    RunningSequentialChilds[sequentialChild] = ret;
                    return ret;
                }

                ret = null;
                return null;
            }
        }

        protected virtual MoonNode GetAlternativeRoot(bool canCreate)
        {
            lock (sync)
            {
                if (alternativeRoot == null)
                {
                    UInt64 ret = NodesManager.Node_Get_AlternativeRoot(LunaElement, canCreate);
                    // A returned id of 0 yields null and nothing is cached, so later calls query
                    // storage again.
                    if (ret == 0) return null;

                    alternativeRoot = (MoonNode)FS.LoadLunaNode(ret);
                }

                return alternativeRoot;
            }
        }

        public virtual ILunaNode GetAlternativeRoot()
        {
            // The public overload always permits creation.
            return GetAlternativeRoot(true);
        }

        public virtual bool IsChildOf(ILunaNode node)
        {
            return IsChildOf(node.LunaElement);
        }

        public virtual UInt64[] ParentList
        {
            get
            {
                // Lazy reload runs outside the lock; LoadParentList takes sync itself.
                if (parentList == null)
                {
                    LoadParentList();
                }

                return parentList;
            }
        }

        private void LoadParentList()
        {
            lock (sync)
            {
                parentList = NodesManager.Node_GetTree(LunaElement);
            }
        }

        public virtual bool IsChildOf(UInt64 node)
        {
            if (FS == null) return false;
            // A node is never a child of itself; otherwise the id must appear in the ancestor list
            // from Node_GetTree, and without a file system the result is false.
            return node != LunaElement && NodesManager.Node_IsIntoList(node, ParentList);
        }
    }
}
