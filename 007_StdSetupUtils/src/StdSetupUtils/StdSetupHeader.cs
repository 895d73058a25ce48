/*
 * Appends a trailer to an existing file: two strings, an installation path and a product name,
 * followed by a fixed-size record holding a magic number and the offset where the strings start.
 * Reading seeks back from the end by the record's size, checks the magic number, jumps to the
 * offset and reads the strings in the order they were written. Because the record is always the
 * last bytes, it can be found without knowing the file's length before the trailer.
 */
using System;
using System.IO;

using DaldeVia.Data;

namespace StdSetupUtils {
    /// <summary>
    /// Trailer record of two longs: a marker value and the start offset of the appended strings.
    /// </summary>
    struct PE_END_HEADER {
        public long magic;
        public long dataFilePos;
    }

    public class StdSetupHeader {

        private const long _magic = 20060901L;

        public static void AddPEStartupHeader(string StdSetupFile, string InstallationFilePath, string ProductName) {
            // The stored path is relative to the setup file's own directory.
            string temppath = DaldeVia.Data.DSPathParser.BuildRelativePath(Path.GetDirectoryName(StdSetupFile), InstallationFilePath, false, true);
            using (FileStream fs = new FileStream(StdSetupFile, FileMode.Open, FileAccess.ReadWrite)) {
                PE_END_HEADER header = new PE_END_HEADER();
                header.magic = _magic;
                fs.Seek(0, SeekOrigin.End);
                // The end position, taken before the strings are written, is the offset the reader
                // jumps back to.
                header.dataFilePos = fs.Position;
                StringIO.DatabaseWriteString(fs, DataStringEncoding.Unicode, temppath);
                StringIO.DatabaseWriteString(fs, DataStringEncoding.Unicode, ProductName);
                // Written last so the reader finds it at a fixed distance from the end of the
                // file.
                StructGetter.WriteBlock(fs, header);
                fs.Flush();
            }
        }

        public static void GetPEStartupHeader(string StdSetupFile, out string InstallationName, out string ProductName) {
            using (FileStream fs = new FileStream(StdSetupFile, FileMode.Open, FileAccess.Read)) {
                PE_END_HEADER header = new PE_END_HEADER();
                fs.Seek(-StructGetter.SizeOf(header), SeekOrigin.End);
                header = (PE_END_HEADER)StructGetter.ReadBlock(fs, typeof(PE_END_HEADER));
                // A file without a trailer fails here instead of being read from an arbitrary
                // offset.
                if (header.magic != _magic)
                    throw new InvalidDataException("Invalid Startup Header");
                fs.Seek(header.dataFilePos, SeekOrigin.Begin);
                InstallationName = StringIO.DatabaseReadString(fs);
                ProductName = StringIO.DatabaseReadString(fs);
            }
        }
    }
}
