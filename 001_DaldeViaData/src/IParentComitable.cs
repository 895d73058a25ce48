/*
 * Element that can commit its parent, reporting the outcome as a boolean.
 */
using System;

namespace DaldeVia.Data
{
    public interface IParentComitable
    {
        event EventHandler OnParentCommited;
        bool CommitParent();
    }
}
