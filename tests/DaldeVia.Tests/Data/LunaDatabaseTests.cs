/*
 * Exercises the Luna-backed database through its public interfaces: typed field values, named
 * properties, sequential children, compressed and password-protected blobs, hard links, attribute
 * streams, bulk field updates, the stored language culture, struct reading from short-read streams
 * and the running-database manager. xUnit builds a new instance for each test, so the constructor
 * gives every test its own temporary directory and Dispose removes it. Each test closes every
 * database it opened, including each reload, before the directory is deleted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DaldeVia.Data;
using DaldeVia.Data.Collections;
using DaldeVia.Data.Implementations.Luna;
using DaldeVia.Data.IO.Encryption;
using DaldeVia.Data.Models;
using DaldeVia.Data.Models.Languages;
using Xunit;

namespace DaldeVia.Tests.Data
{
    public class LunaDatabaseTests : IDisposable
    {
        /// <summary>
        /// The random GUID, in "N" format without hyphens, keeps separate runs and tests from
        /// sharing a directory.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "data-" + Guid.NewGuid().ToString("N"));

        public LunaDatabaseTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // Recursive delete removes every database file the test created inside the directory.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Builds 200000 bytes where byte i is (i * seed) mod 251, so values stay in 0..250 and
        /// different seeds give different contents; for seed 7, byte 40 is 280 mod 251 = 29.
        /// </summary>
        private static byte[] Payload(int seed)
        {
            return Enumerable.Range(0, 200000).Select(i => (byte)((i * seed) % 251)).ToArray();
        }

        private static void WriteBlob(IDataField field, byte[] data)
        {
            // Writes from the blob stream's current position; callers use it once on a field that
            // has no data yet, so the bytes land at the start.
            IStreamObject blob = field.BlobStream;
            blob.Write(data, 0, data.Length);
        }

        private static byte[] ReadBlob(IDataField field)
        {
            IStreamObject blob = field.BlobStream;
            byte[] data = new byte[blob.Length];
            // The position is reset because a blob written earlier in the same session may still
            // stand at its end.
            blob.Position = 0;
            int read = 0, n;
            while (read < data.Length && (n = blob.Read(data, read, data.Length - read)) > 0) read += n;
            return data;
        }

        [Fact]
        public void DatabaseIsWrittenCommittedAndReadBack()
        {
            string file = Path.Combine(dir, "test.db");
            Guid guid = Guid.NewGuid();
            DateTime date = new DateTime(2020, 5, 17, 10, 30, 0);
            // One blob field per method, so every compression method is committed and read back
            // from the same file.
            CompressionMethod[] methods = { CompressionMethod.None, CompressionMethod.GZIP, CompressionMethod.Deflate, CompressionMethod.LZMA };

            IDatabase db = LunaDatabaseFactory.Factory.Create(file);
            // A slash path creates Package and then Product in one call; the reloads reach the
            // same entry both one level at a time and by the same path.
            IDataEntry product = db.RootKey.Child("Package/Product");
            product["Name"].setValue<string>("Demo");
            product["Count"].setValue<int>(42);
            product["Id"].setValue<Guid>(guid);
            product["Date"].setValue<DateTime>(date);
            product["Version"].setValue<Version>(new Version(1, 2, 3, 4));
            // The value set in the "Meta" property collection is later reached through the
            // "Package/Product:Meta" path form.
            product.Property("Meta")["Kind"].Value = "property";
            IDataSequentialChild seq = product.AddNewSequentialChild();
            seq.PrimaryField.Value = "first";
            foreach (CompressionMethod m in methods)
            {
                // The field name is "Blob" plus the enum member's name, for example "BlobGZIP";
                // the method is set before any data is written, and the seed (int)m + 3 gives each
                // field its own bytes.
                IDataField field = product["Blob" + m];
                field.BlobStreamCompressionMethod = m;
                WriteBlob(field, Payload((int)m + 3));
            }
            ((LunaDataField)product["Secret"]).SetPassword("pw");
            WriteBlob(product["Secret"], Encoding.UTF8.GetBytes("hidden text"));
            db.Commit(file, true);
            db.Close();

            db = LunaDatabaseFactory.Factory.LoadFile(file, DatabaseOpenFileMode.ReadOnly, true);
            product = db.RootKey.Child("Package", false).Child("Product", false);
            Assert.Equal("Demo", product["Name"].getValue<string>());
            Assert.Equal(42, product["Count"].getValue<int>());
            Assert.Equal(guid, product["Id"].getValue<Guid>());
            Assert.Equal(date, product["Date"].getValue<DateTime>());
            // The null passed is the fallback value; comparing against the real version means a
            // fallback would fail the assert.
            Assert.Equal(new Version(1, 2, 3, 4), product["Version"].SafeGetValue<Version>(null));
            Assert.Equal("property", db.RootKey.Child("Package/Product:Meta", false)["Kind"].Value);
            Assert.Equal(1, product.SequentialChildsCount);
            Assert.Equal("first", product.SequentialChild(0).PrimaryField.Value);
            foreach (CompressionMethod m in methods)
            {
                // The compression method itself survives commit and reload, not only the decoded
                // bytes.
                Assert.Equal(m, product["Blob" + m].BlobStreamCompressionMethod);
                Assert.Equal(Payload((int)m + 3), ReadBlob(product["Blob" + m]));
            }
            // A freshly loaded field has no password, so reading the protected blob must throw
            // BadPasswordException instead of returning bytes.
            Assert.Throws<BadPasswordException>(() => ReadBlob(product["Secret"]));
            db.Close();

            // A new load gives a field on which no read has been tried; with the same password
            // set, the original text comes back.
            db = LunaDatabaseFactory.Factory.LoadFile(file, DatabaseOpenFileMode.ReadOnly, true);
            product = db.RootKey.Child("Package/Product", false);
            ((LunaDataField)product["Secret"]).SetPassword("pw");
            Assert.Equal("hidden text", Encoding.UTF8.GetString(ReadBlob(product["Secret"])));
            db.Close();
        }

        [Fact]
        public void DeletingHardLinkKeepsTarget()
        {
            // Create with no path gives a database that these tests never commit.
            IDatabase db = LunaDatabaseFactory.Factory.Create();
            IDataEntry target = db.RootKey.Child("Components/Main");
            target["Name"].Value = "Demo";
            target.Child("Files")["Count"].Value = "3";
            IDataEntry link = db.RootKey.Child("Register/0");
            // Pointing HardLinkTarget at the target's full name makes the link show the target's
            // fields, as the next assert checks.
            link.HardLinkTarget = target.FullName;
            Assert.Equal("Demo", link["Name"].Value);

            // Deleting the link must remove only the link, leaving the target's own field and its
            // Files child in place.
            link.Delete();

            Assert.Equal("Demo", target["Name"].Value);
            Assert.Equal("3", target.Child("Files", false)["Count"].Value);
            db.Close();
        }

        [Fact]
        public void DeletingAnAttributeClosesTheStreamItsHoldersShare()
        {
            IDatabase db = LunaDatabaseFactory.Factory.Create();
            IDataEntryAttributes attributes = db.RootKey.Child("Item").LoadAttributesCollection("Meta", true);
            // The stream handed out for Note is kept in held and written once before the delete.
            IStreamObject held = attributes["Note", true];
            held.WriteByte(1);

            // Delete must dispose the stream it handed out, so a later write through held throws
            // ObjectDisposedException.
            attributes.Delete("Note");

            Assert.False(attributes.Exists("Note"));
            Assert.Throws<ObjectDisposedException>(() => held.WriteByte(2));
            db.Close();
        }

        [Fact]
        public void UpdateFieldValueChangesOnlyTheEntriesThatMatch()
        {
            IDatabase db = LunaDatabaseFactory.Factory.Create();
            IDataEntry[] entries = { db.RootKey.Child("a"), db.RootKey.Child("b") };
            Dictionary<NotCaseSensitiveString, string> values = new Dictionary<NotCaseSensitiveString, string>();
            values["Name"] = "x";

            // UpdateFieldValue returns how many entries it changed: only "a" passes the entry-name
            // equality check, so the count is 1.
            Assert.Equal(1, DatabaseCommands.UpdateFieldValue(entries, values, new IEvaluator[] { new StringEvaluator("a", CheckMode.CheckEqual, ParamToCheck.EntryName) }));
            Assert.Equal("x", entries[0]["Name"].Value);
            // The entry that does not match does not even get the field created.
            Assert.False(entries[1].FieldExists("Name"));
            db.Close();
        }

        [Fact]
        public void LanguageStoreKeepsTheCultureSavedInIt()
        {
            IDatabase db = LunaDatabaseFactory.Factory.Create();
            // Two separate managers over one database: the culture set through the first is read
            // back by the second, so it is kept in the database, not in a manager.
            new LanguageDataManager(db).CurrentFileCulture = new CultureInfo("de-DE");
            Assert.Equal("de-DE", new LanguageDataManager(db).CurrentFileCulture.Name);
            db.Close();
        }

        /// <summary>
        /// Two ints, 8 bytes in all, the block StructGetter.ReadBlock must fill.
        /// </summary>
        private struct Pair { public int A; public int B; }

        /// <summary>
        /// Hands out at most one byte per Read call, so a reader that expects one Read to fill its
        /// buffer gets partial data.
        /// </summary>
        private class OneByteAtATime : MemoryStream
        {
            public OneByteAtATime(byte[] data) : base(data) { }
            public override int Read(byte[] buffer, int offset, int count) { return base.Read(buffer, offset, Math.Min(count, 1)); }
        }

        [Fact]
        public void StructIsReadFromAStreamThatGivesOneByteAtATime()
        {
            // On a little-endian machine 0x200000001 gives the bytes 01 00 00 00 02 00 00 00, so A
            // is 1 and B is 2 only if all eight single-byte reads are joined.
            Pair pair = (Pair)StructGetter.ReadBlock(new OneByteAtATime(BitConverter.GetBytes(0x200000001L)), typeof(Pair));
            Assert.Equal(1, pair.A);
            Assert.Equal(2, pair.B);
            // Seven bytes is one short of the struct and must raise InvalidDataException instead
            // of yielding a half-filled Pair.
            Assert.Throws<InvalidDataException>(() => StructGetter.ReadBlock(new OneByteAtATime(new byte[7]), typeof(Pair)));
        }

        [Fact]
        public void EncryptedCompressedBlobIsCommittedAndReadBack()
        {
            string file = Path.Combine(dir, "secret.db");
            IDatabase db = LunaDatabaseFactory.Factory.Create(file);
            LunaDataField field = (LunaDataField)db.RootKey.Child("Package")["Secret"];
            // Compression and password are both set before writing, so the blob is stored
            // compressed and protected; the loaded field needs the password set again before it is
            // read.
            field.BlobStreamCompressionMethod = CompressionMethod.Deflate;
            field.SetPassword("pw");
            WriteBlob(field, Payload(7));
            db.Commit(file, true);
            db.Close();

            db = LunaDatabaseFactory.Factory.LoadFile(file, DatabaseOpenFileMode.ReadOnly, true);
            field = (LunaDataField)db.RootKey.Child("Package", false)["Secret"];
            field.SetPassword("pw");
            Assert.Equal(Payload(7), ReadBlob(field));
            db.Close();
        }

        [Fact]
        public void ReopeningForWritingKeepsTheNewHolderOpen()
        {
            string file = Path.Combine(dir, "shared.db");
            IDatabase created = LunaDatabaseFactory.Factory.Create(file);
            // The empty database is committed once so that the file exists for the manager to
            // open.
            created.Commit(file, true);
            created.Close();

            RunningDatabaseManager manager = new RunningDatabaseManager(LunaDatabaseFactory.Factory);
            RunningDatabaseManager.RunningDatabase reader = manager.GetDatabase(file, false, true);
            // The two calls differ only in their last argument; closing the holder from the first
            // must leave the second open, so Closed stays false.
            RunningDatabaseManager.RunningDatabase writer = manager.GetDatabase(file, false, false);
            reader.Close();
            Assert.False(writer.Closed);
            writer.Close();
        }

        private enum Offset { Before = -1, None = 0 }

        [Fact]
        public void NegativeEnumValueIsStoredAndReadBack()
        {
            IDatabase db = LunaDatabaseFactory.Factory.Create(Path.Combine(dir, "enum.db"));
            IDataField field = db.RootKey.Child("Package")["Offset"];
            // The value -1 is stored and must come back as Before, not as another member.
            field.setValue<Offset>(Offset.Before);
            Assert.Equal(Offset.Before, field.getValue<Offset>());
            db.Close();
        }

        [Fact]
        public void MissingFileIsReported()
        {
            // LoadFile on a path that does not exist throws FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => LunaDatabaseFactory.Factory.LoadFile(Path.Combine(dir, "none.db"), DatabaseOpenFileMode.ReadComplete));
        }
    }
}
