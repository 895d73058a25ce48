using System;
using System.IO;
using DaldeVia.Luna;
using DaldeVia.Data;
using DaldeVia.Data.Models;

namespace DaldeVia.Data.IO
{
    /// <summary>
    /// Represents a Temporary stream that uses a temporary file to store all the data
    /// stored in it
    /// </summary>
    public class TemporaryStream : FileStream, IStreamObject, IStreamLayerable
    {
        protected readonly string tmpFileName;
        private static string baseDataDirectory = null;

        /// <summary>
        /// Retrieves a new respectively unique temporary directory
        /// </summary>
        public static string CreateTemporaryDirectory(string TagName)
        {
            // Paths are built by concatenation, so TempDirectoryName must end with a separator,
            // which it does.
            string DefaultPath = TempDirectoryName;
            int ivalue = -1;
            string FinalPath = null;
            // The suffix counts up from 0 until a free name is found, for example Tag_0, then
            // Tag_1 if Tag_0 exists. The check and the creation are not done under a lock.
            do
            {
                ivalue++;
                FinalPath = DefaultPath + TagName + "_" + ivalue.ToString();
            } while (Directory.Exists(FinalPath));
            DirectoryInfo nDir = new DirectoryInfo(FinalPath);
            nDir.Create();
            // Assigning Hidden replaces all other attributes, including Directory, on the
            // DirectoryInfo.
            nDir.Attributes = FileAttributes.Hidden;
            return FinalPath;
        }
        /// <summary>
        /// Creates and returns a new exclusive instance of this type, identified with
        /// an unique file
        /// </summary>
        public static TemporaryStream Create()
        {
            return Create(true);
        }
        protected static string BaseDataDirectory
        {
            get
            {
                // The folder is looked up lazily once and cached; two threads racing here both get
                // the same value.
                if (baseDataDirectory == null)
                {
                    baseDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                }
                return baseDataDirectory;
            }
        }
        /// <summary>
        /// Creates and returns a new instance of this type, identified with
        /// an unique file
        /// </summary>
        /// <param name="exclusive_access">
        /// When true, this the file opened to create this instance can only opened for
        /// access by this temporary stream. All streams that try to open the file after will fail
        /// </param>
        public static TemporaryStream Create(bool exclusive_access)
        {
            return Create(exclusive_access, TemporaryStream.CacheDirectoryName);
        }
        /// <summary>
        /// Creates and returns a new instance of this type, identified with
        /// an unique file
        /// </summary>
        public static TemporaryStream Create(string cacheDirectory)
        {
            return Create(true, cacheDirectory);
        }
        /// <summary>
        /// Creates and returns a new instance of this type, identified with
        /// an unique file
        /// </summary>
        /// <param name="exclusive_access">
        /// When true, this the file opened to create this instance can only opened for
        /// access by this temporary stream. All streams that try to open the file after will fail
        /// </param>
        public static TemporaryStream Create(bool exclusive_access,string cacheDirectory)
        {
            string path= cacheDirectory;
            // The lock makes choosing a free name and opening the file one step within this
            // process, so two concurrent calls cannot pick the same name.
            lock (globalLock)
            {
                string filename = GenerateTempFileName(path);
                // GenerateTempFileName already creates the folder; this check repeats that step
                // before the file is opened.
                if (!Directory.Exists(Path.GetDirectoryName(filename)))
                    Directory.CreateDirectory(Path.GetDirectoryName(filename));
                return new TemporaryStream(filename, exclusive_access);
            }
        }
        /// <summary>
        /// Represents the directory that stores all temporary stream folders
        /// This one can be used by assemblies for storing their own cache
        /// </summary>
        public static string CacheDirectoryName
        {
            get
            {
                // The result ends with a separator, so callers can append a file name prefix
                // directly, as GenerateTempFileName does.
                return BaseDataDirectory + Path.DirectorySeparatorChar +
                    "ElleNia" + Path.DirectorySeparatorChar +
                    "Programs" + Path.DirectorySeparatorChar +
                    "Cache" + Path.DirectorySeparatorChar;
            }
        }
        /// <summary>
        /// Represents the directory that stores all temporary stream folders
        /// This one is internally used
        /// </summary>
        public static string TempDirectoryName
        {
            get
            {
                return BaseDataDirectory + Path.DirectorySeparatorChar +
                   "ElleNia" + Path.DirectorySeparatorChar +
                    "Programs" + Path.DirectorySeparatorChar +
                    "Temp" + Path.DirectorySeparatorChar;
            }
        }
        /// <summary>
        /// Returns a unique temporary file name
        /// </summary>
        public static string GenerateTempFileName()
        {
            return GenerateTempFileName(TempDirectoryName);
        }
        /// <summary>
        /// Returns a unique temp filename, using the basefile as base
        /// </summary>
        public static string GenerateTempFileName(string basefile)
        {
            int ivalue = 0;
            string filepath = null;
            // A name counts as taken if either a file or a folder has it. With basefile "C:\x\"
            // the names tried are C:\x\0.tmp, C:\x\1.tmp and so on.
            while (File.Exists((filepath = basefile + ivalue.ToString() + ".tmp")) ||
                Directory.Exists(filepath = basefile + ivalue.ToString() + ".tmp"))
            {
                ivalue++;
                // The counter stops before wrapping around at Int32.MaxValue.
                if (ivalue==System.Int32.MaxValue)
                    throw new StackOverflowException();
            }
            string dir = Path.GetDirectoryName(filepath);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            return filepath;
        }
        /// <summary>
        /// Initializes a new temporary stream
        /// </summary>
        public TemporaryStream(string FileName):this(FileName,true)
        {
        }
        bool closed = false;
        /// <summary>
        /// Initializes a new temporary stream
        /// </summary>
        /// <param name="exclusive_access">
        /// When true, this the file opened to create this instance can only opened for
        /// access by this temporary stream. All streams that try to open the file after will fail
        /// </param>
        public TemporaryStream(string FileName, bool exclusive_access):
            base(FileName,FileMode.Create,FileAccess.ReadWrite,GetFileShare(exclusive_access),512, FileOptions.DeleteOnClose)
        {
            this.tmpFileName = FileName;
            // New instances can be closed; a derived class or caller can set CanClose to false so
            // that Close does nothing.
            this.CanClose = true;
        }
        /// <summary>
        /// Determines the file share for this stream
        /// </summary>
        private static FileShare GetFileShare(bool exclusive_access)
        {
            // Exclusive access is honoured only on Windows platforms; elsewhere other readers are
            // always allowed.
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Win32NT:
                case PlatformID.Win32S:
                case PlatformID.WinCE:
                case PlatformID.Xbox:
                case PlatformID.Win32Windows:
                    return exclusive_access ? FileShare.None : FileShare.Read;
                default:
                    return FileShare.Read;
            }
        }
        bool ah = false;
        public virtual bool CanClose
        {
            get
            {
                return ah;
            }
            set
            {
                ah = value;
            }
        }
        public override void Close()
        {
            // While CanClose is false, Close, Dispose and the finalizer all leave the file open.
            if (!this.CanClose)
                return;
            if (!this.closed)
            {
                base.Close();
                this.closed = true;
                try
                {
                    // DeleteOnClose has usually removed the file by now. This is a second attempt,
                    // and any error is ignored so Close never throws here.
                    System.IO.File.Delete(this.tmpFileName);
                }
                catch { }
            }
        }
        ~TemporaryStream()
        {
            // Runs only if the stream was never closed.
            Close();
        }
        #region IStreamObject Members

        public virtual bool ReadOnly
        {
            get { return !base.CanWrite; }
        }

        /// <summary>
        /// Returns true when the end of the stream has been reached,false if that is not the case
        /// </summary>
        public virtual bool Eof
        {
            // Length and Position go through FileStream, so they throw once the stream is closed.
            get { return this.Position >= this.Length; }
        }

        #region Layerable Object
        private static object globalLock = new object();
        /// <summary>
        /// Reads the next count bytes from source and stores them in the stream
        /// </summary>
        public virtual long ReadFrom(IStreamObject source,long count)
        {
            throw new Exception("The method or operation is not implemented.");
        }
        /// <summary>
        /// Stores the next count bytes of the source into the target stream
        /// </summary>
        public virtual long WriteTo(IStreamObject target, long count)
        {
            throw new Exception("The method or operation is not implemented.");
        }
        #endregion

        #region IObject Members

        /// <summary>
        /// Determines whether this object is closed    
        /// </summary>
        public virtual bool Closed
        {
            get { return this.closed; }
        }

        #endregion
        #endregion
        #region IStreamLayerable Members

        /// <summary>
        /// Callers should check this before using the layer members below, all of which throw.
        /// </summary>
        public virtual bool SupportLayerFunctions
        {
            get { return false; }
        }

        public virtual StorableMethodRef RebuildMethod
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        public virtual long Store(IStreamObject target)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public virtual long Load(IStreamObject source)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        #endregion
    }
}
