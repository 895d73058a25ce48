/*
 * Pairs one key with one value and exposes both through read-only properties.
 */
namespace DaldeVia.Luna.BaseTypes.Collections {
    public struct KeyValuePair<K, V> {
        /// <summary>
        /// These fields are internal, so code in the same assembly can still reassign them after
        /// construction.
        /// </summary>
        internal K _Key;
        internal V _Value;
        public K    Key { get{ return _Key;}}
        public V Value { get{ return _Value;}}
        
        public KeyValuePair(K key, V value){
            this._Key = key;
            this._Value = value;
        }
    }
}
