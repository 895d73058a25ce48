/*
 * Builds Luna databases from nothing, from a file name, from a caller's stream or from another
 * database. Each build first tries the StorageMoonFS format and falls back to LunaFS when that
 * constructor throws InvalidSignatureException or NotSupportedVersionException; any other
 * exception propagates. Most load modes copy the whole source into a TemporaryStream and open that
 * copy, so the source can be closed or changed afterwards. Only ReadOnly with DBReadOnly set opens
 * the source in place. LastCommitFile or LastCommitStream records where a database was loaded
 * from, and every instance method is virtual so a subclass can change wrapping or format choice.
 */
using System;
using System.IO;
using System.Diagnostics;

using DaldeVia.Luna;
using DaldeVia.Luna.Commons;
using DaldeVia.Luna.BaseTypes;
using DaldeVia.Luna.FS;
using DaldeVia.Luna.Interfaces.Streams;

using DaldeVia.Luna.StorageApis2.FS;

namespace DaldeVia.Data.Implementations.Luna
{
	/// <summary>
	/// Deriving from MarshalByRefObject means calls from another application domain go through a
	/// proxy to this one instance, not to a serialized copy.
	/// </summary>
	public class LunaLargeDatabaseFactory : MarshalByRefObject, IDatabaseFactory
	{
		/// <summary>
		/// The shared instance is created when the type is initialized and is returned by Factory.
		/// </summary>
		private static LunaLargeDatabaseFactory defaultFact  = new LunaLargeDatabaseFactory();

		public static LunaLargeDatabaseFactory Factory
		{
			get{return defaultFact;}
		}

		/// <summary>
		/// Copies the stream with MTBufferUtils.CopyStreamsUnsized into a fresh temporary stream.
		/// Callers rewind the source before calling, so the copy holds the whole source.
		/// </summary>
		protected virtual Data.IO.TemporaryStream TemporaryStreamWrap(Stream publicStream)
		{

			Data.IO.TemporaryStream intStrm;
			intStrm = Data.IO.TemporaryStream.Create();

            MTBufferUtils.CopyStreamsUnsized(publicStream, intStrm);
			// Writing leaves the copy's position after the data, so it is rewound for the file
			// system to read from the start.
			intStrm.Position = 0;
			
			return intStrm;

		}

		/// <summary>
		/// Overload for IDSBasicStream sources, with the same copy-then-rewind steps.
		/// </summary>
		protected virtual Data.IO.TemporaryStream TemporaryStreamWrap(IDSBasicStream publicStream)
		{

			Data.IO.TemporaryStream intStrm;
			intStrm = Data.IO.TemporaryStream.Create();

            MTBufferUtils.CopyStreamsUnsized(publicStream, intStrm);
			intStrm.Position = 0;
			
			return intStrm;

		}

		/// <summary>
		/// Backs a new empty database with a temporary stream. There is no fallback because a new
		/// stream has no signature or version to reject.
		/// </summary>
		public virtual IDatabase Create()
		{
			Data.IO.TemporaryStream targetStream;

			targetStream = Data.IO.TemporaryStream.Create();

            ILunaFS tmpFS = new StorageMoonFS(targetStream, false, true);

			return new LunaDatabase(tmpFS, false);
		}

		/// <summary>
		/// Because the Obsolete attribute has error set to true, any compiled call is rejected. The
		/// body throws only if the method is reached some other way.
		/// </summary>
		[Obsolete("Non supporté", true)]
		public virtual IDatabase Create(bool DBReadOnly)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// Delegates with ForceCreateNew false.
		/// </summary>
		public virtual IDatabase Create(string FileName)
		{
			return Create(FileName, false);
		}

		/// <summary>
		/// Opens or creates the file in place with StorageMoonFS. If its signature or version is
		/// rejected, it retries the same arguments with LunaFS. The file name is kept as
		/// LastCommitFile.
		/// </summary>
		public virtual IDatabase Create(string FileName, bool ForceCreateNew)
		{
			ILunaFS tmpFS = null;
		    try
		    {
                tmpFS = new StorageMoonFS(FileName, true, false, ForceCreateNew);
            }
            catch (InvalidSignatureException)
            {
	            Trace.WriteLine(string.Format("InvalidSignatureException dans {0} - FallBack vers Luna", FileName));
                tmpFS = new LunaFS(FileName, true, false, ForceCreateNew);
            }
            catch (NotSupportedVersionException)
            {
	            Trace.WriteLine(string.Format("NotSupportedVersionException dans {0} - FallBack vers Luna", FileName));
                tmpFS = new LunaFS(FileName, true, false, ForceCreateNew);
            }

            return new LunaDatabase(tmpFS, true) { LastCommitFile = FileName };

		}

		/// <summary>
		/// By default the target stream is closed together with the database.
		/// </summary>
		public virtual IDatabase Create(IStreamObject Target)
		{
			return Create(Target, true);
		}

		/// <summary>
		/// The StorageMoonFS constructor does not receive CloseOnFinish, but the LunaFS fallback
		/// does. Setting CloseStreamOnClose afterwards gives both formats the same closing
		/// behaviour.
		/// </summary>
		public virtual IDatabase Create(IStreamObject Target, bool CloseOnFinish)
		{
			ILunaFS tmpFS = null;
            try
            {
                tmpFS = new StorageMoonFS(Target, false, false);
			}
            catch (InvalidSignatureException)
            {
                Trace.WriteLine("InvalidSignatureException dans un flux - FallBack vers Luna");
                tmpFS = new LunaFS(Target, false, CloseOnFinish);
            }
            catch (NotSupportedVersionException)
            {
	            Trace.WriteLine("NotSupportedVersionException dans un flux - FallBack vers Luna");
                tmpFS = new LunaFS(Target, false, CloseOnFinish);
            }


			tmpFS.CloseStreamOnClose = CloseOnFinish;

			return new LunaDatabase(tmpFS, true);
		}

		[Obsolete("DBReadOnly est ignoré")]
		public virtual IDatabase CreateFrom(IDatabase source, bool DBReadOnly)
		{
			// Makes an empty temporary-backed database and merges source into it. DBReadOnly is
			// not used anywhere in the body.
			IDatabase dest = Create();
			DatabaseUtils.Merge(source, dest, true, true, true, true, true, false);
			return dest;
		}

		/// <summary>
		/// ReadComplete copies Source and opens the copy. ReadOnly opens Source directly only when
		/// DBReadOnly is true and otherwise runs ReadComplete. ReadWriteLock opens a writable copy
		/// and remembers Source. Any other mode throws.
		/// </summary>
		public virtual IDatabase LoadStream(IStreamObject Source, DatabaseOpenFileMode openMode, bool closeSourceOnFinish, bool DBReadOnly)
		{
			Data.IO.TemporaryStream intStrm;
			ILunaFS tmpFS;

			switch (openMode)
			{

				case DatabaseOpenFileMode.ReadComplete:
					// Rewinding first makes the copy start at the beginning wherever the caller
					// left the stream, which requires a seekable source.
					Source.Position = 0;
					intStrm = TemporaryStreamWrap(Source);
					tmpFS = null;
                    try
                    {
                        // Clearing CanClose while StorageMoonFS is constructed keeps a failing
                        // constructor from closing the copy, which the LunaFS fallback reuses. The
                        // finally block restores it so the copy can be closed later.
                        intStrm.CanClose = false;
                        try
                        {
                            tmpFS = new StorageMoonFS(intStrm, DBReadOnly);
                        }
                        finally
                        {
                            intStrm.CanClose = true;
                        }
                    }
                    catch (InvalidSignatureException)
                    {
		                Trace.WriteLine("InvalidSignatureException dans LoadStream - FallBack vers Luna");
                        tmpFS = new LunaFS(intStrm, DBReadOnly);
                    }
                    catch (NotSupportedVersionException)
                    {                        
		                Trace.WriteLine("NotSupportedVersionException dans LoadStream - FallBack vers Luna");
                        tmpFS = new LunaFS(intStrm, DBReadOnly);
                    }
					// This database reads the private copy, so later changes to Source are not
					// seen.
					return new LunaDatabase(tmpFS, false);
				case DatabaseOpenFileMode.ReadOnly:
					// For example, ReadOnly with DBReadOnly false jumps to ReadComplete and opens
					// a copy with DBReadOnly false.
					if (DBReadOnly == false)
						goto case DatabaseOpenFileMode.ReadComplete;

					tmpFS = null;
                    try
                    {
                        // Only here is the caller's stream opened in place without copying, so its
                        // position belongs to the returned database.
                        tmpFS = new StorageMoonFS(Source, true, false);
                    }
                    catch (InvalidSignatureException)
                    {
		                Trace.WriteLine("InvalidSignatureException dans LoadStream - FallBack vers Luna");
                        tmpFS = new LunaFS(Source, true);
                    }
                    catch (NotSupportedVersionException)
                    {
		                Trace.WriteLine("NotSupportedVersionException dans LoadStream - FallBack vers Luna");
                        tmpFS = new LunaFS(Source, true);
                    }

					// The source stream is closed along with the database when the caller asks,
					// whichever format was chosen.
					tmpFS.CloseStreamOnClose = closeSourceOnFinish;

					return new LunaDatabase(tmpFS, true);

				// The copy is opened with DBReadOnly false, so the returned database is writable
				// even though Source is only read here.
				case DatabaseOpenFileMode.ReadWriteLock:
					
					tmpFS = null;
					Source.Position = 0;
					intStrm = TemporaryStreamWrap(Source);
                    
                    try
                    {
                        intStrm.CanClose = false;
                        try
                        {
                            tmpFS = new StorageMoonFS(intStrm, false);
                        }
                        finally
                        {
                            intStrm.CanClose = true;
                        }
                    }
                    catch (InvalidSignatureException)
                    {
                        Trace.WriteLine("InvalidSignatureException dans LoadStream - FallBack vers Luna");
                        tmpFS = new LunaFS(intStrm, false);
                    }
                    catch (NotSupportedVersionException)
                    {
                        Trace.WriteLine("NotSupportedVersionException dans LoadStream - FallBack vers Luna");
                        tmpFS = new LunaFS(intStrm, false);
                    }
					// Source is kept as LastCommitStream, while all reading goes through the copy.
					return new LunaDatabase(tmpFS, false) { LastCommitStream = Source };

				default:
					// The message names the unsupported mode.
					throw new NotSupportedException(openMode.ToString());
			}
		}

		public virtual IDatabase LoadStream(IStreamObject Source, DatabaseOpenFileMode openMode, bool closeSourceOnFinish)
		{
			// DBReadOnly is true only for ReadOnly, so ReadOnly through this overload opens the
			// stream in place. ReadComplete and ReadWriteLock still copy.
			return LoadStream(Source, openMode, closeSourceOnFinish, openMode == DatabaseOpenFileMode.ReadOnly);
		}

		public virtual IDatabase LoadFile(string FileName, DatabaseOpenFileMode openMode)
		{
			// Passing DBReadOnly false sends ReadOnly through the copying ReadComplete path.
			return LoadFile(FileName, openMode, false);
		}

		public virtual IDatabase LoadFile(string FileName, DatabaseOpenFileMode openMode, bool DBReadOnly)
		{
		
			LunaDatabase tmpDB = null;
			Data.IO.TemporaryStream tmpStm;
			FileStream tmpFile;
			ILunaFS tmpFS;

			switch (openMode)
			{
				case DatabaseOpenFileMode.ReadComplete:
					tmpStm = null;
					// The file is opened for reading only, and a new FileStream already starts at
					// position 0, so no rewind is needed.
					tmpFile = new FileStream(FileName, FileMode.Open, FileAccess.Read);
					// The using block closes the file as soon as the copy exists, so the database
					// keeps no handle on it.
					using(tmpFile)
					{
						tmpStm = TemporaryStreamWrap(tmpFile);
					}
					tmpFS = null;
                    
                    try
                    {
                        tmpStm.CanClose = false;
                        try
                        {
                            // As in LoadStream, CanClose protects the copy for the LunaFS
                            // fallback.
                            tmpFS = new StorageMoonFS(tmpStm);
                        }
                        finally
                        {
                            tmpStm.CanClose = true;
                        }
                    }
                    catch (InvalidSignatureException)
                    {
		                Trace.WriteLine(string.Format("InvalidSignatureException dans LoadFile {0} - FallBack vers Luna", FileName));
                        tmpFS = new LunaFS(tmpStm);
                    }
                    catch (NotSupportedVersionException)
                    {
		                Trace.WriteLine(string.Format("NotSupportedVersionException dans LoadFile {0} - FallBack vers Luna", FileName));
                        tmpFS = new LunaFS(tmpStm);
                    }
            		
					tmpDB = new LunaDatabase(tmpFS, false);
					break;
				case DatabaseOpenFileMode.ReadOnly:
					if (DBReadOnly == false)
						goto case DatabaseOpenFileMode.ReadComplete;

					tmpFS = null;
                    try
                    {
                        // This is the only branch here that keeps the file open in place rather
                        // than copying it.
                        tmpFS = new StorageMoonFS(FileName, false, true, false);
                    }
                    catch (InvalidSignatureException)
                    {
		                Trace.WriteLine(string.Format("InvalidSignatureException dans LoadFile {0} - FallBack vers Luna", FileName));
                        tmpFS = new LunaFS(FileName, false, true, false);
                    }
                    catch (NotSupportedVersionException)
                    {
	                    Trace.WriteLine(string.Format("NotSupportedVersionException dans LoadFile {0} - FallBack vers Luna", FileName));
                        tmpFS = new LunaFS(FileName, false, true, false);
                    }

					tmpDB = new LunaDatabase(tmpFS, true);
					break;

				case DatabaseOpenFileMode.ReadWriteLock:
	
					tmpFS = null;
					tmpStm = null;
					// The file steps are the same as ReadComplete: copy, close the file, open the
					// copy writable.
					tmpFile = new FileStream(FileName, FileMode.Open, FileAccess.Read);
					using(tmpFile)
					{
						tmpStm = TemporaryStreamWrap(tmpFile);
					}
                    
                    try
                    {
                        tmpStm.CanClose = false;
                        try
                        {
                            tmpFS = new StorageMoonFS(tmpStm);
                        }
                        finally
                        {
                            tmpStm.CanClose = true;
                        }
                    }
                    catch (InvalidSignatureException)
                    {
		              Trace.WriteLine(string.Format("InvalidSignatureException dans LoadFile {0} - FallBack vers Luna", FileName));
                      tmpFS = new LunaFS(tmpStm);
                    }
                    catch (NotSupportedVersionException)
                    {
	                    Trace.WriteLine(string.Format("NotSupportedVersionException dans LoadFile {0} - FallBack vers Luna", FileName));
                        tmpFS = new LunaFS(tmpStm);
                    }

					tmpDB = new LunaDatabase(tmpFS, false);

					break;
				default:
					throw new NotSupportedException(openMode.ToString());
			}
			// Every branch that returns sets LastCommitFile, including the copied ones. The
			// default branch throws first, so tmpDB is never null here.
			tmpDB.LastCommitFile = FileName;
			return tmpDB;
		}

		[Obsolete("Effectue une copie de la base de donnée vers le format Luna")]
		public virtual IDatabase Load(IDataSource Source)
		{
			return Load(Source, false);
		}

		[Obsolete("Effectue une copie de la base de donnée vers le format Luna")]
		public virtual IDatabase Load(IDataSource Source, bool DBReadOnly)
		{
            // The intermediate database is loaded by StdDatabaseFactory and disposed once
            // CreateFrom has merged it into a new Luna database.
            using (IDatabase tmpDB = StdDatabaseFactory.Factory.Load(Source, DBReadOnly))
            {
                return CreateFrom(tmpDB, DBReadOnly);
            }
		}
	}
}
