/*
 * Keeps an ordered list of data entries under a key. Each sequential child of the key stores, in
 * its primary field, the name of a named child that holds the entry's data. Positions come from
 * the sequential children, while a sparse cache maps each position to its loaded entry, with null
 * slots for positions not yet read. Every entry the list creates or loads is subscribed to
 * OnBeforeDelete, so deleting it elsewhere also removes its sequential slot and its cache slot.
 * All members lock one sync object, and the constructor first converts an older layout, where
 * children carry their own position property, into this one.
 */
using System;
using System.Collections.Generic;
using DaldeVia.Data.Models;

namespace DaldeVia.Data.Collections
{
    /// <summary>
    /// Cette classe représente une liste d'entrée de données
    /// </summary>
    public class DataEntryList : CustomDbObject
    {
        /// <summary>
        /// Entries whose OnBeforeDelete this list has subscribed to; load_item checks it so an
        /// entry is not subscribed twice, and RemoveHandler takes entries out again.
        /// </summary>
        private List<IDataEntry> handleds = new List<IDataEntry>();
        /// <summary>
        /// Every member locks this one object; nested calls re-enter it on the same thread because
        /// lock is reentrant.
        /// </summary>
        protected object sync = new object();
        /// <summary>
        /// Position-indexed cache of loaded entries; it can be shorter than Count, and a null slot
        /// means that position has not been loaded yet.
        /// </summary>
        private List<IDataEntry> cache = new List<IDataEntry>();
        #region Constructeur/destructeur putain!

        /// <summary>
        /// Initialise la liste sur la clé donnée
        /// </summary>
        public DataEntryList(IDataEntry key)
            : base(key)
        {
            // Runs before any other use, so an old-layout key already exposes sequential children
            // when the list is first read.
            CheckUpdateFromV1();
        }

        /// <summary>
        /// Detaches the handler from each entry still tracked so those entries stop calling back
        /// into this list; every failure is swallowed because an exception escaping a finalizer
        /// ends the process.
        /// </summary>
        ~DataEntryList()
        {
            try
            {
                int i = 0;
                while (i < handleds.Count)
                {
                    try
                    {
                        handleds[i].OnBeforeDelete -= result_OnBeforeDelete;
                    }
                    catch { }
                    i++;
                }
            }
            catch { }
        }
        #endregion

        /// <summary>
        /// Writes one slot, padding the cache first so the index exists.
        /// </summary>
        protected void cache_set_item(int index, IDataEntry entry)
        {
            lock (sync)
            {
                normalizeCache(index);
                this.cache[index] = entry;
            }
        }
        /// <summary>
        /// Pads with null slots up to length index + 1; with 2 slots and index 4, three nulls are
        /// appended so slot 4 exists. Does nothing when the index is already in range.
        /// </summary>
        private void normalizeCache(int index)
        {
            lock (sync)
            {
                if (index >= cache.Count)
                    this.cache.InsertRange(cache.Count, new IDataEntry[(index - cache.Count) + 1]);
            }
        }
        /// <summary>
        /// Inserts and shifts later slots up, mirroring an insertion among the sequential children;
        /// padding first keeps List.Insert from throwing when index lies past the cache end.
        /// </summary>
        protected void cache_insert_item(int index, IDataEntry entry)
        {
            lock (sync)
            {
                normalizeCache(index);
                this.cache.Insert(index, entry);
            }
        }
        /// <summary>
        /// Removes a slot and shifts later ones down, mirroring a deleted sequential child; an
        /// index past the cache end needs nothing since that position was never cached.
        /// </summary>
        protected void cache_item_delete(int index)
        {
            lock (sync)
            {
                if (index < cache.Count)
                    this.cache.RemoveAt(index);
            }
        }
        /// <summary>
        /// Returns -2 when the entry is not cached but the cache is shorter than Count or has unread
        /// slots, meaning the uncached slots still have to be searched.
        /// </summary>
        protected int cache_index_of(IDataEntry entry)
        {
            lock (sync)
            {
                int res = cache.IndexOf(entry);
                if (res < 0)
                {
                    if (cache.Count < Count || cache.Contains(null))
                    {
                        return -2;
                    }
                    // A -1 is final only when every position up to Count is cached and loaded.
                    return res;
                }
                return res;
            }
        }
        /// <summary>
        /// Returns null both for a position past the cache and for an unloaded slot; the indexer
        /// treats both as a miss.
        /// </summary>
        protected IDataEntry cache_get_item(int index)
        {
            lock (sync)
            {
                if (cache.Count > index)
                    return this.cache[index];
                return null;
            }
        }
        protected void cache_clear()
        {
            lock (sync)
            {
                this.cache.Clear();
            }
        }
        #region IDataEntryList Membres

        /// <summary>
        /// Renvoi le nombre d'entrée de données atteignables.
        /// </summary>
        public virtual int Count
        {
            get
            {
                lock (sync)
                {
                    // The count of sequential children under Key, not the cache length, which may
                    // lag behind it.
                    return Key.SequentialChildsCount;
                }
            }
        }

        /// <summary>
        /// Inserre une nouvelle entrée de données à un index donné
        /// </summary>
        /// <param name="index">Index à partir duquel on souhaite inser l'élément</param>
        /// <returns> Retourn l'élément crée</returns>
        public virtual IDataEntry Insert(int index)
        {
            IDataEntry result;
            lock (sync)
            {
                // The sequential slot is placed first; a null result means the key refused the
                // index.
                IDataSequentialChild res = Key.InsertNewSequentialChild(index);
                if (res == null)
                    throw new ArgumentException("index is not valid");
                // Picks the first unused child name from inc onward; that name is then written
                // into the new sequential child so the slot points at the new entry.
                GenerateKeyChild(out result);
                res.PrimaryField.Value = inc.ToString();
                handleds.Add(result);
                // Subscribing lets a later Delete on the entry remove its slot through
                // result_OnBeforeDelete.
                result.OnBeforeDelete += new EventHandler(result_OnBeforeDelete);
                // Inserting rather than setting shifts cached entries after index, matching the
                // shift among the sequential children.
                cache_insert_item(index, result);
            }
            return result;
        }

        /// <summary>
        /// Ajoute une entrée de données à la fin de la liste
        /// </summary>
        public virtual IDataEntry Add()
        {
            IDataEntry lres;
            lock (sync)
            {
                GenerateKeyChild(out lres);
                IDataSequentialChild res2 = Key.AddNewSequentialChild();
                res2.PrimaryField.Value = inc.ToString();
                handleds.Add(lres);
                lres.OnBeforeDelete += new EventHandler(result_OnBeforeDelete);
                // After the append Count already includes the new slot, so Count - 1 is its
                // position; with 3 entries it is cached at 2.
                cache_set_item(Count - 1, lres);
                return lres;
            }
        }
        /// <summary>
        /// Renvoi une nouvelle entrée de données non utilisée
        /// </summary>
        /// <param name="result"></param>
        private void GenerateKeyChild(out IDataEntry result)
        {
            lock (sync)
            {
                // With inc at 0 and children named 0 and 1 present, inc ends at 2 and child 2 is
                // returned.
                while (Key.ChildExists(inc.ToString()))
                    inc++;
                result = Key.Child(inc.ToString());
            }
        }
        /// <summary>
        /// Start of the child-name search; RemoveAt lowers it to the removed index and RemoveAll
        /// resets it to 0.
        /// </summary>
        protected int inc = 0;
        /// <summary>
        /// Runs when a tracked entry is about to be deleted anywhere: its sequential child and
        /// cache slot are removed so later positions shift down by one, then the entry is
        /// untracked. The IndexOf call may load other entries while searching.
        /// </summary>
        private void result_OnBeforeDelete(object sender, EventArgs e)
        {
            lock (sync)
            {
                int i = IndexOf((IDataEntry)sender);
                if (i > -1)
                {
                    Key.SequentialChild(i).Delete();
                    cache_item_delete(i);
                }
                IDataEntry obj = (IDataEntry)sender;
                RemoveHandler(obj);
            }
        }

        /// <summary>
        /// Unsubscribes the entry and drops it from handleds; an entry not in handleds only loses
        /// the subscription.
        /// </summary>
        private void RemoveHandler(IDataEntry obj)
        {
            lock (sync)
            {
                obj.OnBeforeDelete -= result_OnBeforeDelete;
                if (handleds.IndexOf(obj) > -1)
                    handleds.Remove(obj);
            }
        }

        /// <summary>
        /// Renvoi l'index d'une entrée de données dans la liste d'entrée de données
        /// </summary>
        public virtual int IndexOf(IDataEntry iDataEntry)
        {
            lock (sync)
            {
                // A cache hit or a final -1 is returned directly; -2 means unloaded positions
                // remain, so a full scan follows.
                int res = cache_index_of(iDataEntry);
                if (res >= -1)
                    return res;
                else if (res == -2)
                {
                    return ExtendCacheForFind(iDataEntry);
                }
                return -1;
            }
        }

        /// <summary>
        /// Walks positions 0 to Count - 1 through the indexer, which loads and caches each slot it
        /// reads, so after a miss every position is cached and later lookups answer from the cache
        /// alone. Entries are compared by reference.
        /// </summary>
        private int ExtendCacheForFind(IDataEntry iDataEntry)
        {
            lock (sync)
            {

                int count = 0;
                int max = Count;
                while (count < max)
                {
                    if (this[count] == iDataEntry) return count;
                    count++;
                }
                return -1;
            }
        }

        /// <summary>
        /// Permet d'obtenir une entrée de données par son index
        /// </summary>
        public virtual IDataEntry this[int index]
        {
            get
            {
                lock (sync)
                {
                    // A null here covers both a position past the cache and an unloaded one;
                    // either way the entry is loaded from the key and stored.
                    IDataEntry lres = cache_get_item(index);
                    if (lres == null)
                    {
                        lres = load_item(index);
                        if (lres != null)
                        {
                            cache_set_item(index, lres);
                        }
                    }
                    return lres;
                }
            }
        }
        /// <summary>
        /// Resolves a position through its sequential child: the primary field holds a child name,
        /// which Key.Child opens. The handleds check keeps the handler from being added twice when
        /// the same entry is loaded again.
        /// </summary>
        private IDataEntry load_item(int index)
        {
            lock (sync)
            {
                IDataEntry res;
                res = Key.Child(Key.SequentialChild(index).PrimaryField.Value);
                if (!handleds.Contains(res))
                {
                    handleds.Add(res);
                    res.OnBeforeDelete += new EventHandler(result_OnBeforeDelete);
                }
                return res;
            }
        }
        /// <summary>
        /// Efface une entrée de données par son index
        /// </summary>
        public virtual void RemoveAt(int index)
        {
            lock (sync)
            {
                IDataEntry res = Key.Child(Key.SequentialChild(index).PrimaryField.Value);
                cache_item_delete(index);
                // The handler is removed before res.Delete so OnBeforeDelete does not run
                // result_OnBeforeDelete, which would delete a sequential child itself and,
                // together with the next line, remove two slots.
                RemoveHandler(res);
                res.Delete();
                Key.SequentialChild(index).Delete();
                // The next name search in GenerateKeyChild starts from the removed index instead
                // of the previous counter value.
                inc = index;
            }
        }

        /// <summary>
        /// Efface un ensemble d'entrée de données par leur index
        /// </summary>
        public virtual void RemoveRange(int[] indexes)
        {
            lock (sync)
            {
                int offset = 0;
                // Each removal shifts later positions down by one, so the k-th index is lowered by
                // k; indexes {1, 3} remove position 1, then position 2, which held original entry
                // 3. This relies on ascending indexes without repeats.
                for (int i = 0; i < indexes.Length; i++)
                {
                    RemoveAt(indexes[i] - offset);
                    offset++;
                }
            }
        }

        /// <summary>
        /// Obtenir un tableau contenant les entrées de donné reférencées dans la liste
        /// </summary>
        public virtual IDataEntry[] Values
        {
            get
            {
                lock (sync)
                {
                    List<IDataEntry> res = new List<IDataEntry>();
                    // Reads through the indexer, so every position ends up loaded and cached.
                    for (int i = 0; i < Count; i++)
                        res.Add(this[i]);
                    return res.ToArray();
                }
            }
        }

        /// <summary>
        /// Déplace une entrée de données d'une position + 1 vers une position
        /// </summary>
        /// <param name="source">Position 0-based de la source</param>
        /// <param name="dest">Position 0-based de la destination</param>
        public virtual void Move(int source, int dest)
        {
            lock (sync)
            {
                // The child name held by the source slot is copied into a new slot at dest, then
                // the old slot is deleted.
                string temp = Key.SequentialChild(source).PrimaryField.Value;
                Key.InsertNewSequentialChild(dest).PrimaryField.Value = temp;
                // Inserting at or before source pushes the old slot one place up; with source 3
                // and dest 1 the insert lands at 1 and the old slot, now at 4, is deleted. When
                // dest is after source, the old slot keeps its position.
                int from = dest <= source ? source + 1 : source;
                Key.SequentialChild(from).Delete();
                cache_item_delete(source);
                cache_insert_item(dest, load_item(dest <= source ? dest : source));
            }
        }

        /// <summary>
        /// Efface tout les éléments de la liste
        /// </summary>
        public virtual void Clear()
        {
            RemoveAll();
        }

        /// <summary>
        /// Efface tout les éléments de la liste
        /// </summary>
        public virtual void RemoveAll()
        {
            lock (sync)
            {
                // Both named and sequential children are cleared, so no old name blocks
                // GenerateKeyChild and inc can restart at 0.
                Key.ClearChilds();
                Key.ClearSequentialChilds();
                cache_clear();
                inc = 0;
            }
        }
        #endregion
        #region Static Stufs
        /// <summary>
        /// In the old layout each child holds its data under $K and its position under $IDX.
        /// </summary>
        const string key_dat = "$K";
        const string key_idx = "$IDX";
        const string key_fmt = "$S{0}";
        /// <summary>
        /// Effectue la mise à niveau depuis la V1
        /// </summary>
        private void CheckUpdateFromV1()
        {
            lock (sync)
            {
                // Runs only when the key has named children but no sequential child, so an already
                // converted list is left alone.
                if (this.Count == 0 && Key.ChildCount > 0)
                {
                    int max = Key.ChildCount;
                    List<IDataEntry> temp = new List<IDataEntry>();
                    foreach (string name in Key.ChildNames)
                        temp.Add(Key.Child(name));
                    int temp_count = 0;
                    // For each position i, the remaining children are searched for the one whose
                    // $IDX equals i; children with an unreadable $IDX are skipped, and a position
                    // no child claims is passed over, so the new order follows the $IDX values
                    // with gaps closed up.
                    for (int i = 0; i < max; i++)
                    {
                        temp_count = temp.Count;
                        for (int j = 0; j < temp_count; j++)
                        {
                            IDataEntry term = temp[j];
                            try
                            {
                                if (term[key_idx].getValue<int>() != i) continue;
                            }
                            catch { continue; }
                            if (term.PropertyExists(key_dat))
                            {
                                // Add picks a name no existing child uses, so the old children
                                // still present cannot collide with the new ones; the old child is
                                // deleted once its $K data is merged into the new entry.
                                IDataEntry rterm = this.Add();
                                DatabaseUtils.Merge(term.Property(key_dat), rterm, true, true, true, true, true, false);
                                term.Delete();
                            }
                            // A matched child leaves the search even without $K data, and break
                            // moves on to the next position.
                            temp.RemoveAt(j);
                            break;
                        }
                    }
                    #region Cleanup
                    temp.Clear();
                    GC.Collect(); GC.WaitForPendingFinalizers();
                    #endregion
                }
            }
        }
    }
    #endregion

}
