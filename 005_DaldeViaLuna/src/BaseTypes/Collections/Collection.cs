using System;
using System.Collections.Generic;

namespace DaldeVia.Luna.BaseTypes.Collections
{
    /// <summary>
    /// Collection contract of this library. Add returns a bool instead of void, unlike the one in
    /// System.Collections.Generic.
    /// </summary>
    public interface ICollection<T> : IEnumerable<T>
    {
        bool IsReadOnly { get; }
        bool Add(T item);
        Int32 Count { get; }
        bool Contains(T item);
        void CopyTo(T[] array, Int32 index);
        bool Remove(T item);
        void Clear();
    }

    /// <summary>
    /// Dictionary contract of this library. Add returns a bool and lookups go through Retrieve, not
    /// TryGetValue.
    /// </summary>
    public interface IDictionary<K, V> : IEnumerable<KeyValuePair<K, V>>
    {
        bool IsReadOnly { get; }
        bool Add(K key, V value);
        Int32 Count { get; }
        V this[K key] { get; set; }
        void CopyTo(KeyValuePair<K, V>[] array, Int32 index);
        /// <summary>
        /// Récupère une valeur selon sa clé spécifiée.
        /// </summary>
        /// <param name="key">Clé de l'objet</param>
        /// <param name="value">Objet récupéré</param>
        /// <returns>True si un objet a été trouvé avec cette Clé d'accès.</returns>
        bool Retrieve(K key, out V value);
        ICollection<K> Keys { get; }
        ICollection<V> Values { get; }
        bool Remove(K key);
        void Clear();
    }
}
