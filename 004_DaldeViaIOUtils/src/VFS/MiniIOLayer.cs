/*
 * Decides whether a VFS file's content sits inside the database or in an external file, and opens
 * or removes that external file. A flag byte at the start of the field's value stream selects the
 * case. External content maps to a path under a physical root that mirrors the entry's position
 * below the IO root. When an existing external file is expected but absent, the OnIOLayerResolve
 * event lets a listener supply a replacement stream. delete_external removes a file and then
 * prunes parent folders that hold no files.
 */
using System;
using System.IO;

using DaldeVia.IO.Utils.VFS.Utils;

using DaldeVia.Data;
using DaldeVia.Data.IO;

namespace DaldeVia.IO.Utils.VFS
{
    public class MiniIOLayer : MarshalByRefObject
    {
        public event IOLayerResolveEvent OnIOLayerResolve;

        public IStreamObject automatic_get_data(string physical_root, IDataEntry io_root, IDataEntry entry, IDataField field, FileMode mode)
        {
            // is_external reads the flag byte, which leaves the field's value stream positioned
            // just after it.
            if (!is_external(field))
                return field.BlobStream;

            else
            {
                IStreamObject stream_ext = automatic_get_data_external(physical_root, io_root, entry, field, mode);

                return new UncloseableStream(new ExternalCompressibleStream(
                    stream_ext,
                    entry, field));
            }
        }

        private IStreamObject automatic_get_data_external(string physical_root, IDataEntry io_root, IDataEntry entry, IDataField field, FileMode mode)
        {
            if (physical_root == null || physical_root == "")
                throw new ArgumentNullException("StdVFSIOImage.ExternalRootDir");

            string relative_path;

            string file = get_external_path(physical_root, io_root, entry, out relative_path);

            string directory = Path.GetDirectoryName(file);

            // Only FileMode.Open on a missing file goes to the resolve event. A listener sets
            // ret_stream through the ref argument; if none does, the lookup fails with
            // FileNotFoundException naming the full path.
            if (mode == FileMode.Open && !File.Exists(file))
            {
                IStreamObject ret_stream = null;

                if (OnIOLayerResolve != null)
                {
                    OnIOLayerResolve(physical_root, file, relative_path, io_root, entry, field, ref ret_stream);
                }

                if (ret_stream == null)
                    throw new FileNotFoundException(file);

                else
                    return ret_stream;
            }
            else
            {
                // In every other case the parent folders are created first, so modes such as
                // Create or OpenOrCreate work for entries in new subfolders.
                if (!Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                FileStream stream = new FileStream(file, mode, mode == FileMode.Open ? FileAccess.Read : FileAccess.ReadWrite);

                return new StreamCounterOverrider(stream);
            }
        }

        public static bool is_defined(IDataField field)
        {
            return !field.IsNullValue;
        }

        /// <summary>
        /// The flag is a byte of 1 at position 0 of the value stream. A 0, any other byte, or an
        /// empty stream (ReadByte returning -1) all count as internal.
        /// </summary>
        public static bool is_external(IDataField field)
        {
            IStreamObject stream = field.ValueStream;
            stream.Position = 0L;
            
            return stream.ReadByte() == 1;
        }

        public static void set_external(IDataField field, bool new_val)
        {
            IStreamObject stream = field.ValueStream;
            stream.Position = 0L;

            stream.WriteByte(new_val ? (byte)1 : (byte)0);
        }

        /// <summary>
        /// Example: an entry whose name relative to io_root has the parts a, b and c.txt gives
        /// relative_path a\b\c.txt on Windows. The method returns the root, a separator and that
        /// path.
        /// </summary>
        public static string get_external_path(string physical_root, IDataEntry io_root, IDataEntry file, out string relative_path)
        {
            string _relative_path = file.FullNameFrom(io_root);

            _relative_path = _relative_path.Replace(DSPathParser.DatabaseDefaultPathSeparator, Path.DirectorySeparatorChar.ToString());

            relative_path = _relative_path;

            return physical_root + Path.DirectorySeparatorChar +  _relative_path;
        }

        /// <summary>
        /// The path is split on the platform separator and held as a linked chain, and the walk
        /// starts at the last part and moves up through prev once per part. Example: a\b\c.txt
        /// deletes root\a\b\c.txt, then root\a\b, then root\a. It stops at the first failure or at
        /// a folder that still holds files. Directory.Delete is not recursive, so a folder with
        /// subfolders also ends the walk. The physical root itself is never removed.
        /// </summary>
        public static void delete_external(string physical_root, string relative_file_path)
        {
            string[] splitted_relative_path = relative_file_path.Split(Path.DirectorySeparatorChar);

            if (splitted_relative_path.Length < 1)
                return;

            physical_root += Path.DirectorySeparatorChar;
            int size;
            bool first_matched = true;

            path_tree root = new path_tree(null, splitted_relative_path, 0);
            size = root.get_count();
            root = root.last();

            for (int i = size; i > 0 ; i--)
            {
                if (first_matched)
                {
                    first_matched = false;

                    string file = physical_root + root.get_ascendant_path();

                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                        return;
                    }
                }
                else
                {
                    string dir = physical_root + root.get_ascendant_path();

                    if (Directory.GetFiles(dir).Length > 0)
                        return;

                    // delete
                    try
                    {
                        Directory.Delete(dir);
                    }
                    catch
                    {
                        return;
                    }
                }

                // Next
                root = root.prev;
            }
        }

        public delegate void IOLayerResolveEvent(string physical_root, string original_search_path, string relative_file_path, IDataEntry io_root, IDataEntry entry, IDataField field, 
            ref IStreamObject DataFile);

        /// <summary>
        /// A doubly linked list of path parts, built recursively from the split array.
        /// get_ascendant_path joins the parts from the head down to this node.
        /// </summary>
        class path_tree
        {
            public string current;

            public path_tree next = null;
            public path_tree prev = null;

            public path_tree(path_tree prev, string[] data, int index)
            {
                this.prev = prev;

                this.current = data[index];

                if (data.Length > index + 1)
                    this.next = new path_tree(this, data, index + 1);
            }

            public string get_ascendant_path()
            {
                if (prev != null)
                    return prev.get_ascendant_path() + Path.DirectorySeparatorChar + current;

                else
                    return current;
            }

            public string get_path()
            {
                if (next != null)
                    return current + Path.DirectorySeparatorChar + next.get_path();

                else
                    return current;
            }

            public int get_count()
            {
                if (next != null)
                    return 1 + next.get_count();

                else
                    return 1;
            }

            public path_tree last()
            {
                if (next == null)
                    return this;

                else
                    return next.last();
            }
        }
    }
}
