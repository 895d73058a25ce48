/*
 * Exposes the children of an IDataEntry as typed objects keyed by TKey, converting each key to a
 * case-insensitive string and building values through protectedGetChild. GetChild and TryGetChild
 * both go through ProcessGetChild, which reuses one cached object per entry while caching is on
 * and attaches a delete handler to each entry once. OnListChanged can be suspended; a change made
 * while suspended is remembered, and ResumeListChangedEvent then fires the event once. Clear mutes
 * notifications while it runs and raises a single one at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DaldeVia.Data.Models
{
    public abstract class CustomDbObjectCollection<TKey, TValue> : CustomDbObject where TValue : CustomDbObject
    {
        /// <summary>
        /// StringToKey has to invert KeyToString, because Childs feeds the converted ChildNames
        /// back through the creating indexer, so a mismatched key would reach a different or newly
        /// created entry.
        /// </summary>
        protected abstract Collections.NotCaseSensitiveString KeyToString(TKey key);
        protected abstract TKey StringToKey(Collections.NotCaseSensitiveString value);
        /// <summary>
        /// Called on a cache miss, and on every lookup while CanCacheValues is false.
        /// </summary>
        protected abstract TValue protectedGetChild(IDataEntry child);

        /// <summary>
        /// Records which entries already have an OnAfterDelete handler, so repeated lookups of the
        /// same entry do not stack handlers.
        /// </summary>
        protected virtual Dictionary<IDataEntry, TValue> HandledKeys
        {
            get
            {
                if (handledKeys == null) handledKeys = new Dictionary<IDataEntry, TValue>();
                return handledKeys;
            }
        }

        protected virtual Dictionary<IDataEntry, TValue> RunningObjects
        {
            get
            {
                if (runningObjects == null) runningObjects = new Dictionary<IDataEntry, TValue>();
                return runningObjects;
            }
        }

        Dictionary<IDataEntry, TValue> runningObjects = null;
        Dictionary<IDataEntry, TValue> handledKeys = null;

        bool canCacheValues = true;
        /// <summary>
        /// Turning caching off empties the cache, so caching resumes from nothing when it is turned
        /// back on.
        /// </summary>
        protected virtual bool CanCacheValues { get { return canCacheValues; } set { canCacheValues = value; if (!value) RunningObjects.Clear(); } }

        protected bool listChangedSuspended = false;
        bool listChanged = false;
        bool ignoreListChanged = false;
        public CustomDbObjectCollection(IDataEntry Key):base(Key,null)
        {
        }

        public virtual bool ListChangedSuspended
        {
            get
            {
                return listChangedSuspended;
            }
        }

        protected bool ListChanged
        {
            get { return listChanged; }
        }

        public virtual void SuspensListChangedEvent()
        {
            listChangedSuspended = true;
        }

        public virtual void ResumeListChangedEvent()
        {
            ResumeListChangedEvent(false);
        }

        public virtual void ResumeListChangedEvent(bool ForceUpdate)
        {
            listChangedSuspended = false;
            // ForceUpdate fires the event even when no change was recorded during the suspension.
            if (ForceUpdate || ListChanged) RaiseOnListChanged();
        }

        public event EventHandler OnListChanged;

        protected virtual void RaiseOnListChanged()
        {

            if (!ignoreListChanged)
            {
                // The flag is set before the suspend check so that a suppressed change is
                // remembered, and it is cleared only after the event has been delivered.
                listChanged = true;

                if (listChangedSuspended) return;

                if (OnListChanged != null) OnListChanged(this, EventArgs.Empty);

                listChanged = false;
            }
        }

        public virtual bool ChildExists(TKey ChildKey)
        {
            return base.Key.ChildExists(KeyToString(ChildKey));
        }

        public virtual bool TryGetChild(TKey ChildKey, out TValue Value)
        {
            Value = null;

            IDataEntry child;
            if (!base.Key.TryGetChild(KeyToString(ChildKey), out child)) return false;

            Value = ProcessGetChild(false, child);

            return true;
        }

        public virtual TValue GetChild(TKey ChildKey, bool CanCreate)
        {
            bool created = false;

            // Existence is checked before Child(..., true) can create the entry; checked
            // afterwards, a new child would look pre-existing and no change would be raised.
            if (CanCreate && !ChildExists(ChildKey)) created = true;

            IDataEntry child = base.Key.Child(KeyToString(ChildKey), CanCreate);

            return ProcessGetChild(created, child);
        }

        protected virtual TValue ProcessGetChild(bool created, IDataEntry child)
        {
            TValue value;

            if (CanCacheValues && RunningObjects.ContainsKey(child))
            {
                value = RunningObjects[child];
            }
            else
            {
                value = protectedGetChild(child);

                if(CanCacheValues) RunningObjects[child] = value;
            }

            if (!HandledKeys.ContainsKey(child))
            {
                // Once an entry is deleted it leaves HandledKeys, so a later lookup of a recreated
                // entry attaches a fresh handler; listeners are notified.
                child.OnAfterDelete += delegate(object sender, EventArgs e) 
                {
                    if (HandledKeys.ContainsKey(sender as IDataEntry)) HandledKeys.Remove(sender as IDataEntry); 
                    RaiseOnListChanged();
                };
                HandledKeys[child] = value;
            }

            // Only creation raises the event here; fetching an existing child is silent.
            if (created) RaiseOnListChanged();

            return value;
        }

        public virtual TValue GetChild(TKey ChildKey)
        {
            // The single-key overload and the one-argument indexer create missing children.
            return GetChild(ChildKey, true);
        }

        public virtual TValue this[TKey ChildKey]
        {
            get
            {
                return GetChild(ChildKey);
            }
        }

        public virtual TValue this[TKey ChildKey, bool CanCreate]
        {
            get
            {
                return GetChild(ChildKey, CanCreate);
            }
        }

        public virtual void Clear()
        {
            // While this flag is set, any RaiseOnListChanged call made during the clear does
            // nothing; finally resets it and raises exactly one notification, even if clearing
            // throws.
            ignoreListChanged = true;
            try
            {
                RunningObjects.Clear();
                Key.ClearChilds();
            }
            finally
            {
                ignoreListChanged = false;
                RaiseOnListChanged();
            }
        }



        public virtual int ChildCount
        {
            get
            {
                return Key.ChildCount;
            }
        }

        public virtual TKey[] ChildNames
        {
            get
            {
                string[] keys = Key.ChildNames;
                List<TKey> result = new List<TKey>();
                // Keys come back in the order Key.ChildNames returns them.
                for (int x = 0; x < keys.Length; x++) result.Add(StringToKey(keys[x]));
                return result.ToArray();
            }

        }

        public virtual TValue[] Childs
        {
            get
            {
                TKey[] keys = this.ChildNames;
                TValue[] result = new TValue[keys.Length];
                for (int x = 0; x < keys.Length; x++)
                {
                    // The indexer creates on demand, and each value goes through ProcessGetChild,
                    // so cached objects are reused.
                    result[x]= this[keys[x]];
                }
                return result;
            }
        }

        
    }

    public abstract class DeletableCustomDbObjectCollection<TKey, TValue> : CustomDbObjectCollection<TKey, TValue> where TValue:DeletableCustomDbObject
    {
        public DeletableCustomDbObjectCollection(IDataEntry Key) : base(Key) { }

        public virtual void Delete()
        {
            // Deletes the underlying entry that backs this collection.
            Key.Delete();
        }
    }
}
