/*
 * Deletion contract: before and after events, a deletability check, a deleted flag, and key-taking
 * overloads of both the check and the delete.
 */
using System;

namespace DaldeVia.Data
{
    public interface IDatabaseDeletable
    {
        event EventHandler OnBeforeDelete;
        event EventHandler OnAfterDelete;

        void RaiseOnBeforeDelete();
        void RaiseOnAfterDelete();

        bool CanDelete { get; }
        bool CanDeleteKey(object key);
        void Delete();
        void Delete(object key);
        bool Deleted { get; }
    }
}
