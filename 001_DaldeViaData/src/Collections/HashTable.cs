using System;
using System.Collections;
using System.Security;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;

namespace DaldeVia.Data.Collections{
	/// <summary>
	/// Représente une implémentation de chaîne qui n'est pas sensible à la case.
	/// </summary>
	public class NotCaseSensitiveString : MarshalByRefObject, IComparable, ICloneable, IComparable<NotCaseSensitiveString>, IComparable<string>, IEquatable<NotCaseSensitiveString>, IEquatable<string>{//variant of strings.


		/// <summary>
		/// Crée une duplication de chaîne non sensible à la case.
		/// </summary>
		/// <param name="value">La chaîne à copier.</param>
		public NotCaseSensitiveString(string value) {
			// The text keeps its original case, which ToString returns. Only comparisons ignore
			// case.
			template = value;
		}
		
		/// <summary>
		/// Duplique la chaîne.
		/// </summary>
		/// <returns>La copie.</returns>
		public virtual object Clone() {
			return new NotCaseSensitiveString(template);
		}

		/// Serves the default hash function.
		public override int GetHashCode(){
			// Hashes the upper-cased form, so strings that differ only in letter case hash alike.
			// A null template throws NullReferenceException here.
			return upper_template.GetHashCode();
		}

		protected string template;
		protected string upper_template{	
			get{
				// Computed on the first call and then kept. Later changes to template are not
				// reflected.
				if (_upper_template == null && template != null) {
					_upper_template = template.ToUpper();
				}
				return _upper_template;
			}
		}

		protected string _upper_template = null;
		
		/// <summary>
		/// Spécifie la valeur de la chaîne.
		/// </summary>
		public override string ToString() {
			return template;
		}


		/// <summary>
		/// Retourne une valeur indiquant si la chaîne est égale à la spécification ( non sensible à la casse ).
		/// </summary>
		/// <param name="value">La chaîne avec laquelle on test l'égalité.</param>
		/// <returns>La valeur.</returns>
		public virtual bool Equals(NotCaseSensitiveString value) {
			if (value == null) return false;
			// Ordinal comparison ignoring case. Example: "abc" equals "ABC".
			return template.Equals(value.template, System.StringComparison.OrdinalIgnoreCase);
		}
		
		/// <summary>
		/// Retourne une valeur indiquant si la chaîne est égale à la spécification ( non sensible à la casse ).
		/// </summary>
		/// <param name="value">La chaîne avec laquelle on test l'égalité.</param>
		/// <returns>La valeur.</returns>
		public virtual bool Equals(string value) {
			if (value == null) return false;
			return template.Equals(value, System.StringComparison.OrdinalIgnoreCase);
		}


		/// <summary>
		/// Retourne une valeur indiquant si la chaîne est égale à la spécification ( non sensible à la casse ).
		/// </summary>
		/// <param name="value">La chaîne avec laquelle on test l'égalité.</param>
		/// <returns>La valeur.</returns>
		public override bool Equals(object obj) {
			// A plain string argument returns false here even when the text matches. Only
			// NotCaseSensitiveString instances can compare equal through object.
			if (!(obj is NotCaseSensitiveString) || obj == null) return false;
			return Equals((string)(NotCaseSensitiveString)obj);
		}

		/// <summary>
		/// Compare une chaîne avec la spécification ( non sensible à la casse ).
		/// </summary>
		/// <param name="value">La chaîne avec laquelle on test l'égalité.</param>
		/// <returns>0 : Equal. 1 : Plus grand que. -1 : Plus petit que.</returns>
		public virtual int CompareTo(NotCaseSensitiveString value) {
			if (value == null) return 1;
			else if (template.Equals(value.template, System.StringComparison.OrdinalIgnoreCase)) return 0;
			return template.CompareTo(value.template);
		}

		/// <summary>
		/// Compare une chaîne avec la spécification ( non sensible à la casse ).
		/// </summary>
		/// <param name="value">La chaîne avec laquelle on test l'égalité.</param>
		/// <returns>0 : Equal. 1 : Plus grand que. -1 : Plus petit que.</returns>
		public virtual int CompareTo(object value) {
			if (value == null) return 1;

			// A cast from object is a runtime reference cast, not the user-defined conversion.
			// Only a string or NotCaseSensitiveString argument works, and any other type
			// throws InvalidCastException.
			if (value is NotCaseSensitiveString) return CompareTo((NotCaseSensitiveString)value);
			return CompareTo((string)value);
		}

		/// <summary>
		/// Compare une chaîne avec la spécification ( non sensible à la casse ).
		/// </summary>
		/// <param name="value">La chaîne avec laquelle on test l'égalité.</param>
		/// <returns>0 : Equal. 1 : Plus grand que. -1 : Plus petit que.</returns>
		public virtual int CompareTo(string strB) {

			if (strB == null) return 1;
			// Case-insensitive equality gives 0. Otherwise the order comes from the
			// culture-sensitive string.CompareTo.
			if (template.Equals(strB, System.StringComparison.OrdinalIgnoreCase)) return 0;
			return template.CompareTo(strB);
		}
		
		/// <summary>
		/// Compare 2 chaînes non sensible à la case.
		/// </summary>
		/// <param name="a">La première chaîne.</param>
		/// <param name="b">La deuxième</param>
		/// <returns>La valeur ( true / false ).</returns>
		public static bool operator ==(NotCaseSensitiveString a, NotCaseSensitiveString b){
			// object.Equals is used so that the null checks do not call this operator again.
			if (object.Equals(a, null))
				return object.Equals(b, null);
			else if (object.Equals(b, null)) return false;
			return a.Equals(b);
		}



		/// <summary>
		/// Compare 2 chaînes non sensible à la case.
		/// </summary>
		/// <param name="a">La première chaîne.</param>
		/// <param name="b">La deuxième</param>
		/// <returns>La valeur ( true / false ).</returns>
		public static bool operator !=(NotCaseSensitiveString a, NotCaseSensitiveString b){
			return !(a == b);
		}
		

		/// <summary>
		/// Convertit la chaîne en chaîne classique.
		/// </summary>
		/// <param name="a">La chaîne à convertir.</param>
		/// <returns>Le résultat</returns>
		public static implicit operator string(NotCaseSensitiveString a){
			if (a == null) return null;
			return a.ToString();
		}
		
		/// <summary>
		/// Convertit la chaîne en chaîne non sensible à la case.
		/// </summary>
		/// <param name="a">La chaîne à convertir.</param>
		/// <returns>Le résultat</returns>
		public static implicit operator NotCaseSensitiveString(string a){//string input.
			// Empty input always maps to one shared instance.
			if (a == null) return null; else if (a == "") return emptyString;
			NotCaseSensitiveString ret = null;
			lock(implicitCache){
				// Equal strings share one instance while cached. Once a new entry pushes the count
				// past 500, the whole cache is cleared, including that entry, which is still
				// returned. The lock is needed because the cache is static.
				if (!implicitCache.TryGetValue(a, out ret)) {
					implicitCache[a] = ret = new NotCaseSensitiveString(a);
					if (implicitCache.Count > 500) implicitCache.Clear();
				}
			}
			return ret;
		}
		
		/// <summary>
		/// Spécifie un cache pour l'utilisation de string en NotCaseSensitiveString ( pour performances ).
		/// </summary>
		private static Dictionary<string,NotCaseSensitiveString> implicitCache = new Dictionary<string, NotCaseSensitiveString>();

		/// <summary>
		/// Spécifie une chaîne vide.
		/// </summary>
		private static NotCaseSensitiveString emptyString = new NotCaseSensitiveString("");
		
		/// <summary>
		/// Converti un tableau de string en tableau de chaîne non sensible à la case.
		/// </summary>
		/// <param name="a">Le tableau à convertir.</param>
		/// <returns>Le résultat.</returns>
		public static NotCaseSensitiveString[] StringArrayConvert(string[] a) {
			List<NotCaseSensitiveString> ret = new List<NotCaseSensitiveString>();
			// Each element goes through the implicit conversion, so null elements stay null and
			// the cache is used. A null array throws at foreach.
			foreach (string klp in a)
				ret.Add(klp);
			return ret.ToArray();
		}

		/// <summary>
		/// Convertit un tableau de noncasse en tableau de string.
		/// </summary>
		/// <param name="a">Le tableau à convertir.</param>
		/// <returns>Le résultat.</returns>
		public static string[] NotCaseArrayConvert(NotCaseSensitiveString[] a) {
			List<string> ret = new List<string>();
			foreach (NotCaseSensitiveString klp in a)
				ret.Add(klp);
			return ret.ToArray();
		}

	}
	
	/// <summary>
	/// Sert à simplifier la création de dictionnaire non sensible à la case.
	/// </summary>
	/// <param name="param">Spécifie le type de valeur du dictionnaire.</param>
	public class StringDictionary<TValue> : Dictionary<NotCaseSensitiveString, TValue> {
		/// <summary>
		/// Keys are matched through NotCaseSensitiveString.Equals and GetHashCode, so lookups
		/// ignore letter case.
		/// </summary>
		public StringDictionary() : base() { }
	}
}


namespace DaldeVia.Data.Collections {
	
	/// <summary>
	/// Sert à simplifier la création d'un dictionnaire sur des données dans un dataset.
	/// </summary>
	public class DataFieldDictionary : DaldeVia.Data.Models.CustomDbObject, IDictionary<NotCaseSensitiveString, string> {

		/// <summary>
		/// Only the two-argument constructor rejects a null key. The parameterless one leaves Key
		/// null.
		/// </summary>
		public class DictionaryEntry {
			private string key;
			private string value;
			public DictionaryEntry() {
				key = null;
				value = null;
			}
			public DictionaryEntry(string key, string value) {
				if (key == null) throw new ArgumentNullException("key");
				this.key = key;
				this.value = value;
			}
			public string Key {
				get { return key; }
				set { key = value; }
			}

			public string Value {
				get { return value; }
				set { this.value = value; }
			}
			public static implicit operator KeyValuePair<NotCaseSensitiveString, string>(DictionaryEntry entry) {
				return new KeyValuePair<NotCaseSensitiveString, string>(entry.key, entry.value);
			}
			public static implicit operator DictionaryEntry(KeyValuePair<NotCaseSensitiveString, string> item) {
				return new DictionaryEntry(item.Key, item.Value); 
			}
		}

		/// <summary>
		/// Enumerates a snapshot array, so changes made after creation are not seen. Reading
		/// Current before MoveNext (pos -1) throws IndexOutOfRangeException.
		/// </summary>
		private class FieldsEnumerator : IEnumerator<KeyValuePair<NotCaseSensitiveString, string>> {
			private KeyValuePair<NotCaseSensitiveString, string>[] keys;

			private int pos = -1;
			public FieldsEnumerator(KeyValuePair<NotCaseSensitiveString, string>[] keys) {
				this.keys = keys;
			}
			public KeyValuePair<NotCaseSensitiveString, string> Current {
				get {
					return keys[pos];
				}
			}
			object System.Collections.IEnumerator.Current {
				get {
					return keys[pos];
				}
			}

			public bool MoveNext() {
				if (!(pos + 1 < keys.Length)) return false;
				pos++;
				return true;
			}

			public void Reset() {
				pos = -1;
			}

			public void Dispose() {

			}
		}

		public DataFieldDictionary(IDataEntry key) : base(key) { }

		public void Add(NotCaseSensitiveString key, string value) {
			// The empty-key test compares case-insensitively against the shared empty instance.
			if (key == null || key == (NotCaseSensitiveString)"") throw new ArgumentNullException("key");
			// A duplicate key throws, whereas the indexer setter assigns without this check.
			if (ContainsKey(key)) throw new ArgumentException(string.Format("An element with the same key ( {0} ) already exists in the Dictionary", key));
			Key[key].Value = value;
		}

		public bool ContainsKey(NotCaseSensitiveString key) {
			return Key.FieldExists(key);
		}

		public ICollection<NotCaseSensitiveString> Keys {
			get {
				// Builds a new array on every call.
				return NotCaseSensitiveString.StringArrayConvert(Key.FieldNames);
			}
		}

		public bool Remove(NotCaseSensitiveString key) {
			if (ContainsKey(key)) {
				Key[key].Delete();
				return true;
			}
			return false;
		}

		public bool TryGetValue(NotCaseSensitiveString key, out string value) {
			value = null;
			if (ContainsKey(key)) {
				value = Key[key].Value;
				return true;
			}
			return false;
		}

		public ICollection<string> Values {
			get {
				List<string> ret = new List<string>();
				// Each value is looked up again through the indexer, in the same order as Keys.
				foreach (NotCaseSensitiveString key in Keys)
					ret.Add(this[key]);
				return ret.ToArray();
			}

		}

		public string this[NotCaseSensitiveString key] {
			get {
				// The key converts implicitly to string for the exception message.
				if (!ContainsKey(key)) throw new KeyNotFoundException(key);//Lève l'exception.
				return Key[key].Value;
			}
			set {
				if (key == null || key == (NotCaseSensitiveString)"") throw new ArgumentNullException("key");
				Key[key].Value = value;
			}
		}

		public void Add(KeyValuePair<NotCaseSensitiveString, string> item) {
			this.Add(item.Key, item.Value);
		}

		public void Clear() {
			Key.ClearFields();
		}

		public bool Contains(KeyValuePair<NotCaseSensitiveString, string> item) {
			// The key matches ignoring case, but the value comparison is ordinal and
			// case-sensitive.
			return ContainsKey(item.Key) && this[item.Key] == item.Value;
		}

		public KeyValuePair<NotCaseSensitiveString, string>[] Items {
			get {
				KeyValuePair<NotCaseSensitiveString, string>[] ret = new KeyValuePair<NotCaseSensitiveString, string>[Count];
				CopyTo(ret, 0);
				return ret;
			}
		}

		public void CopyTo(KeyValuePair<NotCaseSensitiveString, string>[] array, int arrayIndex) {
			if (array == null) throw new ArgumentNullException("array");
			if (arrayIndex < 0) throw new ArgumentOutOfRangeException("arrayIndex < 0");// arrayIndex is less than 0.
			// With no fields, this returns before the length checks, so any non-null array and
			// non-negative index pass.
			if (Count < 1) return;
			// Example: array length 5, index 3 and 3 fields gives 2 < 3, which throws.
			if (array.Length - arrayIndex < Count) throw new ArgumentException("array.Length - arrayIndex < Count");
			if (arrayIndex >= array.Length) throw new ArgumentException("arrayIndex >= array.Length");

			foreach (NotCaseSensitiveString key in this.Keys) {
				array[arrayIndex] = new KeyValuePair<NotCaseSensitiveString, string>(key, this[key]);
				arrayIndex++;
			}
		}

		public int Count {
			get { return Key.FieldCount; }
		}

		public bool IsReadOnly {
			get { return Key.ReadOnly; }
		}

		public bool Remove(KeyValuePair<NotCaseSensitiveString, string> item) {
			// Removes only when the stored value also matches.
			if (Contains(item)) {
				Remove(item.Key);
				return true;
			}
			return false;
		}

		public IEnumerator<KeyValuePair<NotCaseSensitiveString, string>> GetEnumerator() {
			return __getEnumerator();
		}

		IEnumerator<KeyValuePair<NotCaseSensitiveString, string>> __getEnumerator() {
			// Items is filled once here, so enumeration sees the fields as they were at this
			// moment.
			return new FieldsEnumerator(Items);
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
			return __getEnumerator();
		}
	}
}
