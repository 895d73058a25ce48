using System;
using DaldeVia.Luna.FS;
using System.IO;
using DaldeVia.Luna;
using DaldeVia.Luna.StorageApis;

namespace DaldeVia.Data.Implementations.Luna
{
	/// <summary>
	/// Partie vouée à détecter des bases de données non LunaDatabase. Et si possible, à les convertir.
	/// </summary>
	public static class LunaDatabaseCompatibilityHelper
	{
		/// <summary>
		/// Ouvre en tant que LunaDatabase tout ce qui ressemble à un fichier luna database.
		/// </summary>
		public static IDatabase OpenDatabase(string fileName, bool canCreate, DatabaseOpenFileMode mode)
		{
			LunaDatabase db = OpenDatabaseInternal(fileName, canCreate, mode);
			// LastCommitFile is set here, not in OpenDatabaseInternal, so later commits go to the
			// path that was opened, including files converted from another format.
			db.ReadSourceComplete();
			db.LastCommitFile = fileName;
			return db;
		}

		/// <summary>
		/// Ouvre en tant que LunaDatabase tout ce qui ressemble à un fichier luna database.<br />
		/// Ne définit pas LastCommitFile.
		/// </summary>
		static LunaDatabase OpenDatabaseInternal(string fileName, bool canCreate, DatabaseOpenFileMode mode)
		{
			// A read-only open cannot create a file.
			if (mode == DatabaseOpenFileMode.ReadOnly && canCreate) throw new ArgumentException("mode == DatabaseOpenFileMode.ReadOnly && canCreate");
			if (fileName == null || fileName == "") throw new ArgumentNullException("fileName");
			// A missing file leads to a new database only when canCreate is set; otherwise opening fails.
			if (!canCreate && !File.Exists(fileName)) throw new FileNotFoundException("File not found.", fileName);
			if (!File.Exists(fileName)) return (LunaDatabase)LunaDatabaseFactory.Factory.Create(fileName);
			else
			{
				bool isLunaDatabase = IsLunaDatabase(fileName);
				if (isLunaDatabase) return (LunaDatabase)LunaDatabaseFactory.Factory.LoadFile(fileName, mode);
				else
				{
					// A file in another format is opened read-only and converted into a new
					// LunaDatabase. The source is disposed in finally, even if the conversion
					// fails.
					IDatabase db = LunaDatabaseFactory.Factory.LoadFile(fileName, DatabaseOpenFileMode.ReadOnly);
					try
					{
						if (db.RootKey.ChildExists("Additionnals/DreamLocker")) db.RootKey.Child("Additionnals/DreamLocker").SetPassword("DreamLockerKeyContainer");
						return (LunaDatabase)LunaDatabaseFactory.Factory.CreateFrom(db, mode == DatabaseOpenFileMode.ReadOnly);
					}
					finally { if (db != null) db.Dispose(); }
				}
			}
		}

		/// <summary>
		/// Fonction de test basiquement une ouverture du fichier et une tentative de lecture du magic number
		/// </summary>
		public static bool IsLunaDatabase(string fileName)
		{
			bool resultBool = false;
			using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
			{
				// Fast path: any format the common file-system factory recognizes counts as a Luna
				// database.
				if (CommonFSFactory.Current.CanOpen(stream)) return true;
				stream.Position = 0;
				// Older storage format check. The file must be longer than one page and a whole
				// multiple of PageSize * BlockSize before the kernel is tried.
				if (stream.Length > StorageKernel.PageSize)
				{
					if (stream.Length % (StorageKernel.PageSize * StorageKernel.BlockSize) == 0)
					{
						try
						{
							StorageKernel Kernel = new StorageKernel(new DaldeVia.Luna.BaseTypes.CLRStreamWrapper(stream), true);
							try
							{
								StorageChainManager ChainManager = new StorageChainManager(Kernel, new StorageBitmapManager(Kernel));
								// Tries one node manager and falls back to the B-node manager. If
								// both throw, the outer catch leaves the result false.
								try { StorageNodesManager nodeMgr = new StorageNodesManager(Kernel, ChainManager); } catch { StorageBNodesManager nodeMgr = new StorageBNodesManager(Kernel, ChainManager); }
							}
							finally { Kernel.Close(false); }
							resultBool = true;
						}
						catch { }
					}
				}
			}
			return resultBool;
		}
	}
}
