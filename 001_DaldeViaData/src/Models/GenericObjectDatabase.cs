using System;

namespace DaldeVia.Data.Models
{
	/// <summary>
	/// Provides a base for databases of objects
	/// </summary>
	public class GenericObjectDatabase : MarshalByRefObject, IDisposable
	{
		/// <summary>
		/// Database
		/// </summary>
		protected IDatabase database;

		/// <summary>
		/// Return the database
		/// </summary>
		public virtual IDatabase Database
		{
			get { return database; }
		}

		#region Disposable
		private bool disposed = false;
		#endregion

		/// <summary>
		/// Protected base constructor
		/// </summary>
		protected GenericObjectDatabase() { }

		/// <summary>
		/// Load the database
		/// </summary>
		/// <param name="database"></param>
		protected virtual void AssignDatabase(IDatabase database)
		{
			// The parameterless constructor leaves database null until this is called, and Close,
			// Commit and RootKey dereference it.
			this.database = database;
		}

		/// <summary>
		/// Creates/Loads a database
		/// </summary>
		/// <param name="FileName">FileName</param>
		/// <param name="ReadOnly">ReadOnly</param>
		public GenericObjectDatabase(string FileName, bool ReadOnly) {
			// Read-only opens the existing file. Otherwise a new database is created under that
			// name instead of loading it.
			if (ReadOnly)
				database = Implementations.Luna.LunaDatabaseFactory.Factory.LoadFile(FileName, DatabaseOpenFileMode.ReadOnly);
			else
				database = Implementations.Luna.LunaDatabaseFactory.Factory.Create(FileName);
		}

		/// <summary>
		/// IDisposable finalizer
		/// </summary>
		~GenericObjectDatabase() {
			// The finalizer passes false, so it never calls Close; only Dispose closes the
			// database.
			Dispose(false);
		}

		/// <summary>
		/// IDisposable implementation
		/// </summary>
		public virtual void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);	
		}

		/// <summary>
		/// IDisposable implementation
		/// </summary>
		void Dispose(bool disposing) {
			if (!this.disposed) {
				if (disposing) {
					// Dispose goes through Close, so overriding Close changes what disposal does.
					Close();
				}
			}
			// Later calls do nothing, so Dispose closes the database at most once.
			disposed = true;
		}

		/// <summary>
		/// Loads a database from stream
		/// </summary>
		/// <param name="Source">Stream to read</param>
		/// <param name="CloseOnFinish">Close on finish</param>
		public GenericObjectDatabase(IStreamObject Source, bool CloseOnFinish)
		{
			database = Implementations.Luna.LunaDatabaseFactory.Factory.Create(Source, CloseOnFinish);
		}

		/// <summary>
		/// Creates the base database
		/// </summary>
		/// <param name="database"></param>
		protected GenericObjectDatabase(IDatabase database)
		{
			ArgumentsHelper.CheckNullArg(database, "database");
			this.database = database;
		}

		/// <summary>
		/// Saves the database
		/// </summary>
		public virtual void Commit()
		{
			database.Commit();
		}

		/// <summary>
		/// Saves the database
		/// </summary>
		/// <param name="FileName">File name</param>
		/// <param name="CanOverwrite">Can Overwrite</param>
		public virtual void Commit(string FileName, bool CanOverwrite)
		{
			database.Commit(FileName, CanOverwrite);
		}

		/// <summary>
		/// Saves the database in a stream
		/// </summary>
		/// <param name="Target">Stream to write</param>
		public virtual void Commit(IStreamObject Target)
		{
			database.Commit(Target);
		}

		/// <summary>
		/// Closes the database
		/// </summary>
		public virtual void Close()
		{
			database.Close();
		}

		/// <summary>
		/// Return the root ObjectEntrysList
		/// </summary>
		protected virtual IDataEntry RootKey
		{
			get { return database.RootKey; }
		}

	}
}
