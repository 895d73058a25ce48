/*
 * Manages one Luna database file through an ICommonFS that holds a public root entry, an internal
 * root entry for dates, and a node that registers external segments by guid. It also keeps a
 * private temporary LunaFS in a cache directory, which backs the public streams. The constructor
 * must finish before anything else runs: it prepares the cache directory, the password set, the
 * entry table and the temporary store, then loads both roots. Entries come from LoadDataEntry,
 * which keeps one live entry per node through weak references, and streams come from
 * OpenPublicStream, which keeps them in RunningPublicStreams. Commit flushes those streams and
 * copies the storage to a file or stream, which is remembered for a later parameterless Commit.
 * Close unloads segments, closes the streams and shuts both file systems, and most members
 * serialize on this_lock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Runtime.CompilerServices;

using DaldeVia.Luna.Helpers;
using DaldeVia.Luna.FS;
using DaldeVia.Luna.Interfaces.Streams;
using DaldeVia.Luna.CommonFS;
using DaldeVia.Data.Segments;
using DaldeVia.Luna.BaseTypes;
using DaldeVia.Data.IO;
using DaldeVia.Data.Implementations.Luna.Streams;
using DaldeVia.Data;
using DaldeVia.Luna.Interfaces.DbObjects;
using DaldeVia.Luna.Commons;

namespace DaldeVia.Data.Implementations.Luna
{
    /// <summary>
    /// Classe LunaDatabase représentant un fichier Luna dans le système. C'est la classe principale d'une base Luna
    /// </summary>
    public class LunaDatabase : MarshalByRefObject, IDatabase
    {
        /// <summary>
        /// Created by the constructor with this database as its owner, and set to null by Close.
        /// </summary>
        private DatabaseValueTypeManager valueTypesManager;
        /// <summary>
        /// Root entries are loaded from the "DatabaseRoot" and "InternalRoot" children of FS.Root,
        /// and both children are created if missing. The internal root holds the CreationDate and
        /// LastSavedDate values.
        /// </summary>
        private LunaDataEntry root;
        private LunaDataEntry internalRoot;

        /// <summary>
        /// The shared monitor object taken by nearly every method here, and also by the finalize
        /// and close callbacks set in LoadDataEntry and OpenPublicStream. Outside code that locks
        /// it is serialized with database operations.
        /// </summary>
        public virtual object ThisLock { get { return this_lock; } }
        protected object this_lock = new object();

        public virtual ICommonFS FS { get { return fs; } }
        private ICommonFS fs = null;

        public virtual ICommonFS TempFS { get { return tempFS; } }
        private ICommonFS tempFS = null;

        /// <summary>
        /// The "ExternalSegments" child of FS.Root. Each of its children is named by a segment guid
        /// string, keeps the segment description as its own content, and keeps the original path in
        /// a "Meta" child.
        /// </summary>
        protected virtual ILunaNode ExternalSegmentsKey { get { return externalSegmentsKey; } }
        private ILunaNode externalSegmentsKey = null;

        /// <summary>
        /// Backing fields for the events. The event accessors use MethodImplOptions.Synchronized,
        /// so adding and removing handlers locks this instance, not this_lock.
        /// </summary>
        private EventHandler onBeforeCommit;
        private EventHandler onAfterCommit;
        private UnresolvedExternalSegmentLoad onUnresolvedExternalSegmentLoad;
        private UnresolvedExternalSegmentLoad onPreUnresolvedExternalSegmentLoad;
        private EventHandler onClosed;

        /// <summary>
        /// Set by Dispose on both the explicit and the finalizer path, and it makes Closed report
        /// true from then on.
        /// </summary>
        private bool disposed = false;


        /// <summary>
        /// Directory where the TemporaryStream behind TempFS is created, and also the one used by
        /// ReadSourceComplete. The constructor falls back to TemporaryStream.CacheDirectoryName
        /// when it is given null or an empty string.
        /// </summary>
        public virtual String CacheDirectory
        {
            get { return m_cacheDirectory; }
            protected set { m_cacheDirectory = value; }
        }
        private String m_cacheDirectory;

        /// <summary>
        /// Passwords are keyed by Luna element id. They are saved when a public stream is closed or
        /// finalized, and put back when OpenPublicStream creates a new stream for the same element.
        /// </summary>
        protected virtual DatabasePasswordsManager Passwords
        {
            get { return m_passwords; }
            private set { m_passwords = value; }
        }
        private DatabasePasswordsManager m_passwords;
        /// <summary>
        /// Internal access to the same password manager, for code in this assembly that cannot use
        /// the protected property.
        /// </summary>
        internal DatabasePasswordsManager InternalPasswords { get { return this.Passwords; } }

        
        
        /// <summary>
        /// Créer ou charge un objet LunaDatabase depuis fs.
        /// </summary>
        /// <param name="fs">Objet stockant l'ensemble des données constituant LunaDatabase</param>
        /// <param name="wasBuiltFromExternalSource">False si l'objet fs est jetable et ne doit pas être écrit lors d'un Close (et est utilisé en cache)</param>
        /// <param name="cacheDirectory">Spécifie le répertoire ou le temporaire pour les fichiers temporaires du cache de LunaDatabase.</param>
        public LunaDatabase(ICommonFS fs, bool wasBuiltFromExternalSource, String cacheDirectory)
        {
            // V¨¦rifier / assigner le r¨¦pertoire de cache
            if (String.IsNullOrEmpty(cacheDirectory))
                cacheDirectory = TemporaryStream.CacheDirectoryName;
            
            // The directory is created when absent, and the second Exists check turns a directory
            // that still does not exist into an ArgumentException.
            if (!Directory.Exists(cacheDirectory))
                Directory.CreateDirectory(cacheDirectory);

            if (!Directory.Exists(cacheDirectory))
                throw new ArgumentException(String.Format("Le dossier {0} ne peux pas être crée", cacheDirectory));

            this.CacheDirectory = cacheDirectory;

            
            // Cr¨¦er les ensembles des mots de passes utilis¨¦s
            this.Passwords = new DatabasePasswordsManager();


            // Initialiser les données liées au gestionnaire d'entrées
            this.RunningDataEntries = new Dictionary<ILunaNode, DaldeVia.Luna.BaseTypes.WeakReference<IDataEntry>>();


            // Initialiser les membres
            this.fs = fs;
            // storedInTemp becomes true for a throwaway cache fs, so ReadSourceComplete never
            // moves it. An fs built from an external source starts as false and is moved into a
            // temporary stream on the first commit.
            this.storedInTemp = !wasBuiltFromExternalSource;


            // V¨¦rifier si il y a quelque chose d'attach¨¦
            ArgumentsHelper.CheckNullArg(fs, "fs");

            
            // Cr¨¦er le stockage en tempo        
            this.DisableExternalHardLinks = this.DisableAssemblyHardLinks = true;

            // Both hard-link flags stay true while the roots are loaded and the creation date is
            // written, and they are set back to false once construction succeeds. TempFS is a
            // fresh LunaFS over a new temporary stream in the cache directory.
            this.tempFS = new LunaFS(TemporaryStream.Create(this.CacheDirectory));

            this.valueTypesManager = new DatabaseValueTypeManager(this);
            // RunningDataEntries is still empty at this point, so LoadDataEntry builds a new
            // LunaDataEntry, which makes the casts hold. The property flag is read from each
            // node's type attribute.
            this.root = (LunaDataEntry)LoadDataEntry(FS.Root.Child("DatabaseRoot", true));
            this.internalRoot = (LunaDataEntry)LoadDataEntry(FS.Root.Child("InternalRoot", true));

            // When the stored creation date equals DateTime.MinValue, the current local time is
            // written. An existing date is left untouched, so reopening a database keeps its first
            // creation date.
            if (this.CreationDate == DateTime.MinValue)
            {
                this.InternalRootKey["CreationDate"].setValue<DateTime>(DateTime.Now);
            }

            // The registration node is created if missing, so RegisteredSegments and
            // IsRegisteredSegment can read it right after construction.
            this.externalSegmentsKey = FS.Root.Child("ExternalSegments", true);


            this.DisableExternalHardLinks = this.DisableAssemblyHardLinks = false;
        }
        /// <summary>
        /// The finalizer passes false, so Close is not run from the finalizer thread and only the
        /// disposed flag is set.
        /// </summary>
        ~LunaDatabase()
        {
            Dispose(false);
        }
        public virtual void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Close runs only on the first explicit Dispose. The disposed flag is set on every call,
        /// inside the lock, so Closed returns true afterwards even if Close threw.
        /// </summary>
        private void Dispose(bool disposing)
        {
            lock (this_lock)
            {
                if (!this.disposed)
                {
                    if (disposing)
                    {
                        // Managed
                        Close();
                    }
                }
                this.disposed = true;
            }
        }


        /// <summary>
        /// Plain flags with no logic here. The constructor turns both on while it loads the roots
        /// and turns them off at the end.
        /// </summary>
        private bool disableExternalHardLinks = false;
        public virtual bool DisableExternalHardLinks
        {
            get { return this.disableExternalHardLinks; }
            set { this.disableExternalHardLinks = value; }
        }

        private bool disableAssemblyHardLinks = false;
        public virtual bool DisableAssemblyHardLinks
        {
            get { return this.disableAssemblyHardLinks; }
            set { this.disableAssemblyHardLinks = value; }
        }


        #region [ IDatabase Members ]
        /// <summary>
        /// Always returns null for this database type.
        /// </summary>
        [Obsolete("Non utilisé par LunaDatabase")] 
        public virtual IDataSource DataSource
        {
            get { return null; }
        }

        /// <summary>
        /// Read from the internal root on every access, with no caching. LastSavedDate works the
        /// same way and is stamped by CommitInternal.
        /// </summary>
        public DateTime CreationDate
        {
            get
            {
                return this.InternalRootKey["CreationDate"].getValue<DateTime>();
            }
        }
        public DateTime LastSavedDate
        {
            get
            {
                return this.InternalRootKey["LastSavedDate"].getValue<DateTime>();
            }
        }

        /// <summary>
        /// Casts the cache file size reported by FS to a 64-bit integer.
        /// </summary>
        public virtual Int64 Actual_Source_Size { get { return (Int64)FS.CacheFileSize; } }

        public virtual DataStringEncoding DataSource_StringEncoding
        {
            // Reports UTF8 only when FS.StandardTextEncoding equals the UTF8 encoding, and Unicode
            // for any other encoding. The setter ignores the value it is given.
            get { return ((FS.StandardTextEncoding == System.Text.Encoding.UTF8) ? DataStringEncoding.UTF8 : DataStringEncoding.Unicode); }

            set { }
        }

        /// <summary>
        /// Obsol¨¨te
        /// </summary>
        public virtual Boolean SupportReadSourceComplete { get { return true; } }

        /// <summary>
        /// T¨¦l¨¦charge tout le fichier. Les prochains acc¨¨s seront en local Obsol¨¨te
        /// </summary>
        public virtual void ReadSourceComplete()
        {
            // Runs only while the storage is not yet temporary. It creates a temporary stream in
            // the cache directory and moves the FS storage into it. For a LunaFS the move runs
            // inside HigherLevelCommitObject.ExecuteCommitMethod; any other ICommonFS calls
            // MoveStorageFile directly. Setting storedInTemp makes every later call do nothing,
            // and each commit path calls this method first.
            lock (this_lock)
            {
                if (!storedInTemp)
                {
                    TemporaryStream strm = TemporaryStream.Create(this.CacheDirectory);
                    if (FS as LunaFS != null)
                    {
                        // On move le contenu sur le temporaire
                        LunaFS l_fs = (FS as LunaFS);
                        l_fs.HigherLevelCommitObject.ExecuteCommitMethod(delegate() { l_fs.Storage.MoveStorageFile(new CLRStreamWrapper(strm)); });
                    }
                    else if (FS != null) FS.MoveStorageFile(new CLRStreamWrapper(strm));
                    else if (FS as LunaFS != null) (FS as LunaFS).MoveStorageFile(new CLRStreamWrapper(strm));
                    else if (FS as LunaFS != null) (FS as LunaFS).MoveStorageFile(new CLRStreamWrapper(strm));
                    else throw new NotSupportedException(FS.GetType().ToString());

                    this.storedInTemp = true;
                }
            }
        }
        #endregion

        #region [ Database Accessors ]
        /// <summary>
        /// DatabaseValueTypeManager associé à cette base pour sérialiser les champs de types inconnus.
        /// </summary>
        public virtual DatabaseValueTypeManager ValueTypesManager { get { return this.valueTypesManager; } }

        /// <summary>
        /// The internal root keeps database metadata, such as the dates, apart from the public root
        /// returned by RootKey.
        /// </summary>
        public virtual IDataEntry InternalRootKey { get { return this.internalRoot; } }
        public virtual IDataEntry RootKey { get { return this.root; } }
        /// <summary>
        /// The blob stream of the internal root's value field, reached again through
        /// InternalRootKey on each access.
        /// </summary>
        public virtual IStreamObject DatabaseBlob { get { return this.InternalRootKey.ValueField.BlobStream; } }

        /// <summary>
        /// Handlers are called under this_lock from CommitInternal, before the storage is moved and
        /// after it is copied.
        /// </summary>
        public event EventHandler OnBeforeCommit { [MethodImpl(MethodImplOptions.Synchronized)] add { onBeforeCommit += value; } [MethodImpl(MethodImplOptions.Synchronized)] remove { onBeforeCommit -= value; } }
        public event EventHandler OnAfterCommit { [MethodImpl(MethodImplOptions.Synchronized)] add { onAfterCommit += value; } [MethodImpl(MethodImplOptions.Synchronized)] remove { onAfterCommit -= value; } }
        protected virtual void RaiseOnBeforeCommit() { if (onBeforeCommit != null) onBeforeCommit(this, EventArgs.Empty); }
        protected virtual void RaiseOnAfterCommit() { if (onAfterCommit != null) onAfterCommit(this, EventArgs.Empty); }

        /// <summary>
        /// LastCommitFile is cleared before LastCommitStream is set, so this stream becomes the
        /// only target for a later parameterless Commit. The two setters also clear each other.
        /// </summary>
        public virtual void Commit(IStreamObject Output)
        {
            this.LastCommitFile = null;
            this.LastCommitStream = Output;
            this.CommitInternal(Output);
        }
        /// <summary>
        /// The steps run in order: raise the before-commit event, move the storage into temp, stamp
        /// LastSavedDate, flush the public streams into storage, copy the storage to Output, then
        /// raise the after-commit event. The date is stamped and the streams are flushed before the
        /// copy, so the copy includes both. If the copy throws, OnAfterCommit is not raised.
        /// </summary>
        protected virtual void CommitInternal(IDSBasicStream Output)
        {
            lock (this_lock)
            {
                RaiseOnBeforeCommit();
                ReadSourceComplete();

                this.InternalRootKey["LastSavedDate"].setValue<DateTime>(DateTime.Now);

                FlushPublicStreams();

                if (FS as LunaFS != null)
                {
                    LunaFS l_fs = (FS as LunaFS);
                    l_fs.HigherLevelCommitObject.ExecuteCommitMethod(delegate() { l_fs.Storage.StorageCopy(Output); });
                }
                else if (FS != null) FS.StorageCopy(Output);
                else if (FS as LunaFS != null) (FS as LunaFS).StorageCopy(Output);
                else if (FS as LunaFS != null) (FS as LunaFS).StorageCopy(Output);
                else throw new NotSupportedException(FS.GetType().ToString());
                RaiseOnAfterCommit();
            }
        }

        /// <summary>
        /// Commits the data of each live public stream. A stream that is null, closed or already
        /// finalized is gathered and removed after the loop, because removing from a Dictionary
        /// while enumerating it throws InvalidOperationException.
        /// </summary>
        public virtual void FlushPublicStreams()
        {
            lock (this_lock)
            {
                var toBeRemoved = new List<ILunaSequentialChild>();

                ILunaExtendedStream stream = null;
                foreach (var item in RunningPublicStreams)
                {
                    stream = item.Value;
                    if (stream != null && !stream.Closed && !stream.FinalizerCalled)
                    {
                        stream.CommitData();
                    }
                    else
                    {
                        toBeRemoved.Add(item.Key);
                    }
                }
                stream = null;

                for (Int32 itemKeyToBeRemovedIndex = 0; itemKeyToBeRemovedIndex < toBeRemoved.Count; itemKeyToBeRemovedIndex++)
                {
                    this.RunningPublicStreams.Remove(toBeRemoved[itemKeyToBeRemovedIndex]);
                }
            }
        }

        /// <summary>
        /// Checks FileName through ArgumentsHelper. An existing file causes an IOException unless
        /// canOverwrite is true, and FileMode.Create then truncates it. The file is recorded as
        /// LastCommitFile before writing, so it stays the target for Commit() even if the write
        /// fails.
        /// </summary>
        public virtual void Commit(String FileName, Boolean canOverwrite)
        {
            lock (this_lock)
            {
                ArgumentsHelper.CheckNullString(FileName, "FileName");
                if (!canOverwrite && File.Exists(FileName)) throw new IOException(String.Format("Le fichier {0} existe déjà", FileName));
                ReadSourceComplete();

                this.LastCommitStream = null;
                this.LastCommitFile = FileName;

                // The using block disposes the FileStream after the explicit Flush, once
                // CommitInternal has copied the storage into it.
                using (FileStream WritePointer = new FileStream(FileName, FileMode.Create))
                {
                    CommitInternal(new CLRStreamWrapper(WritePointer, false, true));
                    WritePointer.Flush();
                }
            }
        }
        #endregion
        #region [ Database standard methods ]
        [Obsolete("Non supporté")]
        public virtual void SetReadOnly()
        {
            // Always throws NotSupportedException.
            throw new NotSupportedException("The method or operation is not implemented.");
        }
        /// <summary>
        /// Set to true while Close runs, so the finalize callbacks in LoadDataEntry and
        /// OpenPublicStream return early instead of touching dictionaries that are being cleared.
        /// </summary>
        private bool closing = false;
        public virtual Boolean Closing { get { return this.closing; } }
        /// <summary>
        /// Segments are first copied to a list, because UnloadSegment removes them from
        /// ExternalSegments and the dictionary cannot change during enumeration. Each loaded
        /// segment that is not read-only is committed before it is unloaded. Live streams are then
        /// closed with DisableDirectClose cleared, the stream and entry tables are cleared and set
        /// to null, and FS and TempFS are closed. Closing is reset in finally. OnClosed is raised
        /// outside the lock, and only when this call did the closing.
        /// </summary>
        public virtual void Close()
        {
            if (!Closed)
            {
                lock (this_lock)
                {
                    this.closing = true;
                    try
                    {
                        var segs = new List<IDatabaseSegment>();
                        foreach (IDatabaseSegment s in this.ExternalSegments.Values) segs.Add(s);
                        foreach (IDatabaseSegment sg in segs)
                        {
                            this.UnloadSegment(sg);
                        }
                        segs.Clear();

                        ILunaExtendedStream stream = null;
                        foreach (var item in RunningPublicStreams)
                        {
                            stream = item.Value;
                            if (stream != null && !stream.Closed && !stream.FinalizerCalled)
                            {
                                stream.DisableDirectClose = false;
                                stream.Close();
                            }
                        }
                        stream = null;  // Just to free
                        this.RunningPublicStreams.Clear();
                        this.runningPublicStreams = null;

                        this.RunningDataEntries.Clear();
                        this.RunningDataEntries = null;

                        this.FS.Close();
                        this.fs = null;
                        this.valueTypesManager = null;

                        this.TempFS.Close();
                        this.tempFS = null;
                    }
                    finally { this.closing = false; }
                }
                if (this.onClosed != null) onClosed(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// True unless FS and TempFS are both non-null and open, and also true once disposed. For
        /// example, after Close both fields are null, so this returns true.
        /// </summary>
        public virtual Boolean Closed
        {
            get
            {
                lock (this_lock)
                {
                    return
                        !(((this.FS != null) && (!FS.Closed)) && ((this.TempFS != null) && (!TempFS.Closed)))
                        || this.disposed; // true if closed
                }
            }
        }
        #endregion
        #region [ Competance Database ]
        /// <summary>
        /// Factory passed to DatabaseSegment when LoadSegment opens a segment file from its path.
        /// </summary>
        private IDatabaseFactory defaultSegmentFactory = LunaDatabaseFactory.Factory;
        public virtual IDatabaseFactory DefaultSegmentFactory
        {
            get { return this.defaultSegmentFactory; }
            set { this.defaultSegmentFactory = value; }
        }
        /// <summary>
        /// Holds only the segments currently loaded in memory, keyed by guid. Registration is
        /// stored separately under ExternalSegmentsKey, so a guid can be registered without being
        /// loaded.
        /// </summary>
        private Dictionary<Guid, IDatabaseSegment> externalSegments = new Dictionary<Guid, IDatabaseSegment>();
        protected virtual Dictionary<Guid, IDatabaseSegment> ExternalSegments { get { return this.externalSegments; } }
        /// <summary>
        /// Builds the list from the child names of ExternalSegmentsKey, parsing each one as a Guid.
        /// A child name that is not a guid makes the Guid constructor throw FormatException.
        /// </summary>
        public virtual Guid[] RegisteredSegments
        {
            get
            {
                lock (this_lock)
                {

                    List<Guid> segs = new List<Guid>();
                    String item;
                    foreach (String s in this.ExternalSegmentsKey.ChildNames) segs.Add(new Guid(item = s));
                    return segs.ToArray();
                }
            }
        }
        /// <summary>
        /// Guid.Empty is always treated as not registered. Any other guid is looked up as a child
        /// node named by guid.ToString().
        /// </summary>
        public virtual Boolean IsRegisteredSegment(Guid guid)
        {
            lock (this_lock)
            {
                if (guid == Guid.Empty) return false;
                return this.ExternalSegmentsKey.ChildExists(guid.ToString());
            }
        }
        /// <summary>
        /// Throws for an unregistered guid. Otherwise it reads the description from the start of
        /// the segment's own node, and returns "" when the node is empty.
        /// </summary>
        public virtual String GetRegisteredDescription(Guid guid)
        {
            lock (this_lock)
            {
                if (!IsRegisteredSegment(guid))
                    throw new UnkownDatabaseSegmentException(guid.ToString());

                ILunaNode node = this.ExternalSegmentsKey.Child(guid.ToString(), true);
                node.Position = 0;
                if (node.Length < 1) return "";
                return node.DatabaseReadString();
            }
        }
        /// <summary>
        /// Same rules as GetRegisteredDescription, but it reads from the "Meta" child node, which
        /// is created if missing.
        /// </summary>
        public virtual String GetRegisteredOriginalPath(Guid guid)
        {
            lock (this_lock)
            {
                if (!IsRegisteredSegment(guid))
                    throw new UnkownDatabaseSegmentException(guid.ToString());

                ILunaNode node = this.ExternalSegmentsKey.Child(guid.ToString(), false);
                node.Child("Meta", true).Position = 0;
                if (node.Child("Meta", true).Length < 1) return "";
                return node.Child("Meta", true).DatabaseReadString();
            }
        }
        /// <summary>
        /// Rejects a guid that is already registered. It then caches the segment as loaded, creates
        /// its registration node, and rewrites the stored description and path of every registered
        /// segment through DumpExternalsSymbols.
        /// </summary>
        public virtual void AddSegment(IDatabaseSegment segment)
        {
            lock (this_lock)
            {
                ArgumentsHelper.CheckNullArg(segment, "segment");
                if (this.IsRegisteredSegment(segment.PartGuid)) throw new InvalidOperationException(String.Format("Un segment ayant pour guid {0} est déjà enregsitré", segment.PartGuid));
                this.ExternalSegments[segment.PartGuid] = segment;
                this.ExternalSegmentsKey.Child(segment.PartGuid.ToString(), true);
                this.DumpExternalsSymbols();
            }
        }
        /// <summary>
        /// For each registered guid, GetSegment with canLoad true and allowFail false loads the
        /// segment if needed, and throws CannotLoadSegmentException when it cannot. Both nodes are
        /// truncated to zero and then rewritten in Unicode, and each segment is committed. As a
        /// result, every registered segment must be loadable before a new one can be added.
        /// </summary>
        protected virtual void DumpExternalsSymbols()
        {
            lock (this_lock)
            {
                Guid[] segs = this.RegisteredSegments;
                for (int segIndex = 0; segIndex < segs.Length; segIndex++)
                {
                    ILunaNode node = this.ExternalSegmentsKey.Child(segs[segIndex].ToString(), false);
                    IDatabaseSegment seg = this.GetSegment(segs[segIndex], true, false);
                    node.SetLength(0);
                    node.Child("Meta", true).SetLength(0);
                    node.DatabaseWriteString(DataStringEncoding.Unicode, seg.Description);
                    node.Child("Meta", true).DatabaseWriteString(DataStringEncoding.Unicode, seg.OriginalPath);
                    seg.Commit();
                }
            }
        }
        /// <summary>
        /// Passes allowFail as true, so a segment that cannot be found returns null instead of
        /// throwing.
        /// </summary>
        public virtual IDatabaseSegment GetSegment(Guid guid, bool canLoad)
        {
            lock (this_lock)
            {
                return this.GetSegment(guid, canLoad, true);
            }
        }
        /// <summary>
        /// Lookup order: return a segment that is already loaded; if canLoad is true, load it using
        /// the registered path and description; otherwise return null or throw. Reading the
        /// registered path throws UnkownDatabaseSegmentException for an unregistered guid, even
        /// when allowFail is true.
        /// </summary>
        public virtual IDatabaseSegment GetSegment(Guid guid, bool canLoad, Boolean allowFail)
        {
            lock (this_lock)
            {
                if (this.ExternalSegments.ContainsKey(guid))
                    return this.ExternalSegments[guid];
                if (canLoad)
                {
                    return this.LoadSegment(this.GetRegisteredOriginalPath(guid), guid, this.GetRegisteredDescription(guid), allowFail);
                }
                if (allowFail) return null;
                throw new CannotLoadSegmentException(guid.ToString());
            }
        }
        /// <summary>
        /// An unregistered guid is ignored. For a registered one, the segment is dropped from the
        /// loaded cache without Commit or Unload, and its registration node, together with the
        /// "Meta" child, is deleted.
        /// </summary>
        public virtual void DeleteSegment(Guid guid)
        {
            lock (this_lock)
            {
                if (this.IsRegisteredSegment(guid))
                {
                    if (this.ExternalSegments.ContainsKey(guid))
                        this.ExternalSegments.Remove(guid);
                    this.ExternalSegmentsKey.Child(guid.ToString(), false).Delete();
                }
            }
        }
        public event UnresolvedExternalSegmentLoad OnUnresolvedExternalSegmentLoad { [MethodImpl(MethodImplOptions.Synchronized)] add { onUnresolvedExternalSegmentLoad += value; } [MethodImpl(MethodImplOptions.Synchronized)] remove { onUnresolvedExternalSegmentLoad -= value; } }
        public event UnresolvedExternalSegmentLoad OnPreUnresolvedExternalSegmentLoad { [MethodImpl(MethodImplOptions.Synchronized)] add { onPreUnresolvedExternalSegmentLoad += value; } [MethodImpl(MethodImplOptions.Synchronized)] remove { onPreUnresolvedExternalSegmentLoad -= value; } }
        /// <summary>
        /// When several handlers are attached, a multicast delegate returns the value of the last
        /// handler called. With no handler, the result is null.
        /// </summary>
        protected virtual IDatabaseSegment RaiseUnresolvedExternalSegmentLoad(String defaultFileName, Guid segmentGuid, String segmentDescription) { if (onUnresolvedExternalSegmentLoad != null) return onUnresolvedExternalSegmentLoad(defaultFileName, segmentGuid, segmentDescription); else return null; }
        protected virtual IDatabaseSegment RaisePreUnresolvedExternalSegmentLoad(String defaultFileName, Guid segmentGuid, String segmentDescription) { if (onPreUnresolvedExternalSegmentLoad != null) return onPreUnresolvedExternalSegmentLoad(defaultFileName, segmentGuid, segmentDescription); else return null; }

        /// <summary>
        /// Déclenché après la libération de cet objet
        /// </summary>
        public event EventHandler OnClosed { [MethodImpl(MethodImplOptions.Synchronized)] add { onClosed += value; } [MethodImpl(MethodImplOptions.Synchronized)] remove { onClosed -= value; } }

        /// <summary>
        /// Requires a registered guid and uses its stored description. The path argument is used as
        /// given, not the registered path.
        /// </summary>
        public virtual IDatabaseSegment LoadSegment(String path, Guid guid)
        {
            lock (this_lock)
            {
                if (!this.IsRegisteredSegment(guid))
                    throw new UnkownDatabaseSegmentException(guid.ToString());
                return LoadSegment(path, guid, GetRegisteredDescription(guid));
            }
        }
        public virtual IDatabaseSegment LoadSegment(String path, Guid guid, String description)
        {
            lock (this_lock)
            {
                return LoadSegment(path, guid, description, true);
            }
        }
        /// <summary>
        /// Resolution order: return a segment that is already loaded; throw for an unregistered
        /// guid; let the pre handler supply a segment; open an existing file at path as a
        /// DatabaseSegment, swallowing any exception; then fall back to the unresolved handler. If
        /// nothing succeeds, the method returns null when allowFail is true, and otherwise throws
        /// with the description, guid and path on separate lines.
        /// </summary>
        public virtual IDatabaseSegment LoadSegment(String path, Guid guid, String description, bool allowFail)
        {
            lock (this_lock)
            {

                if (this.ExternalSegments.ContainsKey(guid)) return ExternalSegments[guid];
                if (!this.IsRegisteredSegment(guid))
                    throw new UnkownDatabaseSegmentException(guid.ToString());

                IDatabaseSegment LoadedPart = null;
                LoadedPart = RaisePreUnresolvedExternalSegmentLoad(path, guid, description);
                if (LoadedPart != null) { }
                else
                {
                    Boolean _ok = false;
                    if (path != null && path != "" && File.Exists(path))
                    {
                        try
                        {
                            LoadedPart = new DatabaseSegment(path, true, this.DefaultSegmentFactory);
                            _ok = true;
                        }
                        catch { }
                    }
                    if (!_ok)
                    {
                        LoadedPart = RaiseUnresolvedExternalSegmentLoad(path, guid, description);
                        _ok = LoadedPart != null;
                    }

                    if (!_ok)
                    {
                        if (allowFail) return null;
                        throw new CannotLoadSegmentException(String.Format("{0}\n{1}\n{2}", description, guid, path));
                    }
                }

                // The loaded state is read before the guid check. A segment with a different guid
                // throws before it is cached, so it never enters ExternalSegments. A segment that
                // reports itself not loaded gets DelayUnload.
                Boolean createUnloacedDBSegment = !LoadedPart.Loaded;
                if (LoadedPart.PartGuid != guid)
                    throw new InvalidDataException(String.Format("LoadedPart.Guid ( {0} ) n'est pas égal au Guid attendu : {1}", LoadedPart.PartGuid, guid));
                if (createUnloacedDBSegment)
                    LoadedPart.DelayUnload();

                // Caching the segment under its guid makes later GetSegment and LoadSegment calls
                // return this same instance.
                this.ExternalSegments[guid] = LoadedPart;

                return LoadedPart;
            }
        }
        /// <summary>
        /// Commits by default before unloading.
        /// </summary>
        public virtual void UnloadSegment(IDatabaseSegment segment)
        {
            lock (this_lock)
            {
                UnloadSegment(segment, true);
            }
        }
        /// <summary>
        /// Commits only when commit is true, the segment is loaded, and it is not read-only. The
        /// segment is removed from the loaded cache even when it was not loaded, and its
        /// registration is kept.
        /// </summary>
        public virtual void UnloadSegment(IDatabaseSegment segment, Boolean commit)
        {
            lock (this_lock)
            {
                ArgumentsHelper.CheckNullArg(segment, "segment");
                Guid id = segment.PartGuid;
                if (segment.Loaded)
                {
                    if (commit && !segment.ReadOnly) segment.Commit();
                    segment.Unload();
                }
                if (this.ExternalSegments.ContainsKey(id)) this.ExternalSegments.Remove(id);
            }
        }
        #endregion
        #region [ Manipulation standard de fichier ]
        /// <summary>
        /// Mirrors FS.ReadOnly.
        /// </summary>
        public virtual Boolean ReadOnly
        {
            get
            {
                if (FS.ReadOnly) return true;
                return false;
            }
        }


        /// <summary>
        /// Définit le fichier d'enregistrement算du Commit。
        /// </summary>
        public virtual String LastCommitFile
        {
            get { return this.lastCommitFile; }
            // Setting a file clears the stream target, and the LastCommitStream setter clears the
            // file, so at most one destination is ever set.
            set { this.lastCommitStream = null; this.lastCommitFile = value; }
        }
        private String lastCommitFile = null;


        /// <summary>
        /// Définit le stream d'enregistrement l'objet du Commit。
        /// </summary>
        public virtual IStreamObject LastCommitStream
        {
            get { return this.lastCommitStream; }
            set { this.lastCommitFile = null; this.lastCommitStream = value; }
        }
        private IStreamObject lastCommitStream = null;


        /// <summary>
        /// Enregistrer les modifications dans LastCommitFile。
        /// </summary>
        public virtual void Commit()
        {
            // FS.FlushDisk runs first. A file target is rewritten with overwrite allowed. A stream
            // target is truncated and rewritten from position 0, so the stream holds only this
            // commit. With neither target set, the method throws InvalidOperationException.
            lock (this_lock)
            {
                this.FS.FlushDisk();
                if (this.LastCommitFile != null)
                    this.Commit(this.LastCommitFile, true);
                else if (this.LastCommitStream != null)
                {
                    this.ReadSourceComplete();
                    { this.LastCommitStream.Position = 0; this.LastCommitStream.SetLength(0); }
                    this.Commit(this.LastCommitStream);
                }
                else throw new InvalidOperationException("La destination pour le Commit n'est pas définie");
            }
        }
        #endregion

        #region The generic stuff for data entry, streams and child streams
        /// <summary>
        /// La liste des streams publics ouverts par LunaDatabase.OpenPublicStream().
        /// </summary>
        protected virtual Dictionary<ILunaSequentialChild, ILunaExtendedStream> RunningPublicStreams { get { return this.runningPublicStreams; } }
        /// <summary>
        /// Keyed by the source item, so each item has at most one live public stream. Close sets
        /// this table to null.
        /// </summary>
        private Dictionary<ILunaSequentialChild, ILunaExtendedStream> runningPublicStreams = new Dictionary<ILunaSequentialChild, ILunaExtendedStream>();

        /// <summary>
        /// La liste des entr¨¦es de donn¨¦es ouverts ou cr¨¦es par LunaDatabase.LoadDataEntry() depuis LunaNodeImpl.
        /// </summary>
        protected virtual Dictionary<ILunaNode, DaldeVia.Luna.BaseTypes.WeakReference<IDataEntry>> RunningDataEntries { get; private set; }


        /// <summary>
        /// Obtenir une IDataEntry depuis un n¨¦ud Luna.
        /// </summary>
        /// <param name="lunaNode">le n¨¦ud Luna</param>
        public virtual IDataEntry LoadDataEntry(ILunaNode lunaNode)
        {
            // The property flag is taken from bit 1 of the node's type attribute, as BitHelper
            // numbers bits, and then passed to the overload below.
            lock (this_lock)
            {
                if (lunaNode == null) throw new ArgumentNullException("lunaNode");
                Boolean isProperty = BitHelper.IsBitSet(lunaNode[Node_AttributeItem.type], 1);
                return LoadDataEntry(lunaNode, isProperty);
            }
        }
        /// <summary>
        /// Throws for a finalized or closed node. If the weak reference is alive, the node is open
        /// and the entry is not deleted, the cached instance is returned, so one node yields one
        /// shared entry. A stale record is removed before a new entry is built.
        /// </summary>
        public virtual IDataEntry LoadDataEntry(ILunaNode lunaNode, Boolean isProperty)
        {
            lock (this_lock)
            {
                if (lunaNode == null) throw new ArgumentNullException("lunaNode");
                if (lunaNode.Finalized || lunaNode.Closed) throw new InvalidOperationException("lunaNode.Finalized ou lunaNode.Closed vaut true");

                // If it is still alive and not already closed...
                DaldeVia.Luna.BaseTypes.WeakReference<IDataEntry> refItem;
                IDataEntry obj;
                if (RunningDataEntries.TryGetValue(lunaNode, out refItem))
                {
                    obj = refItem.Target;
                    if (refItem.IsAlive && obj != null)
                    {
                        if (!lunaNode.Closed && !obj.Deleted)
                            return obj;
                        else
                        {
                            if (!RunningDataEntries.Remove(lunaNode))
                                throw new InvalidOperationException("Cannot remove invalid refItem");
                        }
                    }
                    else
                    {
                        // Set it to standard item
                        if (!RunningDataEntries.Remove(lunaNode))
                            throw new InvalidOperationException("Cannot remove invalid refItem");
                    }
                }

                // Create a new LunaDataEntry as we wanted it
                LunaDataEntry item = new LunaDataEntry(this, lunaNode, isProperty);

                // When the node's stored property bit differs from isProperty, it is rewritten to
                // match on a writable node. On a node that cannot be written, the method throws,
                // and the new entry is never registered.
                byte type = lunaNode[Node_AttributeItem.type];
                if (BitHelper.IsBitSet(type, 1) != isProperty)
                {
                    if (!lunaNode.CanWrite)
                        throw new InvalidOperationException("L'attribut 'propriété' et le paramètre isProperty passé ne correspondent pas");

                    lunaNode[Node_AttributeItem.type] = BitHelper.SetBit(type, 1, isProperty);
                }

                // Set the item to our dictionary
                item.OnBeforeFinalize += delegate(object sender, EventArgs e)
                {
                    lock (this_lock)
                    {
                        if (Closed || Closing) return; // Do not care

                        if (this.RunningDataEntries != null)
                        {
                            // Find our entry
                            DaldeVia.Luna.BaseTypes.WeakReference<IDataEntry> refItem2 = null;
                            if (this.RunningDataEntries.TryGetValue(lunaNode, out refItem2))
                            {
                                IDataEntry obj2 = refItem2.Target;
                                if (obj2 == null || obj2 == sender)
                                {
                                    this.RunningDataEntries.Remove(lunaNode);
                                }
                                else
                                {
                                    // Do nothing it's just another reference..
                                }
                            }
                            else
                            {
                                // Do nothing
                            }
                        }
                    }
                };
                // A weak reference is stored so the table alone does not keep entries alive.
                // Replacing the record here overwrites any stale one for the node.
                RunningDataEntries[lunaNode] = DaldeVia.Luna.BaseTypes.WeakReference<IDataEntry>.Create(item);

                return item;
            }
        }

        /// <summary>
        /// Créer une ILunaExtendedStream pour une LunaItem spécifique. Cette classe peut delete et modifier le contenu d'une LunaItem et est enregitrée dans LunaDatabase.RunningPublicStreams
        /// </summary>
        public virtual ILunaExtendedStream OpenPublicStream(ILunaSequentialChild lunaItem, out LunaRefCountedStreamWrapper<ILunaExtendedStream> refCountedStream)
        {
            // A live stream for the same item is reused, and each caller gets its own new
            // reference-counted wrapper. Otherwise a new root node is created in TempFS, and its
            // first sequential child becomes the stream's temporary backing store.
            lock (this_lock)
            {
                if (lunaItem == null) throw new ArgumentNullException("lunaItem");

                ILunaExtendedStream item = null;
                if (RunningPublicStreams.TryGetValue(lunaItem, out item))
                {
                    // If it is still alive
                    if (item != null && !item.Closed && !item.FinalizerCalled)
                    {
                        refCountedStream = new Streams.LunaRefCountedStreamWrapper<ILunaExtendedStream>(item, false);
                        return item;
                    }
                }


                // Premi¨¨re cr¨¦ation
                ulong tempNodeId = TempFS.Nodes.Node_Create_Root();
                ILunaNode tempNodeRef = TempFS.LoadLunaNode(tempNodeId);
                ILunaSequentialChild ptrElement = tempNodeRef.SequentialChilds_Add();

                item = new LunaExtendedStream(this, lunaItem, ptrElement, true, true);

                LunaExtendedStream streamItem = item as LunaExtendedStream;
                // The element id is captured in a local, so the close callback can save the
                // password under the id read at open time.
                ulong lunaItemId = lunaItem.LunaElement;
                // When the stream is closed or finalized, the callback deletes its temp root node
                // if that node and TempFS are still open. If the table still maps the item to this
                // stream, it saves or clears the stream's password and removes the record.
                streamItem.OnBeforeFinalizeOrClose += delegate(Object sender, EventArgs e)
                {
                    lock (this_lock)
                    {
                        if (Closed || Closing) return; // Do not care
                        if (!tempNodeRef.Closed && !tempNodeRef.Deleted && !TempFS.Closed) // C'est possible que notre temporaire soit déjà fermé dans le cas où DaldeVia.Data.Database est fermé, mais qu'un stream vient d'être fermé ensuite.
                            tempNodeRef.Delete();
                        if (RunningPublicStreams != null)
                        {
                            ILunaExtendedStream item2;
                            if (this.RunningPublicStreams.TryGetValue(lunaItem, out item2))
                            {
                                if (item2 == sender)
                                {
                                    // Remove the password if there is
                                    if (String.IsNullOrEmpty(item2.Password)) this.Passwords.RemovePassword(lunaItemId);
                                    else this.Passwords.SetPassword(lunaItemId, item2.Password);

                                    this.RunningPublicStreams.Remove(lunaItem);
                                }
                                else
                                {
                                    // Do nothing it's just another reference..
                                }
                            }
                            else
                            {
                                // Do nothing
                            }
                        }
                    }
                };

                // Add it to the list
                RunningPublicStreams[lunaItem] = item;
                // A password saved by an earlier close of the same element is put back on the new
                // stream, after the stream has been registered.
                refCountedStream = new Streams.LunaRefCountedStreamWrapper<ILunaExtendedStream>(item, false);

                String ps;
                if (Passwords.TryGetPassword(lunaItem.LunaElement, out ps))
                {
                    item.Password = ps;
                }

                return item;
            }
        }


        /// <summary>
        /// Returns at once when the database is closed or the stream is null, closed or deleted.
        /// The password is saved unless it is empty or unloadForDelete is set. Data is committed
        /// unless the database is closing or the stream is being unloaded for delete. In a normal
        /// close, the stream is closed only when its RefCount is zero or less; an unload for delete
        /// always closes it.
        /// </summary>
        public virtual void ClosePublicStream(ILunaExtendedStream publicStream, Boolean unloadForDelete)
        {
            lock (this_lock)
            {
                if (Closed) return;
                if (publicStream == null || publicStream.Closed || publicStream.Deleted) return;

                if (publicStream as LunaExtendedStream != null)
                {
                    LunaExtendedStream stream = publicStream as LunaExtendedStream;
                    if (String.IsNullOrEmpty(stream.Password) || unloadForDelete)
                    {
                        Passwords.RemovePassword(stream.OriginalSource);
                    }
                    else
                    {
                        Passwords.SetPassword(stream.OriginalSource, stream.Password);
                    }
                }

                // Si ce stream ne pointe pas vers un syst¨¨me de sauvegarde, on doit quand meme ¨¦crire ses donn¨¦es 
                // dans son syst¨¨me de sauvegrade, m¨ºme que il n'est pas encore closed..
                if (!Closing && !unloadForDelete)
                {
                    publicStream.CommitData();
                }

                if (!unloadForDelete)
                {
                    if (publicStream.RefCount <= 0)
                    {
                        publicStream.DisableDirectClose = false;
                        publicStream.Close();
                    }
                    else
                    {
                        // We assume we are in a decreementing refcount, we don't close the stream
                    }
                }
                else
                {
                    publicStream.DisableDirectClose = false;
                    publicStream.Close();
                }
            }
        }
        #endregion

        #region The temporary stuff
        /// <summary>
        /// True si le stockage est d¨¦j¨¤ temporaire..
        /// </summary>
        private Boolean storedInTemp = false;
        #endregion
    }

}
