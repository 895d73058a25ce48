/*
 * Runs a database whose contents are stored in the blob field of an entry in a parent database,
 * read and written through a BinaryDataSource over that blob stream. The constructor uses
 * DeleyableBinarySTTreeFormatter as the formatter and subscribes to the parent's OnBeforeCommit
 * event. As a result, committing the parent first writes this database into its blob. Close
 * removes that subscription before closing.
 */
using System;
using System.Linq.Expressions;
using DaldeVia.Data.DataSources;
using DaldeVia.Data.Buffer;
using DaldeVia.Data.IO;

namespace DaldeVia.Data.Implementations.Segments
{
    public class EmbeddedDatabase : Database
    {
        private IDataEntry storage;
        public virtual IDataEntry Storage
        {
            get { return storage; }
            protected set { storage = value; }
        }

        public EmbeddedDatabase(IDataEntry storage)
            : base(new BinaryDataSource(storage.ValueField.BlobStream, true), false)
        {
            this.storage = storage;
            // The formatter is replaced only when the current one is neither
            // DeleyableBinarySTTreeFormatter nor a subclass of it.
            if (!typeof(DeleyableBinarySTTreeFormatter).IsAssignableFrom(DataSource.Formatter.GetType()))
                DataSource.Formatter = new DeleyableBinarySTTreeFormatter();
            Storage.ParentDatabase.OnBeforeCommit += ParentDatabase_OnBeforeCommit;
        }

        public override void Close()
        {
            // Errors here are swallowed so that base.Close still runs when Storage or its parent
            // can no longer be reached.
            try { Storage.ParentDatabase.OnBeforeCommit -= ParentDatabase_OnBeforeCommit; }
            catch { }
            base.Close();
            Storage = null;
        }

        protected virtual void ParentDatabase_OnBeforeCommit(object sender, EventArgs e)
        {
            Commit();
        }

        public override void Commit()
        {
            ReadSourceComplete();
            // Save aligned
            IOBuffer.DefaultBuffer.Pack();
            // The default buffer is packed once and then frozen for the duration of the write; the
            // finally block always unfreezes it, even when the commit throws.
            IOBuffer.DefaultBuffer.FreezePacking();
            try
            {
                // First set the missing length
                if (Storage.ValueField.BlobStreamLength < 8192) // is empty (in the same blocksize)
                    Storage.ValueField.BlobStream.SetLength(8192);
                Storage.ValueField.BlobStream.Position = 0;
                base.Commit(Storage.ValueField.BlobStream);
                // and go exact
                Storage.ValueField.BlobStream.SetLength(Actual_Source_Size + 4096); // one "free" page
            }
            finally
            {
                IOBuffer.DefaultBuffer.UnFreezePacking();
            }
        }
    }
}
