/*
 * Stores a portable application inside an object database and runs it by unpacking its files to
 * disk. Descriptive properties sit under the root key's "Properties" child, and files sit in a
 * virtual file system under "FilesData". AppendDirectory copies a disk directory tree into the
 * virtual "Application" directory. Run extracts that whole directory into an automatically created
 * temporary directory, finds the recorded startup file among the extracted files, starts it as a
 * process and waits for its exit code. Every file and directory that extraction creates is
 * recorded in TemporaryFiles and TemporaryDirs, and Close deletes them after closing the database.
 * Each constructor calls Load, so Properties and Image are set before any other member is used.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DaldeVia.Data.Models;
using DaldeVia.IO.Utils.VFS;
using DaldeVia.Data;
using DaldeVia.Data.Implementations.Luna;
using System.IO;

namespace DaldeVia.Deployment.Executable
{
    /// <summary>
    /// Cette classe gére le stockage et l'éxécution d'une application portable
    /// </summary>
    public class ApplicationPackage : GenericObjectDatabase
    {
        /// <summary>
        /// Initialise une nouvelle instance de la classe pour un stockage en mémoire.
        /// </summary>
        public ApplicationPackage()
            : this(LunaDatabaseFactory.Factory.Create())
        {
        }

        /// <summary>
        /// The virtual file system built over the "FilesData" key in Load; all file content is read
        /// and written through it.
        /// </summary>
        StdVFSIOImage image = null;

        IDataEntry properties = null;

        /// <summary>
        /// Paths created on disk by extraction, in creation order; SuppressTemporaryObjects empties
        /// both lists.
        /// </summary>
        List<FileInfo> temporaryFiles = new List<FileInfo>();
        List<DirectoryInfo> temporaryDirs = new List<DirectoryInfo>();

        /// <summary>
        /// Backing field of TemporaryDirectory. AutomaticTemporaryDirectory creates the directory
        /// and caches it here on first use, or again when it no longer exists.
        /// </summary>
        DirectoryInfo temporaryDirectory = null;

        public ApplicationPackage(IDatabase database)
            : base(database)
        {
            Load();
        }

        public ApplicationPackage(IStreamObject Source, bool CloseOnFinish)
            : base(Source, CloseOnFinish)
        {
            Load();
        }

        public ApplicationPackage(string FileName, bool ReadOnly)
            : base(FileName, ReadOnly)
        {
            Load();
        }

        protected virtual StdVFSIOImage Image
        {
            get
            {
                return image;
            }
            set
            {
                image = value;
            }
        }

        /// <summary>
        /// Called from each constructor after the base constructor; it binds the two child keys
        /// that the other members read.
        /// </summary>
        protected virtual void Load()
        {
            Properties = RootKey.Child("Properties");

            Image = new StdVFSIOImage(RootKey.Child("FilesData"));
        }

        public virtual IDataEntry Properties
        {
            get
            {
                return properties;
            }
            protected set
            {
                properties = value;
            }
        }

        public virtual string ApplicationName
        {
            get
            {
                return Properties["Name"].Value;
            }
            set
            {
                Properties["Name"].Value = value;
            }
        }

        /// <summary>
        /// The version uses typed getValue/setValue, while the other properties use the string
        /// Value.
        /// </summary>
        public virtual Version ApplicationVersion
        {
            get
            {
                return Properties["Version"].getValue<Version>();
            }
            set
            {
                Properties["Version"].setValue<Version>(value);
            }
        }

        public virtual string ApplicationAuthor
        {
            get
            {
                return Properties["Author"].Value;
            }
            set
            {
                Properties["Author"].Value = value;
            }
        }

        public virtual string ApplicationCompany
        {
            get
            {
                return Properties["Company"].Value;
            }
            set
            {
                Properties["Company"].Value = value;
            }
        }

        public virtual string ApplicationComment
        {
            get
            {
                return Properties["Comment"].Value;
            }
            set
            {
                Properties["Comment"].Value = value;
            }
        }

        /// <summary>
        /// The database is closed first; then the extracted files, the directories and the
        /// temporary directory are deleted from disk.
        /// </summary>
        public override void Close()
        {
            base.Close();
            SuppressTemporaryObjects();
        }

        /// <summary>
        /// Retourne le répertoire d'application.
        /// </summary>
        public virtual IVFSDirectory ApplicationDirectory
        {
            get
            {
                // Every file that AppendDirectory adds and Run extracts lives below this
                // directory.
                return Image.RootDrive.GetDirectory("Application", true);
            }
        }

        protected virtual string StartupPath
        {
            get
            {
                return Properties["StartupPath"].Value;
            }
            set
            {
                Properties["StartupPath"].Value = value;
            }
        }

        /// <summary>
        /// Retourne le fichier de départ.
        /// </summary>
        public virtual IVFSFile ApplicationStartupFile
        {
            get
            {
                // Returns null when the stored StartupPath names no file in the Application
                // directory. The setter stores the file's path relative to that directory, or an
                // empty string for null.
                return ApplicationDirectory.FileExists(StartupPath) ? ApplicationDirectory.GetFile(StartupPath, FileOpenMode.Read) : null;
            }
            set
            {
                if (value == null)
                    StartupPath = "";
                else
                {
                    string s = value.FullNameFrom(ApplicationDirectory, false);
                    StartupPath = s;
                }
            }
        }

        protected virtual string ExtractData()
        {
            return ExtractData(ApplicationDirectory, AutomaticTemporaryDirectory, ApplicationStartupFile);
        }

        /// <summary>
        /// Extracts baseDir's files into extDir, then recurses into each subdirectory with a
        /// matching disk path, and returns the disk path of fileStartup if it was found. A match in
        /// the current directory wins; otherwise the first non-empty result from the
        /// subdirectories, in enumeration order, is kept. Example: a startup file at
        /// Application/bin/app.exe gives null at the root and extDir\bin\app.exe from the "bin"
        /// call.
        /// </summary>
        protected virtual string ExtractData(IVFSDirectory baseDir, DirectoryInfo extDir, IVFSFile fileStartup)
        {
            string str = ExtractDataItem(baseDir, extDir, fileStartup);
            string tmp = null;

            foreach (IVFSDirectory dir in baseDir.Directories)
            {
                tmp = ExtractData(dir, new DirectoryInfo(Path.Combine(extDir.FullName, dir.Name)), fileStartup);
                if (str == null || str == "")
                    str = tmp;
            }


            return str;
        }

        private string ExtractDataItem(IVFSDirectory baseDir, DirectoryInfo extDir, IVFSFile fileStartup)
        {


            // A directory is recorded for deletion only when this method creates it, so a
            // directory that already existed is left in place at cleanup.
            if (!extDir.Exists)
            {
                TemporaryDirs.Add(extDir);
                extDir.Create();
            }

            string s = "";
            string ret = null;

            foreach (IVFSFile file in baseDir.Files)
            {
                s = Path.Combine(extDir.FullName, file.Name);

                // The startup file is recognised with ==, comparing each enumerated file with the
                // one passed down from ApplicationStartupFile.
                if (file == fileStartup)
                    ret = s;

                using (IStreamObject st = file.OpenData(true))
                {
                    // The path is recorded before the file is written, so a file that a failing
                    // copy leaves half-written is still deleted at cleanup.
                    TemporaryFiles.Add(new FileInfo(s));

                    // FileMode.Create overwrites a file left by an earlier extraction. The target
                    // is sized to the source length, and both streams start at 0 before exactly
                    // st.Length bytes are copied.
                    using (FileStream stream = new FileStream(s, FileMode.Create))
                    {
                        stream.SetLength(st.Length);
                        stream.Position = st.Position = 0;
                        Luna.BaseTypes.MTBufferUtils.CopyStreams(st, new DaldeVia.Data.IO.StreamCounterOverrider(stream), st.Length);
                        stream.Flush();
                    }
                }

            }

            return ret;
        }

        /// <summary>
        /// Copies only the files directly inside directory, not its subdirectories, into the
        /// Application directory or into relativeDir below it. A null or empty relativeDir means
        /// the Application directory itself, and nothing happens if directory does not exist.
        /// </summary>
        protected virtual void AppendDirectoryItem(string relativeDir, DirectoryInfo directory)
        {
            if (directory.Exists)
            {
                IVFSDirectory dir = ApplicationDirectory;
                if (relativeDir != null && relativeDir != "")
                    dir = ApplicationDirectory.GetDirectory(relativeDir, true);
                foreach (FileInfo info in directory.GetFiles())
                {
                    IVFSFile file = dir.GetFile(info.Name, FileOpenMode.Create);
                    file.Attributes = info.Attributes;
                    using (FileStream stream = info.OpenRead())
                    {
                        using (IStreamObject ob = file.OpenData(false))
                        {
                            
                            // The extension is compared after ToLower, so "Setup.EXE" matches
                            // ".exe" and gets AdaptativeStreaming compression; every other
                            // extension gets Default. The dates are copied only after the data
                            // stream is closed.
                            if (info.Extension != null && (info.Extension.ToLower() == ".exe" ||
                                info.Extension.ToLower() == ".dll" ||
                                info.Extension.ToLower() == ".pdb"))
                            {
                                file.CompressionMethod = DaldeVia.Data.CompressionMethod.AdaptativeStreaming;
                            }
                            else
                            {
                                file.CompressionMethod = DaldeVia.Data.CompressionMethod.Default;
                            }
                            
                            ob.SetLength(stream.Length);
                            ob.Position = stream.Position = 0;
                            Luna.BaseTypes.MTBufferUtils.CopyStreams(new DaldeVia.Data.IO.StreamCounterOverrider(stream), ob, stream.Length);
                            ob.Flush();
                        }

                        stream.Close();
                    }

                    file.CreationDate = info.CreationTime;
                    file.LastModificationDate = info.LastWriteTime;
                }
            }
        }

        /// <summary>
        /// Ajoute tous les fichiers d'un répertoire dans le package.
        /// </summary>
        public virtual void AppendDirectory(string relativeDir, DirectoryInfo directory, bool parseSubDirectories)
        {
            AppendDirectoryItem(relativeDir, directory);

            if (parseSubDirectories)
            {
                foreach (DirectoryInfo sub in directory.GetDirectories())
                {
                    // Sub-paths are joined with the database path separator: relativeDir "lib" and
                    // subdirectory "x86" give "lib", the separator, then "x86". Recursive calls
                    // always pass true, so only the top call can stop after one level.
                    AppendDirectory(relativeDir + DaldeVia.Data.DSPathParser.DatabaseDefaultPathSeparator + sub.Name, sub, true);
                }
            }
        }

        /// <summary>
        /// Executes the application.
        /// </summary>
        /// <returns>The process result value.</returns>
        public virtual int Run()
        {
            return Run(new string[0], null);
        }
        /// <summary>
        /// Executes the application with the specified arguments.
        /// </summary>
        /// <param name="args">The arguments that will be transfered to the executed process.</param>
        /// <returns>The process result value.</returns>
        public virtual int Run(string[] args)
        {
            return Run(args, null);
        }

        public event EventHandler BeforeProcessStart;

        /// <summary>
        /// Executes the application in the specified working directory path.
        /// </summary>
        public virtual int Run(string[] args, string WorkingDirectory)
        {
            if (args == null)
                args = new string[0];

            // A missing working directory defaults to the same temporary directory the files are
            // extracted into.
            if (WorkingDirectory == null || WorkingDirectory == "")
                WorkingDirectory = AutomaticTemporaryDirectory.FullName;

            // Extraction runs on every call and rewrites all files. The returned path is the
            // startup file's location on disk, or null when no extracted file matched.
            string s = ExtractData();

            if (s == null || s == "" || !File.Exists(s))
            {
                throw new StartupApplicationNotFoundException();
            }

            System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo();

            string arg = "";

            // Each argument is escaped and quoted by QuoteArgument, and the arguments are joined
            // with single spaces; { "a b", "c" } becomes "a b" "c".
            for (int k = 0; k < args.Length; k++)
            {
                arg += QuoteArgument(args[k]);
                if ((k + 1) < args.Length)
                    arg += " ";
            }

            info.WorkingDirectory = WorkingDirectory;
            info.Arguments = arg;
            info.FileName = s;

            // BeforeProcessStart is raised after the files are extracted and the start info is
            // built, just before the process starts.
            if (BeforeProcessStart != null)
                BeforeProcessStart(this, EventArgs.Empty);

            // This call blocks until the process exits and returns its exit code. Temporary files
            // are removed on Close, not here.
            System.Diagnostics.Process cp = System.Diagnostics.Process.Start(info);
            cp.WaitForExit();

            return cp.ExitCode;
        }

        /// <summary>
        /// Quotes one argument following the Windows command-line parsing rules, where backslashes
        /// are literal unless they come before a quote. A run of n backslashes before a quote
        /// becomes 2n+1 followed by the quote, and n trailing backslashes become 2n before the
        /// closing quote. Example: a\"b becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\". A null
        /// value gives the empty quoted argument "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (value == null)
                value = "";

            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                    sb.Append('\\', backslashes * 2 + 1);
                else
                    sb.Append('\\', backslashes);
                sb.Append(c);
                backslashes = 0;
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        public virtual List<FileInfo> TemporaryFiles
        {
            get
            {
                return temporaryFiles;
            }
        }

        public virtual List<DirectoryInfo> TemporaryDirs
        {
            get
            {
                return temporaryDirs;
            }
        }

        public virtual DirectoryInfo TemporaryDirectory
        {
            get
            {
                return temporaryDirectory;
            }
            protected set
            {
                temporaryDirectory = value;
            }
        }

        /// <summary>
        /// Creates a new temporary directory when none is cached or the cached one has been
        /// deleted, so a read after cleanup can yield a fresh directory.
        /// </summary>
        protected virtual DirectoryInfo AutomaticTemporaryDirectory
        {
            get
            {
                if ((TemporaryDirectory == null) || (!TemporaryDirectory.Exists))
                {
                    DirectoryInfo info = new DirectoryInfo(DaldeVia.Data.IO.TemporaryStream.CreateTemporaryDirectory("DaldeViaApplication"));

                    if (!info.Exists)
                        info.Create();

                    TemporaryDirectory = info;

                }
                return TemporaryDirectory;
            }
        }

        /// <summary>
        /// Deletes the recorded files first, then the recorded directories in creation order, then
        /// the temporary directory. Each failure is traced and handed to
        /// DeletionUtils.CreateDeletionProcess. The entry is removed from its list either way, so
        /// the loops always end.
        /// </summary>
        protected virtual void SuppressTemporaryObjects()
        {
            while (TemporaryFiles.Count > 0)
            {
                try
                {
                    // Attributes are reset to Normal because FileInfo.Delete throws on a read-only
                    // file.
                    TemporaryFiles[0].Attributes = FileAttributes.Normal;
                    TemporaryFiles[0].Delete();
                }
                catch (Exception ex)
                {
                    Utils.TraceException(ex, true);
                    IO.Utils.DeletionUtils.CreateDeletionProcess(new string[] { TemporaryFiles[0].FullName }
                        , new string[0]);
                }
                TemporaryFiles.RemoveAt(0);
            }

            while (TemporaryDirs.Count > 0)
            {
                try
                {
                    TemporaryDirs[0].Attributes = FileAttributes.Directory;

                    TemporaryDirs[0].Delete();
                }
                catch (Exception ex)
                {
                    Utils.TraceException(ex, true);
                    IO.Utils.DeletionUtils.CreateDeletionProcess(new string[0]
                        , new string[] { TemporaryDirs[0].FullName });
                }

                TemporaryDirs.RemoveAt(0);
            }

            try
            {
                AutomaticTemporaryDirectory.Delete();
            }
            catch (Exception ex)
            {
                Utils.TraceException(ex, true);
                IO.Utils.DeletionUtils.CreateDeletionProcess(new string[0]
                    , new string[] { AutomaticTemporaryDirectory.FullName });
            }
        }
    }
}
