/*
 * Stores a grid of TValue cells in database entries: the container's Key keeps the column count in
 * field "Colums", and each row wraps an entry whose sequential children are its cells. A cell read
 * or write goes through the container indexer, which checks bounds against ColumsCount and
 * RowsCount, then through the row indexer, which uses the child's PrimaryField. Setting
 * ColumsCount stores the count and resizes every row, and each cell's SecondaryField serves as its
 * tag while each row's "Head" property is its header.
 */
using System;
using System.Collections.Generic;

namespace DaldeVia.Data.Models
{
    public class SquareGridContainer<TValue> : CustomDbObject
    {
        public SquareGridContainer(IDataEntry key)
            : base(key)
        {
        }

        /// <summary>
        /// RowsCount is the size of this in-memory list, not a value read from Key.
        /// </summary>
        private List<SquareGridRow<TValue>> rows = new List<SquareGridRow<TValue>>();

        protected virtual List<SquareGridRow<TValue>> Rows { get { return rows; } }

        #region Overall settings
        /// <summary>
        /// Gets or sets a colums count.
        /// </summary>
        /// <value>The colums count.</value>
        /// <exception cref="T:System.IndexOutOfRangeException"><paramref name="value">The value</paramref> must be greather or equlas zero.</exception>
        public virtual int ColumsCount
        {
            get { return DatabaseUtils.SafeGetValue<int>(Key["Colums"], 0); }
            set
            {
                // A negative count is rejected before anything is written, so neither the stored
                // count nor any row changes.
                if (value < 0) throw new IndexOutOfRangeException("ColumsCount < 0");

                Key["Colums"].setValue(value);
                
                // Shrinking deletes trailing cells and their values: going from 5 to 3 columns
                // removes children 4 and 3 of every row.
                for (int c = 0; c < RowsCount; c++)
                {
                    Rows[c].Length = value;
                }
            }
        }
        /// <summary>
        /// Gets a rows count.
        /// </summary>
        /// <value>The rows count.</value>
        public virtual int RowsCount { get { return Rows.Count; } }
        #endregion

        #region Get methods
        /// <summary>
        /// Gets or sets the value with specified indexes.
        /// </summary>
        public virtual TValue this[int Row, int Column]
        {
            get
            {
                if (Column < 0 || Column >= ColumsCount) throw new ArgumentOutOfRangeException("Colum");
                if (Row < 0 || Row >= RowsCount) throw new ArgumentOutOfRangeException("Row");

                // The row is read without creating cells, so a row shorter than ColumsCount throws
                // KeyNotFoundException here instead of growing.
                return Rows[Row][Column];
            }
            set
            {
                if (Column < 0 || Column >= ColumsCount) throw new ArgumentOutOfRangeException("Colum");
                if (Row < 0 || Row >= RowsCount) throw new ArgumentOutOfRangeException("Row");

                Rows[Row][Column] = value;
            }
        }
        /// <summary>
        /// Gets the cell tag with indexes specifieds.
        /// </summary>
        /// <param name="Row">The row.</param>
        /// <param name="Column">The column.</param>
        public virtual IDataField GetCellTag(int Row, int Column)
        {
            if (Column < 0 || Column >= ColumsCount) throw new ArgumentOutOfRangeException("Colum");
            if (Row < 0 || Row >= RowsCount) throw new ArgumentOutOfRangeException("Row");

            // The tag is the SecondaryField of the cell's child; a missing cell throws instead of
            // being created.
            return Rows[Row].GetChild(Column, false).SecondaryField;
        }
        /// <summary>
        /// Gets the row header.
        /// </summary>
        /// <param name="Row">The row.</param>
        public virtual IDataEntry GetRowHeader(int Row)
        {
            if (Row < 0 || Row >= RowsCount) throw new ArgumentOutOfRangeException("Row");

            return Rows[Row].RowHeader;
        }
        #endregion

        protected class SquareGridRow<TRowValue> : CustomDbObject
        {
            public SquareGridRow(IDataEntry key)
                : base(key)
            {

            }

            public virtual IDataEntry RowHeader { get { return Key.Property("Head"); } }

            /// <summary>
            /// The single-index form never creates cells.
            /// </summary>
            public virtual TRowValue this[int Index] { get { return this[Index, false]; } set { this[Index, false] = value; } }

            public virtual IDataSequentialChild GetChild(int Index, bool CanCreate)
            {
                // An index below Length passes; otherwise the row grows to Index + 1 when allowed,
                // so Length 2 and Index 4 add three cells.
                if (!(this.Length > Index))
                {
                    if (!CanCreate)
                        throw new KeyNotFoundException(Index.ToString());
                    else
                        this.Length = Index + 1;
                }

                return Key.SequentialChild(Index);
            }

            public virtual TRowValue this[int Index, bool CanCreate]
            {
                get { return GetChild(Index, CanCreate).PrimaryField.getValue<TRowValue>(); }
                set { GetChild(Index, CanCreate).PrimaryField.setValue<TRowValue>(value); }
            }

            public virtual int Length
            {
                get { return Key.SequentialChildsCount; }

                set
                {
                    if (value > this.Length)
                    {
                        // Each new child's PrimaryField is set to default(TRowValue), so new cells
                        // read as the default value.
                        while (value > this.Length)
                        {
                            var child = Key.AddNewSequentialChild();
                            child.PrimaryField.setValue<TRowValue>(default(TRowValue));
                        }
                    }
                    else if (value < this.Length)
                    {
                        while (value < this.Length)
                        {
                            // The last child is deleted on each pass, and the loop ends only once
                            // Delete lowers SequentialChildsCount.
                            Key.SequentialChild(this.Length - 1).Delete();
                        }
                    }
                }
            }
        }
    }
}
