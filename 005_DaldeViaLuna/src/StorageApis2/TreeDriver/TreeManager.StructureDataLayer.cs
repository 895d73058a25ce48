using System;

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
		protected enum Node_FlatDataItem : byte
		{
			NameBlock = 0,
			ParentBlock = 1,
			ChildsBlock = 2,
			IndexedChildsBlock = 3,
			AlternativeRoot = 4,
			IndexedNodesBlock = 5,
			NodeDirectDataSize = 6,
		}

		protected virtual ushort Node_FlatDataItem_GetOffset(Node_FlatDataItem item)
		{
			switch (item)
			{
				default:
					throw new NotSupportedException(item.ToString());
				case Node_FlatDataItem.NameBlock:
					// The node header is seven 8-byte slots, one per Node_FlatDataItem value, so
					// slot n is at n * 8.
					return 0 * (ushort)sizeof(ulong);
				case Node_FlatDataItem.ParentBlock:
					return 1 * (ushort)sizeof(ulong);
				case Node_FlatDataItem.ChildsBlock:
					return 2 * (ushort)sizeof(ulong);
				case Node_FlatDataItem.IndexedChildsBlock:
					return 3 * (ushort)sizeof(ulong);
				case Node_FlatDataItem.AlternativeRoot:
					return 4 * (ushort)sizeof(ulong);
				case Node_FlatDataItem.IndexedNodesBlock:
					return 5 * (ushort)sizeof(ulong);
				case Node_FlatDataItem.NodeDirectDataSize:
					return 6 * (ushort)sizeof(ulong);
			}
		}

		protected virtual ushort Node_FlatDataItem_TotalSize()
		{
			// 6 * 8 + 8 = 56 bytes, the full seven-slot header that sits before payload data.
			return (ushort)(6 * sizeof(ulong) + 8);
		}

		/// <summary>
		///   Obtient un numéro de bloc depuis une valeur serializée unsigned int64 de la node
		/// </summary>
		/// <param name="node">La node à inspecter</param>
		/// <param name="allocateIfNull">Si la valeur demandée n'existe pas et que cette valeur vaut True, allocue cette valeur</param>
		/// <returns>La valeur trouvée, ou 0</returns>
		protected virtual ulong Node_Direct_GetBlockForId(ulong node, Node_FlatDataItem item, bool allocateIfNull)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			if (item == Node_FlatDataItem.NodeDirectDataSize)
			{
				// The data size slot holds a byte count, not a block number, so allocation is
				// never done for it.
				allocateIfNull = false;
			}
			else
			{
				Node_Direct_CheckBlockIdIsChain(item);
			}

			ulong index = 0;

			lock (this.nodeOperations)
			{
				lock (MiniBuffer)
				{
					ChainManager.Chain_Read(node, MiniBuffer, 0, sizeof(ulong), Node_FlatDataItem_GetOffset(item));
					index = BitConvertionHelper.ReadUInt64(this.MiniBuffer, 0);
					if (index == 0 && allocateIfNull)
					{
						if (item == Node_FlatDataItem.AlternativeRoot)
						{
							// An alternative root is a fresh node marked as alternative under this
							// node, not a bare block.
							index = Node_Create_Root();
							Node_Direct_SetParent(index, node);
							Node_Set_Type(index, NodeType.AlternativeNode);
						}
						else
						{
							// Allocue le node dans la même page cible que le noeud spécifié : Améliore les performances sur les fonctions liées
							index = ChainManager.Chain_Alloc(Blocks.Page_GetPageForBlock(node), 1);
						}

						// The new block number is written back so later reads find it and do not
						// allocate again.
						Node_Direct_SetBlockForId(node, item, index);
					}
				}
			}

			return index;
		}

		/// <summary>
		///   Définit la valeur de l'ID dans le bloc node (valeur de 64 bits)
		/// </summary>
		/// <param name="node">Le noeud à inspecter</param>
		/// <param name="newBlock">
		///   Le nouveau bloc à modifier
		/// </param>
		protected virtual void Node_Direct_SetBlockForId(ulong node, Node_FlatDataItem item, ulong newBlock)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			if (item != Node_FlatDataItem.NodeDirectDataSize)
			{
				Node_Direct_CheckBlockIdIsChain(item);
			}

			lock (this.nodeOperations)
			{
				lock (MiniBuffer)
				{
					BitConvertionHelper.WriteUInt64(this.MiniBuffer, 0, newBlock);
					ChainManager.Chain_Write(node, MiniBuffer, 0, sizeof(ulong), Node_FlatDataItem_GetOffset(item), true);
				}
			}
		}

		protected virtual void Node_Direct_CheckBlockIdIsEnumeration(Node_FlatDataItem item)
		{
			switch (item)
			{
				default:
					throw new StorageNodesManagerFaultException(String.Format("{0} n'est pas valide pour cette opération", item));
				case Node_FlatDataItem.ChildsBlock:
				case Node_FlatDataItem.IndexedChildsBlock:
					return;
			}
		}

		protected virtual void Node_Direct_CheckBlockIdIsChain(Node_FlatDataItem item)
		{
			switch (item)
			{
				default:
					throw new StorageNodesManagerFaultException(String.Format("{0} n'est pas valide pour cette opération", item));
				case Node_FlatDataItem.NameBlock:
				case Node_FlatDataItem.ParentBlock:
				case Node_FlatDataItem.ChildsBlock:
				case Node_FlatDataItem.IndexedChildsBlock:
				case Node_FlatDataItem.AlternativeRoot:
				case Node_FlatDataItem.IndexedNodesBlock:
					return;
			}
		}
	}
}
