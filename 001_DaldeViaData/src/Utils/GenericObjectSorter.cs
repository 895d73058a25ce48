using System;
using System.Collections.Generic;

namespace DaldeVia.Data.Utils
{
	using System.Collections.Generic;

	/// <summary>
	/// Permet de trier tout types d'objets à l'aide de la méthode de comparaison par défaut
	/// </summary>
	/// <typeparam name="T">Type de l'objet à trier</typeparam>
	public class GenericObjectSorter<T> : MarshalByRefObject, ISorter<T>
	{
		/// <summary>
		/// Indique ou retourne si le résultat doit être trié en ordre décroissant
		/// </summary>
		public virtual bool Reversed
		{
			get { return reversed; }
			set { reversed = value; }
		}

		/// <summary>
		/// Stocke le mode inversé
		/// </summary>
		public bool reversed = false;

		/// <summary>
		/// Crée une nouvelle instance indiquant le mode inversé
		/// </summary>
		/// <param name="reversed"></param>
		public GenericObjectSorter(bool reversed)
		{
			this.reversed = reversed;
		}

		/// <summary>
		/// Trie une liste générique
		/// </summary>
		/// <param name="list">List générique à trier</param>
		public virtual void SortList(List<T> list)
		{
			// Uses the default comparer, which throws InvalidOperationException when T does not
			// implement IComparable. Descending order comes from reversing the ascending result.
			list.Sort();
			if(reversed) list.Reverse();
		}

		/// <summary>
		/// Trie un tableau
		/// </summary>
		/// <param name="list">Tableau à trier</param>
		/// <returns>Tableau trié</returns>
		public virtual T[] SortSimpleCollection(T[] list)
		{
			// Sorting a copy leaves the caller's array unchanged.
			List<T> tmp = new List<T>(list);
			SortList(tmp);
			return tmp.ToArray();
		}


		/// <summary>
		/// Trie un tableau a deux dimensions
		/// </summary>
		/// <param name="list">Tableau à trier</param>
		/// <returns>Tableau trié</returns>
		public virtual T[,] SortDoubleCollection(T[,] list)
		{

			// Each row is sorted on its own, and values never move between rows. Example: row {3,
			// 1, 2} becomes {1, 2, 3}.
			T[,] result = new T[list.GetLength(0), list.GetLength(1)];
			T[] tmp = new T[list.GetLength(1)];
			int s;

			for (int i = 0; i < list.GetLength(0); i++)
			{
				s = 0;
				for (; s < tmp.Length; s++)
				{
					tmp[s] = list[i, s];
				}
				tmp = SortSimpleCollection(tmp);
				s = 0;
				while (s < tmp.Length)
				{
					result[i, s] = tmp[s];
					s++;
				}

			}
			return result;
		}
	}
}
