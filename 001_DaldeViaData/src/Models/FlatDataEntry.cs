using System;
using DaldeVia.Data.Implementations.Luna;
using DaldeVia.Data.Transactions;

namespace DaldeVia.Data.Models
{
    /// <summary>
    /// An implementation of a <see cref="DataEntryOverrider"/> for an entry that
    /// lives within a FlatDataBase. This proxy instance owns the database within
    /// which it lives to ensure the <see cref="File"/> connection
    /// for the database is nicely managed.
    /// </summary>
    public class FlatDataEntry : DataEntryOverrider, IDisposable
    {
        /// <summary>
        /// Protected overridable property allowing access to the database that contains
        /// the otherwise target entry.
        /// </summary>
        /// <remarks>
        /// The protected accessor also provides a way to protect against null target failures.
        /// </remarks>
        protected virtual IDatabase EmbeddedDatabase
        {
            get
            {
                try
                {
                    // Any exception from reaching the parent database yields null, so disposal
                    // skips closing rather than failing.
                    return Target == null ? null : Target.ParentDatabase;
                }
                catch (Exception) { return null; }
            }
        }

        /// <summary>
        /// Creates a new proxy instance for a flat data entry with the specified name. The entry
        /// must exist within a Luna.Flatfile located by convention in the engines application directory.
        /// </summary>
        /// <param name="name">The name of the entry that will be targetted within the flatfile database.</param>
        public FlatDataEntry(string name)
            : base(GenerateEntry(name)) { }

        protected static IDataEntry GenerateEntry(string name)
        {
            // An empty name is rejected before any database is opened, so nothing is left to
            // close.
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");
            // Each entry opens a database of its own, which only this entry closes.
            var db = LunaDatabaseFactory.Factory.Create();
            // The child entry becomes Target, and its ParentDatabase is how Dispose later finds
            // this database to close it.
            return db.RootKey.Child(name);
        }

        ~FlatDataEntry()
        {
            // Collection without an explicit Dispose still closes the database.
            Dispose();
        }

        #region IDisposable Members

        /// <summary>
        /// Overridable Dispose method to assist in extending objects disposal implementations.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            IDatabase embedded = EmbeddedDatabase;
            if (embedded != null)
            {
                embedded.Close();
            }
        }

        /// <summary>
        /// Releases all resources consumed by the <see cref="FlatDataEntry"/>
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }
}
