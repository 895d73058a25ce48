using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace DaldeVia.IO.Utils.IoDeleterApp
{
    /// <summary>
    /// Helper started by DeletionUtils: waits for the given process to end, then deletes the files
    /// and folders named in its list file, and the list file itself.
    /// Arguments: the list file path and the parent process id. The list is UTF-32 text made of
    /// pairs of lines, "/f" or "/d", then the path; it ends where the file ends.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
                return 1;

            string list_file = args[0];
            int parent_id;
            if (int.TryParse(args[1], out parent_id))
                WaitForProcess(parent_id);

            // The parent appends to the list until it ends, so it is read only now.
            try
            {
                using (FileStream fs = new FileStream(list_file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader reader = new StreamReader(fs, Encoding.UTF32, true))
                {
                    string kind;
                    string path;
                    while ((kind = reader.ReadLine()) != null && (path = reader.ReadLine()) != null)
                    {
                        if (kind == "/f")
                            DeleteFile(path);
                        else if (kind == "/d")
                            DeleteDirectory(path);
                    }
                }
            }
            catch (Exception)
            {
            }

            DeleteFile(list_file);
            return 0;
        }

        /// <summary>
        /// Returns once the process has ended; a process that is already gone returns at once.
        /// HasExited is polled because Mono's WaitForExit returns at once for a process it did not
        /// start.
        /// </summary>
        static void WaitForProcess(int id)
        {
            try
            {
                using (Process process = Process.GetProcessById(id))
                    while (!process.HasExited)
                        Thread.Sleep(500);
            }
            catch (Exception)
            {
            }
        }

        static void DeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception)
            {
            }
        }

        static void DeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
            }
            catch (Exception)
            {
            }
        }
    }
}
