/*
 * Keeps a bounded pool of reusable T values, each wrapped in an ObjectPoolItem that puts itself
 * back into its manager's linked-list cache when disposed or, failing that, when finalized. The
 * constructor pre-fills the cache through the allocator delegate, and ObtainItem takes from the
 * cache before building new items. Items enter the cache at the front and leave from the back, so
 * the earliest returned item is handed out first. Cache changes are serialized by locking the
 * list, and the append methods refuse items once the count reaches MaxCachedItemCount.
 */
using System;
using System.Collections.Generic;

namespace DaldeVia.Luna.BaseTypes
{
    public class ObjectPoolManager<T>
    {
        #region Définition et implémentation de la classe ObjectPoolItem
        /// <summary>
        /// Représente un élément dans le cache
        /// </summary>
        public class ObjectPoolItem : IDisposable
        {
            #region Champ globaux
            /// <summary>
            /// Node reused each time the finalizer re-adds this item. The constructor always leaves
            /// it null, so MyNode creates it on first use unless the setter fills it first.
            /// </summary>
            private LinkedListNode<ObjectPoolItem> myNode = null;
            private T value;
            private ObjectPoolManager<T> parent;
            private bool disposed = false;
            #endregion

            #region Constructeur par défaut
            public ObjectPoolItem(T newItem, ObjectPoolManager<T> parent, LinkedListNode<ObjectPoolItem> myNode)
            {
                value = newItem;
                this.parent = parent;
                this.myNode = null;
            }
            #endregion

            #region Proriétés simples
            /// <summary>
            /// Creates the node lazily and then keeps returning that same node, so repeated returns
            /// to the cache do not allocate again.
            /// </summary>
            public virtual LinkedListNode<ObjectPoolItem> MyNode
            {
                get
                {
                    if (myNode == null) myNode = new LinkedListNode<ObjectPoolItem>(this);
                    return myNode;
                }
                set
                {
                    myNode = value;
                }
            }

            public virtual T Value
            {
                get { return value; }
            }

            public virtual ObjectPoolManager<T> Parent
            {
                get { return parent; }
            }

            /// <summary>
            /// Called by GetItemFromCache as the item leaves the cache, so the next Dispose returns
            /// it to the pool again.
            /// </summary>
            public virtual void UnDispose()
            {
                disposed = false;
            }
            #endregion

            #region Tout est dans le destructeur
            /// <summary>
            /// Runs when an item is dropped without Dispose, or after Dispose found the cache full.
            /// Unless the process is shutting down, it puts the item back through its node and
            /// re-registers for finalization, so the resurrected item can be recycled again when
            /// next abandoned. If the cache is full, the item is left to be collected.
            /// </summary>
            ~ObjectPoolItem()
            {
                if (Environment.HasShutdownStarted) return;
                if (Parent.CanAddItem && Parent.AppendItemToCache(MyNode))
                {
                    GC.ReRegisterForFinalize(this);
                }
                //Sinon on passe
            }
            #endregion

            #region IDispose
            /// <summary>
            /// Returns the item at most once per checkout, because the disposed flag stops a second
            /// Dispose from adding it twice. Finalization is suppressed only when the cache
            /// accepted the item, so with a full pool the finalizer gets another try later.
            /// </summary>
            public void Dispose()
            {
                if (!disposed)
                {
                    disposed = true;
                    if (Parent.AppendItemToCache(this)) GC.SuppressFinalize(this);
                }
            }
            #endregion
        }
        #endregion

        #region Champ globaux
        /// <summary>
        /// Delegate qui définit la signature de la méthode de création d'OPI
        /// </summary>
        public delegate T CreateNewItemMethod();

        private int baseCachedItemCount;
        private int maxCachedItemCount;
        private CreateNewItemMethod newItemAllocator;
        private LinkedList<ObjectPoolItem> cache = new LinkedList<ObjectPoolItem>();
        #endregion

        #region Constructeur

        /// <summary>
        /// Rejects a null allocator, a base count below 1 and a maximum below the base, then
        /// pre-fills the cache. Example: base 2 and max 5 call the allocator twice and leave two
        /// cached items, with room for three more returned items.
        /// </summary>
        public ObjectPoolManager(int baseCachedItemCount, int maxCachedItemCount, CreateNewItemMethod newItemAllocator)
        {
            if (newItemAllocator == null) throw new ArgumentNullException("newItemAllocator");
            if (baseCachedItemCount < 1) throw new ArgumentOutOfRangeException("baseCachedItemCount");
            if (maxCachedItemCount < baseCachedItemCount) throw new ArgumentOutOfRangeException("maxCachedItemCount");
            this.maxCachedItemCount = maxCachedItemCount;
            this.baseCachedItemCount = baseCachedItemCount;
            this.newItemAllocator = newItemAllocator;
            ObjectPoolItem item;
            LinkedListNode<ObjectPoolItem> node;
            for (int i = 0; i < baseCachedItemCount; i++)
            {
                node = new LinkedListNode<ObjectPoolItem>(item = new ObjectPoolItem(NewItemAllocator(), this, null));
                item.MyNode = node;
                Cache.AddFirst(node);
            }
        }
        #endregion

        #region Propriétés
        protected virtual LinkedList<ObjectPoolItem> Cache
        {
            get { return cache; }
        }

        public virtual int CacheCount { get { return Cache.Count; } }

        /// <summary>
        /// Both overloads insert at the front and re-check CanAddItem while holding the cache lock,
        /// so concurrent returns cannot push the count past MaxCachedItemCount. A false result
        /// means the item was not cached.
        /// </summary>
        public virtual bool AppendItemToCache(ObjectPoolItem item)
        {
            lock (Cache)
            {
                if (CanAddItem)
                {
                    Cache.AddFirst(item);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// True while Count is below MaxCachedItemCount. It is read without the lock, so outside
        /// the append methods it is only a hint.
        /// </summary>
        public virtual bool CanAddItem
        {
            get
            {
                if (!(Cache.Count < MaxCachedItemCount)) return false; else return true;
            }
        }

        public virtual bool AppendItemToCache(LinkedListNode<ObjectPoolItem> item)
        {
            lock (Cache)
            {
                if (CanAddItem)
                {
                    Cache.AddFirst(item);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Takes the back entry, the one added earliest, and returns null when the cache is empty.
        /// The item's disposed flag is cleared before it is handed out.
        /// </summary>
        protected virtual ObjectPoolItem GetItemFromCache()
        {
            ObjectPoolItem item;
            lock (Cache)
            {
                if (!(Cache.Count > 0)) return null;
                item = Cache.Last.Value;
                Cache.RemoveLast();
                item.UnDispose();
                return item;
            }
        }

        public virtual int BaseCachedItemCount
        {
            get { return baseCachedItemCount; }
        }

        public virtual int MaxCachedItemCount
        {
            get { return maxCachedItemCount; }
        }

        protected virtual CreateNewItemMethod NewItemAllocator
        {
            get { return newItemAllocator; }
        }
        #endregion

        #region Fonctionnalités
        public virtual ObjectPoolItem ObtainItem()
        {
            return ObtainItem(true);
        }

        /// <summary>
        /// Prefers a cached item and builds a new one only when the cache is empty and canCreateNew
        /// is true, so passing false can return null.
        /// </summary>
        public virtual ObjectPoolItem ObtainItem(bool canCreateNew)
        {
            ObjectPoolItem item = GetItemFromCache();
            if (item != null || !canCreateNew)
            {
                return item;
            }
            else
            {
                item = InternalNewItem();
                return item;
            }
        }

        /// <summary>
        /// New items are not added to the cache here. They join it only when disposed or finalized,
        /// and only if there is room under the maximum.
        /// </summary>
        protected virtual ObjectPoolItem InternalNewItem()
        {
            return new ObjectPoolItem(NewItemAllocator(), this, null);
        }
        #endregion
    }
}
