/*
 * Two unit tests: one checks that BinaryTree yields items in comparer order after descending
 * inserts, and the other checks that DataEntryList instances over one key see each other's
 * entries.
 */
using System.Collections.Generic;
using DaldeVia.Data;
using DaldeVia.Data.Collections;
using DaldeVia.Data.Implementations.Luna;
using Xunit;

namespace DaldeVia.Tests.Data
{
    public class CollectionsTests
    {
        [Fact]
        public void BinaryTreeKeepsOrderWhenItemsAreAddedDescending()
        {
            var tree = new BinaryTree<int>(Comparer<int>.Default);
            tree.Add(3);
            tree.Add(2);
            tree.Add(1);
            var items = new int[3];
            tree.CopyTo(items, 0);
            // The items are inserted as 3, 2, 1, yet CopyTo must give 1, 2, 3.
            Assert.Equal(new[] { 1, 2, 3 }, items);
        }

        [Fact]
        public void DataEntryListFindsAnEarlierEntryAfterAdd()
        {
            IDatabase db = LunaDatabaseFactory.Factory.Create();
            IDataEntry key = db.RootKey.Child("List");
            var first = new DataEntryList(key);
            first.Add();
            first.Add();

            var list = new DataEntryList(key);
            list.Add();
            // The second list, built over the same key, still finds the first list's first entry
            // at index 0 after its own Add.
            Assert.Equal(0, list.IndexOf(first[0]));
            db.Close();
        }
    }
}
