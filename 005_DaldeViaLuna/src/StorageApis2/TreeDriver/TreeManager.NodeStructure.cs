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
		///   Définit le parent de la node spécifiée.
		/// </summary>
		/// <param name="node">Le noeud à modifier</param>
		/// <param name="newParent">Le nouveau noeud parent</param>
		protected virtual void Node_Direct_SetParent(ulong node, ulong newParent)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);
			Node_Direct_SetBlockForId(node, Node_FlatDataItem.ParentBlock, newParent);
		}

		/// <summary>
		///   Obtient le parent lié à la node envoyée en paramètre.
		/// </summary>
		/// <param name="node">Le noeud à inspecter</param>
		/// <returns>Le noeud parent du noeud spécifié</returns>
		protected virtual ulong Node_Direct_GetParent(ulong node)
		{
			this.ChainManager.Chain_CheckInvalidBlock(node);

			ulong x = Node_Direct_GetBlockForId(node, Node_FlatDataItem.ParentBlock, false);
			return x;
		}
	}
}
