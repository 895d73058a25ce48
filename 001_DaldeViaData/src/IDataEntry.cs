using System;
using System.Collections.Generic;
using DaldeVia.Data.Collections;
using DaldeVia.Data.Transactions;
using DaldeVia.Data.Implementations.Luna.Streams;

namespace DaldeVia.Data
{
    /// <summary>
    /// Interface for DataEntries. DataEntries are entreis that take place in a DataBase. This interface provide function to create, read and delete 
    /// DataEntries, PropertyEntries and DataFields.
	/// </summary>
    public interface IDataEntry : IEquatable<IDataEntry>, ILockable, IParentComitable, INamableObject, IDatabaseDeletable, IDataEntryLinker, IDatabaseElement
    {
        /// <summary>
        /// Return a list of all childs entry in a single dimension sequential list.
        /// </summary>
        /// <returns>List of childs. Zero lenght if no childs</returns>
        [LinkedHardLinkMethod]
        IDataEntry[] GetAllChilds();

        /// <summary>
        /// Return a list of all propery entry in a single dimension sequential list.
        /// </summary>
        /// <returns>List of properties. Zero lenght if no properties</returns>
        [LinkedHardLinkMethod]
        IDataEntry[] GetAllProperties();

        /// <summary>
        /// Lists every data field of the entry; by the convention of the sibling getters the array
        /// is empty, not null, when the entry has no fields.
        /// </summary>
        [LinkedHardLinkMethod]
        IDataField[] GetAllFields();

        /// <summary>
        /// The field that holds the entry's own value, as opposed to the named fields in
        /// FieldNames.
        /// </summary>
        [LinkedHardLinkMethod]
        IDataField ValueField { get; }

        /// <summary>
        /// Return false if the data entry is a default value in its parent and should not be delete
        /// </summary>
        [LinkedHardLinkMethod]
        bool CanDeleteField(IDataField field);

        /// <summary>
        /// Parent Entry.
        /// </summary>
        [LinkedHardLinkMethod]
        IDataEntry Parent { get; }

        /// <summary>
        /// Number of named children; sequential children are counted apart in
        /// SequentialChildsCount.
        /// </summary>
        [LinkedHardLinkMethod]
        int ChildCount { get;}

        [LinkedHardLinkMethod]
        string[] ChildNames { get; }

        [LinkedHardLinkMethod]
        int PropertyCount { get; }

        [LinkedHardLinkMethod]
        string[] PropertyNames { get; }

        [LinkedHardLinkMethod]
        int FieldCount { get; }

        [LinkedHardLinkMethod]
        string[] FieldNames { get; }

        /// <summary>
        /// Number of index-addressed children reached through SequentialChild, kept apart from the
        /// named children.
        /// </summary>
        [LinkedHardLinkMethod]
        int SequentialChildsCount { get; }

        [LinkedHardLinkMethod]
        bool ReadOnly { get; }

        [LinkedHardLinkMethod]
        bool ChildExists(string ChildName);

        /// <summary>
        /// Single-argument lookup; the overload with canCreate decides whether a missing child is
        /// created.
        /// </summary>
        [LinkedHardLinkMethod]
        IDataEntry Child(string ChildName);

        [LinkedHardLinkMethod]
        IDataEntry Child(string ChildName, bool canCreate);

        /// <summary>
        /// Lookup that reports a missing child through the return value instead of creating it.
        /// </summary>
        [LinkedHardLinkMethod]
        bool TryGetChild(string ChildName, out IDataEntry tKey);

        /// <summary>
        /// Index-addressed access; the index range is the one given by SequentialChildsCount.
        /// </summary>
        [LinkedHardLinkMethod]
        IDataSequentialChild SequentialChild(int index);

        [LinkedHardLinkMethod]
        IDataSequentialChild AddNewSequentialChild();

        /// <summary>
        /// Inserts at the given index, so sequential children at or after that index come after the
        /// new one.
        /// </summary>
        [LinkedHardLinkMethod]
        IDataSequentialChild InsertNewSequentialChild(int index);

        [LinkedHardLinkMethod]
        IEnumerable<IDataSequentialChild> GetSequentialChildEnumerator();

        [LinkedHardLinkMethod]
        bool PropertyExists(string PropertyName);

        [LinkedHardLinkMethod]
        IDataEntry Property(string PropertyName);

        [LinkedHardLinkMethod]
        IDataEntry Property(string PropertyName, bool canCreate);

        [LinkedHardLinkMethod]
        bool TryGetProperty(string PropertyName, out IDataEntry tProp);

        /// <summary>
        /// Return a data field. If the field don't exists, it will return a non existent field. Trying to set values on a non existent field will result
        /// in the creation of the missing field. To know if a field is existent, use the FieldExists method.
        /// This method return the same value as the Fields method.
        /// </summary>
        [LinkedHardLinkMethod]
        IDataField this[string FieldName] { get; }

        /// <summary>
        /// Return a data field. If the field don't exists, it will return a non existent field. Trying to set values on a non existent field will result
        /// in the creation of the missing field. To know if a field is existent, use the FieldExists method.
        /// This method return the same value as the Fields method.
        /// </summary>
        [LinkedHardLinkMethod]
        IDataField this[string FieldName, bool canCreate] { get; }

        [LinkedHardLinkMethod]
        bool FieldExists(string FieldName);

        /// <summary>
        /// Return a data field. If the field don't exists, it will return a non existent field. Trying to set values on a non existent field will result
        /// in the creation of the missing field. To know if a field is existent, use the FieldExists method.
        /// This method return the same value as the this[] method.
        /// </summary>
        [LinkedHardLinkMethod]
        IDataField Field(string FieldName);

        /// <summary>
        /// Return a data field. If the field don't exists, it will return a non existent field. Trying to set values on a non existent field will result
        /// in the creation of the missing field. To know if a field is existent, use the FieldExists method.
        /// This method return the same value as the this[] method.
        /// </summary>
        [LinkedHardLinkMethod]
        IDataField Field(string FieldName, bool canCreate);

        /// <summary>
        /// Removes a named child; the overload taking a key is the form for use when the entry is
        /// locked.
        /// </summary>
        [LinkedHardLinkMethod]
        void DeleteChild(string ChildName);

        /// <summary>
        /// Key overload of DeleteChild; the key is meant to match the lock object of ILockable.
        /// </summary>
        [LinkedHardLinkMethod]
        void DeleteChild(object key, string ChildName);

        [LinkedHardLinkMethod]
        void DeleteProperty(string PropertyName);

        [LinkedHardLinkMethod]
        void DeleteProperty(object key, string PropertyName);

        [LinkedHardLinkMethod]
        void DeleteField(string FieldName);

        /// <summary>
        /// Key overload of DeleteField for locked entries; CanDeleteField tells whether a field may
        /// be removed at all.
        /// </summary>
        [LinkedHardLinkMethod]
        void DeleteField(object key, string FieldName);     

        [LinkedHardLinkMethod]
        void ClearChilds();

        [LinkedHardLinkMethod]
        void ClearChilds(object key);

        [LinkedHardLinkMethod]
        void ClearSequentialChilds();

        [LinkedHardLinkMethod]
        void ClearSequentialChilds(object key);

        [LinkedHardLinkMethod]
        void ClearFields();

        [LinkedHardLinkMethod]
        void ClearFields(object key);

        [LinkedHardLinkMethod]
        void ClearProperties();

        [LinkedHardLinkMethod]
        void ClearProperties(object key);

        [LinkedHardLinkMethod]
        void ClearAttributes();

        [LinkedHardLinkMethod]
        void ClearAttributes(object key);

        /// <summary>
        /// Clears children, sequential children, fields, properties and attributes, each of which
        /// also has its own Clear method.
        /// </summary>
        [LinkedHardLinkMethod]
        void ClearAll();

        [LinkedHardLinkMethod]
        void ClearAll(object key);

        /// <summary>
        /// True when this entry was reached as a property of its parent rather than as a child.
        /// </summary>
        [LinkedHardLinkMethod]
        bool IsProperty { get; }

        /// <summary>
        /// Walks the tree and lets the callback choose, for each entry, whether to add it and
        /// whether to descend into its children and properties.
        /// </summary>
        [LinkedHardLinkMethod]
        IDataEntry[] Select(SelectCallBack callBack);

        /// <summary>
        /// Attribute collections are kept by name; canCreate decides whether a missing collection
        /// is made.
        /// </summary>
        IDataEntryAttributes LoadAttributesCollection(String name, bool canCreate);

        void DeleteAttributesCollection(String name);

        String[] EnumAttributesCollectionNames();

        bool AttributesCollectionExists(String name);

        /// <summary>
        /// Tests ancestry against the given entry.
        /// </summary>
        bool IsChildOf(IDataEntry entry);

        string FullName { get; }

        string ParentFullName { get; }

        /// <summary>
        /// Path of this entry relative to the given ancestor; the second overload chooses whether
        /// the ancestor's own name leads the path.
        /// </summary>
        string FullNameFrom(IDataEntry aParentEntry);

        string FullNameFrom(IDataEntry aParentEntry, bool includeParentEntryName);
    }
}
