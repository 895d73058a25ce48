using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

using DaldeVia.Luna.StorageApis2.Driver;
using DaldeVia.Luna.Helpers;
using DaldeVia.Luna.Interfaces.Streams;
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
		/// Main lock of the manager: every node change runs under it, and the deleter thread takes
		/// it for each step.
		/// </summary>
		protected object nodeOperations = new object();

		/// <summary>
		///   Représente la dernière liste d'opérations effectuées par le séquenceur de suppression
		/// </summary>
		List<ulong> nodeDeletionHistory = new List<ulong>();

		/// <summary>
		///   Représente l'opération en cours de la suppression
		/// </summary>
		Stack<ulong> nodeDeletionStack = new Stack<ulong>();

		/// <summary>
		///   Liste de noeuds construite sans allocations mémoire
		/// </summary>
		protected List<ulong> nodeParentConstruct = new List<ulong>();

		/// <summary>
		///   Efface la node spécifié de son parent et le marque pour destruction automatique
		/// </summary>
		/// <param name="node">La node à effacer</param>
		/// <remarks>
		///   Suppression des éléments liés et non plus seulement de la clef !! Donc sécurisé vis à vis des effets de bords : BinaryTree_Node_Delete est plus risqué par rapport à l'effacement d'espace
		/// </remarks>
		public virtual void Node_Delete_Node(ulong node)
		{
			// The node is unlinked from its parent right away so it vanishes from lookups; freeing
			// its blocks is left to the deleter.
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				Node_Direct_Unlink(node);
				DelayedDeleteNode(node);
			}
		}

		/// <summary>
		///   Obtient l'index du bloc informatif de la clef alternative de découpe de la défragmentation (racine de noeud)
		/// </summary>
		/// <param name="node">Le noeud à inspecter</param>
		/// <returns>Un noeud</returns>
		public virtual ulong Node_Get_AlternativeRoot(ulong node)
		{
			return Node_Get_AlternativeRoot(node, true);
		}

		/// <summary>
		///   Obtient l'index du bloc informatif de la clef alternative de découpe de la défragmentation (racine de noeud) et allocue suivant paramètre
		/// </summary>
		/// <param name="node">Le noeud à inspecter</param>
		/// <param name="canCreate">Globalement, True.</param>
		/// <returns>Un noeud</returns>
		public virtual ulong Node_Get_AlternativeRoot(ulong node, bool canCreate)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);
			return Node_Direct_GetBlockForId(node, Node_FlatDataItem.AlternativeRoot, canCreate);
		}

		/// <summary>
		///   Définit le noeud représentant la clef alternative de découpe arbitraire
		/// </summary>
		/// <param name="node">Le noeud à inspecter</param>
		/// <param name="newBlock">Le numéro du block alternatif de découpe</param>
		public virtual void Node_Set_AlternativeRoot(ulong node, ulong newBlock)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);
			Node_Direct_SetBlockForId(node, Node_FlatDataItem.AlternativeRoot, newBlock);
		}

		/// <summary>
		///   Reserache la node correspondant à l'url ou partie du path
		/// </summary>
		/// <param name="parentNode">La node d'où démarrer la recherche</param>
		/// <param name="childName">Le nom du fils de la node à rechercher</param>
		/// <param name="canCreate">Si la valeur vaut true, alors le noeud est automatiquement créé si non existant</param>
		/// <returns>La node voulu ou 0</returns>
		/// <remarks>
		///   Cette méthode ne gère pas le path d'une node, UNIQUEMENT le nom d'UNE node.
		/// </remarks>
		public virtual ulong Node_Get_SubItemWithPath(ulong parentNode, string childName, bool canCreate)
		{
			this.ChainManager.Chain_CheckInvalidBlock(parentNode);
			// Only a single name is accepted here; a separator in it throws
			// NodeInvalidNameException.
			this.Node_Name_BanishSeperator(childName);

			lock (this.nodeOperations)
			{
				if (canCreate)
				{
					// With canCreate, creation is asked to return the existing child, so this
					// works as a get-or-create.
					return Node_Create_Node(parentNode, childName, NodeType.StandardNode, true);
				}
				else
				{
					return Node_Direct_GetNamedElementsNode(parentNode, childName, Node_FlatDataItem.ChildsBlock);
				}
			}
		}

		public virtual void Node_Name_BanishSeperator(string name)
		{
			Static_Node_Name_BanishSeperator(name);
		}

		public static void Static_Node_Name_BanishSeperator(string name)
		{
			// Null and empty names pass; rules on emptiness are left to the callers.
			if (name != "" && name != null)
			{
				if (name.IndexOfAny(nodePathSeparators) > -1) throw new NodeInvalidNameException();
			}
		}

		public virtual ulong Node_Create_Node(ulong parentNode, string name, NodeType nodeType)
		{
			return Node_Create_Node(parentNode, name, nodeType, false);
		}

		public virtual ulong Node_Create_Node(ulong parentNode, string name, NodeType nodeType, bool returnExistingIfAlreadyExists)
		{
			return Node_Create_Node(parentNode, name, nodeType, returnExistingIfAlreadyExists, false);
		}

		public virtual ulong Node_Create_Node(ulong parentNode, string name, NodeType nodeType, bool returnExistingIfAlreadyExists, bool ignoreErrors)
		{
			Node_Name_BanishSeperator(name);
			// The new node is placed on the same page as its parent to keep related blocks close;
			// with no parent, page 0 is used.
			ulong pageForNewNode = parentNode == 0 ? 0 : Blocks.Page_GetPageForBlock(parentNode);
			ulong newBlock = 0;
			lock (this.nodeOperations)
			{
				switch (nodeType)
				{
					default:
						throw new NotSupportedException(nodeType.ToString());

					case NodeType.AlternativeNode:
						// An alternative node is never made fresh under a parent: the parent's
						// single alternative root is returned, created on first use.
						return Node_Get_AlternativeRoot(parentNode);

					case NodeType.SequentialNode:
						break;

					case NodeType.StandardNode:
						if (parentNode != 0)
						{
							// Named children need a non-empty name, since the binary tree sorts
							// and searches by name.
							if (name == "" || name == null) throw new ArgumentNullException("name");
							ulong chk = BinaryTree_Node_Search(parentNode, name);
							if (chk != 0)
							{
								// An existing name gives, in order of priority: the existing node,
								// 0 when errors are ignored, or DuplicateEntryNameException.
								if (returnExistingIfAlreadyExists) return chk;
								else if (ignoreErrors) return 0;
								else throw new DuplicateEntryNameException(name);
							}
						}

						break;
				}

				newBlock = ChainManager.Chain_Alloc(pageForNewNode, 1);

				// Initialisation du noeud
				Node_Set_Type(newBlock, nodeType);
				Node_Set_Name(newBlock, name);
				Node_Direct_SetParent(newBlock, parentNode);

				if (parentNode != 0)
				{
					switch (nodeType)
					{
						default:
							throw new NotSupportedException(nodeType.ToString());

						case NodeType.AlternativeNode:
							throw new InvalidOperationException("Déjà filtré, impossible !");

						case NodeType.SequentialNode:
							// Sequential nodes are kept in the parent's indexed node list in
							// insertion order, not sorted by name.
							Node_List_AddItem(Node_Direct_GetBlockForId(parentNode, Node_FlatDataItem.IndexedNodesBlock, true), newBlock);
							break;

						case NodeType.StandardNode:
							//	Now, then let's add our node where it has to be...
							BinaryTree_Node_Add(parentNode, newBlock);
							break;
					}
				}
			}

			return newBlock;
		}

		public virtual ulong Node_Get_Parent(ulong node)
		{
			return Node_Direct_GetParent(node);
		}

		public virtual string Node_Get_FullName(ulong node)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			StringBuilder path = new StringBuilder(32);
			path.Append(Node_Get_Name(node));

			ulong parentNode = 0;
			parentNode = Node_Get_Parent(node);

			// A sequential node, a self-parented root or a node with no parent gives its own name
			// only.
			if (Node_Get_Type(node) == NodeType.SequentialNode || node == parentNode || parentNode == 0)
			{
				return path.ToString();
			}
			else
			{
				node = parentNode;
				while (node != 0)
				{
					// Names are prepended with the first separator, e.g. root "a" holding "b"
					// holding "c" gives "a\b\c\" + ... so "c" ends up as "a\b\c" minus the root's
					// name when the root name is empty: "\b\c".
					path.Insert(0, Node_Get_Name(node) + nodePathSeparators[0].ToString());
					// The walk stops at a sequential node, since such nodes are not reached by
					// named paths.
					if (Node_Get_Type(node) == NodeType.SequentialNode) break;

					parentNode = Node_Get_Parent(node);
					// The walk stops at a self-parented node (a root) or at parent 0, so it ends
					// even on roots.
					if (parentNode == node || parentNode == 0)
					{
						break;
					}

					node = parentNode;
				}

				return path.ToString();
			}
		}

		public virtual uint Node_ElementsCount(ulong node)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				ulong fBlock = Node_Direct_GetBlockForId(node, Node_FlatDataItem.ChildsBlock, false);
				// A node without a child block has never had named children, so its count is 0
				// without reading the tree.
				if (fBlock == 0) return 0;
				return BinaryTree_Node_GetChildCount(node);
			}
		}

		public virtual NodeArrayItem[] Node_EnumElements(ulong node)
		{
			return Node_EnumElements(node, 0);
		}

		public virtual NodeArrayItem[] Node_EnumElements(ulong node, uint startIndex)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				ulong fBlock = Node_Direct_GetBlockForId(node, Node_FlatDataItem.ChildsBlock, false);
				if (fBlock == 0) return new NodeArrayItem[0];
				// The node variable now holds the root of the child tree, and enumeration starts
				// from there.
				node = BinaryTree_Node_GetElement(node, BinaryTreeElement.ChildsRoot);

				// int.MaxValue - 1 works as no limit.
				ulong[] enumed = BinaryTree_Node_Traverse_Continue_FromIndex(node, startIndex, int.MaxValue - 1);
				NodeArrayItem[] narr = new NodeArrayItem[enumed.Length];
				int l = enumed.Length;
				for (int i = 0; i < l; i++)
				{
					narr[i] = new NodeArrayItem(Node_Get_Name(enumed[i]), enumed[i]);
				}

				return narr;
			}
		}

		/// <summary>
		///   Obtient la liste des seperateurs reconnus dans un path de node
		/// </summary>
		public static char[] NodePathSeparators
		{
			get
			{
				return nodePathSeparators;
			}
		}

		/// <summary>
		///   Retourne une valeur indiquant si une node existe dans une liste de node
		/// </summary>
		/// <param name="node">La node à tester</param>
		/// <param name="list">La liste où la cherche</param>
		public virtual bool Node_IsIntoList(ulong node, ulong[] list)
		{
			for (int i = 0; i < list.Length; i++)
			{
				if (list[i] == node) return true;
			}

			return false;
		}

		public virtual ulong[] Node_GetTree(ulong node)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				this.nodeParentConstruct.Clear();
				// The Contains check stops the walk when it reaches a node already seen, such as a
				// root that is its own parent.
				while (node != 0 && !this.nodeParentConstruct.Contains(node))
				{
					this.nodeParentConstruct.Add(node);
					node = Node_Get_Parent(node);
				}

				return this.nodeParentConstruct.ToArray();
			}
		}

		public virtual bool Node_IsChildOf(ulong node, ulong possibleParent)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);
			this.ChainManager.Chain_CheckInvalidBlock(possibleParent);

			ulong next = 0;
			ulong parent = 0;

			lock (nodeOperations)
			{
				parent = possibleParent;
				while (true)
				{
					if (node == possibleParent) return true;
					next = Node_Get_Parent(node);
					// Reaching a self-parented node ends the search; it matches only if that root
					// is the one sought.
					if (next == node) return node == possibleParent;
					else if (next == 0) return false;

					node = next;
				}
			}
		}

		public virtual ulong Node_Get_AsPath(string path, bool canCreate)
		{
			return Node_Get_AsPath(Node_GetRoot(), path, canCreate);
		}

		public virtual ulong Node_Get_AsPath(ulong root, string path, bool canCreate)
		{
			this.ChainManager.Chain_CheckInvalidBlock(root);
			// A null or empty path refers to the starting node itself.
			if (path == null || path == "") return root;

			// Empty pieces are dropped, so "a//b" and "/a/b/" both give the pieces "a" and "b".
			string[] items = path.Split(nodePathSeparators, StringSplitOptions.RemoveEmptyEntries);
			ulong next;
			lock (nodeOperations)
			{
				next = root;
				for (int i = 0; i < items.Length; i++)
				{
					next = Node_Get_SubItemWithPath(root, items[i], canCreate);
					// A missing piece makes the whole path give 0 when canCreate is false.
					if (next == 0) return 0;
					root = next;
				}
			}

			return root;
		}

		//////////////////////////////
		///			Node that hold data		 ///
		//////////////////////////////
		///
		public virtual ulong Node_Data_GetLength(ulong node)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);
			// The data size is stored directly in the node's header, not as a block number, so it
			// is read with allocation off.
			return Node_Direct_GetBlockForId(node, Node_FlatDataItem.NodeDirectDataSize, false);
		}

		/// <summary>
		///   Ecrit la longueur d'un node de données
		/// </summary>
		/// <param name="node">Le node à défnir</param>
		/// <param name="newLength">La nouvelle longueur</param>
		/// <param name="cache">Le cache de la node</param>
		/// <remarks>
		///   Cette méthode réserve l'espace nécessaire sur le disque. De fait elle peut provoquer des écritures longues et pénalisantes pour le disque. Placez un scanner dans un thread de priorité minimale
		/// </remarks>
		public virtual void Node_Data_SetLength(ulong node, ulong newLength, NodeChainCacheItem cache)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			ulong count;

			lock (this.nodeOperations)
			{
				// Calcul du nombre de blocks à réserver
				count = (newLength + Node_FlatDataItem_TotalSize()) / this.ChainManager.AddresseableBlockSpace + 1;
				ChainManager.Chain_AdjustCount(node, count);
				Node_Direct_SetBlockForId(node, Node_FlatDataItem.NodeDirectDataSize, newLength);

				if (cache != null && cache.node == node)
				{
					Cache_CorrectCache(node, cache);

					// Les valeurs de cache sont obsolètes puisque justement la chaine est plus petite
					if (newLength < cache.lastStarting)
					{
						cache.lastStarting = cache.lastChain = 0;
					}

					if (newLength < cache.actualStarting)
					{
						cache.actualStarting = cache.actualChain = 0;
					}
				}
			}
		}

		/// <summary>
		///   Ecrit la longueur d'un node de données
		/// </summary>
		/// <param name="node">Le node à définir</param>
		/// <param name="newLength">La nouvelle longueur à donner au noeud</param>
		/// <remarks>
		///   Cette méthode ne réserve pas d'espace sur le disque. Elle ne peut fonctionner que sur un node déjà présent sur le disque, sauf à écrire dans le block allocated successifs. Ce cas est prohibé.
		/// </remarks>
		protected void Node_Data_SetLengthInternal(ulong node, ulong newLength)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				Node_Direct_SetBlockForId(node, Node_FlatDataItem.NodeDirectDataSize, newLength);
			}
		}

		/// <summary>
		///   Lit des données d'un node
		/// </summary>
		/// <param name="node">Le node à lire</param>
		/// <param name="buffer">Le buffer destination</param>
		/// <param name="offset">Le point de départ dans le buffer</param>
		/// <param name="count">Le nombre d'éléments à lire</param>
		/// <param name="start">La position depuis laquelle on doit lire</param>
		/// <param name="cache">Le cache de NodeChain2 à utiliser pour accélérer la lecture dans le node</param>
		/// <returns>Le nombre d'octets lus</returns>
		/// <remarks>
		///   Ne retourne moins d'éléments que si la fin de la chain est atteinte
		/// </remarks>
		public virtual int Node_Data_Read(ulong node, [In, Out] byte[] buffer, int offset, int count, ulong start, NodeChainCacheItem cache)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			// A zero or negative count reads nothing and leaves the cache unchanged.
			if (count <= 0) return 0;

			ulong oldStart = start;
			ulong pNode = node;

			lock (this.nodeOperations)
			{
				ulong length = Node_Data_GetLength(node);
				if (start >= length) return 0;
				// The read is cut at the stored length, so the caller gets fewer bytes only at the
				// end of the data.
				if ((length - start) < (ulong)count) count = (int)(length - start);

				// Offsets inside the chain include the 56-byte header before the payload.
				start += Node_FlatDataItem_TotalSize();
				ulong outVal;
				// A read at payload offset 0 starts in the first block, so no seek or cache is
				// needed.
				if (start > Node_FlatDataItem_TotalSize())
				{
					if (cache != null && cache.node == node)
					{
						Cache_CorrectCache(node, cache);

						// When the target is at or after the cached block start, the seek starts
						// from the cached block, and only the remaining offset is walked.
						if (start >= cache.lastStarting && cache.lastStarting != 0)
						{
							start -= cache.lastStarting;
							node = cache.lastChain;
						}

						outVal = 0;
						ChainManager.Chain_Seek_Closer(ref node, ref start, false, out outVal);

						// The number of blocks the seek skipped is added to the cached start so it
						// keeps pointing at the block now held.
						cache.lastStarting += outVal * this.ChainManager.AddresseableBlockSpace;
						cache.lastChain = node;
					}
				}

				int r = ChainManager.Chain_Read(ref node, buffer, offset, count, start);

				if (cache != null && cache.node == pNode && r > 0)
				{
					// The cache is set to the start of the block holding the last byte read; e.g.
					// 512-byte blocks, oldStart 0, r 600: (0 + 599 + 56) / 512 * 512 = 512.
					cache.lastStarting = ((oldStart + ((ulong)(r - 1) + Node_FlatDataItem_TotalSize())) / this.ChainManager.AddresseableBlockSpace) * this.ChainManager.AddresseableBlockSpace;
					cache.lastChain = node;
				}

				return r;
			}
		}

		/// <summary>
		///   Ecrit des données dans un node spécifié
		/// </summary>
		/// <param name="node">Le node dont le contenu est spécifié</param>
		/// <param name="buffer">Le buffer source</param>
		/// <param name="offset">Le point de départ dans le buffer source</param>
		/// <param name="count">Le nombre total d'éléments à écrire</param>
		/// <param name="start">La position où démarrer l'écriture dans l'enregistrement node</param>
		/// <remarks>
		///   Les données sont écrites de manière permanente, sans cache. Utilisez une cache des nodes standard en cas de besoin.
		/// </remarks>
		public virtual void Node_Data_Write(ulong node, [In] byte[] buffer, int offset, int count, ulong start, NodeChainCacheItem cache)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			ulong pNode = node;
			ulong oldStart = start;
			lock (this.nodeOperations)
			{
				ulong length = Node_Data_GetLength(node);
				start += Node_FlatDataItem_TotalSize();
				ulong outVal;
				if (start > Node_FlatDataItem_TotalSize())
				{
					if (cache != null && cache.node == node)
					{
						Cache_CorrectCache(node, cache);

						if (start >= cache.lastStarting && cache.lastStarting != 0)
						{
							start -= cache.lastStarting;
							node = cache.lastChain;
						}

						outVal = 0;
						ChainManager.Chain_Seek_Closer(ref node, ref start, false, out outVal);

						cache.lastStarting += outVal * this.ChainManager.AddresseableBlockSpace;
						cache.lastChain = node;
					}
				}

				ChainManager.Chain_Write(ref node, buffer, offset, count, start, true);
				// Writing past the stored length makes it grow to start + count; a write inside
				// the data keeps the length as it is.
				if (length < ((ulong)oldStart + (ulong)count))
				{
					Node_Data_SetLengthInternal(pNode, oldStart + (ulong)count);
				}

				if (cache != null && cache.node == pNode)
				{
					// Same block rounding as in Node_Data_Read, based on the last byte written;
					// with count 0 the unsigned count - 1 wraps around.
					cache.lastStarting = (((oldStart + (((ulong)count - 1) + Node_FlatDataItem_TotalSize())) / this.ChainManager.AddresseableBlockSpace) * this.ChainManager.AddresseableBlockSpace);
					cache.lastChain = node;
				}
			}
		}

		/// <summary>
		///   Lit des données depuis un flux et les écrit dans un node
		/// </summary>
		/// <param name="node">Le node de destination</param>
		/// <param name="source">Le flux de départ</param>
		/// <param name="start">Le point de départ dans le node</param>
		/// <param name="count">String nombre d'éléments à lire</param>
		public virtual void Node_Data_ReadFrom(ulong node, IDSBasicStream source, ulong start, long count)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			// The stream must hold at least count bytes past its position; a negative remainder is
			// treated as 0.
			if (count > Math.Max(0, source.Length - source.Position)) throw new ArgumentException("count > source.Readable");

			lock (this.nodeOperations)
			{
				ulong oldLength = Node_Data_GetLength(node);
				ChainManager.Utils_ReadToChain(source, node, start + Node_FlatDataItem_TotalSize(), count);
				if ((ulong)oldLength < (ulong)((long)start + count))
				{
					Node_Data_SetLengthInternal(node, start + (ulong)count);
				}
			}
		}

		/// <summary>
		///   Ecrit les données d'un node dans un flux cible
		/// </summary>
		/// <param name="node">Le node source</param>
		/// <param name="target">Le flux cible</param>
		/// <param name="start">Le point de départ dans le node source</param>
		/// <param name="count">Le nombre d'éléments à copier</param>
		public virtual void Node_Data_WriteTo(ulong node, IDSBasicStream target, ulong start, long count)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			if (count <= 0) return;
			// The bound uses the length read before the lock; a start past the length makes the
			// unsigned subtraction wrap.
			if ((ulong)count > (Node_Data_GetLength(node) - start)) throw new ArgumentException("count > nodeLength - start");

			lock (this.nodeOperations)
			{
				ChainManager.Utils_WriteFromChain(node, target, start + Node_FlatDataItem_TotalSize(), count);
			}
		}

		////////////////////////////////
		///	 Gestion des chaines imbriquées ///
		////////////////////////////////
		///

		protected virtual ushort Node_SequentialChilds_GetAttributeOffset(SequentialChildAttribute item)
		{
			switch (item)
			{
				// Sequential child attributes are single bytes in the 8-byte area at the start of
				// the child block; byte 0 holds the compression info, 6 and 7 the user values.
				case SequentialChildAttribute.InformativeCompressionMethod:
					return 0;

				case SequentialChildAttribute.User1:
					return 6;

				case SequentialChildAttribute.User2:
					return 7;

				default:
					throw new NotSupportedException(item.ToString());
			}
		}

		protected virtual ushort Node_SequentialChilds_AttributesSize()
		{
			// After these 8 attribute bytes comes an 8-byte length, and then the payload at offset
			// 16.
			return 8;
		}

		/// <summary>
		///   Obtient l'attribut spécifié pour le noeud séquentiel fils.
		/// </summary>
		/// <param name="sequentialChild">Le block de node du noeud séquentiel fils.</param>
		/// <param name="item">La valeur de l'attribut à obtenir</param>
		/// <returns>L'élément voulu</returns>
		public virtual byte Node_SequentialChilds_GetAttribute(ulong sequentialChild, SequentialChildAttribute item)
		{
			this.ChainManager.Chain_CheckInvalidBlock(sequentialChild);

			lock (this.nodeOperations)
			{
				lock (MiniBuffer)
				{
					ChainManager.Chain_Read(sequentialChild, MiniBuffer, 0, 1, Node_SequentialChilds_GetAttributeOffset(item));
					return MiniBuffer[0];
				}
			}
		}

		/// <summary>
		///   Définit l'attribut spécifié pour le noeud séquentiel fils.
		/// </summary>
		/// <param name="sequentialChild">Le_block de node du noeud séquentiel fils.</param>
		/// <param name="item">La valeur de l'attribut à obtenir</param>
		/// <returns>L'élément voulu</returns>
		public virtual void Node_SequentialChilds_SetAttribute(ulong sequentialChild, SequentialChildAttribute item, byte newValue)
		{
			this.ChainManager.Chain_CheckInvalidBlock(sequentialChild);

			lock (this.nodeOperations)
			{
				lock (MiniBuffer)
				{
					MiniBuffer[0] = newValue;
					ChainManager.Chain_Write(sequentialChild, MiniBuffer, 0, 1, Node_SequentialChilds_GetAttributeOffset(item), true);
				}
			}
		}

		/// <summary>
		///   Obtient le nombre d'éléments dans ce noeud séquentiel fils
		/// </summary>
		public virtual uint Node_SequentialChilds_Count(ulong node)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				ulong regblock = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedChildsBlock, false);
				if (regblock == 0)
				{
					return 0;
				}

				return Node_List_GetLength(regblock);
			}
		}

		/// <summary>
		///   Détermine si le noeud contient une node.
		/// </summary>
		/// <param name="node">Le noeud séquentiel contenant la liste des enfants</param>
		/// <param name="value">La node à tester</param>
		/// <returns>True si la node est sous le noeud specifié, False sinon.</returns>
		public virtual bool Node_SequentialChilds_Contains(ulong node, ulong value)
		{
			return Node_SequentialChilds_IndexOf(node, value) < uint.MaxValue;
		}

		/// <summary>
		///   Détermine le numéro d'ordre de l'occurrence d'une node enfant.
		/// </summary>
		/// <param name="node">Le noeud séquentiel contenant la liste des enfants</param>
		/// <param name="value">La node dont on doit connaitre l'indice dans le noeud séquentiel visé</param>
		/// <returns>Le numéro d'ordre de la node visée, ou uint.MaxValue</returns>
		public virtual uint Node_SequentialChilds_IndexOf(ulong node, ulong value)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				ulong regblock = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedChildsBlock, false);
				if (regblock == 0)
				{
					return uint.MaxValue;
				}

				return Node_List_IndexOf(regblock, value);
			}
		}

		/// <summary>
		///   Obtient le block_node du noeud à l'indice spécifié
		/// </summary>
		/// <param name="node">Le noeud séquentiel contenant la liste des enfants</param>
		/// <param name="index">L'indice à l'intérieur du noeud séquentiel où récupérer la node</param>
		/// <returns>Le block_node demandé</returns>
		public virtual ulong Node_SequentialChilds_Get(ulong node, uint index)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				ulong regblock = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedChildsBlock, false);
				if (regblock == 0)
				{
					throw new ArgumentOutOfRangeException("index >= length");
				}

				return Node_List_GetItem(regblock, index);
			}
		}

		/// <summary>
		///   Obtient un enumérateur sur les blocks du noeud spécifié
		/// </summary>
		/// <param name="node">Le node dont on souhaite obtenir les enfants</param>
		/// <returns>Une liste de nodes</returns>
		/// <remarks>
		///   Retourne un tableau vide s'il n'y a pas d'enfants.
		/// </remarks>
		public virtual ulong[] Node_SequentialChilds_GetAll(ulong node, uint startIndex)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				ulong regblock = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedChildsBlock, false);
				if (regblock == 0)
				{
					return new ulong[0];
				}

				return Node_List_GetAllItems(regblock, startIndex);
			}
		}

		/// <summary>
		///   Efface tous les noeuds séquentiels fils
		/// </summary>
		/// <param name="node">Le noeud séquentiel à inspecter</param>
		public virtual void Node_SequentialChilds_Clear(ulong node)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				ulong regblock = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedChildsBlock, false);
				if (regblock == 0)
				{
					return;
				}

				uint elementCount, startIndex;
				elementCount = Node_List_GetLength(regblock);
				startIndex = 0;
				// Elements are read in slices until the whole count is used, with startIndex
				// moving forward after each slice.
				while (elementCount != 0)
				{
					ulong[] elements = Node_List_GetAllItems(regblock, startIndex);
					for (int i = 0; i < elements.Length; i++)
					{
						ChainManager.Chain_Release(elements[i]);
					}

					startIndex += (uint)elements.Length;
					elementCount -= (uint)elements.Length;
				}

				// The list is emptied only after every child chain has been released.
				Node_List_Clear(regblock);
			}
		}

		/// <summary>
		///   Supprime une node à une position spécifiée
		/// </summary>
		/// <param name="node">Le noeud à inspecter</param>
		/// <param name="index">La position à effacer</param>
		public virtual void Node_SequentialChilds_RemoveAt(ulong node, uint index)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				ulong regblock = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedChildsBlock, false);
				if (regblock == 0)
				{
					throw new ArgumentOutOfRangeException("index >= length");
				}

				ulong serialnode = Node_List_GetItem(regblock, index);
				// The child chain is released before its entry is removed, so the index still
				// points at the right element.
				ChainManager.Chain_Release(serialnode);
				Node_List_RemoveItem(regblock, index, true);
			}
		}

		/// <summary>
		///   Ajoute un nouveau noeud à un parent à l'index spécifié
		/// </summary>
		/// <param name="node">Le noeud parent dont le ce noeud sera l'enfant.</param>
		/// <param name="index">L'indice de l'enfant désiré.</param>
		/// <returns>Le numéro de block du nouveau noeud</returns>
		public virtual ulong Node_SequentialChilds_InsertNew(ulong node, uint index)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				ulong regnode = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedChildsBlock, true);
				if (index > Node_List_GetLength(regnode))
				{
					throw new ArgumentOutOfRangeException("index > length");
				}

				ulong newNode = ChainManager.Chain_Alloc(Blocks.Page_GetPageForBlock(node), 1);

				lock (MiniBuffer)
				{
					// Eight zero bytes are written at offset 0, which clears the attribute bytes
					// of the new child.
					BitConvertionHelper.WriteUInt64(MiniBuffer, 0, 0);
					ChainManager.Chain_Write(newNode, MiniBuffer, 0, 8, 0, true);
				}

				Node_List_InsertItem(regnode, index, newNode);
				return newNode;
			}
		}

		/// <summary>
		///   Ajoute un nouveau noeud à un parent
		/// </summary>
		/// <param name="node">Le noeud parent dont le ce noeud sera l'enfant.</param>
		/// <returns>Le numéro de block du nouveau noeud</returns>
		public virtual ulong Node_SequentialChilds_AddNew(ulong node)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				ulong regBlock = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedChildsBlock, true);
				ulong newNode = ChainManager.Chain_Alloc(Blocks.Page_GetPageForBlock(node), 1);

				lock (MiniBuffer)
				{
					BitConvertionHelper.WriteUInt64(MiniBuffer, 0, 0);
					// The new child's length field at offset 8 starts at 0, so a fresh child reads
					// as empty.
					ChainManager.Chain_Write(newNode, MiniBuffer, 0, 8, Node_SequentialChilds_AttributesSize(), true);
				}

				Node_List_AddItem(regBlock, newNode);
				return newNode;
			}
		}

		/// <summary>
		///   Obtient la longueur du noeud séquentiel fils spécifié
		/// </summary>
		/// <param name="sequentialChild">Le noeud séquentiel dont la longueur doit être retournée.</param>
		/// <returns>La longueur du noeud</returns>
		public virtual ulong Node_SequentialChilds_GetLength(ulong sequentialChild)
		{
			this.ChainManager.Chain_CheckInvalidBlock(sequentialChild);

			lock (this.nodeOperations)
			{
				lock (MiniBuffer)
				{
					ChainManager.Chain_Read(sequentialChild, MiniBuffer, 0, 8, Node_SequentialChilds_AttributesSize());
					return BitConvertionHelper.ReadUInt64(MiniBuffer, 0);
				}
			}
		}

		/// <summary>
		///   Definit la longueur du noeud séquentiel fils spécifié en le défragmentant de manière automatique.
		/// </summary>
		/// <param name="sequentialChild">Le noeud séquentiel dont la longueur doit être définie.</param>
		/// <param name="newLength">La nouvelle longueur à attribuer.</param>
		/// <param name="cache">Le cache de la node.</param>
		public virtual void Node_SequentialChilds_SetLength(ulong sequentialChild, ulong newLength, NodeChainCacheItem cache)
		{
			this.ChainManager.Chain_CheckInvalidBlock(sequentialChild);

			lock (this.nodeOperations)
			{
				// Blocks needed for 8 attribute bytes + 8 length bytes + payload; e.g. 512-byte
				// blocks and length 1000: (8 + 1000 + 8) / 512 + 1 = 2.
				ulong count = (Node_SequentialChilds_AttributesSize() + newLength + 8) / this.ChainManager.AddresseableBlockSpace + 1;
				ChainManager.Chain_AdjustCount(sequentialChild, count);
				Node_SequentialChilds_SetLengthInternal(sequentialChild, newLength);

				if (cache != null && cache.node == sequentialChild)
				{
					Cache_CorrectCache(sequentialChild, cache);

					// Les valeurs de cache sont obsolètes puisque justement la chaine est plus petite
					if (newLength < cache.lastStarting)
					{
						cache.lastStarting = cache.lastChain = 0;
					}

					if (newLength < cache.actualStarting)
					{
						cache.actualStarting = cache.actualChain = 0;
					}
				}
			}
		}

		/// <summary>
		///   Ecrit la longueur d'un node de données sequentielExists
		/// </summary>
		/// <param name="sequentialChild">Le noeud séquentiel dont la longueur sera modifiée.</param>
		/// <param name="newLength">La nouvelle longueur à définir</param>
		/// <remarks>
		///   Cette méthode ne réserve pas d'espace sur le disque. Elle ne peut fonctionner que sur un node déjà présent sur le disque, sauf à écrire dans le block alloué successifs. Ce cas est prohibé.
		/// </remarks>
		protected virtual void Node_SequentialChilds_SetLengthInternal(ulong sequentialChild, ulong newLength)
		{
			this.ChainManager.Chain_CheckInvalidBlock(sequentialChild);

			lock (this.nodeOperations)
			{
				lock (MiniBuffer)
				{
					BitConvertionHelper.WriteUInt64(MiniBuffer, 0, newLength);
					ChainManager.Chain_Write(sequentialChild, MiniBuffer, 0, 8, Node_SequentialChilds_AttributesSize(), true);
				}
			}
		}

		/// <summary>
		///   Obtient une partie des données d'un noeud séquentiel fils
		/// </summary>
		/// <param name="sequentialChild">Le noeud séquentiel dont les données doivent être lues</param>
		/// <param name="buffer">Le buffer de destination</param>
		/// <param name="offset">La position de départ dans le buffer de destination.</param>
		/// <param name="count">Le nombre d'éléments à lire.</param>
		/// <param name="start">L'orffset dans le node séquentiel où les octets sont lus.</param>
		/// <returns>Le nombre d'éléments actuellement lus.</returns>
		public virtual int Node_SequentialChilds_Read(ulong sequentialChild, [In, Out] byte[] buffer, int offset, int count, ulong start, NodeChainCacheItem cache)
		{
			this.ChainManager.Chain_CheckInvalidBlock(sequentialChild);

			if (count <= 0) return 0;

			ulong oldStart = start;
			ulong pNode = sequentialChild;

			lock (this.nodeOperations)
			{
				ulong length = Node_SequentialChilds_GetLength(sequentialChild);
				if (start >= length) return 0;
				if ((length - start) < (ulong)count) count = (int)(length - start);

				// Payload offsets skip the 8 attribute bytes and the 8-byte length, so payload
				// byte 0 sits at chain offset 16.
				start = start + Node_SequentialChilds_AttributesSize() + 8;
				ulong outVal;
				if (start > (Node_SequentialChilds_AttributesSize() + 8ul))
				{
					if (cache != null && cache.node == sequentialChild)
					{
						Cache_CorrectCache(sequentialChild, cache);

						if (start >= cache.lastStarting && cache.lastStarting != 0)
						{
							start -= cache.lastStarting;
							sequentialChild = cache.lastChain;
						}

						outVal = 0;
						ChainManager.Chain_Seek_Closer(ref sequentialChild, ref start, false, out outVal);

						cache.lastStarting += outVal * this.ChainManager.AddresseableBlockSpace;
						cache.lastChain = sequentialChild;
					}
				}

				int r = ChainManager.Chain_Read(ref sequentialChild, buffer, offset, count, start);

				if (cache != null && cache.node == pNode && r > 0)
				{
					// Block start of the last byte read, counted with the 16-byte prefix; e.g.
					// 512-byte blocks, oldStart 500, r 10: (500 + 9 + 16) / 512 * 512 = 512.
					cache.lastStarting = ((oldStart + ((ulong)(r - 1) + (ulong)Node_SequentialChilds_AttributesSize() + 8)) / this.ChainManager.AddresseableBlockSpace) * this.ChainManager.AddresseableBlockSpace;
					cache.lastChain = sequentialChild;
				}

				return r;
			}
		}

		/// <summary>
		///   Ecrit les données d'un noeud séquentiel fils
		/// </summary>
		/// <param name="sequentialChild">Le noeud séquentiel visé.</param>
		/// <param name="buffer">Le buffer où lire les données.</param>
		/// <param name="offset">La position où lire dans le buffer.</param>
		/// <param name="count">L'étendue des données à lire.</param>
		/// <param name="start">La position où écrire les données dans le noeud séquentiel.</param>
		/// <remarks>
		///   Si les données et leur position dépasse la longueur spécifiée dans le noeud, la longueur est ajustée en conséquence.
		/// </remarks>
		public virtual void Node_SequentialChilds_Write(ulong sequentialChild, [In, Out] byte[] buffer, int offset, int count, ulong start, NodeChainCacheItem cache)
		{
			this.ChainManager.Chain_CheckInvalidBlock(sequentialChild);

			if (count <= 0) return;

			ulong pNode = sequentialChild;
			ulong oldStart = start;

			lock (this.nodeOperations)
			{
				ulong length = Node_SequentialChilds_GetLength(sequentialChild);
				start = start + Node_SequentialChilds_AttributesSize() + 8;
				ulong outVal;
				if (start > (Node_SequentialChilds_AttributesSize() + 8ul))
				{
					if (cache != null && cache.node == sequentialChild)
					{
						Cache_CorrectCache(sequentialChild, cache);

						if (start >= cache.lastStarting && cache.lastStarting != 0)
						{
							start -= cache.lastStarting;
							sequentialChild = cache.lastChain;
						}

						outVal = 0;
						ChainManager.Chain_Seek_Closer(ref sequentialChild, ref start, false, out outVal);

						cache.lastStarting += outVal * this.ChainManager.AddresseableBlockSpace;
						cache.lastChain = sequentialChild;
					}
				}

				ChainManager.Chain_Write(ref sequentialChild, buffer, offset, count, start, true);

				// Only a write past the current end makes the stored length grow.
				if (((ulong)oldStart + (ulong)count) > length)
				{
					Node_SequentialChilds_SetLengthInternal(pNode, oldStart + (ulong)count);
				}

				if (cache != null && cache.node == pNode)
				{
					cache.lastStarting = (((oldStart + ((ulong)count - 1) + (ulong)Node_SequentialChilds_AttributesSize() + 8)) / this.ChainManager.AddresseableBlockSpace) * this.ChainManager.AddresseableBlockSpace;
					cache.lastChain = sequentialChild;
				}
			}
		}

		/// <summary>
		///   Lit un flux et écrit les données vers le noeud fils séquentiel visé
		/// </summary>
		/// <param name="sequentialChild">Le noeud séquentiel à écrire</param>
		/// <param name="source">Le flux de départ.</param>
		/// <param name="start">La position où copier les données dans le noeud visé</param>
		/// <param name="count">Le nombre total d'éléments à copier depuis le flux source</param>
		/// <remarks>
		///   Si les données et leur emplacement dépassent la longueur du noeud, la longueur du noeud est ajustée en conséquence.
		/// </remarks>
		public virtual void Node_SequentialChilds_ReadFrom(ulong sequentialChild, IDSBasicStream source, ulong start, long count)
		{
			this.ChainManager.Chain_CheckInvalidBlock(sequentialChild);

			if (count > Math.Max(0, source.Length - source.Position)) throw new ArgumentException("count > source.Readable");

			lock (this.nodeOperations)
			{
				ulong oldLength = Node_SequentialChilds_GetLength(sequentialChild);
				ChainManager.Utils_ReadToChain(source, sequentialChild, Node_SequentialChilds_AttributesSize() + start + 8, count);
				if ((ulong)oldLength < (ulong)((long)start + count))
				{
					Node_SequentialChilds_SetLengthInternal(sequentialChild, start + (ulong)count);
				}
			}
		}

		/// <summary>
		///   Ecrit les données d'un noeud séquentiel fils à destination d'un flux.
		/// </summary>
		/// <param name="sequentialChild">Le noeud séquentiel dont les données doivent être lues.</param>
		/// <param name="target">Le flux destination.</param>
		/// <param name="start">Le point de départ dans le noeud.</param>
		/// <param name="count">Le nombre d'éléments du noeud à écrire.</param>
		public virtual void Node_SequentialChilds_WriteTo(ulong sequentialChild, IDSBasicStream target, ulong start, long count)
		{
			this.ChainManager.Chain_CheckInvalidBlock(sequentialChild);

			if (count <= 0) return;
			if ((ulong)count > (Node_SequentialChilds_GetLength(sequentialChild) - start)) throw new ArgumentException("count > nodeLength - start");

			lock (this.nodeOperations)
			{
				ChainManager.Utils_WriteFromChain(sequentialChild, target, Node_SequentialChilds_AttributesSize() + start + 8, count);
			}
		}

		public virtual uint Node_SequentialNodes_GetCount(ulong node)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				ulong regblock = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedNodesBlock, false);
				if (regblock == 0) return 0;
				return Node_List_GetLength(regblock);
			}
		}

		public virtual ulong Node_SequentialNodes_Get(ulong node, uint index)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				ulong regblock = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedNodesBlock, false);
				if (regblock == 0)
				{
					throw new ArgumentOutOfRangeException("index >= length");
				}

				return Node_List_GetItem(regblock, index);
			}
		}

		/// <summary>
		///   Ajoute un nouveau noeud à un parent à un indice spécifique
		/// </summary>
		/// <param name="node">Le noeud parent dont le ce noeud sera l'enfant.</param>
		/// <returns>Le numéro de block du nouveau noeud</returns>
		public virtual ulong Node_SequentialNodes_InsertNew(ulong node, uint index)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				// The list is only created when inserting at index 0; any other index on a node
				// with no list is out of range.
				ulong regnode = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedNodesBlock, index == 0);
				if (regnode == 0)
				{
					throw new ArgumentOutOfRangeException("index > length");
				}

				if (index > Node_List_GetLength(regnode)) throw new ArgumentOutOfRangeException("index > length");

				// Each sequential node is made as a self-parented root and then given this node as
				// parent, so it is never in a name tree.
				ulong newNode = Node_Create_Root();
				Node_Direct_SetParent(newNode, node);
				Node_Set_Type(newNode, NodeType.SequentialNode);
				Node_List_InsertItem(regnode, index, newNode);

				return newNode;
			}
		}

		/// <summary>
		///   Ajoute un nouveau noeud séquentiel en fin d'arborescence d'une node
		/// </summary>
		/// <param name="node">Le noeud parent dont le ce noeud sera l'enfant.</param>
		/// <returns>Le numéro de block du nouveau noeud</returns>
		public virtual ulong Node_SequentialNodes_AddNew(ulong node)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				ulong regBlock = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedNodesBlock, true);
				ulong newNode = Node_Create_Root();
				Node_Direct_SetParent(newNode, node);
				Node_Set_Type(newNode, NodeType.SequentialNode);
				Node_List_AddItem(regBlock, newNode);

				return newNode;
			}
		}

		/// <summary>
		///   Supprime un noeud enfant à un indice spécifique
		/// </summary>
		/// <param name="node">Le noeud dont on souhaite supprimer un noeud dans la collection d'enfants séquentiels</param>
		/// <param name="index">L'indice du noeud à supprimer</param>
		public virtual void Node_SequentialNodes_RemoveAt(ulong node, uint index)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				ulong regblock = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedNodesBlock, false);
				if (regblock == 0)
				{
					throw new ArgumentOutOfRangeException("index >= length");
				}

				ulong seqNodeBlock = Node_List_GetItem(regblock, index);
				// The entry is removed by index first, so the unlink inside Node_Delete_Node no
				// longer finds it in the list and touches no other element.
				Node_List_RemoveItem(regblock, index, true);
				Node_Delete_Node(seqNodeBlock);
			}
		}

		/// <summary>
		///   Détermine si un noeud contient un noeud enfant
		/// </summary>
		/// <param name="node">Le noeud à inspecter</param>
		/// <param name="value">Le noeud enfant possible</param>
		/// <returns>True si l'enfant a été trouvé, False sinon. </returns>
		public virtual bool Node_SequentialNodes_Contains(ulong node, ulong value)
		{
			return Node_SequentialNodes_IndexOf(node, value) < uint.MaxValue;
		}

		/// <summary>
		///   Détermine l'indice du noeud contenu dans une liste d'enfant séquentiels
		/// </summary>
		/// <param name="node">Le noeud contenant la liste des enfants.</param>
		/// <param name="value">La noeud dont on doit obtenir l'indice.</param>
		/// <returns>Un indice, ou uint.MaxValue</returns>
		public virtual uint Node_SequentialNodes_IndexOf(ulong node, ulong value)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				ulong regblock = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedNodesBlock, false);
				if (regblock == 0)
				{
					return uint.MaxValue;
				}

				return Node_List_IndexOf(regblock, value);
			}
		}

		/// <summary>
		///   Obtient le block_node de tous les éléments du noeud spécifié
		/// </summary>
		/// <param name="node">Le noeud dont on doit extraire la liste</param>
		/// <returns>Un tableau de node_block</returns>
		/// <remarks>
		///   Retourne un tableau vide s'il n'y a pas d'éléments
		/// </remarks>
		public virtual ulong[] Node_SequentialNodes_GetAll(ulong node, uint startIndex)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				ulong regblock = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedNodesBlock, false);
				if (regblock == 0)
				{
					return new ulong[0];
				}

				return Node_List_GetAllItems(regblock, startIndex);
			}
		}

		/// <summary>
		///   Efface la liste des éléments du noeud spécifié
		/// </summary>
		/// <param name="node">Le noeud que l'on souhaite effacer</param>
		public virtual void Node_SequentialNodes_Clear(ulong node)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				ulong regblock = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedNodesBlock, false);
				if (regblock == 0)
				{
					return;
				}

				uint elementCount, startIndex;
				elementCount = Node_List_GetLength(regblock);
				startIndex = 0;
				while (elementCount != 0)
				{
					ulong[] elements = Node_List_GetAllItems(regblock, startIndex);
					for (int i = 0; i < elements.Length; i++)
					{
						// Each deletion unlinks the child from this same list while it is being
						// read in slices.
						Node_Delete_Node(elements[i]);
					}

					startIndex += (uint)elements.Length;
					elementCount -= (uint)elements.Length;
				}

				Node_List_Clear(regblock);
			}
		}

		/// <summary>
		///   Détache un noeud de son parent. Ce noeud deviendra un noeud fantôme.
		/// </summary>
		/// <param name="node">Le noeud à décrocher de sa racine.</param>
		protected virtual void Node_Direct_Unlink(ulong node)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			ulong pBlock;

			lock (this.nodeOperations)
			{
				pBlock = Node_Direct_GetParent(node);
				// Parent 0 or a self-parent means the node is not linked anywhere, so only the
				// parent field is cleared.
				if (pBlock > 0 && pBlock != node)
				{
					if (Node_Get_Type(node) == NodeType.AlternativeNode)
					{
						// An alternative node is linked only through its parent's AlternativeRoot
						// slot, so clearing that slot detaches it.
						Node_Direct_SetBlockForId(pBlock, Node_FlatDataItem.AlternativeRoot, 0);
					}
					else if (Node_Get_Type(node) == NodeType.StandardNode)
					{
						BinaryTree_Node_Delete(pBlock, node);
					}
					else
					{
						ulong listBlock = Node_Direct_GetBlockForId(pBlock, Node_FlatDataItem.IndexedNodesBlock, false);
						if (listBlock != 0)
						{
							uint index = Node_List_IndexOf(listBlock, node);
							if (index < uint.MaxValue)
							{
								Node_List_RemoveItem(listBlock, index, true);
							}
						}
					}
				}

				// The parent is set to 0 in every case, marking the node as unlinked before the
				// deleter frees it.
				Node_Direct_SetParent(node, 0);
			}
		}

		protected virtual ulong[] Node_Direct_GetNamedElementsNode_Array(ulong node, string name, Node_FlatDataItem item)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			Node_Direct_CheckBlockIdIsEnumeration(item);

			lock (this.nodeOperations)
			{
				ulong regBlock = Node_Direct_GetBlockForId(node, item, false);
				if (regBlock == 0) return new ulong[0];

				uint length = Node_List_GetLength(regBlock);
				ulong value = 0;
				List<ulong> outlist = new List<ulong>();
				// List entries start after the 4-byte count at offset 0.
				ulong start = 4;
				lock (this.MiniBuffer)
				{
					for (uint i = 0; i != length; i++)
					{
						this.ChainManager.Chain_Read(regBlock, MiniBuffer, 0, 8, start);
						value = BitConvertionHelper.ReadUInt64(MiniBuffer, 0);

						start += 8;
						this.ChainManager.Chain_Seek_Closer(ref regBlock, ref start, true);

						if (this.ChainManager.StringEqual(name, this.Node_Get_Name(value)))
						{
							outlist.Add(value);
						}
					}
				}

				return outlist.ToArray();
			}
		}

		protected virtual ulong Node_Direct_GetNamedElementsNode(ulong node, string name, Node_FlatDataItem item)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			Node_Direct_CheckBlockIdIsEnumeration(item);

			lock (this.nodeOperations)
			{
				// Named lookup only supports the binary tree of named children; other lists throw.
				if (item == Node_FlatDataItem.ChildsBlock) return BinaryTree_Node_Search(node, name);
				throw new NotSupportedException(item.ToString());
			}
		}

		protected virtual bool Node_Direct_ContainsNamedElement(ulong node, string name, Node_FlatDataItem item)
		{
			return Node_Direct_GetNamedElementsNode(node, name, item) != 0;
		}
	}
}
