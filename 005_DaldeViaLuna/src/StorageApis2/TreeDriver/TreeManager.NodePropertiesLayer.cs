using System;
using System.Collections.Generic;

using DaldeVia.Luna.StorageApis2.Driver;
using DaldeVia.Luna.Helpers;
using DaldeVia.Luna.Commons;

namespace DaldeVia.Luna.StorageApis2.TreeDriver
{
	/// <summary>
	///   Représente un gestionnaire de noeuds.
	/// </summary>
	public partial class TreeManager
	{
		protected virtual ulong Node_Get_Attribute_Offset(Node_AttributeItem item)
		{
			switch (item)
			{
				case Node_AttributeItem.Node_Type:
					return 0;

				case Node_AttributeItem.Node_InformativeCompressionMethod:
					return 1;

				case Node_AttributeItem.Node_AdditionnalSections:
					return 2;

				case Node_AttributeItem.User1:
					return 6;

				case Node_AttributeItem.User2:
					return 7;

				default:
					throw new NotSupportedException(item.ToString());
			}
		}

		/// <summary>
		///   Obtient l'attribut en cours du noeud
		/// </summary>
		/// <param name="node">Le noeud à manipuler</param>
		/// <param name="item">L'élément à lire</param>
		/// <returns>La valeur de l'élement en tant que valeur octet</returns>
		public virtual byte Node_Get_Attribute(ulong node, Node_AttributeItem item)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				lock (MiniBuffer)
				{
					ulong regBlock = Node_Direct_GetBlockForId(node, Node_FlatDataItem.NameBlock, false);
					if (regBlock == 0)
					{
						return 0;
					}

					// The attribute bytes sit at the start of the name block; a node with no name
					// block reads every attribute as 0, i.e. type StandardNode.
					ChainManager.Chain_Read(regBlock, MiniBuffer, 0, 1, Node_Get_Attribute_Offset(item));
					return MiniBuffer[0];
				}
			}
		}

		/// <summary>
		///   Définit la valeur d'un attribut de la node spécifiée
		/// </summary>
		/// <param name="node">Le noeud à mettre à jour</param>
		/// <param name="item">L'attribute à définir</param>
		/// <param name="newValue">La nouvelle valeur</param>
		/// <remarks>
		///   Cette méthode force d'office la création de la section de nom sur la node
		/// </remarks>
		public virtual void Node_Set_Attribute(ulong node, Node_AttributeItem item, byte newValue)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				lock (MiniBuffer)
				{
					ulong regBlock = Node_Direct_GetBlockForId(node, Node_FlatDataItem.NameBlock, true);
					MiniBuffer[0] = newValue;
					ChainManager.Chain_Write(regBlock, MiniBuffer, 0, 1, Node_Get_Attribute_Offset(item), true);
				}
			}
		}

		/// <summary>
		///   Obtient le nombre d'octets bytes occupés par les attributs de la node du nom
		/// </summary>
		/// <param name="node">Le noeud à inspecter</param>
		protected virtual ushort Node_Name_Attributes_Count(ulong node)
		{
			// The attribute area is 8 bytes plus 8 more for each additional section; e.g. 2
			// sections give a name starting at offset 24.
			return (ushort)(8 + Node_Get_Attribute(node, Node_AttributeItem.Node_AdditionnalSections) * 8);
		}

		/// <summary>
		///   Obtient le point de départ du nom de la node sur une chaine de caractère.
		/// </summary>
		/// <returns>Le décalage en octets</returns>
		protected virtual ulong Node_NameBlock_NameStart(ulong node)
		{
			return Node_Name_Attributes_Count(node);
		}

		/// <summary>
		///   Lit le nom de la node spécifiée.
		/// </summary>
		/// <param name="node">Node à inspecter.</param>
		/// <returns>La valeur du nom de la node</returns>
		public virtual string Node_Get_Name(ulong node)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				ulong regBlock = Node_Direct_GetBlockForId(node, Node_FlatDataItem.NameBlock, false);
				if (regBlock == 0) return "";

				return ChainManager.Utils_Chain_ReadString(regBlock, Node_NameBlock_NameStart(node));
			}
		}

		/// <summary>
		///   Ecrit le nom de la node avec le nouveau nom, en application toutes les règles de nommage.
		/// </summary>
		/// <param name="node">La node à inspecter</param>
		/// <param name="newName">Le nouveau nom de la node dans le process</param>
		public virtual void Node_Set_Name(ulong node, string newName)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			if (newName == null) newName = "";
			lock (this.nodeOperations)
			{
				// Modification du nom

				string ofxName = Node_Get_Name(node);

				// StringEqual uses the chain manager's rules; if it ignores case, a change in case
				// alone is stored without touching the tree.
				if (ChainManager.StringEqual(newName, ofxName))
				{
					//	Update Name if different (but same)
					if (newName != "" && newName != ofxName)
					{
						ulong regBlock = Node_Direct_GetBlockForId(node, Node_FlatDataItem.NameBlock, true);
						ChainManager.Utils_Chain_WriteString(regBlock, Node_NameBlock_NameStart(node), newName, true);
					}
				}
				else
				{
					// Problèmes spécialisés sur les renommages
					switch (Node_Get_Type(node))
					{
						// Only standard nodes may take a different name, since only they are
						// sorted by name in the parent's tree.
						case NodeType.AlternativeNode:
							throw new NotSupportedException("Impossible de renommer la racine alternative");

						case NodeType.SequentialNode:
							throw new NotSupportedException("Impossible de renommer une node séquentielle");

						case NodeType.StandardNode:
							break;

						default:
							throw new NotSupportedException(Node_Get_Type(node).ToString());
					}

					//	Update BinaryTree model
					ulong target = Node_Direct_GetParent(node);
					if (target == node) target = 0;

					if (target != 0)
					{
						//	Fail if the name is already used
						if (newName == "") throw new ArgumentNullException("newName");
						// The duplicate check runs before removal, so a failed rename leaves the
						// tree untouched.
						if (BinaryTree_Node_Search(target, newName) != 0) throw new DuplicateEntryNameException(newName);

						//	Otherwize, let's delete the item and re-add it later
						BinaryTree_Node_Delete(target, node);
					}

					//	Then add the new name to the node parameters
					ulong regBlock = Node_Direct_GetBlockForId(node, Node_FlatDataItem.NameBlock, true);
					ChainManager.Utils_Chain_WriteString(regBlock, Node_NameBlock_NameStart(node), newName, true);

					//	then add it again... (only if target was valid, so the case when it is the root node)
					if (target != 0) BinaryTree_Node_Add(target, node);
				}
			}
		}

		/// <summary>
		///   Lit le type de la node spécifiée
		/// </summary>
		/// <param name="node">Noeud à inspecter.</param>
		/// <returns>Le type du noeud.</returns>
		public virtual NodeType Node_Get_Type(ulong node)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				byte badValue = Node_Get_Attribute(node, Node_AttributeItem.Node_Type);
				switch (badValue)
				{
					// The type byte maps 0, 1 and 2 to standard, sequential and alternative; any
					// other value means a damaged node and throws.
					case 0:
						return NodeType.StandardNode;

					case 1:
						return NodeType.SequentialNode;

					case 2:
						return NodeType.AlternativeNode;

					default:
						throw new StorageNodesManagerFaultException("Le type de node lu dans le fichier n'est pas correcte : " + badValue);
				}
			}
		}

		/// <summary>
		///   Définit le type de la node spécifiée
		/// </summary>
		/// <param name="node">Noeud dont il faut modifier le type.</param>
		/// <param name="newType">Nouveau type à inscrire dans le noeud.</param>
		public virtual void Node_Set_Type(ulong node, NodeType newType)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			lock (this.nodeOperations)
			{
				Node_Set_Attribute(node, Node_AttributeItem.Node_Type, (byte)newType);
			}
		}

		/// <summary>
		///   Obtient le noeud racine
		/// </summary>
		public virtual ulong Node_GetRoot()
		{
			return NODES_ROOT_BLOCK_ID;
		}

		/// <summary>
		///   Crée le noeud racine dans le noeud
		/// </summary>
		public virtual ulong Node_Create_Root()
		{
			// On crée d'abord la racine (pour ne pas tomber sur le cache de destruction..)
			ulong rootNode = Node_Create_Node(0, "", NodeType.StandardNode);
			// A root points to itself as parent; walks upward treat this as the stop mark.
			Node_Direct_SetParent(rootNode, rootNode);
			return rootNode;
		}

		/// <summary>
		///   Obtient un enregistrement sur la dernière liste à jour de suppressions
		/// </summary>
		protected virtual List<ulong> NodeDeletionHistory
		{
			get
			{
				return nodeDeletionHistory;
			}
		}

		/// <summary>
		///   Obtient la file d'attente des suppressions a effectuer
		/// </summary>
		protected virtual Stack<ulong> NodeDeletionStack
		{
			get
			{
				return nodeDeletionStack;
			}
		}
	}
}
