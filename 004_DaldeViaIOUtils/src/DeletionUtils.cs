/*
 * Starts a helper executable embedded in this assembly on Windows-family platforms and feeds it a
 * list of paths through a shared temporary file. The static constructor writes the embedded
 * program to a temp file and opens a second temp file as a UTF-32 list with auto-flush. It then
 * launches the helper with the list's path and this process's id as arguments.
 * CreateDeletionProcess appends entries to that list under a lock, and auto-flush writes each line
 * to the file at once. On other platforms both the constructor and CreateDeletionProcess return
 * early, so the writer stays null and is never used.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Reflection;

using DaldeVia.Luna.BaseTypes;
using DaldeVia.Data.IO;
using DaldeVia.Luna.Interfaces.Streams;

namespace DaldeVia.IO.Utils
{
    public class DeletionUtils : MarshalByRefObject
    {
        static StreamWriter writer = null;

        /// <summary>
        /// Touching any static member runs the static constructor first, so calling this is enough
        /// to get the helper started.
        /// </summary>
        public static void EnsureDeleterRunning()
        {
            ensureDummy = true;
        }

        static DeletionUtils()
        {
            switch (System.Environment.OSVersion.Platform)
            {
                case PlatformID.Win32Windows:
                case PlatformID.Win32NT:
                case PlatformID.WinCE:
                case PlatformID.Win32S:
                case PlatformID.Xbox:
                    break;

                default:
                    return;
            }

            string tmp_file1 = TemporaryStream.GenerateTempFileName();
            FileStream fs = new FileStream(tmp_file1, FileMode.Create);
            writer = new StreamWriter(fs, System.Text.UTF32Encoding.UTF32);
            writer.AutoFlush = true;

            // The resource name must match the embedded file's manifest name exactly, or the
            // stream comes back null.
            Stream vs_deleter = Assembly.GetExecutingAssembly().GetManifestResourceStream("DaldeVia.IO.Utils.IoDeleterApp.exe");

            // The TemporaryStream only supplies a fresh temp file name; it is closed, and the file
            // is reopened with FileMode.Create to hold the program.
            TemporaryStream tmp_deleter = TemporaryStream.Create();
            string tmp_exe = tmp_deleter.Name;
            tmp_deleter.Close();

            FileStream tmp_deleter_stream = new FileStream(tmp_exe, FileMode.Create);
            
            vs_deleter.Position = 0L;
            MTBufferUtils.CopyStreams(
                vs_deleter, 
                tmp_deleter_stream, 
                vs_deleter.Length);
            
            vs_deleter.Close();

            tmp_deleter_stream.Flush();
            tmp_deleter_stream.Close();

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = tmp_exe;
            // Both arguments are quoted, so a list path containing spaces stays a single argument.
            psi.Arguments = string.Format("\"{0}\" \"{1}\"", 
                tmp_file1, 
                // get the parent pid
                System.Diagnostics.Process.GetCurrentProcess().Id);

            psi.UseShellExecute = false;

            System.Diagnostics.Process.Start(psi);
        }

        #region IFileDeletor Membres

        [Obsolete("Always returns false")]
        public static bool Suspended
        {
            get
            {
                return false;
            }
            set
            {
            }
        }

        [Obsolete("Do nothing")]
        public static void SuspendForExit()
        {
            Suspended = true;
        }
        
        [Obsolete("Do nothing")]
        public static void ResumeForExit()
        {
        }

        /// <summary>
        /// Files only.
        /// </summary>
        public static void CreateDeletionProcess(string[] filesToDelete)
        {
            CreateDeletionProcess(filesToDelete, null);
        }

        public static void CreateDeletionProcess(string[] filesToDelete, string[] dirsToDelete)
        {
            switch (System.Environment.OSVersion.Platform)
            {
                case PlatformID.Win32Windows:
                case PlatformID.Win32NT:
                case PlatformID.WinCE:
                case PlatformID.Win32S:
                case PlatformID.Xbox:
                    break;

                default:
                    return;
            }

            if (filesToDelete == null)
                filesToDelete = new string[0];

            if (dirsToDelete == null)
                dirsToDelete = new string[0];

            // The lock keeps each tag line and its path together when several threads add entries
            // at once.
            lock (sync_root)
                if (filesToDelete.Length > 0 || dirsToDelete.Length > 0)
                {
                    foreach (string file in filesToDelete)
                    {
                        // Each entry takes two lines: "/f" for a file or "/d" for a directory,
                        // then the path. All files of one call are written before its directories.
                        writer.WriteLine("/f");
                        writer.WriteLine(file);
                    }

                    foreach (string dir in dirsToDelete)
                    {
                        writer.WriteLine("/d");
                        writer.WriteLine(dir);
                    }
                }
        }

        #endregion

        static bool ensureDummy = false;
        static object sync_root = new object();
    }
}
