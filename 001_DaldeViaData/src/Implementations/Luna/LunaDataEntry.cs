/*
 * Wraps one storage node as a database entry that holds child entries, properties, named fields, a
 * value field, sequential children and named attribute collections. Properties, fields, attributes
 * and the value field each live under their own child node of the node's alternative root.
 * Hard-link metadata is kept in the node's first sequential stream: a flag, a target path, and the
 * list of entries that link here. It is reloaded and rewritten through MetadataInfosProvider. When
 * the entry is a valid hard link whose redirection is enabled, many public members forward to the
 * target entry. Wrappers for fields, sequential children and attribute collections are cached per
 * node, and most members lock this_lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using DaldeVia.Data.Implementations.Luna.Streams;
using DaldeVia.Data.Segments;
using DaldeVia.Luna;
using DaldeVia.Luna.FS;
using DaldeVia.Luna.Helpers;
using DaldeVia.Luna.Interfaces.DbObjects;
using DaldeVia.Luna.Interfaces.Streams;
using DaldeVia.Luna.StorageApis;

namespace DaldeVia.Data.Implementations.Luna
{
	/// <summary>
	/// An instance is tied to one ILunaNode. A null Node marks the entry as deleted or disposed,
	/// and members that read the node's structure then fail. Rename and delete notifications travel
	/// in both directions between a link and its target. Each side keeps the other's full path, so
	/// both lists stay in sync.
	/// </summary>
	public class LunaDataEntry : MarshalByRefObject, IDSObject, IDisposable, IDataEntry, IEquatable<IDataEntry>, ILockable, IParentComitable, INamableObject, IDatabaseDeletable, IDataEntryLinker, IDatabaseElement
	{
	    /// <summary>
	    /// Deleted and every direct storage access go through this property. An override that
	    /// returns a different node changes where all reads and writes land. The private field it
	    /// returns is nulled by Dispose and by Delete.
	    /// </summary>
	    protected virtual ILunaNode Node
	    {
	        get { return node; }
	    }

	    /// <summary>
	    /// This one lock guards the caches, the metadata and the link state. It is also taken by
	    /// the nested field-delete handler through Parent.this_lock, so cache removals triggered by
	    /// a field deletion cannot interleave with Field lookups.
	    /// </summary>
	    protected object this_lock = new object();
        bool finalized = false;
        public event EventHandler OnBeforeFinalize;
	    /// <summary>
	    /// The finalized flag is set under the lock before the event is raised, so OnBeforeFinalize
	    /// fires at most once per instance. This holds even though Dispose reaches this method from
	    /// both the explicit Dispose and the finalizer. Once the flag is set, Parent refuses to
	    /// work.
	    /// </summary>
	    protected virtual void InvokeFinalizeInvoke()
        {
            lock (this_lock)
            {
                if (!finalized)
                {
                    finalized = true;
                    if (OnBeforeFinalize != null)
                    {
                        OnBeforeFinalize(this,EventArgs.Empty);
                    }
                }
            }
        }

		ILunaNode node;
        /// <summary>
        /// The fields are assigned before the null checks, and ReloadMetadataInfos must run after
        /// node is set because it reads Node's sequential streams. Each Child call passes true, so
        /// building an entry on a fresh node creates the four container nodes and the metadata
        /// stream in storage. The value field is built with a final argument of false, while fields
        /// made by Field pass true.
        /// </summary>
        public LunaDataEntry(LunaDatabase database, ILunaNode node, bool isProperty)
        {
            this.isProperty = isProperty;
            this.node = node;
            this.luna_database = database;
            ArgumentsHelper.CheckNullArg(node, "node");
            ArgumentsHelper.CheckNullArg(database, "database");
            ReloadMetadataInfos();
            alternativeNode = Node.GetAlternativeRoot();
            propertiesNode = alternativeNode.Child("P", true);
            fieldsNode = alternativeNode.Child("F", true);
            attributesNode = alternativeNode.Child("A", true);
            valueField = new LunaDataField(database, alternativeNode.Child("X", true), this, false);

        }
        /// <summary>
        /// The finalizer goes through Dispose(false), which still raises OnBeforeFinalize if
        /// Dispose has not run yet.
        /// </summary>
        ~LunaDataEntry()
        {
            Dispose(false);
        }
        public virtual LunaDatabase LunaDatabase
        {
            get
            {
                return luna_database;
            }
        }
        LunaDatabase luna_database;
        ILunaNode alternativeNode;
        ILunaNode propertiesNode;
        ILunaNode fieldsNode;
        ILunaNode attributesNode;
        protected virtual ILunaNode AlternativeNode
        {
            get
            {
                return alternativeNode;
            }
        }
        protected virtual ILunaNode PropertiesNode
        {
            get
            {
                return propertiesNode;
            }
        }
        protected virtual ILunaNode FieldsNode
        {
            get
            {
                return fieldsNode;
            }
        }
        protected virtual ILunaNode AttributesNode
        {
            get
            {
                return attributesNode;
            }
        }
        IDataField valueField;

	    /// <summary>
	    /// For a redirecting link, this returns the target's value field. Otherwise it returns the
	    /// wrapper built in the constructor, which Dispose sets to null.
	    /// </summary>
	    public virtual IDataField ValueField
	    {
	        get
	        {
	            lock (this_lock)
	            {
	                if (IsAccessingHardLink) return HardLinkTargetEntry.ValueField;
	                return valueField;
	            }
	        }
	    }
	    /// <summary>
	    /// The value field is the only field this refuses to delete. The check compares references
	    /// against ValueField, so another wrapper on the same node would not match.
	    /// </summary>
	    public virtual bool CanDeleteField(IDataField field)
	    {
            lock (this_lock)
            {
                if (IsAccessingHardLink) return HardLinkTargetEntry.CanDeleteField(field);
                return field != ValueField;
            }
	    }
        bool isProperty = false;
        /// <summary>
        /// This is computed from storage on every call and is not redirected through a hard link. A
        /// property's node sits inside the properties container, so the search starts one level up
        /// from Node. A nameless parent is rejected with InvalidDataException. A result equal to
        /// Node itself, or no result, yields null. Each call loads a fresh entry through
        /// LoadDataEntry.
        /// </summary>
        public virtual IDataEntry Parent
        {
            get
            {
                lock (this_lock)
                {
                    // Dispose sets finalized and nulls fieldsNode, so either one means this
                    // wrapper can no longer resolve its parent.
                    if (finalized || fieldsNode == null) throw new ObjectDisposedException("LunaDataEntry");
                    var cNode = Node;
                    if (IsProperty) cNode = Node.ParentNode;
                    ILunaNode p = cNode.GetFirstNonAlternativeParent();
                    if (p != null && p.Name == "") throw new InvalidDataException("Parent invalide");
                    if(p!=null && p!=Node)
                        return LunaDatabase.LoadDataEntry(p);
                    return null;
                }
            }
        }

        public virtual int ChildCount
        {
            get
            {
                lock (this_lock)
                {
                    if (IsAccessingHardLink) return HardLinkTargetEntry.ChildCount;
                    return Node.ChildCount;
                }
            }
        }

        public virtual string[] ChildNames
        {
            get
            {
                lock (this_lock)
                {
                    if (IsAccessingHardLink) return HardLinkTargetEntry.ChildNames;
                    return Node.ChildNames;
                }
            }
        }

        /// <summary>
        /// With a redirecting link, each child is fetched by name from the target with canCreate
        /// false. A name that disappears between reading ChildNames and calling Child therefore
        /// throws KeyNotFoundException. Local children are loaded straight from their nodes as
        /// non-property entries.
        /// </summary>
        public virtual IDataEntry[] Childs
        {
            get
            {
                lock (this_lock)
                {
                    if (IsAccessingHardLink)
                    {
                        String[] link_res = HardLinkTargetEntry.ChildNames;
                        IDataEntry[] res = new IDataEntry[link_res.Length];
                        for (int i = 0; i < link_res.Length; i++)
                            res[i] = HardLinkTargetEntry.Child(link_res[i], false);
                        return res;
                    }
                    ILunaNode[] src = Node.Childs;
                    IDataEntry[] rt = new IDataEntry[src.Length];
                    for (int i = 0; i < src.Length; i++)
                        rt[i] = LunaDatabase.LoadDataEntry(src[i]);
                    return rt;
                }
            }
        }

        public virtual int PropertyCount
        {
            get
            {
                lock (this_lock)
                {
                    if (IsAccessingHardLink) return HardLinkTargetEntry.PropertyCount;
                    return propertiesNode.ChildCount;
                }
            }
        }

        public virtual string[] PropertyNames
        {
            get
            {
                lock (this_lock)
                {
                    if (IsAccessingHardLink) return HardLinkTargetEntry.PropertyNames;
                    return propertiesNode.ChildNames;
                }
            }
        }

        /// <summary>
        /// This works the same way as Childs, but reads the properties container and passes true to
        /// LoadDataEntry so each result knows it is a property. That flag affects how FullName
        /// joins the name.
        /// </summary>
        public virtual IDataEntry[] Properties
        {
            get
            {
                lock (this_lock)
                {
                    if (IsAccessingHardLink)
                    {
                        String[] link_res = HardLinkTargetEntry.PropertyNames;
                        IDataEntry[] res = new IDataEntry[link_res.Length];
                        for (int i = 0; i < link_res.Length; i++)
                            res[i] = HardLinkTargetEntry.Property(link_res[i], false);
                        return res;
                    }
                    ILunaNode[] src = propertiesNode.Childs;
                    IDataEntry[] rt = new IDataEntry[src.Length];
                    for (int i = 0; i < src.Length; i++)
                        rt[i] = LunaDatabase.LoadDataEntry(src[i], true);
                    return rt;
                }
            }
        }

        public virtual int FieldCount
        {
            get
            {
                lock (this_lock)
                {
                    if (IsAccessingHardLink) return HardLinkTargetEntry.FieldCount;
                    return fieldsNode.ChildCount;
                }
            }
        }

        public virtual string[] FieldNames
        {
            get
            {
                lock (this_lock)
                {
                    if (IsAccessingHardLink) return HardLinkTargetEntry.FieldNames;
                    return fieldsNode.ChildNames;
                }
            }
        }

        /// <summary>
        /// This counts the node's SequentialNodes. The metadata lives in the separate
        /// SequentialChilds streams, so stream 0 never shows up here.
        /// </summary>
        public virtual int SequentialChildsCount
        {
            get
            {
                lock (this_lock)
                {
                    if (IsAccessingHardLink) return HardLinkTargetEntry.SequentialChildsCount;
                    return Node.SequentialNodes_Count;
                }
            }
        }

        public virtual bool ReadOnly
        {
            get { return LunaDatabase.ReadOnly; }
        }
        /// <summary>
        /// The lookup runs with canCreate false, so testing for a child never creates nodes.
        /// ChildName is parsed as a path, so a nested path is checked all the way down.
        /// </summary>
        public virtual bool ChildExists(string ChildName)
        {
            if (IsAccessingHardLink) return HardLinkTargetEntry.ChildExists(ChildName);
            IDataEntry o = null;
            return TryGetChild(ChildName, out o);
        }

        /// <summary>
        /// A missing child is created whenever the database is writable. On a writable database
        /// this overload only throws when the path cannot be resolved for another reason.
        /// </summary>
        public virtual IDataEntry Child(string ChildName)
        {
            if (IsAccessingHardLink) return HardLinkTargetEntry.Child(ChildName);
            return Child(ChildName, !ReadOnly);
        }
        protected virtual void CheckDeleted()
        {
            
            if(Deleted) throw new ObjectDisposedException("DataEntry");
        }
        /// <summary>
        /// This throws KeyNotFoundException as soon as any item of the path can neither be found
        /// nor created. The partially created nodes from earlier items are left in place.
        /// </summary>
        public virtual IDataEntry Child(string ChildName, bool canCreate)
        {
            if (IsAccessingHardLink) return HardLinkTargetEntry.Child(ChildName, canCreate);
            IDataEntry o = null;
            if (!TryGetChild(ChildName, canCreate, out o))
                throw new KeyNotFoundException(ChildName);
            return o;
        }

        public virtual bool TryGetChild(string ChildName, out IDataEntry tKey)
        {
            if (IsAccessingHardLink) return HardLinkTargetEntry.TryGetChild(ChildName, out tKey);
            return TryGetChild(ChildName, false, out tKey);
        }

        protected virtual bool TryGetChild(string ChildName, bool canCreate, out IDataEntry tKey)
        {
            return TryGetElement(ChildName, canCreate, out tKey);
        }
        /// <summary>
        /// The path is split into items, and the walk starts at this entry. Each item is resolved
        /// on the entry returned by the previous step, as a property or as a child depending on the
        /// item. For a path of two child items followed by one property item, this calls
        /// SafeDirectGetChild twice and then SafeDirectGetProperty once. The whole walk runs under
        /// this entry's lock.
        /// </summary>
        protected virtual bool TryGetElement(string ChildName, bool canCreate, out IDataEntry tKey)
        {
            
            ArgumentsHelper.CheckNullString(ChildName, "ChildName");
            DSPathParser.DSPathItem[] s = null;
            IDataEntry actual = null;
            lock (this_lock)
            {
                CheckDeleted();
                s = DSPathParser.ParsePath(ChildName);
                // A path that parses to no items resolves to the entry itself and counts as found.
                if (s.Length < 1)
                {
                    tKey = this;
                    return true;
                }
                actual = this;
                for (int i = 0; i < s.Length; i++)
                {
                    if (s[i].IsProperty)
                        actual = SafeDirectGetProperty(actual, s[i].Name, canCreate);
                    else
                        actual = SafeDirectGetChild(actual, s[i].Name, canCreate);
                    // The first missing item ends the walk. actual is then null, so the method
                    // returns false with tKey null.
                    if (actual == null) break;
                }
            }
            tKey = actual;
            return actual != null;
        }
        /// <summary>
        /// When the step entry is a local, non-redirecting LunaDataEntry, the lookup goes straight
        /// to its node and returns null when the child is missing. Any other entry, including one
        /// that redirects through a link, goes through its public Child overload, which throws
        /// KeyNotFoundException instead of returning null. Only this entry's lock is taken, not the
        /// lock of actual.
        /// </summary>
        protected virtual IDataEntry SafeDirectGetChild(IDataEntry actual, string item, bool canCreate)
        {
            lock (this_lock)
            {
                if (actual is LunaDataEntry && !actual.IsAccessingHardLink)
                {
                    LunaDataEntry h = actual as LunaDataEntry;
                    ILunaNode node;
                    if (h.Node.TryGetChild(item, canCreate, out node))
                    {
                        return h.LunaDatabase.LoadDataEntry(node);
                    }
                    else return null;
                }
                else
                    return actual.Child(item, canCreate);
            }
        }
        /// <summary>
        /// The properties container is fetched from the step entry's node on each call with
        /// creation enabled. Looking up a property therefore creates an empty container if one is
        /// absent, even when canCreate is false. Found nodes are loaded with the property flag set.
        /// </summary>
        protected virtual IDataEntry SafeDirectGetProperty(IDataEntry actual, string item, bool canCreate)
        {
            lock (this_lock)
            {
                if (actual is LunaDataEntry && !actual.IsAccessingHardLink)
                {
                    LunaDataEntry h = actual as LunaDataEntry;
                    ILunaNode node;
                    if (h.Node.GetAlternativeRoot().Child("P", true).TryGetChild(item, canCreate, out node))
                    {
                        return h.LunaDatabase.LoadDataEntry(node, true);
                    }
                    else return null;
                }
                else
                    return actual.Property(item, canCreate);
            }
        }
        /// <summary>
        /// This maps each sequential node to its live wrapper so that repeated SequentialChild
        /// calls return the same object. It is created lazily under the lock, and Dispose and
        /// ClearSequentialChilds empty it.
        /// </summary>
        protected Dictionary<ILunaNode, LunaDataSequentialChild> runningSequentialChilds = null;
        protected virtual Dictionary<ILunaNode, LunaDataSequentialChild> RunningSequentialChilds
        {
            get
            {
                lock (this_lock)
                {
                    if (runningSequentialChilds == null) runningSequentialChilds = new Dictionary<ILunaNode, LunaDataSequentialChild>();
                    return runningSequentialChilds;
                }
            }
        }
        /// <summary>
        /// An index with no node, such as one past SequentialChildsCount, throws
        /// ArgumentOutOfRangeException. A cached wrapper that reports Deleted throws
        /// InvalidOperationException instead of being replaced. On the first access, a wrapper is
        /// created and cached.
        /// </summary>
        public virtual IDataSequentialChild SequentialChild(int index)
        {
            lock (this_lock)
            {
                if (IsAccessingHardLink) return HardLinkTargetEntry.SequentialChild(index);
                ILunaNode node = Node.SequentialNodes_Get(index);
                if (node == null) throw new ArgumentOutOfRangeException("~index");
                LunaDataSequentialChild res = null;
                if (RunningSequentialChilds.TryGetValue(node, out res))
                {
                    if (res.Deleted) throw new InvalidOperationException("L'élément a été supprimé");
                    return res;
                }
                else
                {
                    res = new LunaDataSequentialChild(node, this);
                    // The handler captures the node, so deleting the wrapper evicts exactly its
                    // own cache entry. It takes this_lock because deletion can be raised from
                    // outside any call on this entry.
                    res.OnBeforeDelete += delegate(object a, EventArgs b) {
                       lock (this_lock)
                       {
                           RunningSequentialChilds.Remove(node);
                       }
                    };
                    RunningSequentialChilds[node] = res;
                    return res;
                }
            }
        }

        /// <summary>
        /// This appends a new sequential node and caches its wrapper. No delete handler is attached
        /// here, so the cache entry stays until ClearSequentialChilds or Dispose empties the
        /// dictionary.
        /// </summary>
        public virtual IDataSequentialChild AddNewSequentialChild()
        {
            lock (this_lock)
            {
                if (IsAccessingHardLink)
                    return HardLinkTargetEntry.AddNewSequentialChild();
                ILunaNode node = Node.SequentialNodes_Add();
                LunaDataSequentialChild res = new LunaDataSequentialChild(node, this);
                RunningSequentialChilds[node] = res;
                return res;
            }
        }

        public virtual IDataSequentialChild InsertNewSequentialChild(int index)
        {
            lock (this_lock)
            {
                if (IsAccessingHardLink)
                    return HardLinkTargetEntry.InsertNewSequentialChild(index);
                ILunaNode node = Node.SequentialNodes_Insert(index);
                LunaDataSequentialChild res = new LunaDataSequentialChild(node, this);
                RunningSequentialChilds[node] = res;
                return res;
            }
        }

        /// <summary>
        /// Despite the name, this builds the whole list eagerly under the lock rather than yielding
        /// lazily. Each element comes from SequentialChild, so cached wrappers are reused and
        /// uncached ones get created and cached.
        /// </summary>
        public virtual IEnumerable<IDataSequentialChild> GetSequentialChildEnumerator()
        {
            lock (this_lock)
            {
                if (IsAccessingHardLink)
                    return HardLinkTargetEntry.GetSequentialChildEnumerator();
                List<IDataSequentialChild> res = new List<IDataSequentialChild>();
                for (int i = 0; i < SequentialChildsCount; i++)
                    res.Add(SequentialChild(i));
                return res;
            }
        }
        public virtual bool PropertyExists(string PropertyName)
        {
            lock (this_lock)
            {
                if (IsAccessingHardLink) return HardLinkTargetEntry.PropertyExists(PropertyName);
                IDataEntry o = null;
                return TryGetProperty(PropertyName, out o);
            }
        }

        public virtual IDataEntry Property(string PropertyName)
        {
            if (IsAccessingHardLink) return HardLinkTargetEntry.Property(PropertyName);
            return Property(PropertyName, !ReadOnly);
        }

        public virtual IDataEntry Property(string PropertyName, bool canCreate)
        {
            if (IsAccessingHardLink) return HardLinkTargetEntry.Property(PropertyName, canCreate);
            IDataEntry o = null;
            if (!TryGetProperty(PropertyName, canCreate, out o))
                throw new KeyNotFoundException(PropertyName);
            return o;
        }

        public virtual bool TryGetProperty(string PropertyName, out IDataEntry tProp)
        {
            if (IsAccessingHardLink) return HardLinkTargetEntry.TryGetProperty(PropertyName, out tProp);
            return TryGetProperty(PropertyName, false, out tProp);
        }

        /// <summary>
        /// The property separator is prefixed so that the path parser produces a property item. For
        /// example, "x" becomes the separator followed by "x", which parses to one property item
        /// and ends in a single SafeDirectGetProperty call on this entry.
        /// </summary>
        protected virtual bool TryGetProperty(string PropertyName, bool canCreate, out IDataEntry tProp)
        {

            return TryGetElement(DSPathParser.DatabasePropertyNameSeparator + PropertyName, canCreate, out tProp);
        }
        /// <summary>
        /// Like Child and Property, the single-argument indexer creates a missing field whenever
        /// the database is writable.
        /// </summary>
        public virtual IDataField this[string FieldName]
        {
            get
            {
                if (IsAccessingHardLink)
                    return HardLinkTargetEntry[FieldName];
                return this[FieldName, !ReadOnly];
            }
        }

        public virtual IDataField this[string FieldName, bool canCreate]
        {
            get
            {
                if (IsAccessingHardLink)
                    return HardLinkTargetEntry[FieldName, canCreate];
                return Field(FieldName, canCreate);
            }
        }
        
        /// <summary>
        /// The fields container is queried directly, so this never creates a field node.
        /// </summary>
        public virtual bool FieldExists(string FieldName)
        {
            lock (this_lock)
            {
                if (IsAccessingHardLink)
                    return HardLinkTargetEntry.FieldExists(FieldName);
                return FieldsNode.ChildExists(FieldName);
            }
        }
        public virtual IDataField Field(string FieldName)
        {
            if (IsAccessingHardLink)
                return HardLinkTargetEntry.Field(FieldName);
            return Field(FieldName, !ReadOnly);
        }
        /// <summary>
        /// This maps each field node to its live wrapper. Entries are removed by
        /// inner_FieldBeforeDelete when a field is deleted, by Field when it meets a deleted
        /// wrapper, and by Dispose.
        /// </summary>
        Dictionary<ILunaNode, LunaDataField> runningFields = new Dictionary<ILunaNode, LunaDataField>();

        protected virtual Dictionary<ILunaNode, LunaDataField> RunningFields
        {
            get { return runningFields; }
        }

        /// <summary>
        /// Two locks are taken, this entry's lock first and then the database lock. A cached
        /// wrapper that is not deleted is returned as is. A deleted one is evicted, then the call
        /// either throws KeyNotFoundException when creation is off, or builds a new wrapper on the
        /// same node. Each new wrapper is cached and subscribed to a handler that evicts it on
        /// deletion.
        /// </summary>
        public virtual IDataField Field(string FieldName, bool canCreate)
        {
            lock (this_lock)
            {
                lock (this.LunaDatabase.ThisLock)
                {
                    if (IsAccessingHardLink)
                        return HardLinkTargetEntry.Field(FieldName, canCreate);
                    ILunaNode node = FieldsNode.Child(FieldName, canCreate);
                    LunaDataField res = null;
                    if (RunningFields.TryGetValue(node, out res))
                    {
                        if (res.Deleted)
                        {
                            RunningFields.Remove(node);
                            if (!canCreate) throw new KeyNotFoundException(FieldName);
                        }
                        else
                        {
                            return res;
                        }
                    }
                    res = new LunaDataField(this.LunaDatabase, node, this, true);
                    // A small handler object carries both this entry and the node. Its
                    // HandlerMethod can then remove the matching cache key when the field raises
                    // OnBeforeDelete.
                    inner_FieldBeforeDelete handler = new inner_FieldBeforeDelete() { Parent = this, Item = node };
                    res.OnBeforeDelete += new EventHandler(handler.HandlerMethod);
                    RunningFields[node] = res;
                    return res;
                }
            }
        }
        /// <summary>
        /// The lookup runs without creation, so a missing child is silently ignored. A found child
        /// runs its own Delete, which clears its whole subtree before its node is removed.
        /// </summary>
        public virtual void DeleteChild(string ChildName)
        {
            lock (this_lock)
            {
                if (IsAccessingHardLink) HardLinkTargetEntry.DeleteChild(ChildName);
                IDataEntry o = null;
                if (TryGetChild(ChildName, out o))
                    o.Delete();
            }
        }

        /// <summary>
        /// The key is passed on only in the redirect branch. The local path ignores it.
        /// </summary>
        public virtual void DeleteChild(object key, string ChildName)
        {
                if (IsAccessingHardLink) HardLinkTargetEntry.DeleteChild(key,ChildName);
                DeleteChild(ChildName);
        }

        /// <summary>
        /// A missing property is ignored. A found property is deleted through its own Delete, which
        /// also clears everything below it.
        /// </summary>
        public virtual void DeleteProperty(string PropertyName)
        {
            lock (this_lock)
            {
                if (IsAccessingHardLink) HardLinkTargetEntry.DeleteProperty(PropertyName);
                IDataEntry o = null;
                if (TryGetProperty(PropertyName, out o))
                    o.Delete();
            }
        }

        public virtual void DeleteProperty(object key, string PropertyName)
        {
            if (IsAccessingHardLink) HardLinkTargetEntry.DeleteProperty(key, PropertyName);
            DeleteProperty(PropertyName);
        }

        /// <summary>
        /// FieldExists is checked first, so the following Field call finds the existing node rather
        /// than creating one. Deleting the field then raises its OnBeforeDelete, which evicts it
        /// from RunningFields.
        /// </summary>
        public virtual void DeleteField(string FieldName)
        {
            lock (this_lock)
            {
                if (IsAccessingHardLink) HardLinkTargetEntry.DeleteField(FieldName);
                if (FieldExists(FieldName))
                    Field(FieldName).Delete();
            }
        }

        public virtual void DeleteField(object key, string FieldName)
        {
            if (IsAccessingHardLink) HardLinkTargetEntry.DeleteField(key, FieldName);
            DeleteField(FieldName);
        }

        /// <summary>
        /// The children are captured into an array before any is deleted, so removing nodes does
        /// not disturb the iteration.
        /// </summary>
        public virtual void ClearChilds()
        {
            if (IsAccessingHardLink)
            {
                HardLinkTargetEntry.ClearChilds();
                return;
            }
            lock (this_lock)
            {
                IDataEntry[] childNames = Childs;
                foreach (IDataEntry item in childNames)
                    item.Delete();
            }
        }
        public virtual void ClearChilds(object key)
        {
            if (IsAccessingHardLink) HardLinkTargetEntry.ClearChilds(key);
            else ClearChilds();
        }
        /// <summary>
        /// Only wrappers already cached are deleted one by one. SequentialNodes_Clear then removes
        /// every sequential node, including those never wrapped.
        /// </summary>
        public virtual void ClearSequentialChilds()
        {
            lock (this_lock)
            {
                if (IsAccessingHardLink)
                {
                    HardLinkTargetEntry.ClearSequentialChilds();
                    return;
                }
                // The values are copied to an array first because item.Delete can raise the
                // handler registered in SequentialChild. That handler removes entries from the
                // same dictionary while it is being walked.
                LunaDataSequentialChild[] names = new LunaDataSequentialChild[RunningSequentialChilds.Count];
                RunningSequentialChilds.Values.CopyTo(names, 0);
                foreach (LunaDataSequentialChild item in names)
                {
                    item.Delete();
                }
                RunningSequentialChilds.Clear();
                Node.SequentialNodes_Clear();
            }
        }
        public virtual void ClearSequentialChilds(object key)
        {
            if (IsAccessingHardLink) HardLinkTargetEntry.ClearSequentialChilds(key);
            else ClearSequentialChilds();
        }
        /// <summary>
        /// The names are captured before deleting. Each field is fetched through the indexer and
        /// deleted, which also evicts its cache entry through the field's delete handler.
        /// </summary>
        public virtual void ClearFields()
        {
            if (IsAccessingHardLink)
            {
                HardLinkTargetEntry.ClearFields();
                return;
            }
            lock (this_lock)
            {
                string[] fieldNames = FieldNames;
                foreach (string item in fieldNames)
                    this[item].Delete();
            }
        }
        public virtual void ClearFields(object key)
        {
            if (IsAccessingHardLink) HardLinkTargetEntry.ClearFields(key);
            else ClearFields();
        }
        public virtual void ClearProperties()
        {
            if (IsAccessingHardLink)
            {
                HardLinkTargetEntry.ClearProperties();
                return;
            }
            lock (this_lock)
            {
                IDataEntry[] propertyNames = Properties;
                foreach (IDataEntry item in propertyNames)
                    item.Delete();
            }
        }
        public virtual void ClearProperties(object key)
        {
            if (IsAccessingHardLink) HardLinkTargetEntry.ClearProperties(key);
            else ClearProperties();
        }
        /// <summary>
        /// The parameterless overload hands off to ClearAttributes(null), which checks the redirect
        /// again under the lock.
        /// </summary>
        public virtual void ClearAttributes()
        {
            if (IsAccessingHardLink)
            {
                HardLinkTargetEntry.ClearAttributes();
                return;
            }
            ClearAttributes(null);
        }

        public virtual void ClearAttributes(object key)
        {
            lock (this_lock)
            {
                if (IsAccessingHardLink)
                {
                    HardLinkTargetEntry.ClearAttributes(key);
                    return;
                }
                // The names come back as an array, so deleting collections while looping does not
                // change the sequence being walked.
                var names = EnumAttributesCollectionNames();
                foreach (string item in names)
                    DeleteAttributesCollection(item);
            }
        }

        /// <summary>
        /// Children, properties, sequential children, fields and attribute collections are cleared
        /// in that order. Delete relies on this method to empty the entry before its node is
        /// removed.
        /// </summary>
        public virtual void ClearAll()
        {
            if (IsAccessingHardLink)
            {
                HardLinkTargetEntry.ClearAll();
                return;
            }
            lock (this_lock)
            {
                ClearChilds();
                ClearProperties();
                ClearSequentialChilds();
                ClearFields();
                ClearAttributes();
            }
        }

        public virtual void ClearAll(object key)
        {
            if (IsAccessingHardLink)
            {
                HardLinkTargetEntry.ClearAll(key);
                return;
            }
            ClearAll();
        }

        public virtual bool IsProperty
        {
            get
            {
                if (IsAccessingHardLink) return HardLinkTargetEntry.IsProperty;
                return isProperty;
            }
        }

        /// <summary>
        /// The callback is invoked once per visited entry and sets three flags. isKept adds the
        /// entry to the result, parseChilds recurses into children, and parseProperties recurses
        /// into properties. The flags are reset before each callback to not kept, no children, and
        /// properties on, so a callback that changes nothing walks only properties and keeps
        /// nothing. The results list the entry first, then its children's results, then its
        /// properties' results. A null callback yields an empty array.
        /// </summary>
        public virtual IDataEntry[] Select(SelectCallBack callBack)
        {
            if (IsAccessingHardLink) return HardLinkTargetEntry.Select(callBack);
            if (callBack == null) return new IDataEntry[0];
            bool parseChilds = false;
            bool parseProperties = true;
            bool isKept = false;
            List<IDataEntry> res = new List<IDataEntry>();
            callBack(this, ref isKept, ref parseChilds, ref parseProperties);
            if (isKept) res.Add(this);
            if (parseChilds)
            {
                string[] childNames = ChildNames;
                for (int i = 0; i < childNames.Length; i++)
                {
                    res.AddRange(Child(childNames[i]).Select(callBack));
                }
            }
            if (parseProperties)
            {
                string[] propertyNames = PropertyNames;
                for (int i = 0; i < propertyNames.Length; i++)
                {
                    res.AddRange(Property(propertyNames[i]).Select(callBack));
                }
            }
            return res.ToArray();
        }
        /// <summary>
        /// Attribute collection wrappers are cached per node and created on first use. Unlike the
        /// field cache, nothing evicts an entry on its own deletion. Removal happens only in
        /// DeleteAttributesCollection and Dispose.
        /// </summary>
        Dictionary<ILunaNode, LunaDataEntryAttributes> runningAttributes = null;

        protected virtual Dictionary<ILunaNode, LunaDataEntryAttributes> RunningAttributes
        {
            get
            {
                if (runningAttributes == null)
                {
                    runningAttributes = new Dictionary<ILunaNode, LunaDataEntryAttributes>();
                }
                return runningAttributes;
            }
        }

        /// <summary>
        /// A null or empty name is rejected with ArgumentNullException. The collection node comes
        /// from attributesNode with the given creation flag. The same wrapper is returned for as
        /// long as it stays cached. This member is not redirected through a hard link, so it always
        /// works on this entry's own attributes.
        /// </summary>
        public virtual IDataEntryAttributes LoadAttributesCollection(string name, bool canCreate)
        {
            lock (this_lock)
            {
                if (name == "" || name == null) throw new ArgumentNullException("name");
                StorageNodesManager.Static_Node_Name_BanishSeperator(name);
                ILunaNode node = attributesNode.Child(name, canCreate);
                LunaDataEntryAttributes res = null;
                if (RunningAttributes.TryGetValue(node, out res))
                {
                    return res;
                }
                else
                {
                    res = new LunaDataEntryAttributes(node);
                    RunningAttributes[node] = res;
                    return res;
                }
            }
        }

        /// <summary>
        /// The cache entry is removed before the node is deleted, so a later load cannot return a
        /// wrapper for a deleted node. A name that does not exist is ignored.
        /// </summary>
        public virtual void DeleteAttributesCollection(string name)
        {
            lock (this_lock)
            {
                if (name == "" || name == null) throw new ArgumentNullException("name");
                StorageNodesManager.Static_Node_Name_BanishSeperator(name);
                ILunaNode node = null;
                if (attributesNode.TryGetChild(name, false, out node))
                {
                    RunningAttributes.Remove(node);
                    node.Delete();
                }
            }
        }

        public virtual string[] EnumAttributesCollectionNames()
        {
            lock (this_lock)
            {
                return attributesNode.ChildNames;
            }
        }

        public virtual bool AttributesCollectionExists(string name)
        {
            lock (this_lock)
            {
                return attributesNode.ChildExists(name);
            }
        }

		///<summary>
		/// Si le parent est nul ou si l'argument est nul retourne FALSE;
		///</summary>
		// Attention : L'utilisation de cette méthode peut etre bloquante (récursive)
		public virtual bool IsChildOf(IDataEntry entry)
		{
			// The check climbs the Parent chain one level per recursive call, taking each level's
			// lock in turn. entry == this compares references, not Equals. A parent loaded as a
			// new object is therefore only matched if LoadDataEntry hands back the same instance.
			lock (this_lock)
			{
				if (entry == null) return false;
				if (entry == this) return true;
				if (Parent != null) return Parent.IsChildOf(entry);
				return false;
			}
		}
		/// <summary>
		/// Root detection also compares references with RootKey. For example, take a property p on
		/// child a of the root. a's parent is the root, whose name is "", so a yields "a". p's
		/// parent yields "a", so p yields "a", then the property separator, then "p".
		/// </summary>
		public virtual string FullName
		{
			get
			{
				lock (this_lock)
				{
					if (this == LunaDatabase.RootKey) return "";
					return Parent == null ? Name : getParentFullName();
				}
		    }
		}

		/// <summary>
		/// The parent's full name is read once. The separator is the property separator when this
		/// entry is a property and the default path separator otherwise. When the parent's full
		/// name is empty, only a property keeps a leading separator.
		/// </summary>
		protected virtual string getParentFullName()
		{
			string f = "";
            lock (this_lock)
			{
				f = Parent.FullName;
				if (f != null && f != "")
				{
					if (IsProperty) return f + DSPathParser.DatabasePropertyNameSeparator + Name;
					else return f + DSPathParser.DatabaseDefaultPathSeparator + Name;
				}
				else
				{
					if (IsProperty) return DSPathParser.DatabasePropertyNameSeparator + Name;
					else return Name;
				}
			}
		}

		public virtual string ParentFullName
		{
			get
			{
				lock (this_lock)
				{
					if (Parent == null) return "";
					return Parent.FullName;
				}
			}
		}
		/// <summary>
		/// The parent entry's own name is included by default.
		/// </summary>
		public virtual string FullNameFrom(IDataEntry aParentEntry)
		{
			return FullNameFrom(aParentEntry, true);
		}
		/// <summary>
		/// This returns "" when aParentEntry is not an ancestor reached through IsChildOf. Names
		/// are joined by recursing through Parent until it reaches aParentEntry. For example, with
		/// entry a and its child b, b.FullNameFrom(a) gives a's name, the path separator, then "b".
		/// With includeParentEntryName false, a contributes "", so the result is the separator
		/// followed by "b".
		/// </summary>
		public virtual string FullNameFrom(IDataEntry aParentEntry, bool includeParentEntryName)
		{
			lock (this_lock)
			{
				if (!IsChildOf(aParentEntry)) return "";
				if (!includeParentEntryName && this == aParentEntry)
					return "";
				string f = Name;
				if (this != aParentEntry) f = Parent.FullNameFrom(aParentEntry, includeParentEntryName) +
					(IsProperty ? DSPathParser.DatabasePropertyNameSeparator : DSPathParser.DatabaseDefaultPathSeparator) + f;
				return f;
			}
		}

		/// <summary>
		/// Two wrappers are equal when their nodes share the same LunaElement. Distinct wrapper
		/// objects on one stored node therefore compare equal, while a non-Luna entry never does.
		/// </summary>
		public virtual bool Equals(IDataEntry other)
		{
		    lock (this_lock)
            {
                if (other == null) return false;
                if ((other as LunaDataEntry)==null) return false;
                return Node.LunaElement == (other as LunaDataEntry).Node.LunaElement;
            }
		}
		/// <summary>
		/// These locking members keep no state. Lock and UnLock do nothing, Locked is false,
		/// LockObject is null, and SafeUnLock and CanWrite return true.
		/// </summary>
		public virtual bool Locked
		{
			get { return false; }
		}
		public virtual object LockObject
		{
			get { return null; }
		}
		public virtual void Lock(object key)
		{
		}
		public virtual void UnLock(object key)
		{
		}
		public virtual bool SafeUnLock(object key)
		{
			return true;
		}
		public virtual bool CanWrite(object key)
		{
			return true;
		}
		public event EventHandler OnParentCommited;
		/// <summary>
		/// This commits the whole database, not only this entry, and then raises OnParentCommited.
		/// It returns true whenever Commit returns without throwing.
		/// </summary>
		public virtual bool CommitParent()
		{
		    lock (this_lock)
            {
                LunaDatabase.Commit();
                if (OnParentCommited != null)
                    OnParentCommited(this, EventArgs.Empty);
                return true;
            }
		}
		public event EventHandler OnNameChanged;
        /// <summary>
        /// First, every entry that links here is given the new full name so that it can retarget
        /// itself. Then this entry's own link target gets the old and new names so that it can
        /// update its list of referrers. Only after that are OnNameChanged subscribers told.
        /// </summary>
        protected virtual void RaiseOnNameChanged(string old_name)
        {
            this.RaiseReferenceEvent(RefererEventCode.Rename, new object[] { FullName });
            this.RaiseRefererEvent(ReferenceEventCode.Rename, new object[] { old_name, FullName});
            if (OnNameChanged != null) OnNameChanged(this, EventArgs.Empty);
        }
		/// <summary>
		/// The old full name is captured before the node is renamed, because FullName reads
		/// Node.Name. Names containing any character from the parser's invalid set are refused with
		/// InvalidPathSyntaxException.
		/// </summary>
		public virtual string Name
		{
			get
			{
			    return Node.Name;
			}
			set
			{
				if (value == null || value=="") throw new ArgumentNullException("value");
				if (value.IndexOfAny(DSPathParser.DatabaseNameInvalidCharChar) > -1)
					throw new InvalidPathSyntaxException(string.Format("Name ne peut pas contenir : " + DSPathParser.InvalidPathCharsString));

			    string old_name = FullName;
			    Node.Name = value;
				RaiseOnNameChanged(old_name);
			}
		}
		public virtual void setName(object key, string newName)
		{
			Name = newName;
		}
		public event EventHandler OnBeforeDelete;
		public event EventHandler OnAfterDelete;
		public virtual void RaiseOnBeforeDelete()
		{
		    if (OnBeforeDelete != null)
		        OnBeforeDelete(this,EventArgs.Empty);
		}
		public virtual void RaiseOnAfterDelete()
		{
            if (OnAfterDelete != null)
                OnAfterDelete(this, EventArgs.Empty);
		}
		/// <summary>
		/// The check uses Equals rather than a reference comparison, so any wrapper on the root's
		/// storage node counts as the root.
		/// </summary>
		public virtual bool CanDelete
		{
			get { return !Equals(LunaDatabase.RootKey); }
		}
		public virtual bool CanDeleteKey(object key)
		{
			return true;
		}
		/// <summary>
		/// Listeners are told first. Then every entry linking here reacts to the deletion, and this
		/// entry's own target drops its path. Both notifications need FullName, so they must come
		/// before the content is cleared. RuntimeDisableHardLinkRedirect is switched on before
		/// ClearAll so the clearing empties this entry's own content and not a link target's.
		/// UnloadDataKey drops the caches but keeps the node so that Node.Delete can still run.
		/// Nulling node afterwards makes Deleted true.
		/// </summary>
		public virtual void Delete()
		{
		    lock (this_lock)
		    {
                RaiseOnBeforeDelete();
                RaiseReferenceEvent(RefererEventCode.Delete, null);
                RaiseRefererEvent(ReferenceEventCode.Delete,new object[]{FullName});
                RuntimeDisableHardLinkRedirect = true;
                ClearAll();
                UnloadDataKey(false, true);
                Node.Delete();
                node = null;
                RaiseOnAfterDelete();
		    }
		}
		/// <summary>
		/// Dispose nulls node, so when unloading for a delete the node is put back in place. Delete
		/// can then remove the storage node. The database reference, the caches and the container
		/// nodes stay cleared either way.
		/// </summary>
		public virtual void UnloadDataKey(bool full, bool unloadForDelete)
		{
		    lock(this_lock)
		    {
		        ILunaNode old = Node;
		        Dispose(true);
		        if (unloadForDelete)
		            node = old;

		    }
		}
        public virtual void Delete(object key)
        {
            Delete();
        }
        /// <summary>
        /// This becomes true after Delete, and also after Dispose or an unload that is not for a
        /// delete, since both leave Node null.
        /// </summary>
        public virtual bool Deleted
        {
            get { return Node == null; }
        }
        #region Stockage de données
        /// <summary>
        /// This is the in-memory form of the metadata stream. Its defaults are: not a link, an
        /// empty target, delete on target delete on, redirection enabled, and no referrers. A node
        /// whose stream is still empty keeps these defaults.
        /// </summary>
        protected class MetadataInfos
        {
            public bool IsHardLink
            {
                get { return isHardLink; }
                set { isHardLink = value; }
            }

            public string HardLinkTarget
            {
                get { return hardLinkTarget; }
                set { hardLinkTarget = value; }
            }

            public bool DeleteOnTargetDelete
            {
                get { return deleteOnTargetDelete; }
                set { deleteOnTargetDelete = value; }
            }

            public bool DisableHardLinkRedirect
            {
                get { return disableHardLinkRedirect; }
                set { disableHardLinkRedirect = value; }
            }

            public List<string> HardLinkReferences
            {
                get { return hardLinkReferences; }
            }

            bool isHardLink = false;
            string hardLinkTarget = "";
            bool deleteOnTargetDelete = true;
            bool disableHardLinkRedirect = false;
            List<string> hardLinkReferences = new List<string>();
        }
        protected class MetadataInfosProvider
        {
            /// <summary>
            /// The layout read is one flag byte, then the target string, then an Int32 count, then
            /// that many referrer path strings. If the stream is already at its end on the first
            /// byte, the defaults are returned untouched. Once a byte exists, DeleteOnTargetDelete
            /// comes from its bit rather than the default true.
            /// </summary>
            public virtual LunaDataEntry.MetadataInfos FromStream(IDSBasicStream Source)
            {
                ArgumentsHelper.CheckNullArg(Source, "Source");
                MetadataInfos res = new MetadataInfos();
                int i_fb = Source.ReadByte();
                if (i_fb < 0) return res;
                byte fb = (byte)i_fb;
                res.IsHardLink = BitHelper.IsBitSet(fb, 1);
                res.DeleteOnTargetDelete = BitHelper.IsBitSet(fb, 2);
                res.DisableHardLinkRedirect = BitHelper.IsBitSet(fb, 3);
                res.HardLinkTarget = StringIO_IStreamObject.DatabaseReadString(Source);
                int _c = StringIO_IStreamObject.__ReadInt32(Source);
                for (int i = 0; i < _c; i++)
                {
                    res.HardLinkReferences.Add(StringIO_IStreamObject.DatabaseReadString(Source));
                }
                return res;
            }
            /// <summary>
            /// This writes the same layout that FromStream reads, flags at positions 1, 2 and 3 as
            /// BitHelper numbers them, with every string written in Unicode. Any change here must
            /// be mirrored in FromStream, or existing metadata streams will be misread.
            /// </summary>
            public virtual void ToStream(IDSBasicStream Target, LunaDataEntry.MetadataInfos value)
            {
                ArgumentsHelper.CheckNullArg(Target, "Target");
                ArgumentsHelper.CheckNullArg(value, "value");
                byte fb = 0;
                fb = BitHelper.SetBit(fb, 1, value.IsHardLink);
                fb = BitHelper.SetBit(fb, 2, value.DeleteOnTargetDelete);
                fb = BitHelper.SetBit(fb, 3, value.DisableHardLinkRedirect);
                Target.WriteByte(fb);
                StringIO_IStreamObject.DatabaseWriteString(Target, DataStringEncoding.Unicode, value.HardLinkTarget);

                int _c = value.HardLinkReferences.Count;
                StringIO_IStreamObject.__WriteInt32(Target, _c);
                for (int i = 0; i < _c; i++)
                {
                    StringIO_IStreamObject.DatabaseWriteString(Target, DataStringEncoding.Unicode, value.HardLinkReferences[i]);
                }
            }
        }
        /// <summary>
        /// A single provider instance is shared by all entries. It holds no state of its own.
        /// </summary>
        protected static MetadataInfosProvider metadataInfosProvider = new MetadataInfosProvider();
        protected MetadataInfos metaInfos = null;
        /// <summary>
        /// Sequential stream 0 is reserved for metadata and is created if absent, so even reading
        /// metadata can write to storage. The stream is rewound before parsing, and an empty new
        /// stream parses to the defaults.
        /// </summary>
        protected virtual void ReloadMetadataInfos()
        {
            lock (this_lock)
            {
                if (Node.SequentialChilds_Count < 1) Node.SequentialChilds_Add();
                IDSBasicStream s = Node.SequentialChilds_Get(0);
                s.Position = 0;
                metaInfos = metadataInfosProvider.FromStream(s);
            }
        }
        /// <summary>
        /// The stream is truncated before writing, so a shorter record, such as one with fewer
        /// referrers, leaves no trailing bytes from the old one. Every setter that changes
        /// metaInfos calls this to persist the change immediately.
        /// </summary>
        protected virtual void DumpMetadataInfos()
        {
            lock (this_lock)
            {
                if (Node.SequentialChilds_Count < 1) Node.SequentialChilds_Add();
                IDSBasicStream s = Node.SequentialChilds_Get(0);
                s.SetLength(0);
                s.Position = 0;
                metadataInfosProvider.ToStream(s, metaInfos);
            }
        }
        #endregion
        /// <summary>
        /// This is set by CheckHardLinkLoad after the first successful LoadHardLink. Later reloads
        /// from setHardLinkTarget or HandleReferenceEvent refresh targetedEntry directly without
        /// touching this flag.
        /// </summary>
        protected bool HardLinkLoaded = false;
        /// <summary>
        /// The metadata is reread, and the target is reset to invalid before resolving. Three
        /// target kinds are handled: an external segment link, an assembly method link, and a plain
        /// path inside this database. A plain path that no longer exists leaves the link invalid
        /// without throwing, so IsAccessingHardLink turns false and the entry acts as itself. The
        /// disabled-link checks throw HardLinkDisabledException, and a missing external child
        /// throws from Child.
        /// </summary>
        protected virtual void LoadHardLink()
        {
            lock (this_lock)
            {
                ReloadMetadataInfos();
                targetedEntry = null;
                isHardLinkValid = false;
                if (IsHardLink)
                {
                    if (DSPathParser.IsExternalLink(HardLinkTarget))
                    {
                        if (LunaDatabase.DisableExternalHardLinks) throw new HardLinkDisabledException(HardLinkTarget);
                        string hl = HardLinkTarget;
                        // The segment GUID is cut out of the target and hl is left holding the
                        // path inside that segment. For "<prefix>|<guid>|A", the segment with that
                        // GUID is fetched and "A" is resolved from its root without creation.
                        Guid segmentGuid = internalParseExternalLink(ref hl);
                        IDatabaseSegment segment = LunaDatabase.GetSegment(segmentGuid, true, false);
                        isHardLinkValid = true;
                        targetedEntry = segment.RootKey.Child(hl, false);
                        return;
                    }
                    else if (DSPathParser.IsAssemblyLink(HardLinkTarget))
                    {
                        if (LunaDatabase.DisableAssemblyHardLinks) throw new HardLinkDisabledException(HardLinkTarget);
                        string hl = HardLinkTarget;
                        // The target is split on '|' into a type name, a method name and a
                        // parameter. Everything after the third '|' is kept, so the parameter may
                        // itself contain '|'. For "<prefix>|Ns.T, Asm|Make|x|y", atype is "Ns.T,
                        // Asm", meth is "Make" and param is "x|y".
                        hl = hl.Substring(hl.IndexOf("|") + 1);
                        string atype = hl.Substring(0, hl.IndexOf("|"));
                        hl = hl.Substring(hl.IndexOf("|") + 1);
                        string meth = hl.Substring(0, hl.IndexOf("|"));
                        hl = hl.Substring(hl.IndexOf("|") + 1);
                        string param = hl;
                        Type res_t = Type.GetType(atype);
                        if (res_t == null)
                            throw new TypeLoadException(string.Format("Type not found : {0} ", atype));
                        // The method is looked up with the exact parameter types IDataEntry,
                        // IDatabase and string. It is invoked with no instance, so it has to be
                        // static.
                        System.Reflection.MethodInfo m = res_t.GetMethod(meth, new[] {
                            typeof(IDataEntry),
                            typeof(IDatabase),
                            typeof(string)});
                        if (m == null)
                            throw new MissingMethodException(atype, meth);
                        IDataEntry _res = null;
                        try
                        {
                            _res = (IDataEntry)m.Invoke(null, new object[] { this, LunaDatabase, param });
                            if (_res == null) throw new InvalidOperationException("La valeur de retour est null");
                        }
                        catch (Exception atex)
                        {
                            // Any failure from the call, including a null result, reaches the
                            // caller as DataEntryNotFoundException. The message names the target,
                            // type and method, and the inner exception text is appended.
                            throw new DataEntryNotFoundException(string.Format("Impossible de charger le lien {0} depuis {1} dans {2}\n{3}", HardLinkTarget, atype, meth, atex));
                        }
                        isHardLinkValid = true;
                        targetedEntry = _res;
                        return;
                    }
                    else
                    {
                        // ChildExists is checked first so resolving a plain path never creates the
                        // target. The entry is then fetched with creation off.
                        if (LunaDatabase.RootKey.ChildExists(HardLinkTarget))
                        {
                            isHardLinkValid = true;
                            targetedEntry = LunaDatabase.RootKey.Child(HardLinkTarget, false);
                            return;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Everything up to and including the first '|' is dropped. The text up to the next '|' is
        /// parsed as a GUID, and hardLink is left with what follows. For
        /// "&lt;prefix&gt;|&lt;guid&gt;|A/B", it returns the GUID and leaves "A/B". Guid's
        /// constructor throws FormatException on malformed text.
        /// </summary>
        protected static Guid internalParseExternalLink(ref string hardLink)
        {
            hardLink = hardLink.Substring(hardLink.IndexOf('|') + 1);
            string fguid = hardLink.Substring(0, hardLink.IndexOf('|'));
            var segmentGuid = new Guid(fguid);
            hardLink = hardLink.Substring(hardLink.IndexOf('|') + 1);
            return segmentGuid;
        }
        /// <summary>
        /// Both segment links and assembly links count as external here, so only plain in-database
        /// paths return false.
        /// </summary>
        public virtual bool IsHardLinkExternal
        {
            get
            {
                lock (this_lock)
                {
                    if (!IsHardLink) return false;
                    return DSPathParser.IsExternalLink(HardLinkTarget) || DSPathParser.IsAssemblyLink(HardLinkTarget);
                }
            }
        }
        /// <summary>
        /// The segment is asked for with flags different from LoadHardLink's. A null segment
        /// reports false; otherwise the segment's Loaded flag is returned.
        /// </summary>
        public virtual bool IsExternalLoaded
        {
            get
            {
                lock (this_lock)
                {
                    if (!IsHardLinkExternal) return false;

                    string hl = HardLinkTarget;
                    Guid segmentGuid = internalParseExternalLink(ref hl);
                    IDatabaseSegment segment = LunaDatabase.GetSegment(segmentGuid, false, true);
                    if (segment == null) return false;
                    return segment.Loaded;
                }
            }
        }
        public virtual IDatabaseSegment OwnerSegment
        {
            get
            {
                lock (this_lock)
                {
                    if (!IsHardLinkExternal) return null;
                    string hl = HardLinkTarget;
                    Guid segmentGuid = internalParseExternalLink(ref hl);
                    return LunaDatabase.GetSegment(segmentGuid, true, false);
                }
            }
        }
        /// <summary>
        /// Reading returns null whenever IsHardLink is false, even if the metadata still holds
        /// text.
        /// </summary>
        public virtual string HardLinkTarget
        {
            get
            {
                if (IsHardLink)
                    return metaInfos.HardLinkTarget;
                return null;
            }
            set
            {
                setHardLinkTarget(null, value);
            }
        }

        /// <summary>
        /// A link can only be set on an entry that has a parent. A null or empty value removes an
        /// existing link. Segment and assembly targets are stored without checking and resolved
        /// later by LoadHardLink. A plain path must exist and must not be this entry, and its entry
        /// records this entry's full name as a referrer. The new target is then persisted and
        /// loaded at once, so resolution errors surface here.
        /// </summary>
        public virtual void setHardLinkTarget(object key, string newVal)
        {
            if (!HaveParent) throw new InvalidOperationException("Un lien ne peut pas être crée sur une entrée n'ayant pas de parent");
            if (newVal == null || newVal == "")
            {
                if (IsHardLink) DeleteHardLink(key);
            }
            else
            {
                if (DSPathParser.IsExternalLink(newVal) || DSPathParser.IsAssemblyLink(newVal))
                {
                }
                else
                {
                    // Lève DataEntryNotFoundException
                    IDataEntry i_tmp = null;
                    if (!LunaDatabase.RootKey.TryGetChild(newVal, out i_tmp))
                    {
                        throw new DataEntryNotFoundException(newVal);
                    }
                    if (i_tmp == this)
                        throw new InvalidOperationException("Un lien vers lui même n'est pas valide");
                    // The old link is removed only after the new target is validated, so a
                    // rejected value leaves the existing link and its registration untouched.
                    if (IsHardLink) DeleteHardLink(key);
                    i_tmp.AddReferrer(FullName);
                }
                metaInfos.HardLinkTarget = newVal;
                metaInfos.IsHardLink = true;
                DumpMetadataInfos();
                LoadHardLink();
            }
        }

        /// <summary>
        /// This is read by HandleReferenceEvent when the target is deleted. When true, this entry
        /// deletes itself; otherwise it only reloads its link.
        /// </summary>
        public virtual bool DeleteKeyOnDeleteLink
        {
            get { return metaInfos.DeleteOnTargetDelete; }
            set { setDeleteKetOnDeleteLink(null, value); }
        }

        public virtual void setDeleteKetOnDeleteLink(object key, bool newVal)
        {
            metaInfos.DeleteOnTargetDelete = newVal;
            DumpMetadataInfos();

        }
        /// <summary>
        /// This flag lives only in memory and is never written to the metadata stream, unlike
        /// DisableHardLinkRedirect. Delete turns it on so that ClearAll works on the entry itself.
        /// </summary>
        [NonSerialized()]
        bool _RuntimeDisableHardLinkRedirect = false;
        ///<summary>Permet de temporairement accédé à la clé maître du lien sans aucune redirection</summary>
        ///<remarks>Utiliser cette propriété avec précaution .</remarks>
        public virtual bool RuntimeDisableHardLinkRedirect
        {
            get { return _RuntimeDisableHardLinkRedirect; }
            set { _RuntimeDisableHardLinkRedirect = value; }
        }
        public virtual bool DisableHardLinkRedirect
        {
            get
            {
                return metaInfos.DisableHardLinkRedirect;
            }
            set
            {
                setDisableHardLinkRedirect(null, value);
            }
        }
        public virtual void setDisableHardLinkRedirect(object key, bool newVal)
        {
            metaInfos.DisableHardLinkRedirect = newVal;
            DumpMetadataInfos();
        }
        // Redirige toutes les opérations vers la cible du lien
        public virtual bool IsAccessingHardLink
        {
            get { return IsHardLink && IsHardLinkValid && !RuntimeDisableHardLinkRedirect && !DisableHardLinkRedirect; }

        }

        public virtual void DeleteHardLink()
        {
            DeleteHardLink(null);
        }

        /// <summary>
        /// The target is told to forget this entry only when the stored target is a path that
        /// exists in this database. The flag and target are then cleared and persisted.
        /// targetedEntry is left as is, but HardLinkTargetEntry returns null once IsHardLink is
        /// false.
        /// </summary>
        public virtual void DeleteHardLink(object key)
        {
            if (IsHardLink)
            {
                if (LunaDatabase.RootKey.ChildExists(metaInfos.HardLinkTarget))
                {
                    LunaDatabase.RootKey.Child(metaInfos.HardLinkTarget).RemoveReferrer(FullName);
                }
                metaInfos.IsHardLink = false;
                metaInfos.HardLinkTarget = "";
                DumpMetadataInfos();
            }
        }
        /// <summary>
        /// This follows chained links to the end. If A links to B and B links to C, A's RealEntry
        /// is C. The redirect-disable flags are not consulted, so this resolves even when
        /// redirection is off.
        /// </summary>
        public virtual IDataEntry RealEntry
        {
            get
            {
                if (!IsHardLink || !IsHardLinkValid) return this;
                else return targetedEntry.RealEntry;
            }
        }
        protected IDataEntry targetedEntry = null;
        bool isHardLinkValid = false;
        /// <summary>
        /// An entry counts as a link only if the flag is set and the stored target is non-empty.
        /// </summary>
        public virtual bool IsHardLink
        {
            get
            {
                return metaInfos.IsHardLink && metaInfos.HardLinkTarget != null && metaInfos.HardLinkTarget != "";
            }
        }
        public virtual int HardLinkRefCount
        {
            get
            {
                return metaInfos.HardLinkReferences.Count;
            }
        }
        /// <summary>
        /// The referrer path must exist in this database and is normalized before it is stored, so
        /// RemoveReferrer can match it later. A duplicate is ignored, and the metadata is written
        /// only when the list changes.
        /// </summary>
        public virtual void AddReferrer(string targetEntry)
        {
            if (!LunaDatabase.RootKey.ChildExists(targetEntry)) throw new DataEntryNotFoundException(targetEntry);
            targetEntry = DSPathParser.NormalizePath(targetEntry);
            if (!metaInfos.HardLinkReferences.Contains(targetEntry))
            {
                metaInfos.HardLinkReferences.Add(targetEntry);
                DumpMetadataInfos();
            }
        }
        /// <summary>
        /// Null or empty input is ignored. Paths are normalized the same way as in AddReferrer so
        /// that the two match.
        /// </summary>
        public virtual void RemoveReferrer(string targetEntry)
        {
            if (targetEntry != null && targetEntry != "")
            {
                targetEntry = DSPathParser.NormalizePath(targetEntry);
                if (metaInfos.HardLinkReferences.Contains(targetEntry))
                {
                    metaInfos.HardLinkReferences.Remove(targetEntry);
                    DumpMetadataInfos();
                }
            }
        }

        /// <summary>
        /// The list is snapshotted because stale paths are removed while looping. A referrer's
        /// handler can also delete that referrer, which calls back into HandleRefererEvent on this
        /// entry and edits the same list. The metadata is written once at the end, whether or not
        /// anything changed.
        /// </summary>
        protected virtual void RaiseReferenceEvent(RefererEventCode eventCode, object[] param)
        {
            string[] names = metaInfos.HardLinkReferences.ToArray();
            foreach (string i in names)
            {
                if (!LunaDatabase.RootKey.ChildExists(i)) metaInfos.HardLinkReferences.Remove(i);
                else
                {
                    LunaDatabase.RootKey.Child(i).HandleReferenceEvent(this, eventCode, param);
                }
            }
            DumpMetadataInfos();
        }
        /// <summary>
        /// This does nothing unless this entry is a link with a resolved target. It runs on the
        /// linking side and sends the event to the target.
        /// </summary>
        protected virtual void RaiseRefererEvent(ReferenceEventCode eventCode, object[] param)
        {
            if (HardLinkTargetEntry != null)
            {
                HardLinkTargetEntry.HandleRefererEvent(this, eventCode, param);
            }
        }

        /// <summary>
        /// This runs on a link target. For Delete, param[0] is the referrer's full path, which is
        /// dropped from the list. For Rename, param holds the old and new paths, and the old one is
        /// swapped for the new one only if it was listed.
        /// </summary>
        public virtual void HandleRefererEvent(IDataEntry sender, ReferenceEventCode eventCode, object[] param)
        {
            switch (eventCode)
            {
                case ReferenceEventCode.Delete:
                    if (metaInfos.HardLinkReferences.Contains((string)param[0]))
                    {
                        metaInfos.HardLinkReferences.Remove((string)param[0]);
                        DumpMetadataInfos();
                    }
                    break;
                case ReferenceEventCode.Rename:
                    string old = (string)param[0];
                    string newv = (string)param[1];
                    if (metaInfos.HardLinkReferences.Contains(old))
                    {
                        metaInfos.HardLinkReferences.Remove(old);
                        metaInfos.HardLinkReferences.Add(newv);
                        DumpMetadataInfos();
                    }
                    break;
            }
        }
        /// <summary>
        /// This runs on an entry that links to the sender. On Delete, a link set to delete with its
        /// target unregisters and deletes itself; otherwise it only reloads, which leaves the link
        /// invalid once the target path is gone. On Rename, param[0] is the target's new full name,
        /// and assigning it runs the full setHardLinkTarget validation and re-registration.
        /// </summary>
        public virtual void HandleReferenceEvent(IDataEntry sender, RefererEventCode eventCode, object[] param)
        {
            switch (eventCode)
            {
                case RefererEventCode.Delete:
                    if (DeleteKeyOnDeleteLink)
                    {
                        DeleteHardLink(LockObject);
                        Delete();
                    }
                    else
                    {
                        targetedEntry = null;
                        LoadHardLink();
                    }
                    break;
                case RefererEventCode.Rename:
                    string newName = (string)param[0];
                    HardLinkTarget = newName;
                    break;
            }
        }
        /// <summary>
        /// The first call triggers the lazy load. The result is null unless the entry is a link
        /// with a resolved target, and it ignores the redirect-disable flags.
        /// </summary>
        public virtual IDataEntry HardLinkTargetEntry
        {
            get
            {
                CheckHardLinkLoad();
                if (IsHardLink && IsHardLinkValid)
                    return targetedEntry;
                return null;
            }
        }
        public virtual bool IsHardLinkValid
        {
            get
            {
                CheckHardLinkLoad();
                return isHardLinkValid && targetedEntry != null;
            }
        }
        /// <summary>
        /// HardLinkLoaded is set only after LoadHardLink returns. A load that throws is therefore
        /// attempted again on the next access.
        /// </summary>
        protected virtual void CheckHardLinkLoad()
        {
            if (!HardLinkLoaded)
            {
                LoadHardLink();
                HardLinkLoaded = true;
            }
        }
        /// <summary>
        /// This looks only at the value field. HavePassword extends the check to the rest of the
        /// subtree.
        /// </summary>
        public virtual bool ThisHavePassword
        {
            get
            {
                if (ValueField.HavePassword) return true;
                return false;
            }
        }

        public virtual bool HaveParent
        {
            get
            {
                return Node.GetFirstNonAlternativeParent() != null;
            }
        }

        public virtual IDatabase ParentDatabase
        {
            get
            {

                return LunaDatabase;
            }
        }

        /// <summary>
        /// The value field, fields, properties, sequential children and child entries are checked
        /// in that order, stopping at the first hit. Child entries recurse through their own
        /// HavePassword, so this can walk the whole subtree. Calling SequentialChild also caches
        /// wrappers as a side effect.
        /// </summary>
        public virtual bool HavePassword
        {
            get
            {
                lock (this_lock)
                {
                    if (ThisHavePassword) return true;
                    foreach (string item1 in FieldNames)
                        if (this[item1].HavePassword) return true;
                    foreach (string item2 in PropertyNames)
                        if (Property(item2).HavePassword) return true;
                    for (int i = 0; i < SequentialChildsCount; i++)
                        if (SequentialChild(i).HavePassword) return true;
                    foreach (string item4 in ChildNames)
                        if (Child(item4).HavePassword) return true;
                    return false;
                }
            }
        }

        /// <summary>
        /// The same password is applied to the value field, every field, property and sequential
        /// child, and recursively through every child entry's subtree.
        /// </summary>
        public virtual void SetPassword(string password)
        {
            lock (this_lock)
            {

                ValueField.SetPassword(password);
                foreach (string item1 in FieldNames)
                    this[item1].SetPassword(password);
                foreach (string item2 in PropertyNames)
                    Property(item2).SetPassword(password);
                for (int i = 0; i < SequentialChildsCount; i++)
                    SequentialChild(i).SetPassword(password);
                foreach (string item4 in ChildNames)
                    Child(item4).SetPassword(password);
            }
        }
        /// <summary>
        /// OnBeforeFinalize is raised on every call, but only once per instance. The disposed flag
        /// makes the cleanup run at most once. The caches are emptied and the node, container and
        /// database references are dropped, so Deleted becomes true. Members that use those
        /// references then fail.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            lock (this_lock)
            {
                InvokeFinalizeInvoke();
                if (!disposed)
                {
                    valueField = null;
                    if (RunningAttributes != null)
                        RunningAttributes.Clear();
                    if (RunningFields != null)
                        RunningFields.Clear();
                    if (RunningSequentialChilds != null)
                        RunningSequentialChilds.Clear();
                    node = null;
                    fieldsNode = null;
                    propertiesNode = alternativeNode = null;
                    luna_database = null;
                    disposed = true;
                }
            }
        }

        bool disposed = false;

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
        #region Méthodes sécurisées (Sans redirection de liens)

        /// <summary>
        /// This compares storage nodes directly and never follows hard links.
        /// </summary>
        public virtual bool IsDirectChildOf(LunaDataEntry i_sender)
        {
            return Node.IsChildOf(i_sender.Node);
        }

        public virtual IDataEntry[] GetAllChilds()
        {
            if (IsAccessingHardLink) return HardLinkTargetEntry.GetAllChilds();
            return Childs;
        }

        public virtual IDataEntry[] GetAllProperties()
        {
            if (IsAccessingHardLink) return HardLinkTargetEntry.GetAllProperties();
            return Properties;
        }

        /// <summary>
        /// Each field is fetched with creation off, and the wrappers are cached in RunningFields as
        /// a side effect.
        /// </summary>
        public virtual IDataField[] GetAllFields()
        {
            if (IsAccessingHardLink) return HardLinkTargetEntry.GetAllFields();
            string[] fieldNames = FieldNames;
            IDataField[] fields = new IDataField[fieldNames.Length];
            for (int i = 0; i < fieldNames.Length; i++)
            {
                fields[i] = this.Field(fieldNames[i], false);
            }
            return fields;
        }
        #endregion

        /// <summary>
        /// This carries the owning entry and the field node that a field wrapper was cached under.
        /// When that field raises OnBeforeDelete, HandlerMethod removes exactly that key from the
        /// owner's RunningFields while holding the owner's lock.
        /// </summary>
        private class inner_FieldBeforeDelete : MarshalByRefObject
        {
            LunaDataEntry parent;
            ILunaNode item;

            internal LunaDataEntry Parent
            {
                get { return parent; }
                set { parent = value; }
            }

            internal ILunaNode Item
            {
                get { return item; }
                set { item = value; }
            }

            public virtual void HandlerMethod(object sender, EventArgs e)
            {
                lock (Parent.this_lock)
                {
                    Parent.RunningFields.Remove(Item);
                }
            }
        }
	}
}
