using System;
using System.Collections.Generic;

using DaldeVia.Luna.Interfaces.Streams;
using DaldeVia.Luna.StorageApis2.Driver;
using DaldeVia.Luna.Helpers;
using DaldeVia.Luna.BaseTypes.Collections;
using DaldeVia.Luna.Commons;

namespace DaldeVia.Luna.StorageApis2.TreeDriver
{
	/// <summary>
	///   Représente un gestionnaire de noeuds.
	/// </summary>
	public partial class TreeManager
	{
		/// <summary>
		///   Détermine si un noeud spécifié par son numéro de bloc est un noeud arbre binaire
		/// </summary>
		/// <param name="node">Le noeud à inspecter</param>
		/// <param name="autoInit">Si la valeur vaut True, alors dans ce cas ce noeud est initialisé en arbre binaire</param>
		/// <returns>True lorsque le noeud spécifié est un arbre binaire, false sinon.</returns>
		public virtual bool BinaryTree_Node_IsBinaryTree(ulong node, bool autoInit)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				ulong childs = Node_Direct_GetBlockForId(node, Node_FlatDataItem.ChildsBlock, false);
				if (childs == 0)
				{
					if (autoInit)
					{
						BinaryTree_Node_Init(node);
						return true;
					}

					return false;
				}

				lock (MiniBuffer)
				{
					ChainManager.Blocks.Block_Low_Read(childs, MiniBuffer, 0, 8, 0);
					// Block 0 of a child-tree area starts with ulong.MaxValue as a marker; any
					// other value means it is not initialised as a tree.
					return BitConvertionHelper.ReadUInt64(this.MiniBuffer, 0) == ulong.MaxValue;
				}
			}
		}

		/// <summary>
		///   Initialise la structure d'arbre binaire d'un noeud.
		/// </summary>
		/// <param name="node">Le noeud à initialiser</param>
		public virtual void BinaryTree_Node_Init(ulong node)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				node = Node_Direct_GetBlockForId(node, Node_FlatDataItem.ChildsBlock, true);
				lock (MiniBuffer)
				{
					Array.Clear(this.MiniBuffer, 0, this.MiniBuffer.Length);
					BitConvertionHelper.WriteUInt64(MiniBuffer, 0, ulong.MaxValue);
					// The whole mini buffer is written, so all tree fields after the marker start
					// at 0.
					ChainManager.Blocks.Block_Low_Write(node, MiniBuffer, 0, MiniBuffer.Length, 0);
				}
			}
		}

		/// <summary>
		///   Lit un élément du noeud triable
		/// </summary>
		/// <param name="node">Le noeud sur lequel opérer</param>
		/// <param name="element">L'élement à lire</param>
		/// <returns>La valeur lue</returns>
		public virtual ulong BinaryTree_Node_GetElement(ulong node, BinaryTreeElement element)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				node = Node_Direct_GetBlockForId(node, Node_FlatDataItem.ChildsBlock, true);
				lock (this.MiniBuffer)
				{
					uint keyOffset = 0;
					switch (element)
					{
						case BinaryTreeElement.ParentKey:
							// Tree fields are 8-byte slots after the 8-byte marker: parent 8, root
							// owner 16, left 24, right 32, children root 40, child count 48.
							keyOffset = sizeof(ulong) * 1;
							break;

						case BinaryTreeElement.RootOwner:
							keyOffset = sizeof(ulong) * 2;
							break;

						case BinaryTreeElement.LeftKey:
							keyOffset = sizeof(ulong) * 3;
							break;

						case BinaryTreeElement.RightKey:
							keyOffset = sizeof(ulong) * 4;
							break;

						case BinaryTreeElement.ChildsRoot:
							keyOffset = sizeof(ulong) * 5;
							break;

						case BinaryTreeElement.ChildCount:
							keyOffset = sizeof(ulong) * 6;
							break;

						default:
							throw new NotSupportedException(element.ToString());
					}

					ChainManager.Blocks.Block_Low_Read(node, MiniBuffer, 0, 8, keyOffset);
					return BitConvertionHelper.ReadUInt64(this.MiniBuffer, 0);
				}
			}
		}

		/// <summary>
		///   Efface les éléments d'un noeud qui sont dans
		///   un état non cohérent pour une réinsertion, tels
		///   que la flèche du parent du noeud.
		/// </summary>
		/// <param name="node">Le noeud à effacer</param>
		/// <remarks>
		///   Cette méthode ne compte pas les enfants !
		///   Après l'appel à cette méthode, vous pouvez appeler BinaryTree_Node_Add(cettenode).
		///   Cette méthode peut être appelée sur un noeud entier ou null.
		/// </remarks>
		public virtual void BinaryTree_Node_ClearElements_ForReinsertion(ulong node)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				if (node != 0)
				{
					BinaryTree_Node_SetElement(node, BinaryTreeElement.RightKey, 0);
					BinaryTree_Node_SetElement(node, BinaryTreeElement.LeftKey, 0);
					BinaryTree_Node_SetElement(node, BinaryTreeElement.ParentKey, 0);
					BinaryTree_Node_SetElement(node, BinaryTreeElement.RootOwner, 0);
				}
			}
		}

		/// <summary>
		///   Ecrit une valeur à la clef spécifiée dans un noeud triable
		/// </summary>
		/// <param name="node">Le noeud où écrire l'information</param>
		/// <param name="element">L'élément visé</param>
		/// <param name="value">La valeur à écrire</param>
		public virtual void BinaryTree_Node_SetElement(ulong node, BinaryTreeElement element, ulong value)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			// A node given itself as tree parent would make traversal loop forever, so that is
			// refused.
			if (element == BinaryTreeElement.ParentKey && node == value) throw new InvalidOperationException("Une node ne peut pas être son propre parent");

			lock (this.nodeOperations)
			{
				node = Node_Direct_GetBlockForId(node, Node_FlatDataItem.ChildsBlock, true);

				lock (this.MiniBuffer)
				{
					uint keyOffset = 0;
					switch (element)
					{
						case BinaryTreeElement.ParentKey:
							keyOffset = sizeof(ulong) * 1;
							break;

						case BinaryTreeElement.RootOwner:
							keyOffset = sizeof(ulong) * 2;
							break;

						case BinaryTreeElement.LeftKey:
							keyOffset = sizeof(ulong) * 3;
							break;

						case BinaryTreeElement.RightKey:
							keyOffset = sizeof(ulong) * 4;
							break;

						case BinaryTreeElement.ChildsRoot:
							keyOffset = sizeof(ulong) * 5;
							break;

						case BinaryTreeElement.ChildCount:
							keyOffset = sizeof(ulong) * 6;
							break;

						default:
							throw new NotSupportedException(element.ToString());
					}

					BitConvertionHelper.WriteUInt64(MiniBuffer, 0, value);
					ChainManager.Blocks.Block_Low_Write(node, MiniBuffer, 0, sizeof(ulong), keyOffset);
				}
			}
		}

		/// <summary>
		///   Obtient le nombre approximatif d'éléments présents dans l'arbre de ce noeud
		/// </summary>
		/// <param name="node">Le noeud à inspecter</param>
		public virtual uint BinaryTree_Node_GetChildCount(ulong node)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				return (uint)BinaryTree_Node_GetElement(node, BinaryTreeElement.ChildCount);
			}
		}

		/// <summary>
		///   Ecrit la valeur du nombre d'éléments fils
		/// </summary>
		/// <param name="node">La noeud sur lequel opérer</param>
		/// <param name="newValue">La nouvelle valeur</param>
		protected virtual void BinaryTree_Node_SetChildCount(ulong node, uint newValue)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				BinaryTree_Node_SetElement(node, BinaryTreeElement.ChildCount, newValue);
			}
		}

		/// <summary>
		///   Ajoute le noeud spécifié génériquement dans l'arbre binaire référencé
		/// </summary>
		/// <param name="target">La node à affecter</param>
		/// <param name="node">L'élément à ajouter</param>
		public virtual void BinaryTree_Node_Add(ulong target, ulong node)
		{
			this.ChainManager.Chain_CheckInvalidBlock(target);

			ulong old = target;
			lock (this.nodeOperations)
			{
				string name = Node_Get_Name(node);
				if (name == null || name == "") throw new ArgumentNullException("nodeName");
				// Names are sorted in lower case, so children differing only in case collide.
				name = name.ToLower();

				// On s'assure que ses élements sont vides
				bool duplicate = false;
				try
				{
					BinaryTree_Node_ClearElements_ForReinsertion(node);

					//	Retrieve the root node index of target
					ulong rootItem = BinaryTree_Node_GetElement(target, BinaryTreeElement.ChildsRoot);

					//	Failure !
					//	If the root node index is 0, force it as our index
					if (rootItem == 0)
					{
						BinaryTree_Node_SetElement(target, BinaryTreeElement.ChildsRoot, node);
						BinaryTree_Node_SetElement(node, BinaryTreeElement.ParentKey, 0);
						BinaryTree_Node_SetElement(node, BinaryTreeElement.RootOwner, target);
					}
					else
					{
						target = rootItem;

						//	Search where it will be placed.
						while (true)
						{
							// CompareTo can return values other than -1, 0 and 1; any other value
							// goes to the default branch and is treated as a duplicate.
							int comparison = name.CompareTo(Node_Get_Name(target).ToLower());
							switch (comparison)
							{
								//	Failure !
								default:
								case 0:
									duplicate = true;
									throw new InvalidOperationException(String.Format("Une clef nommée {0} existe déjà", name));

								//	If value is greater than node
								case 1:
									//	Look in the right pointer
									ulong right = BinaryTree_Node_GetElement(target, BinaryTreeElement.RightKey);

									//	Failure !
									if (right == 0)
									{
										//	Force our index
										BinaryTree_Node_SetElement(target, BinaryTreeElement.RightKey, node);
										BinaryTree_Node_SetElement(node, BinaryTreeElement.ParentKey, target);
										return;
									}

									//	Go next
									target = right;
									break;

								//	If value is less than node
								case -1:
									//	Look in the left pointer
									ulong left = BinaryTree_Node_GetElement(target, BinaryTreeElement.LeftKey);

									//	Failure !
									if (left == 0)
									{
										//	Force our index
										BinaryTree_Node_SetElement(target, BinaryTreeElement.LeftKey, node);
										BinaryTree_Node_SetElement(node, BinaryTreeElement.ParentKey, target);
										return;
									}

									//	Go next
									target = left;
									break;
							}
						}
					}
				}
				finally
				{
					// The count of the owner goes up in finally, unless a duplicate name was
					// refused.
					if (!duplicate) BinaryTree_Node_SetChildCount(old, BinaryTree_Node_GetChildCount(old) + 1);
				}
			}
		}

		/// <summary>
		///   Efface un élément triable d'un arbre binaire
		/// </summary>
		/// <param name="target">La node dont le noeud fait parti en tant que noeud fils</param>
		/// <param name="nodeName">Le nom de la node à supprimer</param>
		/// <remarks>
		///   Retourne True si le noeud a été supprimé, false s'il n'existait pas en tant que noeud fils de target.
		/// </remarks>
		public virtual bool BinaryTree_Node_Delete(ulong target, string nodeName)
		{
			this.ChainManager.Chain_CheckInvalidBlock(target);

			lock (this.nodeOperations)
			{
				ulong self = BinaryTree_Node_Search(target, nodeName);
				if (self == 0) return false;
				return BinaryTree_Node_Delete(target, self);
			}
		}

		protected virtual bool BinaryTree_Node_Delete(ulong target, ulong node)
		{
			// The owner is kept aside because target is used as the tree root that loses the node.
			ulong root = target;
			if (node == 0) return false;
			else
			{
				ulong right = BinaryTree_Node_GetElement(node, BinaryTreeElement.RightKey);
				ulong left = BinaryTree_Node_GetElement(node, BinaryTreeElement.LeftKey);
				ulong parent = BinaryTree_Node_GetElement(node, BinaryTreeElement.ParentKey);

				if (left == 0 && right == 0)
				{
					BinaryTree_Node_DeleteWithZeroChild(target, node, parent);
				}
				else if (left == 0 || right == 0)
				{
					BinaryTree_Node_DeleteWithOneChild(target, node, right, left, parent);
				}
				else
				{
					BinaryTree_Node_DeleteWithTwoChilds(target, node, right, left, parent);
				}

				// The child count is decreased once, here.
				BinaryTree_Node_SetChildCount(root, BinaryTree_Node_GetChildCount(root) - 1);
				return true;
			}
		}

		protected virtual void BinaryTree_Node_DeleteWithZeroChild(ulong target, ulong node, ulong parent)
		{
			if (parent != 0)
			{
				if (BinaryTree_Node_GetElement(parent, BinaryTreeElement.LeftKey) == node)
				{
					BinaryTree_Node_SetElement(parent, BinaryTreeElement.LeftKey, 0);
				}
				else
				{
					BinaryTree_Node_SetElement(parent, BinaryTreeElement.RightKey, 0);
				}
			}
			else
			{
				BinaryTree_Node_SetElement(target, BinaryTreeElement.ChildsRoot, 0);
			}
		}

		protected virtual void BinaryTree_Node_DeleteWithOneChild(ulong target, ulong node, ulong right, ulong left, ulong parent)
		{
			if (parent != 0)
			{
				if (BinaryTree_Node_GetElement(parent, BinaryTreeElement.LeftKey) == node)
				{
					BinaryTree_Node_SetElement(parent, BinaryTreeElement.LeftKey, right != 0 ? right : left);
				}
				else
				{
					BinaryTree_Node_SetElement(parent, BinaryTreeElement.RightKey, right != 0 ? right : left);
				}

				// The one remaining child takes the removed node's place under the same parent.
				BinaryTree_Node_SetElement(right != 0 ? right : left, BinaryTreeElement.ParentKey, parent);
			}
			else
			{
				BinaryTree_Node_SetElement(target, BinaryTreeElement.ChildsRoot, right != 0 ? right : left);
				// A child that moves up to be root gets the owner set and its parent cleared, as
				// tree roots have parent 0.
				BinaryTree_Node_SetElement(right != 0 ? right : left, BinaryTreeElement.RootOwner, target);
				BinaryTree_Node_SetElement(right != 0 ? right : left, BinaryTreeElement.ParentKey, 0);
			}
		}

		protected virtual void BinaryTree_Node_DeleteWithTwoChilds(ulong target, ulong node, ulong right, ulong left, ulong parent)
		{
			// The in-order successor is the leftmost node of the right subtree.
			ulong ln = right;
			ulong tmp = 0;
			while (true)
			{
				tmp = BinaryTree_Node_GetElement(ln, BinaryTreeElement.LeftKey);
				if (tmp != 0) ln = tmp;
				else
				{
					break;
				}
			}

			// The successor is taken out of the tree first; it has no left child, so this falls
			// into the zero- or one-child case.
			ulong lnRight = BinaryTree_Node_GetElement(ln, BinaryTreeElement.RightKey);
			ulong lnParent = BinaryTree_Node_GetElement(ln, BinaryTreeElement.ParentKey);
			if (lnRight == 0) BinaryTree_Node_DeleteWithZeroChild(target, ln, lnParent);
			else BinaryTree_Node_DeleteWithOneChild(target, ln, lnRight, 0, lnParent);
			if (parent != 0)
			{
				if (BinaryTree_Node_GetElement(parent, BinaryTreeElement.LeftKey) == node)
				{
					BinaryTree_Node_SetElement(parent, BinaryTreeElement.LeftKey, ln);
				}
				else
				{
					BinaryTree_Node_SetElement(parent, BinaryTreeElement.RightKey, ln);
				}

				BinaryTree_Node_SetElement(ln, BinaryTreeElement.ParentKey, parent);
			}
			else
			{
				BinaryTree_Node_SetElement(target, BinaryTreeElement.ChildsRoot, ln);
				BinaryTree_Node_SetElement(ln, BinaryTreeElement.RootOwner, target);
				BinaryTree_Node_SetElement(ln, BinaryTreeElement.ParentKey, 0);
			}

			BinaryTree_Node_SetElement(ln, BinaryTreeElement.LeftKey, left);
			// When the successor was the right child itself, its right subtree, now moved up,
			// becomes its right side.
			ulong val = ln != right ? right : BinaryTree_Node_GetElement(right, BinaryTreeElement.RightKey);
			BinaryTree_Node_SetElement(ln, BinaryTreeElement.RightKey, val);
			BinaryTree_Node_SetElement(left, BinaryTreeElement.ParentKey, ln);
			if (val != 0)
			{
				BinaryTree_Node_SetElement(val, BinaryTreeElement.ParentKey, ln);
			}
		}

		/// <summary>
		///   Obtient l'index du premier fils de l'arbre binaire spécifié
		/// </summary>
		/// <param name="target">La node à explorer</param>
		public virtual ulong BinaryTree_Node_GetFirstChild(ulong target)
		{
			this.ChainManager.Chain_CheckInvalidBlock(target);

			lock (this.nodeOperations)
			{
				ulong rootItem = BinaryTree_Node_GetElement(target, BinaryTreeElement.ChildsRoot);
				if (rootItem == 0) return 0;

				// This gives the leftmost node, which has the smallest name.
				ulong ln = rootItem;
				ulong tmp;
				while ((tmp = BinaryTree_Node_GetElement(ln, BinaryTreeElement.LeftKey)) != 0) ln = tmp;
				if (ln != 0) return ln;

				ulong rn = BinaryTree_Node_GetElement(rootItem, BinaryTreeElement.RightKey);
				if (rn != 0) return rn;

				return rootItem;
			}
		}

		/// <summary>
		///   Obtient l'index de la node avec l'index spécifié
		/// </summary>
		/// <param name="target">La node en cours sur laquelle travaille l'algo</param>
		/// <param name="nodeName">La clef</param>
		public virtual ulong BinaryTree_Node_Search(ulong target, string nodeName)
		{
			this.ChainManager.Chain_CheckInvalidBlock(target);

			ulong rootItem, rightNode, leftNode;

			if (nodeName == null || nodeName == "") return 0;

			lock (nodeOperations)
			{
				//	Retrieve the root node index
				rootItem = BinaryTree_Node_GetElement(target, BinaryTreeElement.ChildsRoot);

				nodeName = nodeName.ToLower();

				//	Failure !
				//	If the root node index is 0, return null
				if (rootItem == 0) return 0;

				target = rootItem;
				while (true)
				{
					// CompareTo results other than -1, 0 and 1 throw here, so the search expects
					// only those three values.
					switch (nodeName.CompareTo(Node_Get_Name(target).ToLower()))
					{
						default:
							throw new NotSupportedException("!!");

						//	Success !
						case 0:
							return target;

						//	If key is greater
						case 1:
							//	Retrieve the index of the RightKey
							rightNode = BinaryTree_Node_GetElement(target, BinaryTreeElement.RightKey);

							//	Failure !
							if (rightNode == 0) return 0;

							//	Go to nodeRoot
							target = rightNode;
							break;

						//	If key is lower
						case -1:
							//	Retrieve the index of the LeftKey
							leftNode = BinaryTree_Node_GetElement(target, BinaryTreeElement.LeftKey);

							//	Failure !
							if (leftNode == 0) return 0;

							//	Go to nodeRoot
							target = leftNode;
							break;
					}
				}
			}
		}

		/// <summary>
		///   Obtient la liste des éléments à partir du noeud spécifé;
		/// </summary>
		/// <param name="node">Le point de départ</param>
		/// <param name="maxcount">Le maximum d'éléments à retourner</param>
		public virtual ulong[] BinaryTree_Node_Traverse(ulong node, int maxcount)
		{
			return BinaryTree_Node_Traverse_Continue(BinaryTree_Node_GetElement(node, BinaryTreeElement.ChildsRoot), maxcount);
		}

		/// <summary>
		///   Obtient la liste des éléments à partir du noeud startNode comprit, sauf s'il vaut 0
		/// </summary>
		/// <param name="startNode">La node de départ (qui sera comprise si != 0 !) ou 0 si rien à retourner</param>
		/// <param name="maxcount">Le nombre max d'éléments à sélectionner</param>
		public virtual ulong[] BinaryTree_Node_Traverse_Continue(ulong startNode, int maxcount)
		{
			return BinaryTree_Node_Traverse_Continue_FromIndex(startNode, 0, maxcount);
		}

		/// <summary>
		///   Obtient la liste des éléments à partir du noeud startNode comprit, sauf s'il vaut 0, à partir de startIndex clefs.
		/// </summary>
		/// <param name="startNode">La node de départ (qui sera comprise si != 0 !) ou 0 si rien à retourner</param>
		/// <param name="startIndex">Le nombre d'éléments à ignorer avant la sélection</param>
		/// <param name="maxcount">Le nombre d'éléments max à rechercher</param>
		public virtual ulong[] BinaryTree_Node_Traverse_Continue_FromIndex(ulong startNode, uint startIndex, int maxcount)
		{
			// A start node of 0 means an empty tree and gives an empty array.
			if (startNode < 1) return new ulong[0];
			else
			{
				List<ulong> selected = new List<ulong>();
				int i = 0;

				ulong next = 0;
				ulong last = 0;
				ulong ll = 0, lr = 0;
				ulong parent;

				while (i < maxcount && startNode != 0)
				{
					ll = BinaryTree_Node_GetElement(startNode, BinaryTreeElement.LeftKey);
					lr = BinaryTree_Node_GetElement(startNode, BinaryTreeElement.RightKey);
					parent = BinaryTree_Node_GetElement(startNode, BinaryTreeElement.ParentKey);

					//	If they come from the top, then let's traverse the left side
					if (last == parent)
					{
						last = startNode;
						next = ll;
					}

					//	End of left side or Came from the left ?
					if (next == 0 || last == ll)
					{
						//	Append item
						if (startIndex < 1)
						{
							selected.Add(startNode);
							i++;
						}
						else
						{
							startIndex -= 1;
						}

						//	Go next
						last = startNode;
						next = lr;
					}

					//	End of right side or Came from the right ?
					if (next == 0 || last == lr)
					{
						//	Go back to parent, traversing is over
						last = startNode;
						next = parent;
					}

					startNode = next;
				}

				return selected.ToArray();
			}
		}

		//	Check for array integrity
		public virtual void BinaryTree_CheckIntegrity(ulong startNode)
		{
			this.ChainManager.Chain_CheckInvalidBlock(startNode);

			lock (this.nodeOperations)
			{
				ulong lr = BinaryTree_Node_GetElement(startNode, BinaryTreeElement.RightKey);
				ulong ll = BinaryTree_Node_GetElement(startNode, BinaryTreeElement.LeftKey);

				//	Right side
				if (lr != 0)
				{
					//	First test : Parent
					if (BinaryTree_Node_GetElement(lr, BinaryTreeElement.ParentKey) != startNode) throw new InvalidOperationException("Parent invalide");
					BinaryTree_CheckIntegrity(lr);
				}

				//	Left side
				if (ll != 0)
				{
					//	First test : Parent
					if (BinaryTree_Node_GetElement(ll, BinaryTreeElement.ParentKey) != startNode) throw new InvalidOperationException("Parent invalide");
					BinaryTree_CheckIntegrity(ll);
				}
			}
		}
	}
}
