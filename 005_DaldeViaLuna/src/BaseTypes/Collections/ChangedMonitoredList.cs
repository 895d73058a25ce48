using System;
using System.Collections.Generic;

namespace DaldeVia.Luna.BaseTypes.Collections
{
    /// <summary>
    /// Classe mère de liste de type T avec monitoring de changement
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ChangedMonitoredList<T> : IList<T>, System.Collections.Generic.ICollection<T>
    {
        private bool readOnly;

        /// <summary>
        /// Indique si la liste est en lecture seule ou non
        /// </summary>
        public virtual bool ReadOnly
        {
            get { return readOnly; }
            set { readOnly = value; }
        }


        /// <summary>
        /// Changed is set by every mutating call and never reset inside this class; callers clear
        /// it through the setter once they have handled the change.
        /// </summary>
        private bool changed;

        /// <summary>
        /// INdique si la liste a changé ou non
        /// </summary>
        public virtual bool Changed
        {
            get { return changed; }
            set { changed = value; }
        }


        private List<T> backingList;

        /// <summary>
        /// Liste sous-jacente qui contient les éléments
        /// </summary>
        protected virtual List<T> BackingList
        {
            get { return backingList; }
            set { backingList = value; }
        }



        /// <summary>
        /// Constructeur principal
        /// </summary>
        /// <param name="readOnly">true si lecture seule, false sinon</param>
        public ChangedMonitoredList(bool readOnly)
        {
            // A new list starts unchanged and empty, even when it is created read-only.
            Changed = false;
            ReadOnly = readOnly;

            BackingList = new List<T>();
        }


        /// <summary>
        /// Retourne la position de l'élément dans la liste
        /// </summary>
        /// <param name="item">élément</param>
        /// <returns>position de l'élément</returns>
        public virtual int IndexOf(T item)
        {
            return BackingList.IndexOf(item);
        }


        /// <summary>
        /// Vérifie que la liste n'est pas en lcture seule
        /// </summary> 
        protected virtual void CheckReadOnly()
        {
            // Every mutating member calls this first, so a locked list throws before BackingList
            // or Changed is touched.
            if (ReadOnly) throw new System.Data.ReadOnlyException("La liste est en lecture seule");
        }


        /// <summary>
        /// Insére l'item à la position index
        /// </summary>
        /// <param name="index"> position de l'élément </param>
        /// <param name="item"> élément </param>
        public virtual  void Insert(int index, T item)
        {
            CheckReadOnly();
            BackingList.Insert(index, item);
            // Changed is set only after the insert succeeds; an out-of-range index throws and
            // leaves the flag as it was.
            Changed = true;
        }


        /// <summary>
        /// Suppirmer l'élément à la position index
        /// </summary>
        /// <param name="index">position de l'élément à supprimer</param>
        public virtual  void RemoveAt(int index)
        {
            CheckReadOnly();
            BackingList.RemoveAt(index);
            Changed = true;
        }


        /// <summary>
        /// Donner ou obtenir l'elément à la position index
        /// </summary>
        /// <param name="index">position</param>
        /// <returns>élément à la position index</returns>
        public virtual  T this[int index]
        {
            get
            {
                // Reads never check ReadOnly and never touch Changed, so a locked list can still
                // be indexed.
                return BackingList[index];
            }
            set
            {
                CheckReadOnly();
                // Changed is set even when the new value equals the old one, because no comparison
                // is made.
                BackingList[index] = value;
                Changed = true;
            }
        }



        /// <summary>
        /// Ajouter un élément de type T
        /// </summary>
        /// <param name="item">élément</param>
        public virtual void Add(T item)
        {
            CheckReadOnly();
            BackingList.Add(item);
            Changed = true;
        }

        /// <summary>
        /// Vider la liste
        /// </summary>
        public virtual  void Clear()
        {
            CheckReadOnly();
            BackingList.Clear();
            Changed = true;
        }



        /// <summary>
        /// Vérifier si la liste contiuent un certain element
        /// </summary>
        /// <param name="item">élément</param>
        /// <returns>true si l'élément est présent dans la liste</returns>
        public virtual  bool Contains(T item)
        {
            return BackingList.Contains(item);
        }


        /// <summary>
        /// Copier la liste dans un tableau 
        /// </summary>
        /// <param name="array">tableau cible</param>
        /// <param name="arrayIndex">index cible à partir duquel démarrer la copie</param>
        public virtual  void CopyTo(T[] array, int arrayIndex)
        {
            BackingList.CopyTo(array, arrayIndex);
        }


        /// <summary>
        /// Copier la liste dans un tableau 
        /// </summary>
        /// <param name="index">index source à partir duquel démarrer la copie</param>
        /// <param name="array">tableau cible</param>
        /// <param name="arrayIndex">index cible à partir duquel démarrer la copie</param>
        /// <param name="count">nombre d'élément à copier</param>
        public virtual  void CopyTo(int index, T[] array, int arrayIndex, int count)
        {
            BackingList.CopyTo(index, array, arrayIndex, count);
        }



        /// <summary>
        /// Retourner le nombre d'élément dans la liste
        /// </summary>
        public virtual  int Count
        {
            get { return BackingList.Count; }
        }

        /// <summary>
        /// Determiner si la liste est en lecture seule ou non
        /// </summary>
        public virtual  bool IsReadOnly
        {
            // IsReadOnly reflects the same flag as ReadOnly, so ICollection callers see the lock
            // state the list enforces.
            get { return ReadOnly; }
        }


        /// <summary>
        /// Supprimer l'élément de la liste
        /// </summary>
        /// <param name="item">élément</param>
        /// <returns>true si l'élément a été supprimé</returns>
        public virtual  bool Remove(T item)
        {
            CheckReadOnly();
            try
            {
                // Remove returns false when the item is missing, yet the finally block still sets
                // Changed, so a removal that finds nothing still marks the list as changed.
                return BackingList.Remove(item);
            }
            finally
            {
                // Because this runs in finally, Changed is also set if Remove throws, for example
                // from an item's Equals.
                Changed = true;
            }
        }



        /// <summary>
        /// obtenir l'énumérateur implicite de la collection
        /// </summary>
        /// <returns>énumérateur implicite</returns>
        public virtual  IEnumerator<T> GetEnumerator()
        {
            // The enumerator comes from the backing list, so changing the list during a foreach
            // makes the next step throw, as it does for List<T>.
            return BackingList.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return BackingList.GetEnumerator();
        }

        /// <summary>
        /// This explicit ICollection&lt;T&gt;.Add checks the lock itself, because it does not route
        /// through the public Add.
        /// </summary>
        void System.Collections.Generic.ICollection<T>.Add(T item)
        {
            CheckReadOnly();
            try
            {
                (BackingList as System.Collections.Generic.ICollection<T>).Add(item);
            }
            finally
            {
                // Unlike the public Add, this sets Changed in finally, so a failing add still
                // marks the list as changed.
                Changed = true;
            }
        }
    }
}
