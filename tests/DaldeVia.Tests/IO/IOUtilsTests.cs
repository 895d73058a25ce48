/*
 * Exercises three storage utilities against temporary storage: a virtual file system kept inside a
 * Luna database entry, a backups manager, and a runtime package that stores and loads an assembly.
 * xUnit makes a new instance of the class for each test, and the constructor creates a fresh temp
 * directory that Dispose deletes with everything in it. WriteText and ReadText move UTF-8 text
 * through a VFS file's data stream. TestBackupDirs roots the backups manager in that directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using DaldeVia.Data;
using DaldeVia.Data.Implementations.Luna;
using DaldeVia.IO.Utils.BackupStorage;
using DaldeVia.IO.Utils.Runtime;
using DaldeVia.IO.Utils.VFS;
using Xunit;

namespace DaldeVia.Tests.IO
{
    public class IOUtilsTests : IDisposable
    {
        /// <summary>
        /// The Guid in "N" format is 32 hex digits without dashes, so each test instance gets a
        /// directory name of its own.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "io-" + Guid.NewGuid().ToString("N"));

        public IOUtilsTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // The recursive delete also removes the database file and backup entries the tests
            // wrote here.
            Directory.Delete(dir, true);
        }

        private static void WriteText(IVFSFile file, string text)
        {
            IStreamObject data = file.OpenData(false);
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            // Truncating first means a shorter text written over a longer one leaves none of the
            // old bytes behind.
            data.SetLength(0);
            data.Write(bytes, 0, bytes.Length);
        }

        private static string ReadText(IVFSFile file)
        {
            IStreamObject data = file.OpenData(true);
            // The buffer is sized from Length and the position is reset to 0, so the read covers
            // the whole content wherever the stream was left.
            byte[] bytes = new byte[data.Length];
            data.Position = 0;
            data.Read(bytes, 0, bytes.Length);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Overrides only RootDir, so backup entries are created under the test's own temp
        /// directory.
        /// </summary>
        private class TestBackupDirs : BaseBackupDirs
        {
            private readonly string root;

            public TestBackupDirs(string root)
            {
                this.root = root;
            }

            public override string RootDir
            {
                get { return root; }
            }
        }

        [Fact]
        public void VFSImageOverADatabaseEntry()
        {
            string file = Path.Combine(dir, "vfs.db");
            // The database is created at a file path so that it can be committed and reopened
            // below.
            IDatabase db = LunaDatabaseFactory.Factory.Create(file);
            StdVFSIOImage image = new StdVFSIOImage(db.RootKey.Child("FS"));
            IVFSDirectory docs = image.RootDrive.GetDirectory("docs", true);
            WriteText(docs.GetFile("a.txt", FileOpenMode.Create), "first");
            WriteText(docs.GetFile("sub/b.txt", FileOpenMode.Create), "second");
            WriteText(docs.GetFile("gone.txt", FileOpenMode.Create), "x");
            // The names are sorted before comparing, so the order FileNames yields doesn't matter;
            // sub/b.txt went into the sub directory and is not listed here.
            Assert.Equal(new[] { "a.txt", "gone.txt" }, docs.FileNames.OrderBy(n => n).ToArray());
            Assert.Equal(new[] { "sub" }, docs.DirectoryNames);
            docs.GetFile("gone.txt", FileOpenMode.Open).Delete();
            Assert.False(docs.FileExists("gone.txt"));
            // Read mode on a name that doesn't exist throws instead of creating the file.
            Assert.Throws<FileNotFoundException>(() => docs.GetFile("missing.txt", FileOpenMode.Read));
            // The copy places docs itself under copy, which is why b.txt is read back below as
            // copy/docs/sub/b.txt.
            docs.CopyTo(image.RootDrive.GetDirectory("copy", true), OverwriteMode.Always, null);
            // The image is flushed before the database is committed, so the saved file holds the
            // VFS contents.
            image.Flush();
            db.Commit(file, true);
            db.Close();

            // The database is reopened read-only from the committed file, so the assertions below
            // see only what was persisted.
            db = LunaDatabaseFactory.Factory.LoadFile(file, DatabaseOpenFileMode.ReadOnly, true);
            image = new StdVFSIOImage(db.RootKey.Child("FS", false));
            Assert.Equal("first", ReadText(image.RootDrive.GetFile("docs/a.txt", FileOpenMode.Read)));
            Assert.Equal("second", ReadText(image.RootDrive.GetFile("copy/docs/sub/b.txt", FileOpenMode.OpenRead)));
            // The deletion survives the commit and reload.
            Assert.False(image.RootDrive.GetDirectory("docs", false).FileExists("gone.txt"));
            db.Close();
        }

        [Fact]
        public void BackupEntryStoresAFileUntilDeleted()
        {
            BackupsManager manager = new BackupsManager(new TestBackupDirs(dir));
            BackupEntry entry = manager.CreateEntry();
            Guid id = entry.EntryGuid;
            WriteText(entry.RootDir.GetFile("saved.txt", FileOpenMode.Create), "backup");
            // After Close(true) the manager finds the entry by its Guid, as the next assertion
            // checks.
            entry.Close(true);

            Assert.True(manager.BackupExists(id));
            entry = manager.Entry(id, false);
            Assert.Equal("backup", ReadText(entry.RootDir.GetFile("saved.txt", FileOpenMode.Read)));
            // After Delete the entry is gone: BackupExists returns false and Entry throws
            // BackupEntryNotFoundException.
            entry.Delete();
            Assert.False(manager.BackupExists(id));
            Assert.Throws<BackupEntryNotFoundException>(() => manager.Entry(id, false));
        }

        [Fact]
        public void RuntimePackageStoresAndLoadsAnAssembly()
        {
            // Created without a file path; this database is only closed, never committed.
            IDatabase db = LunaDatabaseFactory.Factory.Create();
            AssembliesRuntimePackage package = new AssembliesRuntimePackage(db.RootKey.Child("Runtime"));
            // ExtentionsMarker is nested in this test class, so the file installed is the test
            // assembly. It is stored under the name lib/DaldeVia.Extentions.dll, and the lookups
            // below find it by that name.
            string location = typeof(ExtentionsMarker).Assembly.Location;
            package.InstallFile(location, null, "lib/DaldeVia.Extentions.dll", AssemblyRuntimeType.Managed);

            IVFSFile dll = package.FindDll("DaldeVia.Extentions", AssemblyRuntimeType.Managed, true);
            // The same name looked up as Native throws, so the runtime type is part of the match.
            Assert.Throws<FileNotFoundException>(() => package.FindDll("DaldeVia.Extentions", AssemblyRuntimeType.Native, true));
            // Size equals the source file's byte count, so the whole file was stored.
            Assert.Equal(File.ReadAllBytes(location).Length, dll.Size);
            // The assembly loaded from the stored file has the same full name as the test
            // assembly.
            Assert.Equal(typeof(ExtentionsMarker).Assembly.FullName, package.LoadFileAssembly(dll).FullName);
            db.Close();
        }

        /// <summary>
        /// Has no members; it exists only so typeof can reach its assembly.
        /// </summary>
        private class ExtentionsMarker : DaldeVia.Extentions.DefaultExtention
        {
        }
    }
}
