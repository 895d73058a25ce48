/*
 * Throw helpers for the data layer, so callers can guard in one line. KeyNotFound,
 * ThrowInternalError and ThrowCannotDeleteError always throw. CheckReadOnly throws
 * ReadOnlyException when its flag is true. CheckWriteAccess runs that read-only check first, then
 * passes the key to the lock helper's CheckLocked if a helper is given.
 */
using System;
using System.Collections.Generic;
using DaldeVia.Data.IO;
using DaldeVia.Data;
using DaldeVia.Data.Utils.BaseObjects;

namespace System
{
    public static class ExceptionsHelper
    {
        public static void KeyNotFound(String key)
        {
            throw new Collections.Generic.KeyNotFoundException(String.Format("Clef introuvable : {0}", key));
        }

        internal static void ThrowInternalError(string p)
        {
            throw new InvalidOperationException(String.Format("Internal error : {0}", p));
        }

        public static void ThrowCannotDeleteError()
        {
            throw new InvalidOperationException("La suppression de cette entrée n'est pas autorisée");
        }

        internal static void CheckReadOnly(bool b)
        {
            if (b) throw new ReadOnlyException();
        }

        internal static void CheckWriteAccess(bool ReadOnly, LockHelper lock_helper, object key)
        {
            CheckReadOnly(ReadOnly);
            if (lock_helper != null)
                lock_helper.CheckLocked(key);
        }
   }
}
