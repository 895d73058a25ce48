/*
 * Round-trip tests for XmlFrontEnd: a Luna database is filled, exported to a temporary XML file,
 * closed, imported back from that file and checked value by value. The first test covers values, a
 * Reserved field, a property, a nested child and an entry blob. The second covers the
 * database-wide blob. The same blob and property dictionaries go to both Export and Import, and
 * the finally block deletes the file even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DaldeVia.Data;
using DaldeVia.Data.Collections;
using DaldeVia.Data.FrontEnds.Xml;
using DaldeVia.Data.Implementations.Luna;
using Xunit;

namespace DaldeVia.Tests.Data
{
    public class XmlFrontEndTests
    {
        [Fact]
        public void DatabaseIsExportedToXmlAndImportedBack()
        {
            // A Guid in N form, which is 32 hex digits, keeps the file name unique across runs.
            string file = Path.Combine(Path.GetTempPath(), "xml-" + Guid.NewGuid().ToString("N") + ".xdsd");
            // The bytes run from 0 to 250 and then repeat, so a shifted or truncated blob fails
            // the comparison.
            byte[] payload = Enumerable.Range(0, 5000).Select(i => (byte)(i % 251)).ToArray();
            var properties = new Dictionary<NotCaseSensitiveString, object>();
            var blobs = new Dictionary<string, IStreamObject>();

            IDatabase db = LunaDatabaseFactory.Factory.Create();
            // The slash path is read back below as a child Package holding a child Product.
            IDataEntry product = db.RootKey.Child("Package/Product");
            product.ValueField.Value = "main";
            product["Name"].Value = "Demo";
            product["Name"].Reserved = "note";
            product.Property("Meta")["Kind"].Value = "property";
            product.Child("Files")["Count"].Value = "3";
            product["Data"].BlobStream.Write(payload, 0, payload.Length);
            try
            {
                new XmlFrontEnd().Export(db, blobs, file, false, properties);
                // The export is closed before the import, and db is then reassigned to the
                // imported database.
                db.Close();

                db = new XmlFrontEnd().Import(file, blobs, properties);
                product = db.RootKey.Child("Package", false).Child("Product", false);
                Assert.Equal("main", product.ValueField.Value);
                Assert.Equal("Demo", product["Name"].Value);
                Assert.Equal("note", product["Name"].Reserved);
                Assert.Equal("property", product.Property("Meta", false)["Kind"].Value);
                Assert.Equal("3", product.Child("Files", false)["Count"].Value);
                Assert.Equal(payload, ReadAll(product["Data"].BlobStream));
                db.Close();
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void DatabaseBlobIsImportedBack()
        {
            string file = Path.Combine(Path.GetTempPath(), "xml-" + Guid.NewGuid().ToString("N") + ".xdsd");
            byte[] payload = Enumerable.Range(0, 3000).Select(i => (byte)(i % 199)).ToArray();
            var properties = new Dictionary<NotCaseSensitiveString, object>();
            var blobs = new Dictionary<string, IStreamObject>();

            IDatabase db = LunaDatabaseFactory.Factory.Create();
            db.RootKey["Name"].Value = "Demo";
            db.DatabaseBlob.Write(payload, 0, payload.Length);
            try
            {
                new XmlFrontEnd().Export(db, blobs, file, false, properties);
                db.Close();

                db = new XmlFrontEnd().Import(file, blobs, properties);
                Assert.Equal(payload, ReadAll(db.DatabaseBlob));
                db.Close();
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Rewinds and reads until the array of Length bytes is full or Read returns 0, so a blob
        /// delivered in several partial reads is still gathered whole.
        /// </summary>
        private static byte[] ReadAll(IStreamObject blob)
        {
            byte[] read = new byte[blob.Length];
            blob.Position = 0;
            int done = 0, n;
            while (done < read.Length && (n = blob.Read(read, done, read.Length - done)) > 0) done += n;
            return read;
        }
    }
}
