using System;
using System.Collections.Generic;
using DaldeVia.Data.Collections;

namespace DaldeVia.Data.Models
{
	/// <summary>
	/// Represents a list of donject supporting identification,
	/// universal editing, string localization and identification
	/// </summary>
	/// <typeparam name="T">Type of this list item</typeparam>
	public abstract class GenericDbObjectList<T>: CustomDbObject where T:CustomDbObject
	{
		DataEntryList list;
		
		/// <summary>
		/// Always override this to implement your favorite function integration.
		/// </summary>
		/// <param name="entry">Entry in the database</param>
		/// <returns>IIdentifiable Obect of this class</returns>
		protected abstract T protectedGetChild(IDataEntry entry);

		/// <summary>
		/// Keeps one wrapper per entry, so repeated reads return the same object. Created on first
		/// use.
		/// </summary>
		Dictionary<IDataEntry, T> cache = null;

		/// <summary>
		/// Create a new instance
		/// </summary>
		/// <param name="key">Entry holding this children list</param>
		public GenericDbObjectList(IDataEntry key) : base(key, null)
		{
			// The children are the entries under the same key that is given to the base object.
			list = new DataEntryList(key);
		}

		/// <summary>
		/// Retourne le cache de cet objet
		/// </summary>
		protected virtual Dictionary<IDataEntry, T> Cache
		{
			get {
				if (cache == null)
					cache = new Dictionary<IDataEntry, T>();
				return cache;
			}
		}

		/// <summary>
		/// Return the unerlying list
		/// </summary>
		protected virtual DataEntryList List
		{
			get { return list; }
		}

		/// <summary>
		/// Compute and return the number of items in this list
		/// </summary>
		public virtual int Count
		{
			// Counts underlying entries, not cached wrappers.
			get { return List.Count; }
		}

		/// <summary>
		/// Crée un objet à partir d'une entrée et l'ajoute à la liste
		/// </summary>
		/// <param name="entry"></param>
		/// <returns></returns>
		protected virtual T CreateChild(IDataEntry entry)
		{
			T result = protectedGetChild(entry);
			// Overwrites any earlier wrapper for the entry. Insert and Add always come here;
			// GetOrCreateChild does so only on a cache miss.
			Cache[entry] = result;
			// Each call adds a handler that drops the wrapper when the entry is deleted. The
			// handler holds this list, so the entry keeps it reachable.
			entry.OnAfterDelete += (object sender, EventArgs e) => {
				if(Cache.ContainsKey(entry)) Cache.Remove(entry);
			};
			return result;
		}

		/// <summary>
		/// Retourne l'élément de cache et le crée si introuvable
		/// </summary>
		/// <param name="entry"></param>
		/// <returns></returns>
		protected virtual T GetOrCreateChild(IDataEntry entry)
		{
			T tmp;
			if (!Cache.TryGetValue(entry, out tmp))
			{
				tmp = CreateChild(entry);
			}
			return tmp;
		}

		/// <summary>
		/// Insert an entry at the specified position
		/// </summary>
		/// <param name="index">Position of the new entry</param>
		/// <returns>Newly created object</returns>
		public virtual T Insert(int index)
		{
			return CreateChild(List.Insert(index));
		}

		/// <summary>
		/// Crée une nouvelle entrée à la fin de la liste
		/// </summary>
		/// <returns></returns>
		public virtual T Add() {
			return CreateChild(List.Add());
		}

		/// <summary>
		/// Retourne l'index de l'entrée associée à l'entrée spécifiée
		/// </summary>
		/// <param name="value">Valeur</param>
		/// <returns></returns>
		public virtual int IndexOf(T value)
		{
			// Linear scan by reference. Only wrappers created by this list are found; any other
			// object gives -1.
			foreach (IDataEntry key in Cache.Keys)
			{
				if (Cache[key] == value) return List.IndexOf(key);
			}
			return -1;
		}

		/// <summary>
		/// Retourne l'élément à l'index spécifié
		/// </summary>
		/// <param name="index">Index</param>
		/// <returns></returns>
		public virtual T this[int index]
		{
			get
			{
				return GetOrCreateChild(List[index]);
			}
		}

		/// <summary>
		/// Supprime l'élément à l'index spécifié
		/// </summary>
		/// <param name="index">Index à supprimer</param>
		public virtual void RemoveAt(int index)
		{
			List[index].Delete();
		}

		/// <summary>
		/// Supprime une plage d'index spécifiée
		/// </summary>
		/// <param name="indexes">Tableau d'index à supprimer</param>
		public virtual void RemoveRange(int[] indexes)
		{
			int progress = 0;
			for (int i = 0; i < indexes.Length; i++)
			{
				// Indexes must be distinct and ascending, since each removal shifts later items
				// down by one. Example: {1, 3, 4} removes at 1, 2 and 2.
				RemoveAt(indexes[i] - progress);
				progress++;
			}
		}

		/// <summary>
		/// Retourne les valeurs de cette liste
		/// </summary>
		public virtual T[] Values
		{
			get
			{
				List<T> list = new List<T>();
				// Creates and caches a wrapper for every item not yet cached.
				for (int i = 0; i < Count; i++)
					list.Add(this[i]);
				return list.ToArray();
			}
		}

		/// <summary>
		/// Déplace une entrée d'une position à une autre
		/// </summary>
		/// <param name="src">Position source</param>
		/// <param name="dst">Position destination</param>
		public virtual void Move(int src, int dst)
		{
			List.Move(src, dst);
		}

		/// <summary>
		/// Supprime tous les éléments de cette liste
		/// </summary>
		public virtual void Clear()
		{
			RemoveAll();
		}

		/// <summary>
		/// Delete all entries in this entries list
		/// </summary>
		public virtual void RemoveAll()
		{
			List.RemoveAll();
			// The cache is emptied after the entries, so no wrapper survives for a removed entry.
			Cache.Clear();
		}
	}

	/// <summary>
	/// Represents a deletable Custom Object List
	/// </summary>
	public abstract class DeletableGenericDbObjectList<T> : GenericDbObjectList<T> where T :CustomDbObject{
		/// <summary>
		/// Create a new instance bound to the given key
		/// </summary>
		/// <param name="key"></param>
		public DeletableGenericDbObjectList(IDataEntry key) : base(key) { }

		/// <summary>
		/// Delete this entry. Do not use any object reference this after deletion.
		/// refer to IsDeleted property
		/// </summary>
		public virtual void Delete()
		{
			Key.Delete();
		}
	}
}
