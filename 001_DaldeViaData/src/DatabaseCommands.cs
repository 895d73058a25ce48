/*
 * Static helpers that query and edit a tree of IDataEntry objects: they list an entry's
 * properties, fields or children, filter entry arrays through IEvaluator conditions, project named
 * fields into a row-by-column grid, and turn field grids into typed values through reflection.
 * SelectDataEntries is the filtering core; SelectFields and UpdateFieldValue call it first, and
 * DeleteFields goes through SelectFields, so in those paths entries are filtered before any field
 * is read, written or deleted. An optional sorter always runs last on the result, and no state is
 * kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace DaldeVia.Data
{
    public static class DatabaseCommands
    {
        /// <summary>
        /// One element per name in PropertyNames, in the order that collection enumerates, with no
        /// filtering.
        /// </summary>
        public static IDataEntry[] SelectAll_Properties(IDataEntry Source)
        {
            List<IDataEntry> buffer = new List<IDataEntry>();
            IDataEntry buf;

            foreach (string item in Source.PropertyNames)
            {
                buf = Source.Property(item);

                buffer.Add(buf);
            }

            return buffer.ToArray();
        }
        /// <summary>
        /// Same walk as SelectAll_Properties, but over FieldNames, reading each field through the
        /// entry's string indexer.
        /// </summary>
        public static IDataField[] SelectAll_Fields(IDataEntry Source)
        {
            List<IDataField> buffer = new List<IDataField>();
            IDataField buf;

            foreach (string item in Source.FieldNames)
            {
                buf = Source[item];

                buffer.Add(buf);
            }

            return buffer.ToArray();
        }
        /// <summary>
        /// With an empty condition array and no sorter the entries pass through unfiltered, so the
        /// grid has one row per source entry and one column per name.
        /// </summary>
        public static IDataField[,] SelectAll_Fields(IDataEntry[] Source, string[] FieldNames)
        {
            return SelectFields(Source, FieldNames, new IEvaluator[0], null);
        }
        /// <summary>
        /// Pre-order walk that leaves out Source itself: each child is added before its
        /// descendants, so a root with children A (holding A1) and B gives [A, A1, B].
        /// </summary>
        public static IDataEntry[] SelectAll_Entries(IDataEntry Source, bool Recursive)
        {
            List<IDataEntry> buffer = new List<IDataEntry>();
            IDataEntry child;

            foreach (string item in Source.ChildNames)
            {
                child = Source.Child(item);

                buffer.Add(child);

                if (Recursive)
                    buffer.AddRange(SelectAll_Entries(child, Recursive));
            }

            return buffer.ToArray();
        }

        #region Select
        /// <summary>
        /// The result keeps only entries that pass every condition, in source order unless sorted:
        /// the first condition filters while copying, and the others then prune the list in place.
        /// </summary>
        public static IDataEntry[] SelectDataEntries(IDataEntry[] Source, IEvaluator[] Conditions, ISorter<IDataEntry> SortType)
        {
            // With no conditions and no sorter, or no entries, the same array instance is returned, not a copy.
            if (Conditions.Length < 1 && SortType == null)          return Source;
            // An empty source is handed back as is, even when a sorter was given.
            if (Source.Length < 1)                                  return Source;

            List<IDataEntry> buffer = new List<IDataEntry>();

            foreach (IDataEntry item in Source)
                if (Conditions.Length < 1 || Conditions[0].checkEntry(item))
                    buffer.Add(item);

            // c starts at 1 because condition 0 was already applied, and the loop stops early once
            // nothing is left to test.
            for (int c = 1, j = 0;
                 c < Conditions.Length && buffer.Count > 0;
                 c++)
                for (j = 0; j < buffer.Count; )
                {
                    // j moves on only when the entry is kept, because RemoveAt shifts the next
                    // entry into index j.
                    if (Conditions[c].checkEntry(buffer[j]))
                        j++;
                    else
                        buffer.RemoveAt(j);
                }

            // The list is sorted in place before it is copied to the returned array.
            if (SortType != null)
                SortType.SortList(buffer);

            return buffer.ToArray();
        }
        /// <summary>
        /// Rows are the filtered entries and columns follow ValueNames; an empty ValueNames gives a
        /// 0x0 grid even when entries match.
        /// </summary>
        public static IDataField[,] SelectFields(IDataEntry[] Source, string[] ValueNames, IEvaluator[] Conditions, ISorter<IDataField> SortType)
        {
            if (ValueNames.Length < 1) return new IDataField[0, 0];

            IDataEntry[] buffer = SelectDataEntries(Source, Conditions, null);
            IDataField[,] tmp = new IDataField[buffer.Length, ValueNames.Length];
            
            for (int c = 0; c < buffer.Length; c++)
                for (int j = 0; j < ValueNames.Length; j++)
                {
                    // A null name leaves its column null rather than dropping it, so column
                    // indexes stay aligned with ValueNames.
                    if (ValueNames[j] == null)
                        tmp[c, j] = null;
                    else
                    {
                        tmp[c, j] = buffer[c].Field(ValueNames[j], false);
                    }
                }

            // SortDoubleCollection returns the grid to use, which replaces tmp rather than being
            // sorted in place.
            if (SortType != null)
                tmp = SortType.SortDoubleCollection(tmp);

            return tmp;
        }
        /// <summary>
        /// Wraps the array as a single row, so the conditions test only lSource[0] and the whole
        /// row is kept or dropped together; three fields give at most one result row of three
        /// cells.
        /// </summary>
        public static object[,] SelectFieldsValues(IDataField[] lSource, Collections.StringDictionary<Type> ValueDescriptors, IEvaluator[] Conditions, ISorter<object> SortType)
        {
            IDataField[,] Source = new IDataField[1, lSource.Length];

            for (int c = 0; c < lSource.Length; c++)
                Source[0, c] = lSource[c];

            return SelectFieldsValues(Source, ValueDescriptors, Conditions, SortType);
        }
        /// <summary>
        /// Conditions are checked with checkField against column 0 of each row only, and every one
        /// must pass; the output has one column per descriptor.
        /// </summary>
        public static object[,] SelectFieldsValues(IDataField[,] lSource, Collections.StringDictionary<Type> ValueDescriptors, IEvaluator[] Conditions, ISorter<object> SortType)
        {
            if (ValueDescriptors.Count < 1) return new object[0, 0];

            List<IDataField[]> buffer = new List<IDataField[]>();
            int count = lSource.GetLength(0);

            #region Select And Compile List
            for (int c = 0; c < count; c++)
            {
                // A row whose first cell is null is skipped before any condition runs.
                if (lSource[c, 0] == null) continue;

                bool t = true;
                foreach (IEvaluator item in Conditions)
                {
                    if (!item.checkField(lSource[c, 0]))
                    {
                        t = false;
                        break;
                    }
                }

                if (t)
                {
                    // The whole source row is copied, including columns beyond
                    // ValueDescriptors.Count.
                    IDataField[] bf = new IDataField[lSource.GetLength(1)];

                    for (int j = 0; j < bf.Length; j++)
                        bf[j] = lSource[c, j];

                    buffer.Add(bf);
                }
            }
            #endregion

            #region Get values
            object[,] tmp = new object[buffer.Count, ValueDescriptors.Count];

            System.Reflection.MethodInfo getValue = typeof(IDataField).GetMethod("getValue", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, new Type[0], null);

            for (int c = 0; c < buffer.Count; c++)
                for (int j = 0; j < ValueDescriptors.Count; j++)
                {
                    // The target type comes from the cell's own Name, not from its column
                    // position, so the generic getValue must be built at run time; a descriptor
                    // mapping "Age" to int invokes getValue<int>() and then converts the result to
                    // int.
                    System.Reflection.MethodInfo buildedGetValue = getValue.MakeGenericMethod(ValueDescriptors[buffer[c][j].Name]);
                    tmp[c, j] = Convert.ChangeType(buildedGetValue.Invoke(buffer[c][j], new object[0]), ValueDescriptors[buffer[c][j].Name]);
                }
            #endregion

            if (SortType != null)
                tmp = SortType.SortDoubleCollection(tmp);

            return tmp;
        }
        #endregion

        #region Data manipulation (values)
        /// <summary>
        /// Returns the number of setValue calls, which is the count of entries matching Conditions
        /// times key count.
        /// </summary>
        public static int UpdateFieldValue<T>(IDataEntry[] Source, IDictionary<Collections.NotCaseSensitiveString, T> Value, IEvaluator[] Conditions)
        {
            // Only entries passing every condition are written; with no conditions this is the
            // caller's own array.
            Source = SelectDataEntries(Source, Conditions, null);
            List<string> Keys = new List<string>();
            foreach (Collections.NotCaseSensitiveString item in Value.Keys)
            {
                string x = (string)item;
                Keys.Add(x);
            }

            int count = 0;
            // Writes go entry by entry, each key on the current entry before the next one; 2
            // matching entries and 3 keys give 6 setValue calls.
            for (int c = 0; c < Source.Length; c++)
                for (int j = 0; j < Keys.Count; j++)
                {
                    Source[c][Keys[j]].setValue(Value[Keys[j]]);
                    count++;
                }

            return count;
        }
        /// <summary>
        /// Returns entries matched times names requested; Delete is called on every selected
        /// cell, so a null name would give a null cell here.
        /// </summary>
        public static int DeleteFields(IDataEntry[] Source, string[] ValueNames, IEvaluator[] Conditions)
        {
            // No sorter is passed, since only the cells' count and Delete calls matter here.
            IDataField[,] fields = SelectFields(Source, ValueNames, Conditions, null);

            int count = 0;
            // With 4 matching entries and 2 names, Delete runs 8 times and 8 is returned.
            for (int c = 0; c < fields.GetLength(0); c++)
                for (int j = 0; j < ValueNames.Length; j++)
                {
                    fields[c, j].Delete();
                    count++;
                }

            return count;
        }
        #endregion
    }
}
