/*
 * Presents a sorted set backed by a BinaryTree built with the caller's comparer, which decides
 * both ordering and what counts as a duplicate. Each shown member forwards to the inner tree.
 * Enumeration goes through EnumWrapper, which passes calls to the tree's in-order enumerator.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace DaldeVia.Data.Collections {
	public class TreeSet<T> : ISet<T> where T : System.IComparable<T> {
		/// <summary>
		/// The tree holding all elements, created once in the constructor.
		/// </summary>
		BinaryTree<T> impl = null;

		public TreeSet(IComparer<T> comparer) {
			if (comparer == null)
				throw new ArgumentNullException("comparer");
			impl = new BinaryTree<T>(comparer);
		}

		#region ICollection<T> Members
		/// <summary>
		/// A value the comparer finds equal to an existing one is ignored and Count stays the same.
		/// </summary>
		public void Add(T value) {
			impl.Add(value);
		}
		public bool Remove(T value) {
			return impl.Remove(value);
		}
		public bool Contains(T value) {
			return impl.Contains(value);
		}
		public void Clear() {
			impl.Clear();
		}

		public bool IsSynchronized { get { return false; } }
		public int Count { get { return impl.Count; } }
		#endregion
		public void CopyTo(T[] array, int index) {
			impl.CopyTo(array, index);
		}

		#region ICollection<T> Members
		public object SyncRoot { get { return this; } }
		#endregion
		/// <summary>
		/// Forwards Reset, MoveNext and Current to the wrapped tree enumerator, so items arrive in
		/// comparer order.
		/// </summary>
		internal class EnumWrapper : IEnumerator<T> {
			IEnumerator<T> inner;
			public EnumWrapper(IEnumerator<T> e) {
				inner = e;
			}

			#region IEnumerator Members
			public void Reset() {
				inner.Reset();
			}
			#endregion
			public T Current { get { return inner.Current; } }
			public bool MoveNext() {
				return inner.MoveNext();
			}

			#region IEnumerator Members
			public void Dispose() {}
			object IEnumerator.Current { get { return Current; } }
			#endregion
		}

		public IEnumerator<T> GetEnumerator() {
			return new EnumWrapper(impl.GetEnumerator());
		}
		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}

		#region ICollection<T> Members
		public bool IsReadOnly {
			get {
				return false;
			}
		}
		#endregion
	}
}
