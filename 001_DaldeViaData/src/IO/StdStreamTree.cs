/*
 * A tree node that is also a byte stream: reads, writes, length and position all go to a data
 * stream (ptr), and a second stream (meta) holds its metadata. A node keeps four kinds of content:
 * named children in a case-insensitive dictionary, an ordered list of sequential children,
 * additional data trees keyed by int, and additional raw stream holders keyed by int. Child paths
 * are parsed by DSPathParser, and multi-part paths are resolved one segment at a time, creating
 * missing nodes when allowed. Close cascades to every kind of content before releasing ptr and
 * meta, and Deleted reports true from then on.
 */
using System;
using System.Collections.Generic;
using DaldeVia.Data.Collections;
using DaldeVia.Luna.Interfaces.Streams;
using DaldeVia.Luna.Interfaces.DbObjects;
using DaldeVia.Data.Buffer;

namespace DaldeVia.Data.IO {
    public class StdStreamTree : BaseStreamTree {
        private IOBuffer ioBuffer;

        /// <summary>
        /// Named children keyed case-insensitively, so two names that differ only in letter case
        /// refer to the same child.
        /// </summary>
        private Dictionary<NotCaseSensitiveString, IStreamTree> __childs = new Dictionary<NotCaseSensitiveString, IStreamTree>();
        protected Dictionary<NotCaseSensitiveString, IStreamTree> pChilds
        {
            // Recreates the dictionary if it was nulled, and raises the first-access event while
            // ChildAccessed is false, before any caller can see the children.
            get {
                if (__childs == null) __childs = new Dictionary<NotCaseSensitiveString, IStreamTree>();
                if (!ChildAccessed) RaiseBeforeFirstAccessToChilds(EventArgs.Empty);
                return __childs;
            }
        }

        public override int ChildCount
        {
            get {
                CheckClosed();
                return pChilds.Count;
            }
        }

        [Obsolete("Utiliser StdStreamTree(IStreamTree parent, IOBuffer buffer)")]
        public StdStreamTree(IStreamTree parent) : this(parent, IOBuffer.DefaultBuffer) {}
        /// <summary>
        /// Creates separate, empty DataPtr streams for the data and the metadata, both over the
        /// given buffer.
        /// </summary>
        public StdStreamTree(IStreamTree parent, IOBuffer buffer) : this(parent, buffer, new DataPtr(buffer), new DataPtr(buffer)) {}
        public StdStreamTree(IStreamTree parent, IOBuffer buffer, IStreamObject ptr, IStreamObject meta) {
            // The fields are assigned before the argument checks, so a failed check leaves them
            // holding the null values.
            ioBuffer = buffer;
            this.ptr = ptr;
            this.meta = meta;
            this.parent = parent;
            ArgumentsHelper.CheckNullArg(buffer, "buffer");
            ArgumentsHelper.CheckNullArg(ptr, "ptr");
            ArgumentsHelper.CheckNullArg(meta, "meta");
            // Metadata hands out this wrapper and never meta itself.
            accessible_meta = new UncloseableStream(meta);
            // Both positions are reset so the first read or write starts at offset 0.
            ptr.Position = 0;
            accessible_meta.Position = 0;
        }
        public override void AssignParent(IStreamTree NewParent) {
            // The parent can be set only once. ChildAssign calls this, so assigning a
            // StdStreamTree that already has a parent throws here.
            if (parent != null) throw new InvalidOperationException("parent est déjà assigné");
            parent = NewParent;
        }

        ~StdStreamTree() {
            // The finalizer closes a node that is still open; once closed, ptr and meta are null
            // and Deleted is true, so nothing is closed twice.
            if (!Deleted) Close();
        }

        /// <summary>
        /// These three collections stay null until their properties are first read; the Count
        /// properties return 0 without allocating them.
        /// </summary>
        private Dictionary<int, IStreamTree> additionnals = null;
        private Dictionary<int, IStreamHolder> raws = null;
        private List<IStreamTree> sequencialChilds = null;

        public override int SequentialChildsCount {
            get {
                if (sequencialChilds == null) return 0;
                else return sequencialChilds.Count;
            }
        }

        public override IList<IStreamTree> SequentialChilds {
            get {
                if (sequencialChilds == null) sequencialChilds = new List<IStreamTree>();
                return sequencialChilds;
            }
        }

        public override IStreamTree AddNewSequentialChild() {
            // Sequential children are created with no parent, so their own Delete only closes
            // them.
            SequentialChilds.Add(new StdStreamTree(null, ioBuffer));
            return SequentialChilds[SequentialChilds.Count - 1];
        }

        public override IStreamTree InsertNewSequentialChild(int index) {
            // Inserts a null placeholder first, then stores the new child in that slot.
            SequentialChilds.Insert(index, null);
            SequentialChilds[index] = new StdStreamTree(null, ioBuffer);
            return SequentialChilds[index];
        }

        public override void RemoveSequentialChild(int index) {
            ((IDatabaseDeletable)SequentialChilds[index]).Delete();
            SequentialChilds.RemoveAt(index);
        }

        public override void RemoveSequentialChild(IStreamTree obj) {
            // The count check avoids reading SequentialChilds, which would allocate an empty list
            // just to search it.
            int index = SequentialChildsCount > 0 ? SequentialChilds.IndexOf(obj) : -1;
            if (index > -1) RemoveSequentialChild(index);
        }

        public override void ClearSequentialChilds() {
            while (SequentialChildsCount > 0) RemoveSequentialChild(0);
        }

        public override int AdditionnalRawCount {
            get {
                if (raws == null) return 0;
                return raws.Count;
            }
        }

        public override IDictionary<int, IStreamHolder> AdditionnalRaw {
            get {
                if (raws == null) raws = new Dictionary<int, IStreamHolder>();
                return raws;
            }
        }

        protected override IStreamHolder InternalCreateAdditionnalRaw() {
            // New raw holders and data trees use this node's buffer; the data tree gets no parent.
            return new DataPtr(ioBuffer);
        }

        protected override IStreamTree InternalCreateAdditionnalData() {
            return new StdStreamTree(null, ioBuffer);
        }

        public override int AdditionnalDataCount {
            get {
                if (additionnals == null) return 0;
                return additionnals.Count;
            }
        }

        public override IDictionary<int, IStreamTree> AdditionnalData {
            get {
                if (additionnals == null) additionnals = new Dictionary<int, IStreamTree>();
                return additionnals;
            }
        }

        /// <summary>
        /// Moves the metadata, the data and every raw holder to the cache, skipping any stream that
        /// is not an IStreamHolder. Children are not touched; CacheDataArrays walks them.
        /// </summary>
        public virtual void CacheDataThis() {
            var pmeta = meta as IStreamHolder;
            var pdata = ptr as IStreamHolder;
            if (pmeta != null) pmeta.MoveToCache();
            if (pdata != null) pdata.MoveToCache();
            if (AdditionnalRawCount > 0) {
                foreach (var holder in AdditionnalRaw.Values)
                    holder.MoveToCache();
            }
        }

        public override void CacheData() {
            CacheDataArrays();
        }

        protected virtual void CacheDataArrays() {
            // Walks the subtree iteratively: the front of the list is processed, its children are
            // inserted at index 1 so they come next, and then the front is removed.
            List<IStreamTree> stack = new List<IStreamTree>();
            stack.Add(this);
            IStreamTree crt = null;

            while (stack.Count > 0) {
                crt = stack[0];
                // A node that is not a StdStreamTree is handed its own CacheData, which covers its
                // own subtree, so its children are not queued here.
                if (crt as StdStreamTree != null) {
                    (crt as StdStreamTree).CacheDataThis();
                    // Each later InsertRange goes in front of the previous one, so the visiting
                    // order is additional data, then sequential, then named children. Example:
                    // root with named A, sequential S and additional X gives [root, X, S, A], and
                    // X is processed next.
                    if (crt.ChildCount > 0) {
                        stack.InsertRange(1, crt.Childs);
                    }
                    if (crt.SequentialChildsCount > 0) {
                        stack.InsertRange(1, crt.SequentialChilds);
                    }
                    if (crt.AdditionnalDataCount > 0) {
                        stack.InsertRange(1, crt.AdditionnalData.Values);
                    }
                }
                else crt.CacheData();
                stack.RemoveAt(0);
            }
        }

        /// <summary>
        /// Shared empty array returned whenever a node has no named children.
        /// </summary>
        private static readonly string[] nullKeys = new string[0];
        public override string[] ChildKeys
        {
            get
            {
                CheckClosed();
                if (ChildCount <= 0) return nullKeys;
                List<string> childKeys = new List<string>();
                foreach (NotCaseSensitiveString key in pChilds.Keys)
                {
                    // Converts each case-insensitive key back to a plain string.
                    string skey = key;
                    childKeys.Add(skey);
                }
                return childKeys.ToArray();
            }
        }
        private static readonly IStreamTree[] nullChilds= new IStreamTree[0];
        public override IStreamTree[] Childs {
            get {
                CheckClosed();
                if (ChildCount <= 0) return nullChilds;
                // Returns a copy of the children, so later changes to the dictionary do not alter
                // the returned array.
                IStreamTree[] result = new IStreamTree[pChilds.Count];
                pChilds.Values.CopyTo(result, 0);
                return result;
            }
        }

        public override void Close() {
            if (!Closed) {
                // Closes content in this order: additional data, raw holders, sequential children,
                // then named children.
                if (AdditionnalDataCount > 0) {
                    foreach (IStreamTree val in AdditionnalData.Values)
                        val.Close();
                }
                foreach (var val in AdditionnalRaw.Values)
                    val.Close();
                if (SequentialChildsCount > 0) {
                    foreach (IStreamTree child in SequentialChilds)
                        child.Close();
                }
                // Named children are only closed if they have already been accessed, so Close does
                // not raise the first-access event.
                if (ChildAccessed)
                    if (ChildCount > 0) {
                    foreach (IStreamTree child in Childs)
                            child.Close();
                }
                ptr.Close();
                // Nulling ptr and meta is what makes Deleted true and marks the node as closed.
                ptr = null;
                meta.Close();
                meta = null;
                parent = null;
                accessible_meta = null;
                if (AdditionnalDataCount > 0) {
                    AdditionnalData.Clear();
                }
                if (AdditionnalRawCount > 0) {
                    AdditionnalRaw.Clear();
                }
                if (SequentialChildsCount > 0) {
                    SequentialChilds.Clear();
                }
                // __childs is used directly here, since going through pChilds would raise the
                // first-access event again.
                if (ChildAccessed)
                    if (ChildCount > 0) {
                        __childs.Clear();
                }
                base.Close();
            }
        }

        private IStreamObject ptr, meta;
        private UncloseableStream accessible_meta;
        private IStreamTree parent;

        public override IStreamObject Metadata {
            get {
                CheckClosed();
                return accessible_meta;
            }
        }

        protected virtual IStreamTree getChildPath(string ChildPath, bool canCreate) {
            // Parses the path into segments and resolves it from this node, starting at segment 0.
            return getChildPath(this, DSPathParser.ParsePath(ChildPath), 0, canCreate);
        }

        protected static IStreamTree getChildPath(IStreamTree root, DSPathParser.DSPathItem[] ChildPath, int index, bool canCreate)
        {
            ArgumentsHelper.CheckNullArg(ChildPath, "ChildPath");
            ArgumentsHelper.CheckNullArg(root, "root");
            if (index < 0) throw new ArgumentOutOfRangeException("index");
            if (ChildPath.Length < 1) throw new ArgumentNullException("ChildPath");
            // Past the last segment the current node is the result, so a call with index equal to
            // the segment count returns root.
            if (index >= ChildPath.Length) return root;
            if (ChildPath[index].IsProperty)
            {
                // NotSupportedProperties always throws; the throw after it is there because the
                // compiler cannot tell that it does not return.
                NotSupportedProperties();
                throw new NotSupportedException();
            }
            IStreamTree child = null;
            // Without canCreate, a missing segment ends the walk with null. Example: for a
            // two-segment path where the first child exists and the second does not, the first
            // level returns that child and the second level returns null.
            if (!canCreate && !root.ChildExists(ChildPath[index].Name)) return null;
            // The indexer is always called with creation on, but after the check above it only
            // creates when canCreate is true.
            child = root[ChildPath[index].Name, true];
            if ((index + 1) < ChildPath.Length)
                return getChildPath(child, ChildPath, index + 1, canCreate);
            return child;
        }

        private static void NotSupportedProperties() {
            throw new NotSupportedException("Les propriétés dans les chemins d'accès ( ':' ) ne sont pas supportés à ce niveau ( StdStreamTree )");
        }

        public override IStreamTree this[string Child, bool canCreate] {
            get {
                CheckClosed();
                IStreamTree result;
                // TryGetChild handles multi-part paths as well as single names.
                if (TryGetChild(Child, out result)) return result;
                if (!canCreate) {
                    throw new KeyNotFoundException(Child);
                }
                // A missing child is created with new empty data and metadata streams. canClose is
                // true, so they are not wrapped, and canPreserveRef is true.
                return ChildFromStream(Child, new DataPtr(ioBuffer), new DataPtr(ioBuffer), true, false, true);
            }
        }

        public override IStreamTree ChildAssign(IStreamTree obj, bool canReplace) {
            CheckClosed();
            ArgumentsHelper.CheckNullArg(obj, "obj");
            ArgumentsHelper.CheckNullString(obj.Name, "obj.Name");
            // With canReplace, the existing child is deleted (and closed) before the new object
            // takes its key. Without canReplace, a duplicate name throws.
            if (ChildExists(obj.Name)) {
                if (!canReplace) throw new DuplicateKeyNameException(obj.Name);
                DeleteChild(obj.Name);
            }
            obj.AssignParent(this);
            return pChilds[obj.Name] = obj;
        }

        public override IStreamTree Parent
        {
            get { return parent; }
        }

        public override IStreamTree ChildFromStream(string Child, IStreamObject psource, IStreamObject pmeta, bool canClose, bool canReplace, bool canPreserveRef)
        {
            CheckClosed();
            ArgumentsHelper.CheckNullString(Child, "Child");
            ArgumentsHelper.CheckNullArg(psource, "source");
            string childName = null;
            // Property names (containing the separator) are rejected before the path is split.
            if (Child.IndexOf(DSPathParser.DatabasePropertyNameSeparator) > -1) {
                NotSupportedProperties();
                throw new NotSupportedException();
            }
            // Splits off the last segment. If there is a parent path, that parent is found or
            // created and the call repeats on it with only the last name.
            string parentpath = DSPathParser.GetParentPath(Child, false, out childName);
            if (parentpath != null && parentpath != "")
                return this[parentpath, true].ChildFromStream(childName, psource, pmeta, canClose, canReplace, canPreserveRef);
            else {
                IStreamTree existing = null;
                if (ChildExists(Child))
                    existing = this[Child];
                else
                {
                    // Without canClose, both streams are wrapped before the node takes them.
                    if (!canClose)
                    {
                        psource = new UncloseableStream(psource);
                        pmeta = new UncloseableStream(pmeta);
                    }
                    StdStreamTree result = new StdStreamTree(this, ioBuffer, psource, pmeta);
                    pChilds[Child] = result;
                    // Sets the name field directly. The Name setter would check for a duplicate
                    // and call RenameChild on the parent.
                    result.internalName = Child;
                    return result;
                }
                StdStreamTree p_existing = existing as StdStreamTree;
                // Keeping the reference: the existing node's streams are closed and replaced by
                // holders of the new ones, so anyone holding the node sees the new content.
                if (p_existing != null && canPreserveRef)
                {
                    if (!canClose)
                    {
                        psource = new UncloseableStream(psource);
                        pmeta = new UncloseableStream(pmeta);
                    }
                    p_existing.ptr.Close();
                    p_existing.meta.Close();
                    p_existing.ptr = StreamHolder.GetHolder(psource, ioBuffer);
                    p_existing.meta = StreamHolder.GetHolder(pmeta, ioBuffer);
                    p_existing.accessible_meta = new UncloseableStream(p_existing.meta);
                }
                else
                {
                    // Otherwise the content is copied. Lengths are set first and all four
                    // positions reset to 0, so the copies start at offset 0 and leave no stale
                    // bytes past the end.
                    existing.SetLength(psource.Length);
                    existing.Metadata.SetLength(pmeta.Length);
                    psource.Position = pmeta.Position = 0;
                    existing.Metadata.Position = existing.Position = 0;
                    MemBuffer.SysCopyStream(pmeta, existing.Metadata, pmeta.Length);
                    MemBuffer.SysCopyStream(psource, new StreamObjectContainer(existing), psource.Length);
                }
                return existing;
            }
        }

        public override void DeleteChild(string Child) {
            CheckClosed();
            if (ChildExists(Child)) {
                IStreamTree child = this[Child];
                // For a StdStreamTree child, this throws when it cannot be deleted, before
                // anything is removed.
                child.RaiseOnBeforeDelete();
                string parentpath, childname;
                parentpath = DSPathParser.GetParentPath(Child, false, out childname);
                // A multi-part name is deleted by asking its parent node to delete the last
                // segment; a single name is removed from this node's dictionary.
                if (parentpath != null && parentpath != "")
                    this[parentpath].DeleteChild(childname);
                else
                    pChilds.Remove(Child);
                child.Close();
                child.RaiseOnAfterDelete();
            }
        }

        public override bool ChildExists(string Child) {
            CheckClosed();
            // A multi-part path is checked by walking it without creating anything.
            if (DSPathParser.IsMultipartPath(Child))
                return getChildPath(Child, false) != null;
            return pChilds.ContainsKey(Child);
        }

        public override bool TryGetChild(string Child, out IStreamTree child)
        {
            if (DSPathParser.IsMultipartPath(Child))
            {
                child = getChildPath(Child, false);
                return child != null;
            }
            return pChilds.TryGetValue(Child, out child);
        }

        public override void RenameChild(string oldName, string newName) {
            ArgumentsHelper.CheckNullString(oldName, "oldName");
            ArgumentsHelper.CheckNullString(newName, "newName");
            DSPathParser.CheckNamePath(oldName);
            DSPathParser.CheckNamePath(newName);
            // Names that differ only in letter case are the same key, so a case-only rename
            // returns here and changes nothing.
            if (oldName.Equals(newName, StringComparison.OrdinalIgnoreCase)) return;
            if (ChildExists(newName)) {
                throw new InvalidOperationException(string.Format("Une clef nommée {0} existe déjà", newName));
            }
            IStreamTree file = this.Child(oldName, false);
            // The rename runs in two passes. RenameChild("a","b") sets file.Name to "b", and the
            // setter calls RenameChild("a","b") again. On that second pass file.Name already
            // equals "b", so only the dictionary entry is moved.
            if (file.Name.Equals(newName, StringComparison.OrdinalIgnoreCase))
            {
                pChilds.Remove(oldName);
                pChilds[newName] = file;
            }
            else file.Name = newName;
        }

        protected NotCaseSensitiveString internalName = "";
        public override string Name {
            get {
                return internalName;
            }
            set {
                // The old name is captured before the change so the parent can move the entry from
                // it.
                string oldName = (string)internalName;
                CheckClosed();
                ArgumentsHelper.CheckNullString(value, "value");
                if (internalName == value) return;
                if (parent != null && parent.ChildExists(value))
                    throw new DuplicateKeyNameException(string.Format("Un clef pourtant le nom {0} existe déjà", value));
                internalName = value;
                // A node with no previous name (as created by ChildFromStream before its name is
                // set) is not yet stored under a name, so the parent is not told.
                if (oldName != "" && oldName != null)
                {
                    if (parent != null)
                    {
                        parent.RenameChild(oldName, internalName);
                    }  
                }
            }
        }

        public override bool CanDeleteKey(object key) {
            // Only a named node that has a parent can be deleted by key.
            return internalName != null && internalName != "" && parent != null;
        }

        public override void RaiseOnBeforeDelete() {
            CheckClosed();
            if (!CanDelete) ExceptionsHelper.ThrowCannotDeleteError();
            base.RaiseOnBeforeDelete();
        }

        public override void Delete() {
            // With a parent, the parent's DeleteChild removes, closes and raises events for this
            // node. Without one, the node is only closed.
            if (parent != null) {
                CheckClosed();
                if (!CanDelete) ExceptionsHelper.ThrowCannotDeleteError();
                else parent.DeleteChild(Name);
            }
            else Close();
        }

        public override void Delete(object key) {
            // The key is ignored; the node itself is deleted.
            Delete();
        }

        public override bool Deleted
        {
            // Close nulls both fields, so this also reads true for a closed node.
            get { return ptr == null || meta == null; }
        }

        public override long Length
        {
            get {
                CheckClosed();
                return ptr.Length;
            }
        }

        public override long Position
        {
            get {
                CheckClosed();
                return ptr.Position;
            }
            set {
                CheckClosed();
                ptr.Position = value;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            CheckClosed();
            return ptr.Read(buffer, offset, count);
        }

        public override void SetLength(long value)
        {
            CheckClosed();
            ptr.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            CheckClosed();
            ptr.Write(buffer, offset, count);
        }

        public override int ChildTreeCount {
            get {
                // Counts every descendant across named, sequential and additional data children,
                // but not this node or raw holders. Example: named A with one sequential child,
                // and named B with none, gives (1+1)+(1+0)=3.
                int count = 0;
                IStreamTree crt;
                if (ChildCount > 0)
                {
                    foreach (IStreamTree child in pChilds.Values)
                    {
                        crt = child;
                        count += 1 + crt.ChildTreeCount;
                    }
                }
                if (SequentialChildsCount > 0)
                {
                    foreach (IStreamTree child in SequentialChilds)
                    {
                        crt = child;
                        count += 1 + crt.ChildTreeCount;
                    }
                }
                if (AdditionnalDataCount > 0)
                {
                    foreach (IStreamTree child in AdditionnalData.Values)
                    {
                        crt = child;
                        count += 1 + crt.ChildTreeCount;
                    }
                }
                return count;
            }
        }
    }
}
