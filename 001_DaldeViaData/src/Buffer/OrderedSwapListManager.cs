/*
 * Keeps a double-buffered queue. Producers append to an unsorted adder list while consumers take
 * items from the front of a getter list, and a swap sorts the pending adder items into the getter
 * list. GetItem starts an asynchronous swap when the getter list is empty and returns null for
 * that call, so callers poll again. Each list is locked on its own instance, and Clear, UnBuild,
 * FullSwap and SwapSync take SwapLock first.
 */
using System;
using System.Collections.Generic;

namespace DaldeVia.Data.Buffer  {
   
	public class OrderedSwapListManager<T> where T:class, IComparable<T> {

        /// <summary>
        /// When null, sorting falls back to T's own CompareTo.
        /// </summary>
        Comparison<T> comparer;

        public virtual Comparison<T> Comparer {
            get {
                return this.comparer;
            }
        }

        object swap_lock = new object();
        List<T> itemGetterList = new List<T>();
        List<T> itemAdderList = new List<T>();
		/// <summary>
		/// Scratch list used only inside SwapSync, where adder items are sorted before they replace
		/// the getter list.
		/// </summary>
		List<T> itemSortWorker = new List<T>();
        /// <summary>
        /// When true, AddItem puts new items straight on the getter list, where they are served in
        /// arrival order without sorting.
        /// </summary>
        bool freezeAdd = false;
        /// <summary>
        /// Set while a swap runs. Swap returns early and FullSwap waits while it is true, and
        /// SwapSync clears it in its finally block.
        /// </summary>
        bool swapping = false;

		public OrderedSwapListManager(Comparison<T> comparer) {
            this.comparer = comparer;
        }

        public virtual object SwapLock {
            get {
                return swap_lock;
            }
        }

        public virtual List<T> ItemGetterList {
            get {
                return itemGetterList;
            }
        }

        public virtual List<T> ItemAdderList {
            get {
                return itemAdderList;
            }
        }

		public virtual List<T> ItemSortWorker {
			get {
				return itemSortWorker;
			}
		}

        /// <summary>
        /// Items held in the sort worker during a swap are not counted.
        /// </summary>
        public virtual int TotalCount {
            get {
                return ItemAdderList.Count + ItemGetterList.Count;
            }
        }

        public virtual void Clear() {
            lock(SwapLock)
            lock(itemGetterList)
            lock(itemAdderList) {
                ItemGetterList.Clear();
                ItemAdderList.Clear();
            }
        }

        public virtual bool RedirectAdd {
            get {
                return this.freezeAdd;
            }
            set {
                this.freezeAdd = value;
            }
        }

        public virtual void AddItem(T item) {
            if (RedirectAdd) { lock (ItemGetterList) ItemGetterList.Add(item); }
            else { lock (ItemAdderList) ItemAdderList.Add(item); }
        }

        /// <summary>
        /// Takes the smallest sorted item from the front of the getter list. If the getter list is
        /// empty, it starts Swap and returns null, so the item is served on a later call once the
        /// background swap finishes.
        /// </summary>
        public virtual T GetItem() {
            T ret;
            lock(ItemGetterList) {
                if (ItemGetterList.Count > 0) {
                    ret = ItemGetterList[0];
                    ItemGetterList.RemoveAt(0);
                    return ret;
                }
            }
            Swap();
            return default(T);
        }

        public virtual bool Swapping {
            get {
                return this.swapping;
            }
        }

        /// <summary>
        /// Moves all pending adder items unsorted onto the end of the getter list, so they are
        /// served in arrival order after the current getter items.
        /// </summary>
        public virtual void UnBuild() {
            int count, i;
            lock (SwapLock)
            lock (itemAdderList)
            lock (itemGetterList) {
                count = itemAdderList.Count;
                for (i = 0; i < itemAdderList.Count; i++) {
                    itemGetterList.Add(itemAdderList[i]);
                }
                itemAdderList.Clear();
            }
        }

		/// <summary>
		/// Sorts with T's own CompareTo rather than Comparer, and items sitting in the sort worker
		/// mid-swap are not included.
		/// </summary>
		public virtual T[] ToArray() {
			List<T> tmp = new List<T>();
			tmp.AddRange(itemGetterList.ToArray());
			tmp.AddRange(itemAdderList.ToArray());
			tmp.Sort();
			return tmp.ToArray();
		}

		/// <summary>
		/// Pours the getter items back into the adder list and re-sorts everything synchronously,
		/// so the getter list ends up holding every item in order.
		/// </summary>
		public virtual void FullSwap() {
			int count, i;
			lock(SwapLock) {
				// Monitor.Wait releases SwapLock for up to 1 ms on each pass, so a running
				// SwapSync, which also needs SwapLock, can finish and clear the flag.
				while (swapping) { System.Threading.Monitor.Wait(SwapLock, 1); }
				swapping = true;
				lock (itemAdderList)
				lock (itemGetterList) {
					count = itemGetterList.Count;
					for (i = 0; i < count; i++) itemAdderList.Add(itemGetterList[i]);
					itemGetterList.Clear();
					// SwapSync re-enters SwapLock, which Monitor allows on the same thread.
					SwapSync();
				}
			}
		}

        /// <summary>
        /// Starts SwapSync asynchronously through the delegate's BeginInvoke and returns at once.
        /// Nothing starts if a swap is already running or no items are pending.
        /// </summary>
        public virtual void Swap() {
			if (this.swapping) return;
			this.swapping = true;
            if (ItemAdderList.Count < 1) { this.swapping = false; return; }
			System.Windows.Forms.MethodInvoker mi = new System.Windows.Forms.MethodInvoker(delegate {
				SwapSync();
			});
			mi.BeginInvoke(null, null);
        }

        protected virtual void SwapSync() {
			int Count, i, d;
			try {
				lock (SwapLock)
				lock (itemSortWorker) {
					// Only the items present now are moved, and items added later stay in the
					// adder list for the next swap.
					Count = itemAdderList.Count;
					lock (itemAdderList) {
						for (i = 0; i < Count; i++) {
							itemSortWorker.Add(itemAdderList[i]);
						}
						itemAdderList.RemoveRange(0, Count);
					}
					if (comparer != null) {
						itemSortWorker.Sort(comparer);
					} else {
						itemSortWorker.Sort();
					}
					// Example: adder [5, 2] and getter [9] leave the getter list as [2, 5] and the
					// adder list as [9], so unserved getter items are sorted again in the next
					// swap.
					lock (itemGetterList) {
						lock (itemAdderList) {
							Count = itemGetterList.Count;
							for (i = 0; i < Count; i++) itemAdderList.Add(itemGetterList[i]);
						}
						itemGetterList.Clear();
						d = itemSortWorker.Count;
						for (i = 0; i < d; i++) {
							itemGetterList.Add(itemSortWorker[i]);
						}
					}
					itemSortWorker.Clear();
				}
			} finally {
				swapping = false;
			}
        }

	}
	
}
