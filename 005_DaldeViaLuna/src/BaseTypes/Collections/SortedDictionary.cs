/*
 * Sorted dictionary that fits this library's IDictionary contract. Each member works on a wrapped
 * System.Collections.Generic.SortedDictionary, so keys stay ordered by K's default comparer. A
 * duplicate Add returns false instead of throwing, and Retrieve is the lookup that does not throw.
 * Keys and Values are handed out through a nested read-only view whose mutators throw
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;

namespace DaldeVia.Luna.BaseTypes.Collections
{
    /// <summary>
    /// Dictionnaire trié par clé, au contrat IDictionary de cette bibliothèque
    /// </summary>
    public class SortedDictionary<K, V> : IDictionary<K, V>
    {
        /// <summary>
        /// Only store of the entries; the wrapped dictionary rejects a null key with
        /// ArgumentNullException.
        /// </summary>
        private System.Collections.Generic.SortedDictionary<K, V> items = new System.Collections.Generic.SortedDictionary<K, V>();

        public virtual bool IsReadOnly
        {
            get { return false; }
        }

        public virtual bool Add(K key, V value)
        {
            // Checked first so a duplicate key returns false and keeps its old value, where
            // items.Add alone would throw ArgumentException.
            if (items.ContainsKey(key)) return false;
            items.Add(key, value);
            return true;
        }

        public virtual int Count
        {
            get { return items.Count; }
        }

        /// <summary>
        /// The getter throws KeyNotFoundException for a missing key; the setter adds or overwrites,
        /// unlike Add, which never overwrites.
        /// </summary>
        public virtual V this[K key]
        {
            get { return items[key]; }
            set { items[key] = value; }
        }

        public virtual void CopyTo(KeyValuePair<K, V>[] array, int index)
        {
            // Writes in key order from index with no bounds check: 3 entries copied at index 2
            // fill slots 2, 3 and 4, and a shorter array throws after the earlier slots are
            // written.
            foreach (KeyValuePair<K, V> kv in this)
            {
                array[index++] = kv;
            }
        }

        public virtual bool Retrieve(K key, out V value)
        {
            // False with default(V) in value when the key is absent.
            return items.TryGetValue(key, out value);
        }

        public virtual ICollection<K> Keys
        {
            // A new view is made on each call over the wrapped key collection, so it reflects
            // later additions and removals.
            get { return new ReadOnlyCollection<K>(items.Keys); }
        }

        public virtual ICollection<V> Values
        {
            get { return new ReadOnlyCollection<V>(items.Values); }
        }

        public virtual bool Remove(K key)
        {
            return items.Remove(key);
        }

        public virtual void Clear()
        {
            items.Clear();
        }

        public virtual IEnumerator<KeyValuePair<K, V>> GetEnumerator()
        {
            foreach (System.Collections.Generic.KeyValuePair<K, V> kv in items)
            {
                // Each wrapped pair is rebuilt from its key and value into the KeyValuePair type
                // this class exposes.
                yield return new KeyValuePair<K, V>(kv.Key, kv.Value);
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Vue en lecture seule sur les clés ou les valeurs
        /// </summary>
        private class ReadOnlyCollection<T> : ICollection<T>
        {
            private System.Collections.Generic.ICollection<T> source;

            public ReadOnlyCollection(System.Collections.Generic.ICollection<T> source)
            {
                // Keeps the reference it is given; the view copies nothing.
                this.source = source;
            }

            public bool IsReadOnly { get { return true; } }
            public bool Add(T item) { throw new NotSupportedException(); }
            public int Count { get { return source.Count; } }
            public bool Contains(T item) { return source.Contains(item); }
            public void CopyTo(T[] array, int index) { source.CopyTo(array, index); }
            public bool Remove(T item) { throw new NotSupportedException(); }
            public void Clear() { throw new NotSupportedException(); }
            public IEnumerator<T> GetEnumerator() { return source.GetEnumerator(); }
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return source.GetEnumerator(); }
        }
    }
}
