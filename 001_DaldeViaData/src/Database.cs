/*
 * Wraps an IDataSource as a database. The constructor opens a user root entry, an internal root
 * entry, a database blob, and a registry stream tree of external segments. Each registry child is
 * named by a segment Guid string and holds the segment description, with the original path in its
 * metadata. Segments are loaded on demand through a pre-resolve event, then the file path, then a
 * fallback event, and stay cached in a Guid dictionary until they are unloaded or deleted. Every
 * Commit overload raises the before event, rewrites each registered segment's registry entry and
 * commits that segment, commits the source, and raises the after event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DaldeVia.Luna;
using System.Runtime.CompilerServices;

namespace DaldeVia.Data
{
	public class Database : MarshalByRefObject, IDatabase, IComitable, IDisposable
	{
		#region Singleton stack
		
		/// <summary>
		/// Shared by all instances to guard the static creation-stack dictionary, which
		/// constructors and Close both modify.
		/// </summary>
		static object sync = new object();
		/// <summary>
		/// Maps each database to the stack trace taken when it was constructed; Close removes the
		/// entry, so any entries left belong to instances whose Close has not run.
		/// </summary>
		public static Dictionary<IDatabase, string> ApplicationDatabasesCreationStack 
		{ 
			get 
			{ 
				return applicationDatabasesCreationStack; 
			} 
		}
		static Dictionary<IDatabase, string> applicationDatabasesCreationStack = new Dictionary<IDatabase, string>();
		#endregion 

		#region Constructors
		public Database(IDataSource dataSource, bool readOnly)
		{
			valueTypesManager = new DatabaseValueTypeManager(this);
			lock (sync)
			{
				ApplicationDatabasesCreationStack[this] = Environment.StackTrace;
			}
			this.dataSource = dataSource;
			ArgumentsHelper.CheckNullArg(dataSource, "dataSource");
			this.readOnly = readOnly;
			// Both hard-link flags are true only while the user root entry is built; they are back
			// to false before the internal root entry, blob and segment registry are opened.
			DisableAssemblyHardLinks = 
				DisableExternalHardLinks = 
				true;
			rootKey = new Implementations.DataEntry(dataSource.RootKey["RootKey"], this, null);
			DisableAssemblyHardLinks = false;
			DisableExternalHardLinks = false;
			internalRootKey = new Implementations.DataEntry(dataSource.RootKey["InternalRootKey"], this, null);
			dbBLOB = dataSource.RootKey["DatabaseBlob"];
			externalSegments_key = dataSource.RootKey["Ext"];
		}
		#endregion
		
		#region Finalize
		/// <summary>
		/// The finalizer only marks the instance disposed; Close, and with it the unloading and
		/// committing of segments, runs only through Dispose() or a direct Close call.
		/// </summary>
		~Database()
		{
			Dispose(false);
		}
		#endregion	
		bool readOnly = false;
		/// <summary>
		/// The flag set here cannot be cleared by this class; ReadOnly is also true whenever the
		/// source itself reports read-only.
		/// </summary>
		public virtual void SetReadOnly()
		{
			readOnly = true;
		}

		public virtual IDataSource DataSource
		{
			get
			{
				return dataSource;
			}
		}

		#region IDatabase Members

		public virtual DateTime CreationDate
		{
			get { return dataSource.CreationDate; }
		}

		public virtual DateTime LastSavedDate
		{
			get { return dataSource.LastWriteDate; }
		}

		public virtual long Actual_Source_Size
		{
			get { return dataSource.Actual_source_size; }
		}

		public virtual DataStringEncoding DataSource_StringEncoding
		{
			get
			{
				return dataSource.StringEncoding;
			}
			set
			{
				ExceptionsHelper.CheckReadOnly(ReadOnly);
				dataSource.StringEncoding = value;
			}
		}

		public virtual bool SupportReadSourceComplete
		{
			get { return true; }
		}

		/// <summary>
		/// Closes the source's external source; SupportReadSourceComplete is always true for this
		/// class, so callers may always call this.
		/// </summary>
		public virtual void ReadSourceComplete()
		{
			dataSource.CloseExternalSource();
		}
		#endregion

		#region dump des syymboles externes
		/// <summary>
		/// GetSegment is called with canLoad true and allowFail false, so every registered segment
		/// that is not cached is loaded here. A registered segment that cannot be resolved throws
		/// CannotLoadSegmentException before the data source is committed. The registry stream is
		/// truncated and rewritten with the description in UTF-8, and its metadata with the
		/// original path in Unicode.
		/// </summary>
		protected virtual void DumpExternalsSymbols()
		{
			foreach (Guid g in RegisteredSegments)
			{
				IStreamTree s = externalSegments_key[g.ToString()];
				Segments.IDatabaseSegment ss = GetSegment(g, true, false);
				s.SetLength(0);
				s.Metadata.SetLength(0);
				StringIO_IStreamObject.DatabaseWriteString(s, DataStringEncoding.UTF8, ss.Description);
				StringIO_IStreamObject.DatabaseWriteString(s.Metadata, DataStringEncoding.Unicode, ss.OriginalPath);
				ss.Commit();
			}
		}
		#endregion
		/// <summary>
		/// Enregistre la base de données.
		/// </summary>
		/// <param name="Output">
		/// The place where the database source will be stored.
		/// </param>
		public virtual void Commit(IStreamObject Output)
		{
			// Registry entries and segments are written before the source, so the saved registry
			// matches the current segments; OnAfterCommit is raised only if the source commit
			// returns without throwing.
			RaiseOnBeforeCommit();
			DumpExternalsSymbols();
			dataSource.Commit(Output);
			RaiseOnAfterCommit();
		}

		/// <summary>
		/// Enregistre la base de données.
		/// </summary>
		/// <param name="FileName">
		/// Le fichier ou la base de donnée sera enregistrée.
		/// </param>
		/// <param name="canOverwrite">
		/// Indique si l'enregistrement de la database peut remplacer le fichier 
		/// <paramref name="FileName"/> existant
		/// </param>
		public virtual void Commit(string FileName, bool canOverwrite)
		{
			RaiseOnBeforeCommit();
			DumpExternalsSymbols();
			dataSource.Commit(FileName, canOverwrite);
			RaiseOnAfterCommit();
		}

		/// <summary>
		/// Raised at most once per instance, at the end of the first Close, and not raised if
		/// unloading a segment throws.
		/// </summary>
		public event EventHandler OnClosed;
		/// <summary>
		/// Ferme la base de donnée
		/// </summary>
		public virtual void Close()
		{
			// Closed becomes true as soon as dataSource is set to null, so a second call does
			// nothing, including a call after a first Close that threw while unloading segments.
			if (!Closed)
			{
				try
				{
					dataSource.Close();
					this.dataSource = null;
					// The segments are copied to a list first because UnloadSegment removes
					// entries from ExternalSegments, and removing from the dictionary while
					// enumerating it would throw.
					List<Segments.IDatabaseSegment> copy =
						new List<DaldeVia.Data.Segments.IDatabaseSegment>();
					foreach (Segments.IDatabaseSegment s in ExternalSegments.Values)
						copy.Add(s);
					foreach (Segments.IDatabaseSegment s in copy)
					{
						// Each loaded, writable segment is committed on unload; a failure ends
						// the Close with that error.
						UnloadSegment(s);
					}
					copy.Clear();
					lock (sync)
					{
						if (ApplicationDatabasesCreationStack.ContainsKey(this))
							ApplicationDatabasesCreationStack.Remove(this);
					}
				}
				finally
				{					
				}
				if (OnClosed != null)
					OnClosed(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// True once Close has cleared the source, or once Dispose(bool) has completed, including
		/// from the finalizer.
		/// </summary>
		public virtual bool Closed
		{
			get
			{
				return dataSource == null || disposed;				
			}
		}

		public virtual bool ReadOnly
		{
			get
			{
				return readOnly || DataSource.ReadOnly;
			}
		}

		public event EventHandler OnBeforeCommit;
		public event EventHandler OnAfterCommit;
		protected virtual void RaiseOnBeforeCommit()
		{
			if (OnBeforeCommit != null)
				OnBeforeCommit(this, EventArgs.Empty);
		}
		protected virtual void RaiseOnAfterCommit()
		{
			if (OnAfterCommit != null)
				OnAfterCommit(this, EventArgs.Empty);
		}
		/// <summary>
		/// Enregistre la base de données.
		/// </summary>
		public virtual void Commit()
		{
			RaiseOnBeforeCommit();
			DumpExternalsSymbols();
			dataSource.Commit();
			RaiseOnAfterCommit();
		}

		public virtual void Dispose() 
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#region De-activation du recouvrement IL
		/// <summary>
		/// Close runs only when disposing is true. If Close throws, disposed stays false; on the
		/// finalizer path disposed is set without the source being closed.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (!disposed) 
			{
				if (disposing) 
				{					
					Close();
				}
			}
			disposed = true;
		} 
		#endregion

		#region Data
		#region Private
		protected IDataSource dataSource = null;

		/// <summary>
		/// Database root node pour les variables utilisateur
		/// </summary>
		IDataEntry rootKey = null;
		/// <summary>
		/// Database root node pour les variables systèmes
		/// </summary>
		IDataEntry internalRootKey = null;

		/// <summary>
		/// Blob contenant les différentes informations
		/// relatives aux types valeur de la base de donnée
		/// </summary>
		DatabaseValueTypeManager valueTypesManager;
		
		/// <summary>
		/// Le blob contenant la description de la database
		/// </summary>
		IStreamTree dbBLOB = null;
		/// <summary>
		/// Les segments externes de la base de donnée
		/// liés à cette instance
		/// </summary>
		Dictionary<Guid, Segments.IDatabaseSegment> externalSegments = new Dictionary<Guid, DaldeVia.Data.Segments.IDatabaseSegment>();

		/// <summary>
		/// Holds segments loaded or added by this instance, keyed by PartGuid. Registration lives
		/// separately in externalSegments_key, so a registered Guid can be absent here until it is
		/// loaded.
		/// </summary>
		protected virtual Dictionary<Guid, Segments.IDatabaseSegment> ExternalSegments
		{ get { return externalSegments; } }

		IStreamTree externalSegments_key = null;

		bool disposed = false;

		#endregion

		#region Events gestionnaire d'événements
		public event UnresolvedExternalSegmentLoad OnUnresolvedExternalSegmentLoad;
		public event UnresolvedExternalSegmentLoad OnPreUnresolvedExternalSegmentLoad;
		/// <summary>
		/// Returns the handler's segment, or null when no handler is attached; with several
		/// subscribers, the delegate call yields the last handler's result.
		/// </summary>
		protected virtual Segments.IDatabaseSegment RaiseUnresolvedExternalSegmentLoad(string defaultFileName, Guid segmentGuid, string segmentDescription)
		{
			if (OnUnresolvedExternalSegmentLoad != null)
				return OnUnresolvedExternalSegmentLoad(defaultFileName, segmentGuid, segmentDescription);
			else
				return null;
		}
		protected virtual Segments.IDatabaseSegment RaisePreUnresolvedExternalSegmentLoad(string defaultFileName, Guid segmentGuid, string segmentDescription)
		{
			if (OnPreUnresolvedExternalSegmentLoad != null)
				return OnPreUnresolvedExternalSegmentLoad(defaultFileName, segmentGuid, segmentDescription);
			else
				return null;
		}
		#endregion

		#region Protected
		/// <summary>
		/// Passed to each DatabaseSegment that LoadSegment opens from a file path.
		/// </summary>
		IDatabaseFactory defaultSegmentFactory = StdDatabaseFactory.Factory;
		public virtual IDatabaseFactory DefaultSegmentFactory
		{
			get
			{
				return this.defaultSegmentFactory;
			}
			set
			{
				this.defaultSegmentFactory = value;
			}
		}
		#endregion
		#endregion

		#region IDatabase Members


		public virtual IDataEntry RootKey
		{
			get
			{
				return rootKey;
			}
		}

		public virtual IDataEntry InternalRootKey
		{
			get
			{
				return internalRootKey;
			}
		}

		public virtual DatabaseValueTypeManager ValueTypesManager
		{
			get
			{
				return valueTypesManager;
			}
		}

		public virtual IStreamObject DatabaseBlob
		{
			get
			{
				return dbBLOB;
			}
		}



		#endregion

		#region Segments

		#region Load
		/// <summary>
		/// The stored description is passed on, and the chain ends in the four-argument overload
		/// with p true, so a registered segment that cannot be resolved gives null.
		/// </summary>
		public virtual Segments.IDatabaseSegment LoadSegment(string path, Guid guid)
		{
			if (!IsRegisteredSegment(guid))
				throw new UnkownDatabaseSegmentException(guid.ToString());
			return LoadSegment(path, guid, GetRegisteredDescription(guid));
		}

		public virtual Segments.IDatabaseSegment LoadSegment(string path,
            Guid guid,
            string description)
		{
			return LoadSegment(path, guid, description, true);
		}
		/// <summary>
		/// The cached instance wins first, then the pre-resolve event. After that, a
		/// DatabaseSegment is opened from path when it names an existing file, and any exception
		/// from that open is swallowed. The unresolved event is tried last. If nothing resolves, p
		/// true returns null and p false throws with the description, Guid and path on separate
		/// lines.
		/// </summary>
		public virtual Segments.IDatabaseSegment LoadSegment(string path,
  Guid guid,
  string description, bool p)
		{
			if (ExternalSegments.ContainsKey(guid))
				return ExternalSegments[guid];

			if (!IsRegisteredSegment(guid))
				throw new UnkownDatabaseSegmentException(guid.ToString());
			Segments.IDatabaseSegment lp = null;

			lp = RaisePreUnresolvedExternalSegmentLoad(path, guid, description);
			if (lp == null)
			{
				bool ok = false;
				if (path != null &&
					path != "" &&
					System.IO.File.Exists(path))
				{
					try
					{
						lp = new Segments.DatabaseSegment(path, true, DefaultSegmentFactory);
						ok = true;
					}
					catch
					{
					}
				}

				if (!ok)
				{
					lp = RaiseUnresolvedExternalSegmentLoad(path, guid, description);
					ok = lp != null;
				}

				if (!ok)
				{
					if (p) return null;
					throw new CannotLoadSegmentException(string.Format("{0}\n{1}\n{2}",
						description, guid, path));
				}
			}

			// Loaded is read before the Guid check. A segment with the wrong PartGuid throws
			// InvalidDataException and is not cached. One that arrived unloaded gets DelayUnload
			// before it is cached.
			bool bla = !lp.Loaded;
			if (lp.PartGuid != guid)
				throw new InvalidDataException(string.Format("LoadedPart.Guid ( {0} ) n'est pas égal au Guid attendu : {1}", lp.PartGuid, guid));
			if (bla)
				lp.DelayUnload();			
			ExternalSegments[guid] = lp;			
			return lp;
		}

		/// <summary>
		/// After caching the segment and creating its empty registry child, DumpExternalsSymbols
		/// rewrites every registered entry and commits each segment, the new one included.
		/// </summary>
		public virtual void AddSegment(Segments.IDatabaseSegment segment)
		{
			ArgumentsHelper.CheckNullArg(segment, "segment");
			if (IsRegisteredSegment(segment.PartGuid))
				throw new InvalidOperationException(
					string.Format("Un segment ayant pour guid {0} est déjà enregsitré",
					segment.PartGuid));
			ExternalSegments[segment.PartGuid] = segment;
			externalSegments_key.Child(segment.PartGuid.ToString());
			DumpExternalsSymbols();
		}

		/// <summary>
		/// Each registry child key is parsed back into a Guid, in the order ChildKeys yields them.
		/// </summary>
		public virtual Guid[] RegisteredSegments
		{
			get
			{
				List<Guid> ret = new List<Guid>();
				foreach (string g in externalSegments_key.ChildKeys)
					ret.Add(new Guid(g));
				return ret.ToArray();
			}
		}

		/// <summary>
		/// Guid.Empty is never treated as registered; other Guids are looked up in the same default
		/// string form that AddSegment uses to name children.
		/// </summary>
		public virtual bool IsRegisteredSegment(Guid guid)
		{
			if (guid == Guid.Empty)
				return false;
			return externalSegments_key.ChildExists(guid.ToString());
		}

		/// <summary>
		/// Locks the instance so that the position reset and read are not interleaved with another
		/// call to this method or GetRegisteredOriginalPath on the same database; an empty stream
		/// gives an empty string.
		/// </summary>
		public virtual string GetRegisteredDescription(Guid guid)
		{
			IStreamTree apg;
			lock (this)
			{
				if (!IsRegisteredSegment(guid))
					throw new UnkownDatabaseSegmentException(guid.ToString());
				apg = externalSegments_key[guid.ToString()];
				apg.Position = 0;
				if (apg.Length < 1)
					return "";
				return StringIO_IStreamObject.DatabaseReadString(apg);
			}
		}

		/// <summary>
		/// Same scheme as GetRegisteredDescription, but it reads the metadata stream of the
		/// registry child, where DumpExternalsSymbols stores the original path.
		/// </summary>
		public virtual string GetRegisteredOriginalPath(Guid guid)
		{
			IStreamTree apg;
			lock (this)
			{
				if (!IsRegisteredSegment(guid))
					throw new UnkownDatabaseSegmentException(guid.ToString());
				apg = externalSegments_key[guid.ToString()];
				apg.Metadata.Position = 0;
				if (apg.Metadata.Length < 1)
					return "";
				return StringIO_IStreamObject.DatabaseReadString(apg.Metadata);
			}
		}

		#endregion

		/// <summary>
		/// Passes allowFail true.
		/// </summary>
		public virtual Segments.IDatabaseSegment GetSegment(Guid guid, bool canLoad)
		{
			return GetSegment(guid, canLoad,true);
		}
		/// <summary>
		/// allowFail decides whether a segment that is not loaded, or cannot be loaded when
		/// canLoad is true, gives null or CannotLoadSegmentException.
		/// </summary>
		public virtual Segments.IDatabaseSegment GetSegment(Guid guid, bool canLoad, bool allowFail)
		{
			if (ExternalSegments.ContainsKey(guid))
				return ExternalSegments[guid];
			else if (canLoad)
			{				
				// Path and description come from the registry, so an unregistered Guid throws
				// UnkownDatabaseSegmentException here whatever allowFail is.
				return LoadSegment(GetRegisteredOriginalPath(guid),
					guid, GetRegisteredDescription(guid),allowFail);
			}
			else 
			if(allowFail)
				return null;
			else
			throw new CannotLoadSegmentException(guid.ToString());
		}

		/// <summary>
		/// Supprime un segment.
		/// </summary>
		/// <param name="guid"></param>
		public virtual void DeleteSegment(Guid guid)
		{
			// Unregistered Guids are ignored; a cached segment is dropped from the cache without
			// Commit or Unload, then its registry child is deleted.
			if (IsRegisteredSegment(guid))
			{
				if (ExternalSegments.ContainsKey(guid))
					ExternalSegments.Remove(guid);
				((IDatabaseDeletable)externalSegments_key[guid.ToString()]).Delete();
			}
		}

		/// <summary>
		/// Décharge un segment.
		/// </summary>
		/// <param name="segment"></param>
		public virtual void UnloadSegment(Segments.IDatabaseSegment segment)
		{
			// Commits by default, unless the segment is read-only.
			UnloadSegment(segment, true);
		}
		public virtual void UnloadSegment(Segments.IDatabaseSegment segment, bool commit)
		{
			ArgumentsHelper.CheckNullArg(segment, "segment");
			// If Commit or Unload throws, the error reaches the caller, so a Close whose segment
			// changes are lost does not pass for a success; the segment stays in ExternalSegments.
			try
			{
				// The cache entry is removed whether or not the segment was loaded; the commit
				// always comes before Unload.
				Guid guid = segment.PartGuid;
				if (segment.Loaded)
				{
					if (commit && ! segment.ReadOnly)
						segment.Commit();
					segment.Unload();
				}
				if (ExternalSegments.ContainsKey(guid))
					ExternalSegments.Remove(guid);
			}
			catch
			{
				throw;
			}
		}
		#endregion

		#region Gestion des HardLinks
		/// <summary>
		/// The constructor sets both properties true only while creating the user root entry and
		/// resets them afterwards.
		/// </summary>
		public virtual bool DisableExternalHardLinks
		{ get; set; }
		public virtual bool DisableAssemblyHardLinks
		{ get; set; }
		#endregion
	}
}
