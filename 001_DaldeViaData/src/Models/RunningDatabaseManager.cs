/*
 * Shares one open database per file among callers, counting references so the file is closed only
 * when the last holder releases it. GetDatabase creates, loads or reuses a RunningDatabase keyed
 * by full path. If a read-write request finds the file open read-only, the file is reopened with a
 * write lock and the old wrapper is pointed at the new one. When a wrapper's count falls to zero
 * it closes its target; the resulting OnClosed event removes its dictionary entry. The manager and
 * every wrapper it hands out lock on the same sync object.
 */
namespace DaldeVia.Data.Models
{
	using System;
	using System.Collections.Generic;

	using DaldeVia.Data.Implementations;

	using System.IO;
	using System.Runtime.CompilerServices;

	public class RunningDatabaseManager : MarshalByRefObject
	{
		private IDatabaseFactory factory;

		public RunningDatabaseManager(IDatabaseFactory factory)
		{
			this.factory = factory;

			ArgumentsHelper.CheckNullArg(factory, "factory");
		}

		protected object sync = new object();
		protected Dictionary<string, RunningDatabase> RunningDatabases
		{
			get
			{
				return runningDatabases;
			}
		}

		/// <summary>
		/// Keys are FileInfo.FullName compared with ordinal ignore-case, so "C:\a.db" and "c:\A.DB"
		/// share one entry.
		/// </summary>
		private Dictionary<string, RunningDatabase> runningDatabases = new Dictionary<string, RunningDatabase>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Chooses between ReadOnly and OpenOnly mode for read-only loads unless a call passes its
		/// own override.
		/// </summary>
		private bool legacyReadOnly = true;
		public virtual bool LegacyReadOnly
		{
			get
			{
				return legacyReadOnly;
			}
			set
			{
				legacyReadOnly = value;
			}
		}

		public delegate void FactoryContextMethod();

		public virtual void ExecuteInFactoryContext(
			IDatabaseFactory context,
			FactoryContextMethod method
			)
		{
			// A null method returns before the context is checked, so a null context is accepted
			// in that case.
			if (method == null) return;

			if (context == null)
				throw new ArgumentNullException("context");

			// The factory is swapped for the duration of the method under sync, and the finally
			// block restores it even if the method throws.
			lock (sync)
			{
				IDatabaseFactory old = Factory;

				Factory = context;

				try
				{
					method();
				}
				finally
				{
					Factory = old;
				}
			}
		}

		public virtual RunningDatabaseRef GetDatabaseRef(string FileName, bool CanCreate, bool ReadOnly)
		{
			return GetDatabaseRef(FileName, CanCreate, ReadOnly, null);
		}
		public virtual RunningDatabaseRef GetDatabaseRef(string FileName, bool CanCreate, bool ReadOnly, bool? legacyModeOverride)
		{
			lock (sync)
			{
				// The returned ref owns one count on the shared database, which it gives back when
				// disposed.
				return new RunningDatabaseRef(
					GetDatabase(FileName, CanCreate, ReadOnly, legacyModeOverride)
					);
			}
		}

		public virtual RunningDatabase GetDatabase(string FileName, bool CanCreate, bool ReadOnly)
		{
			return GetDatabase(FileName, CanCreate, ReadOnly, null);
		}

		public virtual IDatabaseFactory Factory
		{
			get
			{
				return factory;
			}
			protected set
			{
				factory = value;
			}
		}

		public virtual RunningDatabase GetDatabase(string FileName, bool CanCreate, bool ReadOnly, bool? legacyModeOverride)
		{
			lock (sync)
			{
				ArgumentsHelper.CheckNullString(FileName, "FileName");

				var fi = new FileInfo(FileName);

				RunningDatabase RDB;

				// A missing file is only accepted with CanCreate set and ReadOnly clear; otherwise
				// it throws FileNotFoundException or InvalidOperationException.
				if (!fi.Exists)
				{
					if (!CanCreate)
						throw new FileNotFoundException(string.Format("Fichier introuvable : {0}", FileName));
					else
					{
						if (ReadOnly)
							throw new InvalidOperationException("Impossible de créer une base de données en lecture seule");

						RunningDatabases[fi.FullName] = RDB = new RunningDatabase(Factory.Create(FileName));
						RDB.OnClosed += new EventHandler(database_OnClosed);
						RDB.managerSync = sync;
						RDB.IncRefCount();
						OnCreateDatabase(RDB, FileName);
						return RDB;
					}
				}
				else
				{
					if (RunningDatabases.ContainsKey(fi.FullName))
					{
						// A read-only request reuses whatever is open, even a read-write database.
						if (ReadOnly)
						{
							RDB = RunningDatabases[fi.FullName];
							RDB.IncRefCount();
							return RDB;
						}
						else
						{
							var rdb = RunningDatabases[fi.FullName];

							if (rdb.ReadOnly)
							{
								// Closes the old read-only target directly, without touching its
								// count, then reloads the file with a write lock.
								rdb.InternalRtlClose();
								RunningDatabases[fi.FullName] = RDB = new RunningDatabase(Factory.LoadFile(FileName, DatabaseOpenFileMode.ReadWriteLock));
								var par = RDB;
								// Pointing the old wrapper at the new one keeps existing holders
								// working against the write-locked database.
								rdb.InternalRtlUpdate(par);
								par.OnClosed += new EventHandler(database_OnClosed);
								par.managerSync = sync;
								par.IncRefCount();
								// The old wrapper holds one more reference, released when its own count reaches zero.
								par.IncRefCount();
								OnReOpenDatabase(par, rdb, FileName);
								return par;
							}
							else
							{
								rdb.IncRefCount();
								return rdb;
							}
						}
					}

					bool __legacy_readonly = LegacyReadOnly;

					if (legacyModeOverride.HasValue)
						__legacy_readonly = legacyModeOverride.Value;

					if (ReadOnly)
						RunningDatabases[fi.FullName] = RDB = new RunningDatabase(Factory.LoadFile(FileName, __legacy_readonly ?
									DatabaseOpenFileMode.ReadOnly :
									DatabaseOpenFileMode.OpenOnly
									, __legacy_readonly
									)
						);
					else
						RunningDatabases[fi.FullName] = RDB = new RunningDatabase(Factory.LoadFile(FileName, DatabaseOpenFileMode.ReadWriteLock));

					RDB.OnClosed += new EventHandler(database_OnClosed);
					RDB.managerSync = sync;

					// The count starts at one for the caller; every path that returns a database
					// has already incremented it.
					RDB.IncRefCount();
					OnLoadDatabase(RDB, FileName);
					return RDB;
				}
			}
		}

		public delegate void RunningDatabaseEventHandler(IDatabase item, string FileName);

		public event RunningDatabaseEventHandler CloseDatabase;
		protected virtual void OnCloseDatabase(IDatabase iDatabase, string key)
		{
			if (CloseDatabase != null)
				CloseDatabase(iDatabase, key);
		}

		public event RunningDatabaseEventHandler LoadDatabase;
		public delegate void ReopenDatabaseEventHandler(IDatabase new_item, IDatabase old_item, string FileName);
		public event ReopenDatabaseEventHandler ReOpenDatabase;

		public event RunningDatabaseEventHandler CreateDatabase;

		protected virtual void OnLoadDatabase(RunningDatabase result, string FileName)
		{
			if (LoadDatabase != null)
				LoadDatabase(result, FileName);
		}

		protected virtual void OnReOpenDatabase(RunningDatabase new_entry, IDatabase old_entry, string FileName)
		{
			if (ReOpenDatabase != null)
				ReOpenDatabase(new_entry, old_entry, FileName);
		}

		protected virtual void OnCreateDatabase(RunningDatabase result, string FileName)
		{
			if (CreateDatabase != null)
				CreateDatabase(result, FileName);
		}

		void database_OnClosed(object sender, EventArgs e)
		{
			lock (sync)
			{
				foreach (string key in RunningDatabases.Keys)
				{
					// The wrapper is matched by reference, and the loop breaks right after Remove
					// so the enumeration doesn't continue over a changed dictionary.
					if (RunningDatabases[key] == sender)
					{
						OnCloseDatabase((IDatabase)sender, key);
						RunningDatabases.Remove(key);
						break;
					}
				}
			}
		}

		public virtual void Close()
		{
			lock (sync)
			{
				// Leaves the dictionary null, so the manager can't hand out databases after Close.
				ClearRunning();
				runningDatabases = null;
			}
		}

		public virtual void ClearRunning()
		{
			// Iterates a copy because each final Close raises OnClosed, which removes entries from
			// the dictionary; e.g. a count of 3 takes three Close calls.
			foreach (RunningDatabase item in new List<RunningDatabase>(RunningDatabases.Values))
			{
				if (!item.Closed)
					while (item.RefCount > 0)
						item.Close();
			}
		}


		/// <summary>
		/// Disposable handle that gives back exactly one count on its RunningDatabase.
		/// </summary>
		public class RunningDatabaseRef
			: DatabaseOverrider
		{
			public RunningDatabaseRef(
				RunningDatabase database
				)
				: base(database)
			{
				runningTarget = database;
				ArgumentsHelper.CheckNullArg(database, "database");
			}

			public virtual RunningDatabase RunningTarget
			{
				get
				{
					return runningTarget;
				}
			}

			private RunningDatabase runningTarget = null;

			// Flag: Has Dispose already been called?
			bool disposed = false;

			// Public implementation of Dispose pattern callable by consumers.
			public override void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
				base.Dispose();
			}

			// Protected implementation of Dispose pattern.
			private void Dispose(bool disposing)
			{
				// The disposed flag means a second Dispose doesn't release another count.
				if (!disposed)
				{
					if (disposing)
					{
						if (!Closed)
						{
							RunningTarget.Close();
						}

						runningTarget = null;
					}
				}
				disposed = true;
			}
		}

		public class RunningDatabase
			: DatabaseOverrider
		{
			public RunningDatabase(
				IDatabase target
				)
				: base(target)
			{
			}

			/// <summary>
			/// A wrapper that is collected gives back one count through Close.
			/// </summary>
			~RunningDatabase()
			{
				Close();
			}

			private int refCount = 0;

			/// <summary>
			/// Set by the manager so count changes share its lock; without it the wrapper locks on
			/// itself.
			/// </summary>
			internal object managerSync;

			public virtual int RefCount
			{
				get
				{
					return refCount;
				}
			}

			public virtual void IncRefCount()
			{
				// Not locked here; the manager only calls it while holding sync.
				refCount++;
			}

			protected override void RaiseOnClosed(object sender, EventArgs e)
			{
				// Passes the wrapper as sender so database_OnClosed can match it against the
				// dictionary values by reference.
				base.RaiseOnClosed(this, e);
			}

			protected virtual void DecRefCount()
			{
				lock (managerSync ?? this)
				{
					refCount--;

					// Closes on the last release, e.g. count 2: the first Close leaves 1 and keeps
					// it open, the second reaches 0 and closes it; any exception from closing is
					// discarded.
					if (refCount < 1 && Target != null)
					{
						try
						{
							base.Close();
							Target = null;
						}
						catch { }
					}
				}
			}

			public override void Dispose()
			{
				Close();
			}

			public override void Close()
			{
				// Close and Dispose only decrement; the real close happens in DecRefCount.
				DecRefCount();
			}

			protected virtual void RtlClose()
			{
				// Closes the target directly, ignoring the count; the manager uses it when
				// reopening a file for writing.
				if (!Closed)
				{
					base.Close();
				}
			}

			public virtual void UpdateTarget(IDatabase newTarget)
			{
				ArgumentsHelper.CheckNullArg(newTarget, "newTarget");

				RtlUpdate(newTarget);
			}

			protected virtual void RtlUpdate(IDatabase newTarget)
			{
				Target = newTarget;
			}

			internal void InternalRtlClose()
			{
				RtlClose();
			}

			/// <summary>
			/// Unlike UpdateTarget, this skips the null check.
			/// </summary>
			internal void InternalRtlUpdate(IDatabase newTarget)
			{
				RtlUpdate(newTarget);
			}
		}
	}
}
