/*
 * Builds LunaDatabase instances over file systems made by CommonFSFactory, passing the Moon and
 * Rorqual factory GUIDs in most methods. When that call throws InvalidSignatureException or
 * NotSupportedVersionException, a trace line is written and a LunaFS is opened over the same file
 * or stream instead. Depending on method and open mode, the file system sits either directly on
 * the caller's file or stream, or on a TemporaryStream copy in CacheDirectory; the second
 * LunaDatabase argument is true only in the direct case. A shared instance is exposed through
 * Factory, and CreateCachedFactory returns a separate instance with its own cache folder.
 */
using System;

using DaldeVia.Data.IO;
using DaldeVia.Luna;
using DaldeVia.Luna.Commons;
using DaldeVia.Luna.CommonFS;
using DaldeVia.Luna.BaseTypes;
using DaldeVia.Luna.FS;
using DaldeVia.Luna.CommonFS.Factories;
using System.IO;

namespace DaldeVia.Data.Implementations.Luna
{
    /// <summary>
    /// Cette classe permet de générer des instances de bases de données au format Luna
    /// </summary>
    public class LunaDatabaseFactory : MarshalByRefObject, IDatabaseFactory
    {

        #region Static members
        /// <summary>
        /// Shared instance using the default cache folder; the constructor is private, so other
        /// instances come only from CreateCachedFactory.
        /// </summary>
        private static LunaDatabaseFactory defaultFact = new LunaDatabaseFactory();
        public static LunaDatabaseFactory Factory { get { return defaultFact; } }

        #endregion

        private LunaDatabaseFactory()
        {
            // Temporary copies go to the folder named by TemporaryStream.CacheDirectoryName unless
            // CreateCachedFactory replaces it.
            CacheDirectory = DaldeVia.Data.IO.TemporaryStream.CacheDirectoryName;
        }

        private string FCacheDirectory = null;
        /// <summary>
        /// Folder that receives the temporary copies; it is also handed to every LunaDatabase built
        /// here.
        /// </summary>
        public virtual string CacheDirectory {
            get { return FCacheDirectory; }
            protected set { FCacheDirectory = value; }
        }

        public static LunaDatabaseFactory CreateCachedFactory(string cacheDirectory)
        {
            // A null or empty path throws; a missing folder is created, and IOException is thrown
            // if it still does not exist afterwards. The object initializer then replaces the
            // default folder set by the private constructor.
            if (string.IsNullOrEmpty(cacheDirectory)) throw new ArgumentNullException("cacheDirectory");
            if (!Directory.Exists(cacheDirectory)) Directory.CreateDirectory(cacheDirectory);
            if (!Directory.Exists(cacheDirectory)) throw new IOException(string.Format("Impossible de créer le dossier {0}", cacheDirectory));
            return new LunaDatabaseFactory() { CacheDirectory = cacheDirectory };
        }

        protected virtual TemporaryStream TemporaryStreamWrap(System.IO.Stream publicStream)
        {
            // Copies publicStream into a new temporary file in CacheDirectory and rewinds the copy
            // to 0 so the file system reads it from its start; the load methods rewind Source or
            // open a fresh FileStream before calling, so the whole source is copied.
            TemporaryStream stream = TemporaryStream.Create(CacheDirectory);
            MTBufferUtils.CopyStreamsUnsized(publicStream, stream);

            stream.Position = 0;
            return stream;
        }

        protected virtual TemporaryStream TemporaryStreamWrap(DaldeVia.Luna.Interfaces.Streams.IDSBasicStream publicStream)
        {
            TemporaryStream stream = TemporaryStream.Create(CacheDirectory);
            MTBufferUtils.CopyStreamsUnsized(publicStream, stream);

            stream.Position = 0;
            return stream;
        }

        #region IDatabaseFactory Membres

        public virtual IDatabase Create()
        {
            // Gives an empty database backed by a new temporary stream rather than a file, so it
            // passes false to LunaDatabase like the other copy-backed cases.
            TemporaryStream tstr = TemporaryStream.Create(CacheDirectory);
          
            ICommonFS tcom = CommonFSFactory.Current.GenerateFS(Guid.Empty, FactoryRorqualFS.FSFactoryGuid, tstr, false, true);
            return new LunaDatabase(tcom, false, CacheDirectory);
        }

        [Obsolete("Non supporté", true)]
        public virtual IDatabase Create(bool DBReadOnly)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public virtual IDatabase Create(string FileName)
        {
            // Opens or creates the file without forcing a new one.
            return Create(FileName, false);
        }

        public virtual IDatabase Create(string FileName, bool ForceCreateNew)
        {
            ICommonFS res = null;
            try
            {
                // The file system sits directly on FileName; the trailing flag forwards
                // ForceCreateNew.
                res = CommonFSFactory.Current.GenerateFS(FactoryMoonFS.FSFactoryGuid, 
                    FactoryRorqualFS.FSFactoryGuid, FileName, true, false, ForceCreateNew);
            }
            catch (InvalidSignatureException e)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("InvalidSignatureException dans {0} - FallBack vers Luna", FileName));
                // Both catches reopen the same file with LunaFS using the same flags.
                res = new LunaFS(FileName, true, false, ForceCreateNew);
            }
            catch (NotSupportedVersionException e)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("NotSupportedVersionException dans {0} - FallBack vers Luna", FileName));
                res = new LunaFS(FileName, true, false, ForceCreateNew);
            }
            // LastCommitFile records the path on the new database.
            return new LunaDatabase(res, true, CacheDirectory) { LastCommitFile = FileName };
        }

        public virtual IDatabase Create(IStreamObject Target)
        {
            // The stream is closed with the database by default.
            return Create(Target, true);
        }

        public virtual IDatabase Create(IStreamObject Target, bool CloseOnFinish)
        {
            ICommonFS res = null;

            try
            {
                res = CommonFSFactory.Current.GenerateFS(FactoryMoonFS.FSFactoryGuid,
                        FactoryRorqualFS.FSFactoryGuid,
                        Target,
                        false, CloseOnFinish);
            }
            catch (InvalidSignatureException e)
            {
                System.Diagnostics.Trace.WriteLine("InvalidSignatureException dans un flux - FallBack vers Luna");
                res = new LunaFS(Target,
                    false, CloseOnFinish);
            }
            catch (NotSupportedVersionException e)
            {
                System.Diagnostics.Trace.WriteLine("NotSupportedVersionException dans un flux - FallBack vers Luna");
                res = new LunaFS(Target,
                    false, CloseOnFinish);
            }
            // Applied after the try, so the value holds whichever path built res.
            res.CloseStreamOnClose = CloseOnFinish;
            return new LunaDatabase(res, true, CacheDirectory);
        }

        [Obsolete("DBReadOnly est ignoré")]
        public virtual IDatabase CreateFrom(IDatabase source, bool DBReadOnly)
        {
            // DBReadOnly is ignored: the result is a new database backed by a temporary stream,
            // filled by merging source into it.
            IDatabase retour = Create();
            DatabaseUtils.Merge(source, retour, true, true, true, true, true, false);
            return retour;
        }

        public virtual IDatabase LoadStream(IStreamObject Source, DatabaseOpenFileMode openMode, bool closeSourceOnFinish,
            bool DBReadOnly)
        {

            // ReadComplete and ReadWriteLock work on a temporary copy of Source; ReadOnly with
            // DBReadOnly reads Source directly and closes it when the file system closes if
            // closeSourceOnFinish is set.
            switch (openMode)
            {
                case DatabaseOpenFileMode.ReadComplete:
                    // Rewinding makes the copy start at the beginning of Source whatever position
                    // the caller left.
                    Source.Position = 0;
                    TemporaryStream stream = TemporaryStreamWrap(Source);
                    ICommonFS res = null;
                    
                    try
                    {
                        // CanClose is false only while GenerateFS runs and is restored in finally
                        // even if it throws, before either catch hands the same temporary stream
                        // to LunaFS.
                        stream.CanClose = false;
                        try
                        {
                            // DBReadOnly applies to the copy; Source is not tied to the database
                            // here and closeSourceOnFinish is unused in this case.
                            res = CommonFSFactory.Current.GenerateFS(FactoryMoonFS.FSFactoryGuid, FactoryRorqualFS.FSFactoryGuid, stream, DBReadOnly);
                        }
                        finally
                        {
                            stream.CanClose = true;
                        }
                    }
                    catch (InvalidSignatureException e)
                    {
                        System.Diagnostics.Trace.WriteLine("InvalidSignatureException dans LoadStream - FallBack vers Luna");
                        res = new LunaFS(stream, DBReadOnly);
                    }
                    catch (NotSupportedVersionException e)
                    {
                        System.Diagnostics.Trace.WriteLine("NotSupportedVersionException dans LoadStream - FallBack vers Luna");
                        res = new LunaFS(stream, DBReadOnly);
                    }
                    return new LunaDatabase(res, false, CacheDirectory);
                case DatabaseOpenFileMode.ReadOnly:
                    // A writable ReadOnly request is served from a temporary copy like
                    // ReadComplete; res is the variable declared in that case, because all cases
                    // share one switch scope.
                    if (!DBReadOnly) goto case DatabaseOpenFileMode.ReadComplete;
                    res = null;
                    try
                    {
                        res = CommonFSFactory.Current.GenerateFS(FactoryMoonFS.FSFactoryGuid,
                            FactoryRorqualFS.FSFactoryGuid,
                            Source, true, false);
                    }
                    catch (InvalidSignatureException e)
                    {
                        System.Diagnostics.Trace.WriteLine("InvalidSignatureException dans LoadStream - FallBack vers Luna");
                        res = new LunaFS(Source, true);
                    }
                    catch (NotSupportedVersionException e)
                    {
                        System.Diagnostics.Trace.WriteLine("NotSupportedVersionException dans LoadStream - FallBack vers Luna");
                        res = new LunaFS(Source, true);
                    }
                    // Only this path ties Source to the file system's lifetime, through
                    // closeSourceOnFinish.
                    res.CloseStreamOnClose = closeSourceOnFinish;
                    return new LunaDatabase(res, true, CacheDirectory);
                case DatabaseOpenFileMode.ReadWriteLock:
                    res = null;
                    // Unlike ReadComplete, the copy is always opened with false whatever
                    // DBReadOnly is, and Source is kept on the database as LastCommitStream.
                    Source.Position = 0;
                    TemporaryStream stream2 = TemporaryStreamWrap(Source);
                    try
                    {
                        stream2.CanClose = false;
                        try
                        {
                            res = CommonFSFactory.Current.GenerateFS(FactoryMoonFS.FSFactoryGuid,
                                FactoryRorqualFS.FSFactoryGuid, stream2, false);
                        }
                        finally
                        {
                            stream2.CanClose = true;
                        }
                    }
                    catch (InvalidSignatureException e)
                    {
                        System.Diagnostics.Trace.WriteLine("InvalidSignatureException dans LoadStream - FallBack vers Luna");
                        res = new LunaFS(stream2, false);
                    }
                    catch (NotSupportedVersionException e)
                    {
                        System.Diagnostics.Trace.WriteLine("NotSupportedVersionException dans LoadStream - FallBack vers Luna");
                        res = new LunaFS(stream2, false);
                    }
                    return new LunaDatabase(res, false, CacheDirectory) { LastCommitStream = Source };
            }
            // Reached only for a mode outside the three cases; the aliases OpenOnly,
            // DatabaseOpenExisting and Write equal those values and take their cases.
            throw new NotSupportedException(openMode.ToString());
        }

        public virtual IDatabase LoadStream(IStreamObject Source, DatabaseOpenFileMode openMode, bool closeSourceOnFinish)
        {
            // DBReadOnly follows the mode: true only for ReadOnly, so that mode reads Source
            // directly while the other two copy it.
            return LoadStream(Source, openMode, closeSourceOnFinish, openMode == DatabaseOpenFileMode.ReadOnly);
        }

        public virtual IDatabase LoadFile(string FileName, DatabaseOpenFileMode openMode)
        {
            // With DBReadOnly false, ReadOnly jumps to ReadComplete, so this overload always loads
            // a temporary copy of the file.
            return LoadFile(FileName, openMode, false);
        }

        public virtual IDatabase LoadFile(string FileName, DatabaseOpenFileMode openMode,
            bool DBReadOnly)
        {
            LunaDatabase res = null;

            switch (openMode)
            {
                case DatabaseOpenFileMode.ReadComplete:
                    TemporaryStream stream = null;
                    // The file is opened only for reading and disposed by using once copied, so
                    // the database works on the copy alone.
                    using (FileStream tfs = new FileStream(FileName, FileMode.Open, FileAccess.Read))
                    {
                        stream = TemporaryStreamWrap(tfs);
                    }

                    ICommonFS lfs = null;
                    try
                    {
                        stream.CanClose = false;
                        try
                        {
                            // No read-only flag is passed on the copy paths of this method;
                            // DBReadOnly only decides whether ReadOnly opens the file directly.
                            lfs = CommonFSFactory.Current.GenerateFS(FactoryMoonFS.FSFactoryGuid,
                                FactoryRorqualFS.FSFactoryGuid,
                                stream);
                        }
                        finally
                        {
                            stream.CanClose = true;
                        }
                    }
                    catch (InvalidSignatureException e)
                    {
                        System.Diagnostics.Trace.WriteLine(string.Format("InvalidSignatureException dans LoadFile {0} - FallBack vers Luna", FileName));
                        lfs = new LunaFS(stream);
                    }
                    catch (NotSupportedVersionException e)
                    {
                        System.Diagnostics.Trace.WriteLine(string.Format("NotSupportedVersionException dans LoadFile {0} - FallBack vers Luna", FileName));
                        lfs = new LunaFS(stream);
                    }
                    res = new LunaDatabase(lfs, false, CacheDirectory);
                    break;
                case DatabaseOpenFileMode.ReadOnly:
                    // Only ReadOnly with DBReadOnly set keeps the file itself as the backing
                    // store.
                    if (!DBReadOnly) goto case DatabaseOpenFileMode.ReadComplete;
                    lfs = null;
                    try
                    {
                        // Opens FileName directly; both catches repeat the same three flags with
                        // LunaFS.
                        lfs = CommonFSFactory.Current.GenerateFS(FactoryMoonFS.FSFactoryGuid,
                                FactoryRorqualFS.FSFactoryGuid,
                                FileName, false, true, false);
                    }
                    catch (InvalidSignatureException e)
                    {
                        System.Diagnostics.Trace.WriteLine(string.Format("InvalidSignatureException dans LoadFile {0} - FallBack vers Luna", FileName));
                        lfs = new LunaFS(FileName, false, true, false);
                    }
                    catch (NotSupportedVersionException e)
                    {
                        System.Diagnostics.Trace.WriteLine(string.Format("NotSupportedVersionException dans LoadFile {0} - FallBack vers Luna", FileName));
                        lfs = new LunaFS(FileName, false, true, false);
                    }
                    res = new LunaDatabase(lfs, true, CacheDirectory);
                    break;
                case DatabaseOpenFileMode.ReadWriteLock:
                    TemporaryStream stream2 = null;
                    // Same steps as ReadComplete in this method: read-only file copy, GenerateFS
                    // guarded by CanClose, LunaFS as the alternative.
                    using (FileStream tfs = new FileStream(FileName, FileMode.Open, FileAccess.Read))
                    {
                        stream2 = TemporaryStreamWrap(tfs);
                    }

                    lfs = null;

                    try
                    {
                        stream2.CanClose = false;
                        try
                        {
                            lfs = CommonFSFactory.Current.GenerateFS(FactoryMoonFS.FSFactoryGuid,
                                FactoryRorqualFS.FSFactoryGuid,
                                stream2);
                        }
                        finally
                        {
                            stream2.CanClose = true;
                        }
                    }
                    catch (InvalidSignatureException e)
                    {
                        System.Diagnostics.Trace.WriteLine(string.Format("InvalidSignatureException dans LoadFile {0} - FallBack vers Luna", FileName));
                        lfs = new LunaFS(stream2);
                    }
                    catch (NotSupportedVersionException e)
                    {
                        System.Diagnostics.Trace.WriteLine(string.Format("NotSupportedVersionException dans LoadFile {0} - FallBack vers Luna", FileName));
                        lfs = new LunaFS(stream2);
                    }
                    res = new LunaDatabase(lfs, false, CacheDirectory);
                    break;
                default:
                    throw new NotSupportedException(openMode.ToString());
            }
            // Every mode records FileName as LastCommitFile, including the modes that work on a
            // copy.
            res.LastCommitFile = FileName;
            return res;
        }

        [Obsolete("Effectue une copie de la base de donnée vers le format Luna")]
        public virtual IDatabase Load(IDataSource Source)
        {
            return Load(Source, false);
        }

        [Obsolete("Effectue une copie de la base de donnée vers le format Luna")]
        public virtual IDatabase Load(IDataSource Source, bool DBReadOnly)
        {
            using (IDatabase sourceDb = LunaDatabaseFactory.Factory.Load(Source, DBReadOnly))
            {
                return CreateFrom(sourceDb, DBReadOnly);
            }
        }

        #endregion
    }
}
