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
		public object listOperationsLock = new object();

		/// <summary>
		///   Retourne le nombre d'éléments présents dans la liste
		/// </summary>
		public virtual uint Node_List_GetLength(ulong registerBlock)
		{
			this.ChainManager.Chain_CheckInvalidBlock(registerBlock);
			lock (this.nodeOperations)
			{
				lock (listOperationsLock)
				{
					// Lists are always served from the in-memory cache; the count comes from the
					// loaded list, not from the block header.
					return (uint)(Node_List_Cache_Load(registerBlock).Count);
				}
			}
		}

		/// <summary>
		///   Change la longueur de la liste
		/// </summary>
		/// <param name="newLength">La nouvelle longueur</param>
		[Obsolete]
		public virtual void Node_List_SetLength(ulong registerBlock, uint newLength)
		{
			this.ChainManager.Chain_CheckInvalidBlock(registerBlock);
		}

		/// <summary>
		///   Défragmente la liste, libérant ainsi toutes les valeurs supprimées
		/// </summary>
		[Obsolete]
		public virtual void Node_List_Pack(ulong registerBlock)
		{
		}

		/// <summary>
		///   Définit la valeur à l'index spécifié
		/// </summary>
		/// <param name="index">L'indice</param>
		/// <param name="newValue">La nouvelle valeur</param>
		/// <remarks>
		///   L'opération ne peut pas dépasser Node_List_Length !
		/// </remarks>
		public virtual void Node_List_SetItem(ulong registerBlock, uint index, ulong newValue)
		{
			lock (this.nodeOperations)
			{
				lock (listOperationsLock)
				{
					// There is no bounds check here; an index at or past the count fails inside
					// the cached list.
					Node_List_Cache_Load(registerBlock)[(int)index] = newValue;
				}
			}
		}

		/// <summary>
		///   Obtient tous les éléments dans la liste jusqu'à la position spécifiée
		/// </summary>
		/// <param name="startIndex">Le point à partir duquel itérer</param>
		public virtual ulong[] Node_List_GetAllItems(ulong registerBlock, uint startIndex)
		{
			lock (this.nodeOperations)
			{
				lock (listOperationsLock)
				{
					ChangedMonitoredList<ulong> cache = Node_List_Cache_Load(registerBlock);

					// A start index at or past the end gives an empty array instead of an error.
					if (startIndex >= cache.Count) return new ulong[0];

					int length = (int)(cache.Count - startIndex);
					ulong[] collection = new ulong[length];
					cache.CopyTo((int)startIndex, collection, 0, length);
					return collection;
				}
			}
		}

		/// <summary>
		///   Obtient la valeur de l'élément à l'index spécifié
		/// </summary>
		/// <param name="index">L'indice</param>
		public virtual ulong Node_List_GetItem(ulong registerBlock, uint index)
		{
			lock (this.nodeOperations)
			{
				lock (listOperationsLock)
				{
					return Node_List_Cache_Load(registerBlock)[(int)index];
				}
			}
		}

		/// <summary>
		///   Identique à GetItem, sauf que le cas d'une liste vide est tolérée (renvoie 0 dans ce cas)
		/// </summary>
		[Obsolete]
		public virtual ulong Node_List_GetItem_NoCheck(ulong registerBlock, uint index)
		{
			return Node_List_GetItem(registerBlock, index);
		}

		/// <summary>
		///   Identique à SetItem, sauf que si l'index est au delà de la limite un Expand est lancé
		/// </summary>
		[Obsolete]
		public virtual void Node_List_SetItem_NoCheck(ulong registerBlock, uint index, ulong value)
		{
			Node_List_SetItem(registerBlock, index, value);
		}

		/// <summary>
		///   Efface tous les éléments de la liste
		/// </summary>
		public virtual void Node_List_Clear(ulong registerBlock)
		{
			lock (this.nodeOperations)
			{
				lock (listOperationsLock)
				{
					// The cached copy is thrown away without saving, so pending changes to this
					// list are lost on purpose before the on-disk list is emptied.
					Node_List_Cache_RemoveDiscard(registerBlock);

					// The chain is cut to one block, then its first 8 bytes are zeroed; that makes
					// the 4-byte count at offset 0 equal zero.
					ChainManager.Chain_AdjustCount(registerBlock, 1);
					lock (MiniBuffer)
					{
						Array.Clear(MiniBuffer, 0, sizeof(ulong));
						ChainManager.Chain_Write(registerBlock, MiniBuffer, 0, 8, 0);
					}
				}
			}
		}

		/// <summary>
		///   Supprime un élément à l'index spécifié
		/// </summary>
		/// <param name="index">L'indice de l'élément à supprimer</param>
		/// <param name="preserveOrder">Valeur indiquant si l'ordre de la liste doit être conservé</param>
		public virtual void Node_List_RemoveItem(ulong registerBlock, uint index, bool preserveOrder)
		{
			lock (this.nodeOperations)
			{
				lock (listOperationsLock)
				{
					// Nested lock entry is fine since C# monitors are reentrant; the length check
					// gives a clear out-of-range error before removal.
					uint length = Node_List_GetLength(registerBlock);
					// preserveOrder is not used; removal always keeps the order.
					if (index >= length) throw new ArgumentOutOfRangeException("index");

					Node_List_Cache_Load(registerBlock).RemoveAt((int)index);
				}
			}
		}

		/// <summary>
		///   Insère un élément à l'index spécifié
		/// </summary>
		/// <param name="index">L'indice dans cette liste</param>
		/// <param name="value">L'élément à insérer</param>
		public virtual void Node_List_InsertItem(ulong registerBlock, uint index, ulong value)
		{
			lock (this.nodeOperations)
			{
				lock (listOperationsLock)
				{
					uint length = Node_List_GetLength(registerBlock);
					// Inserting at index == length is treated as an append; anything beyond that
					// is rejected.
					if (index > length)
					{
						throw new ArgumentOutOfRangeException("index");
					}
					else if (index == length)
					{
						Node_List_AddItem(registerBlock, value);
						return;
					}

					Node_List_Cache_Load(registerBlock).Insert((int)index, value);
				}
			}
		}

		/// <summary>
		///   Ajouter un nouvel élément à la liste
		/// </summary>
		/// <param name="value">La valeur à insérer dans cette liste</param>
		public virtual void Node_List_AddItem(ulong registerBlock, ulong value)
		{
			lock (this.nodeOperations)
			{
				lock (listOperationsLock)
				{
					Node_List_Cache_Load(registerBlock).Add(value);
				}
			}
		}

		/// <summary>
		///   Obtient l'indice de la valeur spécifiée dans la liste
		/// </summary>
		/// <param name="value">La valeur à rechercher</param>
		/// <returns>Le numéro de la liste ou uint.MaxValue</returns>
		public virtual uint Node_List_IndexOf(ulong registerBlock, ulong value)
		{
			lock (this.nodeOperations)
			{
				lock (listOperationsLock)
				{
					int ptr = Node_List_Cache_Load(registerBlock).IndexOf(value);
					// uint.MaxValue means not found, so a list must never hold uint.MaxValue items
					// for this sentinel to stay unambiguous.
					if (ptr < 0) return uint.MaxValue;
					return (uint)ptr;
				}
			}
		}

		/// <summary>
		///   Retourne une valeur indiquant si la liste contient cette node
		/// </summary>
		/// <param name="value">La valeur à tester</param>
		/// <returns>True si la liste contient cette node, False sinon</returns>
		public virtual bool Node_List_Contains(ulong registerBlock, ulong value)
		{
			return Node_List_IndexOf(registerBlock, value) < uint.MaxValue;
		}
	}
}
