using System;
using DaldeVia.Data.IO;

namespace DaldeVia.Data.Implementations.Luna.Streams
{
    /// <summary>
    /// Flux public remis par un champ : chaque instance tient une référence sur le flux partagé et
    /// la rend une seule fois, à la fermeture (si elle est permise) ou à la finalisation.
    /// </summary>
    public class LunaRefCountedStreamWrapper<T> : GenericStreamObjectContainer<T> where T : ILunaRefCountedStream
    {
        private bool canClose;
        protected bool refCountFinalized = false;

        public LunaRefCountedStreamWrapper(T target, bool canClose)
            : base(target, true)
        {
            target.RefCount++;
            this.canClose = canClose;
        }

        ~LunaRefCountedStreamWrapper()
        {
            try
            {
                FinalizeRefCount();
            }
            catch (ObjectDisposedException)
            { }
        }

        protected override void Dispose(bool disposing)
        {
            if (canClose)
            {
                base.Dispose(disposing);
                FinalizeRefCount();
            }
        }

        public override void Close()
        {
            if (canClose)
            {
                T t = Target;
                base.Close();
                FinalizeRefCount(t);
            }
        }

        private void FinalizeRefCount()
        {
            FinalizeRefCount(Target);
        }

        private void FinalizeRefCount(T t)
        {
            lock (this)
            {
                if (!refCountFinalized)
                {
                    refCountFinalized = true;
                    if (t != null) t.RefCount--;
                }
            }
        }
    }
}
