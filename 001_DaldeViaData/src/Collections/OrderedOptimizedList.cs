using System;
using System.Collections.Generic;
using System.Collections;

namespace DaldeVia.Data.Collections
{
	/// <summary>
	/// Représente une liste triée et optimisée pour les triage et les recherches rapides
	/// </summary>
	/// <typeparam name="T">Type abstrait de la liste</typeparam>
	public class OrderedOptimizedList<T> : MarshalByRefObject, ICollection<T>
	{
		/// <summary>
		/// Retourne la méthode de comparaison de la liste
		/// </summary>
		protected virtual Comparison<T> Comparer
		{
			get { return comparer; }
		}

		/// <summary>
		/// The comparison fixes the order of every insert and lookup. It must agree with the order
		/// already in the list, or searches miss items that are present.
		/// </summary>
		private Comparison<T> comparer = null;

		/// <summary>
		/// Crée une nouvelle instance avec le comparateur spécifié
		/// </summary>
		/// <param name="comparer">Comparateur</param>
		public OrderedOptimizedList(Comparison<T> comparer)
		{
			this.comparer = comparer;
			ArgumentsHelper.CheckNullArg(comparer, "comparer");
		}

		/// <summary>
		/// Kept sorted by Comparer at all times. Every member reaches it through InternalList, so
		/// an override must return the same list on each call.
		/// </summary>
		List<T> internalList = new List<T>();

		/// <summary>
		/// Retourne le liste interne
		/// </summary>
		protected virtual List<T> InternalList
		{
			get { return internalList; }
		}

		#region AddXXX Methods
		/// <summary>
		/// Ajoute un élément de façon ordonnée
		/// </summary>
		/// <param name="element"></param>
		public virtual void Add(T element)
		{
			lock (sync_root)
				AddOrderedSingle(element);
		}

		/// <summary>
		/// Ajoute une plage d'objets de façon ordonnée
		/// </summary>
		/// <param name="elements">Elements à ajouter</param>
		public virtual void AddRange(T[] elements)
		{

			lock (sync_root)
				AddOrdered(elements);

		}
		#endregion

		#region Add/Remove/Index/Item/RemoveAt Methods
		/// <summary>
		/// Supprime un objet d'ordre spécifique de la liste
		/// </summary>
		/// <param name="element">Elément à supprimer</param>
		/// <returns>Vrai si l'élément a été trouvé et supprimé, faux dans le cas contraire</returns>
		public virtual bool Remove(T element)
		{
			// Monitor locks are re-entrant, so the nested locks taken by IndexOf and RemoveAt on
			// the same thread do not block.
			lock (sync_root)
			{
				// Matching goes by the comparison, not Equals. Any item the comparison rates equal
				// may be found, and with duplicates only one of them is removed.
				int i = IndexOf(element);
				if (i > -1)
				{
					RemoveAt(i);
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Retourne l'index de l'élément spécifié
		/// </summary>
		/// <param name="element">Elément recherché</param>
		/// <returns>l'index de l'élément spécifié ou -1 si non trouvé</returns>
		public virtual int IndexOf(T element)
		{
			lock (sync_root)
			{
				//recherche par identification de position
				int
					count = InternalList.Count,
					sMin = 0,
					sMax = count - 1,
					MidResult = -1;

				switch (count)
				{
					#region 0 items
					case 0:
						return -1;
					#endregion
					#region 1 item
					case 1:
						return (ComparePToOther(InternalList[0], element) == 0) ? 0 : -1;
					#endregion
					default:
						#region generic case
						// count is the number of items left in the window sMin..sMax. The loop
						// stops with one or two left, and those are checked below.
						while (count > 2 && MidResult < 0)
						{
							// An odd window of 2k+1 items is probed at sMin+k, which leaves k
							// items on each side. Example: 7 items at 0..6 probe index 3 and leave
							// 0..2 or 4..6.
							if (count % 2 == 1) {
								count /= 2;
								switch (ComparePToOther(element, InternalList[sMin + count]))
								{
									#region 1er élément
									case -1:
										sMax = (sMin + count) - 1;
										break;
									#endregion
									#region Element recherché
									case 0:
										MidResult = sMin + count;
										break;
									#endregion
									#region 2eme element
									case 1:
										sMin = (sMin + count) + 1;
										break;

									#endregion
								}
							}
							else {
								// An even window of 2k items is probed at sMin+k, which leaves k
								// items on the left but k-1 on the right, hence the decrement when
								// moving right. Example: 6 items at 0..5 probe index 3 and leave
								// 0..2 or 4..5.
								count /= 2;
								switch (ComparePToOther(element, InternalList[sMin + count]))
								{
									#region 1er élément
									case -1:
										sMax = (sMin + count) - 1;
										break;
									#endregion
									#region Element recherché
									case 0:
										MidResult = sMin + count;
										break;
									#endregion
									#region 2eme element
									case 1:
										sMin = (sMin + count) + 1;
										count--;
										break;
										#endregion
								}
							}
						}
						#endregion

						if (MidResult < 0)
						{
							if (ComparePToOther(element, InternalList[sMin]) == 0) return sMin;
							// With two items left, sMax is a second candidate; with one item left
							// it equals sMin.
							if ((count > 1) && ComparePToOther(element, InternalList[sMax]) == 0) return sMax;
							return -1;
						}
						return MidResult;
				}
			}
		}

		/// <summary>
		/// Supprime l'objet d'index ID de la liste
		/// </summary>
		/// <param name="index">Index de l'objet à enlever</param>
		public virtual void RemoveAt(int index)
		{

			lock (sync_root)
				InternalList.RemoveAt(index);
		}

		#endregion

		#region AddPart Logic
		/// <summary>
		/// Ajoute un élément de manière ordonnée
		/// </summary>
		/// <param name="t">Elément à ajouter</param>
		protected virtual void AddOrderedSingle(T t)
		{
			lock (sync_root)
			{
				InternalList.Insert(LocateBestIndex(0, t), t);
			}
		}

		/// <summary>
		/// Ajoute une plage d'éléments de manière ordonnée
		/// </summary>
		/// <param name="t">Eléments à ajouter</param>
		protected virtual void AddOrdered(T[] t)
		{


			// A null range adds nothing. Items are sorted first, so each insertion lands at or
			// after the previous one.
			if (t == null) return;
			t = MiniSort(t);

			int
				idx = 0,
				elem = 0;



			lock (sync_root)
			{
				for (elem = 0; elem < t.Length; elem++)
				{
					idx = LocateBestIndex(idx, t[elem]);
					InternalList.Insert(idx, t[elem]);
					idx++;
				}
			}
		}
		#endregion

		#region Helper Methods
		/// <summary>
		/// Compare un élément de la liste à un élément externe
		/// </summary>
		/// <param name="p">Elément de la liste</param>
		/// <param name="other">Elément externe</param>
		/// <returns></returns>
		protected virtual int ComparePToOther(T p, T other)
		{
			// IndexOf and LocateBestIndex switch only on -1, 0 and 1, so the comparison result is
			// reduced to its sign.
			return Math.Sign(Comparer(p, other));
		}

		/// <summary>
		/// Insère un élément à l'index spécifié
		/// </summary>
		/// <param name="index">Position de l'insertion</param>
		/// <param name="p">Element à insérer</param>
		[Obsolete]
		public virtual void Insert(int index, T p)
		{

			// Inserts at the given index with no ordering check. The caller must keep the list
			// sorted, which checkSorted can verify.
			lock (sync_root)
				InternalList.Insert(index, p);
		}

		/// <summary>
		/// Debug function : vérifie la liste spécifique
		/// </summary>
		protected void checkSorted()
		{
			for (int i = 0; i < InternalList.Count - 1; i++)
			{
				// Takes no lock, and throws on the first adjacent pair that is out of order.
				if (ComparePToOther(InternalList[i], InternalList[i + 1]) > 0) throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// Localise l'index optimal pour un élément
		/// </summary>
		/// <param name="startIndex">Index de départ de la recherche</param>
		/// <param name="p">Element à placer</param>
		/// <returns></returns>
		protected virtual int LocateBestIndex(int startIndex, T p)
		{
			//recherche par identification de position
			int
				count = InternalList.Count,
				sMin = 0,
				sMax = count - 1;

			switch (count)
			{
				#region 0 items
				case 0:
					return 0;
				#endregion
				#region 1 item
				case 1:
					// An item equal to the only item goes after it. The general case below returns
					// the index of the matching item, placing the new item before it. Either way
					// the list stays sorted.
					return (ComparePToOther(InternalList[0], p) > 0) ? 0 : 1;
				#endregion
				default:
					#region generic case
					while (count > 2)
					{
						if (count % 2 == 1)
						{
							count /= 2;
							switch (ComparePToOther(p, InternalList[sMin + count]))
							{
								#region 1er élément
								case -1:
									sMax = (sMin + count) - 1;
									break;
								#endregion
								#region Sens de l'élément
								case 0:
									return sMin + count;
								#endregion
								#region 2eme element
								case 1:
									// The extra plus is unary and leaves count unchanged.
									sMin = (sMin + +count) + 1;
									break;

								#endregion
							}
						}
						else
						{
							count /= 2;
							switch (ComparePToOther(p, InternalList[sMin + count]))
							{
								#region 1er élément
								case -1:
									sMax = (sMin + count) - 1;
									break;
								#endregion
								#region Sens de l'élément
								case 0:
									return sMin + count;
								#endregion
								#region 2eme element
								case 1:
									sMin = (sMin + count) + 1;
									count--;
									break;

								#endregion
							}
						}
					}
					#endregion

					//localisation de l'endroit exact
					if (ComparePToOther(p, InternalList[sMin]) > 0)
					{
						// Here p is past sMin's item. It goes after sMax's item if it is larger,
						// otherwise at sMax. When p is not past sMin's item, it goes at sMin.
						if (ComparePToOther(p, InternalList[sMax]) > 0)
							return sMax + 1;
						return sMax;
					}



					break;
			}

			return sMin;
		}

		/// <summary>
		/// Retourne l'objet de synchronisation
		/// </summary>
		public object Sync_Root
		{
			// Locking this object from outside makes a group of calls atomic with respect to the
			// list's own members.
			get { return sync_root; }
		}

		/// <summary>
		/// Trie un tableau par ordre de comparateur
		/// </summary>
		/// <param name="t">Tableau à trier</param>
		/// <returns>Tableau trié</returns>
		protected virtual T[] MiniSort(T[] t)
		{
			if (t.Length <= 1) return t;
			// sorting_buf is shared between calls, so filling, sorting and copying must happen
			// under the lock. The result is a new array, and equal items may change order. For one
			// item or none, the input array itself comes back.
			lock (sync_root)
			{
				sorting_buf.Clear();
				sorting_buf.AddRange(t);
				sorting_buf.Sort(Comparer);
				return sorting_buf.ToArray();
			}
		}

		/// <summary>
		/// Objet de comparaison / thread seal
		/// </summary>
		protected object sync_root = new object();

		/// <summary>
		/// Buffer de tri
		/// </summary>
		List<T> sorting_buf = new List<T>();
		#endregion

		#region ICollection<T> Membres

		/// <summary>
		/// Supprime les éléments de la liste
		/// </summary>
		public virtual void Clear()
		{
			lock (sync_root)
				InternalList.Clear();
		}

		/// <summary>
		/// Indique si un élément est set dans la liste
		/// </summary>
		/// <param name="item">Element recherché</param>
		/// <returns>Vrai/Faux</returns>
		public virtual bool Contains(T item)
		{

			lock (sync_root)
				return IndexOf(item) >= 0;
		}

		/// <summary>
		/// Copie la liste dans un tableau a partir d'un index spécifique
		/// </summary>
		/// <param name="array">Tableau cible</param>
		/// <param name="arrayIndex">Index de départ</param>
		public virtual void CopyTo(T[] array, int arrayIndex)
		{

			lock (sync_root)
				InternalList.CopyTo(array, arrayIndex);
		}

		/// <summary>
		/// Compte le nombre d'éléments dans la liste
		/// </summary>
		public int Count
		{
			// Read without the lock.
			get { return InternalList.Count; }
		}

		/// <summary>
		/// Obtient un indiquant si cette instance est en lecture seule
		/// </summary>
		public virtual bool IsReadOnly
		{
			get { return false; }
		}
		#endregion

		#region IEnumerable<T> Membres

		/// <summary>
		/// Obtiens un énumérateur sur la liste
		/// </summary>
		/// <returns></returns>
		public virtual IEnumerator<T> GetEnumerator()
		{

			// Only obtaining the enumerator is locked; enumeration runs outside the lock. The List
			// enumerator throws InvalidOperationException if the list changes meanwhile.
			lock (sync_root)
				return InternalList.GetEnumerator();
		}

		#endregion

		#region IEnumerable Membres

		IEnumerator IEnumerable.GetEnumerator()
		{

			lock (sync_root)
				return InternalList.GetEnumerator();
		}

		#endregion

		/// <summary>
		/// Transforme cette liste en tableau
		/// </summary>
		/// <returns></returns>
		public virtual T[] ToArray()
		{

			lock (sync_root)
				return InternalList.ToArray();
		}

		/// <summary>
		/// Retourne l'élément à l'index spécifié
		/// </summary>
		/// <param name="index">Index</param>
		/// <returns>Element</returns>
		public virtual T this[int index]
		{
			get
			{
				lock (sync_root)
					return InternalList[index];
			}
		}
	}
}
