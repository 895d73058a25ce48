/*
 * Stores values in a self-balancing binary search tree ordered by the supplied comparer, and
 * exposes it as an ICollection. Add goes down through InternalAdd, attaches the new node as a leaf
 * and rotates on the way back up. Remove splices out a node, or its in-order successor, and then
 * walks up through Rebalance. Every node keeps a parent link and a height, and the rotations
 * rewire both. Enumeration, CopyTo and the indexer walk in order with Minimum and Next, so items
 * come out sorted.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace DaldeVia.Data.Collections {
	public class BinaryTree<T> : ICollection<T> {
		public virtual IComparer<T> Comparer { get; protected set; }
		/// <summary>
		/// The root is null when the tree is empty; count goes up only when a leaf is actually
		/// attached, so duplicates are not counted.
		/// </summary>
		TreeNode<T> root = null;
		int count = 0;

		public BinaryTree(IComparer<T> comparer) {
			if (comparer == null)
				throw new ArgumentNullException("comparer");
			Comparer = comparer;
		}
		
		/// <summary>
		/// Follows left links to the leftmost node of the subtree; n must not be null.
		/// </summary>
		internal TreeNode<T> Minimum(TreeNode<T> n) {
			for ( ; n.left != null; n = n.left) {}
			return n;
		}
		internal TreeNode<T> Maximum(TreeNode<T> n) {
			for ( ; n.right != null; n = n.right) {}
			return n;
		}
		/// <summary>
		/// In-order successor: the leftmost node of the right subtree, or else climb until arriving
		/// from a left child. For root 2 with children 1 and 3, Next(1) returns 2 and Next(3)
		/// climbs past the root and returns null.
		/// </summary>
		internal TreeNode<T> Next(TreeNode<T> n) {
			if (n.right != null) {
				return Minimum(n.right);
			} else {
				var parent = n.parent;
				for ( ; parent != null && n == parent.right; n = parent, parent = parent.parent) {}
				return parent;
			}
		}
		internal TreeNode<T> Previous(TreeNode<T> n) {
			if (n.left != null) {
				return Maximum(n.left);
			} else {
				var parent = n.parent;
				for ( ; parent != null && n == parent.left; n = parent, parent = parent.parent) {}
				return parent;
			}
		}

		/// <summary>
		/// A missing child counts as -1, so a leaf gets 0 and a node whose only child is a leaf
		/// gets 1.
		/// </summary>
		void AdjustHeight(TreeNode<T> node) {
			var lh = (node.left == null) ? -1 : node.left.height;
			var rh = (node.right == null) ? -1 : node.right.height;
			node.height = Math.Max(lh, rh) + 1;
		}
		/// <summary>
		/// The left child becomes the subtree root and node becomes its right child.
		/// </summary>
		void RotateRight(ref TreeNode<T> node) {
			var left = node.left;

			// Move left's right to be node's left
			node.left = left.right;
			if (node.left != null) node.left.parent = node;
			
			// Move node to be left's right
			left.right = node;
			// The new subtree root takes over node's former parent link.
			left.parent = node.parent;
			if (left.right != null) left.right.parent = left;
			
			// Update heights
			AdjustHeight(node);
			// Order matters: left's height depends on node's new height, so node is recomputed
			// first.
			AdjustHeight(left);
			
			// Because node is passed by ref, callers passing root or a child field have that slot
			// overwritten directly.
			node = left;
			// NOTE: The caller must set the node's parent's left/right to the resulting node,
			// otherwise the parent chain will be broken.
		}
		/// <summary>
		/// Left-right case: rotating the left child left lifts its heavy right child, so one right
		/// rotation then restores balance.
		/// </summary>
		void RotateLeftRight(ref TreeNode<T> node) {
			RotateLeft(ref node.left);
			RotateRight(ref node);
		}
		void RotateLeft(ref TreeNode<T> node) {
			var right = node.right;
			
			// Move right's left to be node's right
			node.right = right.left;
			if (node.right != null) node.right.parent = node;
			
			// Move node to be right's left
			right.left = node;
			right.parent = node.parent;
			if (right.left != null) right.left.parent = right;
			
			// Update heights
			AdjustHeight(node);
			AdjustHeight(right);
			
			node = right;
			// NOTE: The caller must set the node's parent's left/right to the resulting node,
			// otherwise the parent chain will be broken.
		}
		void RotateRightLeft(ref TreeNode<T> node) {
			RotateRight(ref node.right);
			RotateLeft(ref node);
		}

		/// <summary>
		/// Returns the sign of the comparison with curN: negative means inserted to the left,
		/// positive to the right, 0 means a duplicate was found and nothing was added. Example:
		/// inserting 1 under root 3 with left child 2 attaches 1 under 2, which returns -1. Back at
		/// 3 the right side is null and c is negative, so RotateRight makes 2 the root with
		/// children 1 and 3.
		/// </summary>
		int InternalAdd(TreeNode<T> newN, ref TreeNode<T> curN) {
			var cmp = Comparer.Compare(newN.data, curN.data);
			if (cmp < 0) {
				if (curN.left == null) {
					curN.left = newN;
					newN.parent = curN;
					count++;
				} else {
					var c = InternalAdd(newN, ref curN.left);
					// Zero propagates upward, so no ancestor rotates or changes its height after a
					// duplicate.
					if (c == 0) return 0;
					if (curN.right == null || (curN.left.height - curN.right.height) == 2) {
						if (c < 0) {
							// Left left
							RotateRight(ref curN);
						} else {
							// Left right
							RotateLeftRight(ref curN);
						}
					}
				}
			} else if (cmp > 0) {
				if (curN.right == null) {
					curN.right = newN;
					newN.parent = curN;
					count++;
				} else {
					var c = InternalAdd(newN, ref curN.right);
					if (c == 0) return 0;
					if (curN.left == null || (curN.right.height - curN.left.height) == 2) {
						if (c > 0) {
							// Right right
							RotateLeft(ref curN);
						} else {
							// Right left
							RotateRightLeft(ref curN);
						}
					}
				}
			} else {
				// Duplicate
				return 0;
			}
			
			// Recomputes the height of whatever node now occupies this slot, possibly a new
			// subtree root after a rotation, so that ancestors see it.
			AdjustHeight(curN);
			return cmp;
		}
		
		TreeNode<T> FindNode(T value) {
			var n = root;
			while (n != null) {
				// The comparison order is node against value, the reverse of InternalAdd, so a
				// negative result means go right.
				var c = Comparer.Compare(n.data, value);
				if (c == 0) {
					// Found it
					break;
				} else if (c < 0) {
					// Data in our node is less than the value, go right
					n = n.right;
				} else {
					// Data in our node is greater than the value, go left
					n = n.left;
				}
			}
			return n;
		}

		/// <summary>
		/// Right height minus left height, with a missing child counted as -1; a negative result
		/// means the node is left-heavy.
		/// </summary>
		int Balance(TreeNode<T> n) {
			var lh = (n.left != null) ? n.left.height : -1;
			var rh = (n.right != null) ? n.right.height : -1;
			return rh - lh;
		}
		/// <summary>
		/// Recomputes the height and rotates when the balance is beyond ±1. It then writes the
		/// resulting subtree into the parent's child link and recurses upward, or sets root at the
		/// top. Example: a balance of -2 whose left child has balance -1 gets a single right
		/// rotation.
		/// </summary>
		void Rebalance(ref TreeNode<T> n) {
			// Walk up the tree, rebalancing as necessary
			AdjustHeight(n);
			var top = n;
			var h = Balance(n);
			
			// Left is more tall than right
			if (h < -1) {
				var lh = Balance(n.left);
				if (lh < 0) {
					RotateRight(ref n);
				} else {
					RotateLeftRight(ref n);
				}
				
			// Right is more tall than left
			} else if (h > 1) {
				var rh = Balance(n.right);
				if (rh < 0) {
					RotateRightLeft(ref n);
				} else {
					RotateLeft(ref n);
				}
			}
			
			// Continue up the tree
			if (n.parent != null) {
				// Rotation copied the old parent into n.parent; comparing with top, the
				// pre-rotation node, finds which child slot held this subtree.
				if (n.parent.left == top) n.parent.left = n;
				else if (n.parent.right == top) n.parent.right = n;
				var p = n.parent;
				Rebalance(ref p);
			}
				
			// If this is the top, set root
			else root = n;
		}
		
		#region ICollection<T> implementations
		public bool IsSynchronized { get { return false; } }
		public int Count { get { return count; } }
		#endregion
		public void CopyTo(T[] array, int index) {
			if (array == null)
				throw new ArgumentNullException("array");
			// The array must have room for count items starting at index.
			if (index < 0 || array.Length - index < count)
				throw new ArgumentOutOfRangeException("index");
			foreach (var item in this)
				array[index++] = item;
		}

		#region ICollection<T> implementations
		public object SyncRoot { get { return this; } }
		#endregion
		/// <summary>
		/// A null node means enumeration has not started. The first MoveNext jumps to the minimum,
		/// and each later call takes the in-order successor until it returns null.
		/// </summary>
		class TreeEnumerator : IEnumerator<T> {
			BinaryTree<T> tree;
			TreeNode<T> node;
			public TreeEnumerator(BinaryTree<T> t) {
				tree = t;
				Reset();
			}

			#region IEnumerator implementations
			public void Reset() {
				node = null;
			}
			#endregion
			public T Current { get { return node.data; } }
			public bool MoveNext() {
				if (node == null) {
					if (tree.root == null) {
						return false;
					} else {
						node = tree.Minimum(tree.root);
						return true;
					}
				} else {
					node = tree.Next(node);
					return node != null;
				}
			}

			#region IEnumerator implementations
			public void Dispose() {}
			object IEnumerator.Current { get { return Current; } }
			#endregion
		}

		public IEnumerator<T> GetEnumerator() {
			return new TreeEnumerator(this);
		}
		/// <summary>
		/// Returns the stored element that the comparer considers equal to value, or default(T)
		/// when there is none.
		/// </summary>
		internal T Get(T value) {
			var n = FindNode(value);
			if (n != null) return n.data;
			else return default(T);
		}
		public bool Remove(T value) {
			var n = FindNode(value);
			if (n != null) {
				count--;
				TreeNode<T> remN;
				// A node with two children keeps its place and takes its successor's data; the
				// successor, which has no left child, is the node physically removed.
				if (n.left == null || n.right == null) {
					remN = n;
				} else {
					remN = Next(n);
					n.data = remN.data;
				}
				// n is reused for the removed node's only child, or null, which is spliced into
				// its parent's slot.
				n = remN.left == null ? remN.right : remN.left;
				if (n != null) n.parent = remN.parent;
				if (remN.parent == null) {
					root = n;
				} else {
					if (remN == remN.parent.left) remN.parent.left = n;
					else remN.parent.right = n;
				}
				if (remN.parent != null) {
					Rebalance(ref remN.parent);
				}
				return true;
			} else {
				return false;
			}
		}
		public bool Contains(T value) {
			return FindNode(value) != null;
		}
		public void Clear() {
			root = null;
			count = 0;
		}
		/// <summary>
		/// An empty tree takes the node as its root directly; otherwise InternalAdd inserts it,
		/// counts it only if it is new, and may replace root through the ref.
		/// </summary>
		public void Add(T value) {
			var n = new TreeNode<T>(value);
			if (root == null) {
				root = n;
				count++;
			} else {
				InternalAdd(n, ref root);
			}
		}

		#region ICollection<T> implementations
		public bool IsReadOnly {
			get {
				return false;
			}
		}
		#endregion
		#region IEnumerable implementations
		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}
		#endregion
		/// <summary>
		/// Walks index steps from the minimum, so index 0 is the smallest element and the cost
		/// grows with index.
		/// </summary>
		public virtual T this[int index] {
			get {
				if (index >= count) throw new ArgumentOutOfRangeException("index");
				var n = Minimum(root);
				for (int i = 0; i < index; i++, n = Next(n)) {}
				return n.data;
			}
		}
	}
}
