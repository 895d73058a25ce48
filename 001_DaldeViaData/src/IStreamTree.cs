/*
 * Tree of named stream nodes in which each node is also a stream object, with metadata, an
 * attribute manager and a parent link. A node holds named child trees, an ordered list of
 * sequential children, and Int32-keyed additional data trees and raw stream holders.
 * IStreamTreeFormatter reads and stores whole trees, and IDataSource exposes one as its root key.
 */
using System;
using System.Collections.Generic;
using DaldeVia.Data.Collections;

namespace DaldeVia.Data
{
    public interface IStreamTree : INamableObject, IDatabaseDeletable, IStreamObject
    {
        event EventHandler OnClosed;
        event EventHandler BeforeFirstAccessToChilds;

        bool ChildAccessed { get; }


        IStreamObject Metadata { get; }

        IStreamTree Parent { get; }
        bool HaveParent { get; }

        void RenameChild(String oldName, String newName);

        IAttributesManager AttributesManager { get; }


        int AdditionnalDataCount { get; }
        IDictionary<Int32, IStreamTree> AdditionnalData { get; }
        /// <summary>
        /// Additional data trees and raw holders below share one pattern: create by id with a
        /// canReplace flag, or get by id with a canCreate flag.
        /// </summary>
        IStreamTree CreateAdditionnalData(int newId, bool canReplace);
        IStreamTree GetAdditionnalData(int Id, bool canCreate);

        int AdditionnalRawCount { get; }
        IDictionary<Int32, IStreamHolder> AdditionnalRaw { get; }
        IStreamHolder CreateAdditionnalRaw(int newId, bool canReplace);
        IStreamHolder GetAdditionnalRaw(int Id, bool canCreate);

        int SequentialChildsCount { get; }
        IList<IStreamTree> SequentialChilds { get; }
        void RemoveSequentialChild(int index);
        void RemoveSequentialChild(IStreamTree obj);
        IStreamTree AddNewSequentialChild();
        IStreamTree InsertNewSequentialChild(int index);
        void ClearSequentialChilds();

        IStreamTree[] Childs { get; }
        int ChildCount { get; }
        int ChildTreeCount { get; }
        String[] ChildKeys { get; }
        IStreamTree this[string Child] { get; }
        IStreamTree this[string Child, bool canCreate] { get; }
        IStreamTree Child(String Child);
        IStreamTree Child(String Child, bool canCreate);
        bool TryGetChild(string Child, out IStreamTree child);
        /// <summary>
        /// Builds a named child from a source and a metadata stream; the flags govern closing,
        /// replacing an existing child and preserving references.
        /// </summary>
        IStreamTree ChildFromStream(String Child, IStreamObject source, IStreamObject meta, bool canClose, bool canReplace, bool canPreserveRef);
        IStreamTree ChildAssign(IStreamTree obj, bool canReplace);
        void DeleteChild(String Child);
        bool ChildExists(String Child);

        /// <summary>
        /// Cache (load into memory) stream data that is cacheable. Cacheable data is byte data, Extended streams and arbitrary Luna streams
        /// </summary>
        void CacheData();

        void AssignParent(IStreamTree stdStreamTree);
    }
}
