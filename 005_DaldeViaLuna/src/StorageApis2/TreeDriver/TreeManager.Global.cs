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
		///   Le verrou du thread de suppression
		/// </summary>
		protected object thread_deleter_sync = new object();

		/// <summary>
		///   La longueur max du cache
		/// </summary>
		protected readonly int Node_List_Cache_MaxLength = 64;

		/// <summary>
		///   Le verrou utilisé pour la cache
		/// </summary>
		protected object node_list_cache_sync = new object();

		/// <summary>
		///   La liste des registres ouverts, triée par indice d'utilisation
		/// </summary>
		protected List<ulong> node_list_cache_registers_usage = new List<ulong>();

		/// <summary>
		///   La liste des chaines à l'index correspondant dans la liste node_list_cache_registers_usage
		/// </summary>
		protected BaseTypes.Collections.SortedDictionary<ulong, BaseTypes.Collections.ChangedMonitoredList<ulong>> node_list_cache_items = new BaseTypes.Collections.SortedDictionary<ulong, BaseTypes.Collections.ChangedMonitoredList<ulong>>();
    }
}
