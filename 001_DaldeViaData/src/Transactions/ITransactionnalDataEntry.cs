/*
 * Data entry with explicit commit and rollback, and events around commit.
 */
using System;
using DaldeVia.Data.Collections;

namespace DaldeVia.Data.Transactions
{
    public interface ITransactionnalDataEntry : IDataEntry
    {
        event EventHandler OnBeforeCommit;
        event EventHandler OnAfterCommit;
        void Commit();
        void RollBack();
    }
}
