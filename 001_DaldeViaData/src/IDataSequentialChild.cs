using System;
using DaldeVia.Data.Transactions;

namespace DaldeVia.Data
{
    /// <summary>
    /// Interface for SequentialChilds that will be sorted by their their childindex
    /// </summary>
    public interface IDataSequentialChild : IEquatable<IDataSequentialChild>, ILockable, IParentComitable, IDatabaseDeletable, IDatabaseElement
    {
        /// <summary>
        /// Position that sets the sort order of this child among its siblings.
        /// </summary>
        int ChildIndex { get; }
        bool ReadOnly { get; }
        /// <summary>
        /// Each sequential child holds two fields: a primary and a secondary one.
        /// </summary>
        IDataField PrimaryField { get;}
        IDataField SecondaryField { get; }
    }
}
