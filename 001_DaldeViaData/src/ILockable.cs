/*
 * Locking by key object: lock, unlock, safe unlock, and a per-key write check.
 */
namespace DaldeVia.Data
{
    public interface ILockable
    {
        bool Locked { get; }
        object LockObject { get; }

        void Lock(object key);
        void UnLock(object key);
        bool SafeUnLock(object key);
        bool CanWrite(object key);
    }
}
