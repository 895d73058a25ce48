/*
 * Stores assemblies in a virtual file system archive kept inside a data entry, and finds them
 * again by name. InstallFile copies a DLL and an optional pdb into an archive file, compresses
 * both, and tags the file's DllMode metadata with its runtime type. FindDlls and FindDll walk the
 * whole archive with a BaseVFSProcessorHandler and select files by that tag. The process half of
 * this partial class uses these lookups to extract native DLLs and load managed ones, and the
 * exception declared here reports two native files with the same name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DaldeVia.IO.Utils.VFS;
using DaldeVia.Data;
using System.Security.Policy;
using System.Reflection;
using DaldeVia.Data.IO;
using DaldeVia.Data.Implementations.Luna;
using DaldeVia.Luna.BaseTypes;
using System.IO;
using DaldeVia.Luna.Interfaces.Streams;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace DaldeVia.IO.Utils.Runtime
{
    [Serializable]
    public class DuplicateNativeAssemblyNameException : Exception
    {
        public DuplicateNativeAssemblyNameException()
        {
        }

        public DuplicateNativeAssemblyNameException(string message)
            : base(message)
        {
        }

        public DuplicateNativeAssemblyNameException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected DuplicateNativeAssemblyNameException(
          SerializationInfo info,
          StreamingContext context)
            : base(info, context)
        {
        }
    };

    public partial class AssembliesRuntimePackage : MarshalByRefObject
    {
        private IVFSIOImage archive = null;

        public virtual IVFSIOImage Archive { get { return archive; } }

        private bool _IgnoreDebugInfos = false;

        

        public AssembliesRuntimePackage(IDataEntry TargetKey)
        {
            archive = new StdVFSIOImage(TargetKey, "");
            archive.CloseOwnedDatabaseOnClose = false; //Must be the caller thoses close the database if required
            archive.CreateFileAsExternal = false; //Don't create packages as external because this can't save it for delivery

            // A new or untyped archive gets its name and description only when the key can be
            // written; a read-only key is opened as it is.
            if (!TargetKey.ReadOnly && (archive.ImageType == null || archive.ImageType == ""))
            {
                archive.ImageDescription = "Assemblies Package Archive";
                archive.ImageName = "AssemblyPackage";
            }
        }

        public virtual bool IgnoreDebugInfos
        {
            get
            {
                // Symbols are honoured only on Windows platforms; on any other PlatformID the
                // getter returns true whatever value was set.
                switch (Environment.OSVersion.Platform)
                {
                    case PlatformID.Win32S:
                    case PlatformID.Win32Windows:
                    case PlatformID.Win32NT:
                    case PlatformID.WinCE:
                        return _IgnoreDebugInfos;
                    default:
                        return true;
                }
            }
            set { _IgnoreDebugInfos = value; }
        }

        

        public virtual void InstallFile(String SrcPath, String PdbFileName, String ArchiveRelativePath, AssemblyRuntimeType RuntimeType)
        {
            ArgumentsHelper.CheckNullString(SrcPath, "SrcPath");
            ArgumentsHelper.CheckNullString(ArchiveRelativePath, "ArchiveRelativePath");


            using (FileStream fs = new FileStream(SrcPath, FileMode.Open, FileAccess.Read))
            {
                FileStream fs2 = null;
                // The pdb is optional: with a null name, only the DLL is installed.
                if (PdbFileName != null) fs2 = new FileStream(PdbFileName, FileMode.Open, FileAccess.Read);
                
                try
                {
                    InstallFile(new StreamCounterOverrider(fs), fs2 != null ? new StreamCounterOverrider(fs2) : null, ArchiveRelativePath, RuntimeType);
                }
                finally
                {
                    // The pdb stream is closed here and the DLL stream by the using block,
                    // including when installation throws.
                    if (fs2 != null) fs2.Close();
                }
            }
        }
        public virtual void InstallFile(IStreamObject SrcStream, IStreamObject PdbStream, String ArchiveRelativePath, AssemblyRuntimeType RuntimeType)
        {
            ArgumentsHelper.CheckNullArg(SrcStream, "SrcStream");
            ArgumentsHelper.CheckNullString(ArchiveRelativePath, "ArchiveRelativePath");

            

            IVFSFile fl = Archive.RootDrive.GetFile(ArchiveRelativePath, FileOpenMode.CreateNew);
            
            // Compression is chosen before the data stream is opened and sized to the source
            // length.
            fl.CompressionMethod = CompressionMethod.GZipFast;

            IStreamObject StrmDst = fl.OpenData(false);
            StrmDst.SetLength(SrcStream.Length);
            
            SrcStream.Position = StrmDst.Position = 0;

            MTBufferUtils.CopyStreams(SrcStream, StrmDst, SrcStream.Length);


            if (PdbStream != null)
            {
                // The pdb is kept in the file's "pdb" metadata field rather than as a separate
                // archive file, which is where LoadFileAssembly and StartRuntimeProcess look for
                // it.
                IStreamObject StrmDst2 = fl.Meta["pdb"].BlobStream;


                fl.Meta["pdb"].BlobStreamCompressionMethod = CompressionMethod.GZipFast;
                StrmDst2.SetLength(PdbStream.Length);
                
                PdbStream.Position = StrmDst2.Position = 0;

                MTBufferUtils.CopyStreams(PdbStream, StrmDst2, PdbStream.Length);
            }


            // FindDlls and FindDll filter on this tag, so a file whose tag holds another runtime
            // type is ignored by both.
            fl.Meta["DllMode"].setValue<AssemblyRuntimeType>(RuntimeType);
        }
        
        public virtual void DeleteFile(String ArchiveRelativePath)
        {
            GetFile(ArchiveRelativePath).Delete();
        }

        public virtual IVFSFile[] FindDlls(AssemblyRuntimeType RuntimeType)
        {
            List<IVFSFile> result = new List<IVFSFile>();
            // Every file in the archive is visited. No directory subscriber is attached, so the
            // handler's default lets enumeration descend into all directories.
            BaseVFSProcessorHandler h = new BaseVFSProcessorHandler();
            h.HandleFile += delegate(IVFSDirectory[] parent_tree, IVFSFile obj)
            {
                if (obj.Meta["DllMode"].getValue<AssemblyRuntimeType>() == RuntimeType)
                {
                    result.Add(obj);
                }
            };
            Archive.DoEnumerateProcess(h);
            return result.ToArray();
        }
        
        public virtual IVFSFile FindDll(String DllFileName, AssemblyRuntimeType RuntimeType, Boolean CheckForAmbigiousCall)
        {
            ArgumentsHelper.CheckNullString(DllFileName, "DllFileName");
            if (Archive.Closed) throw new ObjectDisposedException( String.Format("Impossible de rechercher l'assembly {0} car l'archive a été fermée", DllFileName) );

            String unparametizedAssemblyName = null;
            try 
            {
                System.Reflection.AssemblyName asmname = new System.Reflection.AssemblyName(DllFileName);
                unparametizedAssemblyName = asmname.Name + ".dll";
            }
            catch 
            {
                unparametizedAssemblyName = null;
            }


            IVFSFile result = null;
            
            BaseVFSProcessorHandler h = new BaseVFSProcessorHandler();
            h.HandleFile += delegate(IVFSDirectory[] parent_tree, IVFSFile obj)
            {
                if (obj.Meta["DllMode"].getValue<AssemblyRuntimeType>() == RuntimeType)
                {
                    // A file matches if its name equals either the name as given or the reduced
                    // .dll name, ignoring case, and only among files of the requested runtime
                    // type.
                    if ( obj.Name.Equals(DllFileName, StringComparison.OrdinalIgnoreCase) || unparametizedAssemblyName != null && obj.Name.Equals(unparametizedAssemblyName, StringComparison.OrdinalIgnoreCase))
                    {
                        // A second match throws AmbiguousMatchException out of the enumeration.
                        if (result != null) throw new AmbiguousMatchException(String.Format("FindDll for {0}", DllFileName));
                        result = obj;

                        // Without the ambiguity check, the search asks to stop at the first match;
                        // with it, the search keeps scanning the archive.
                        if (!CheckForAmbigiousCall) h.PropertyCancelEnumeration = true;
                    }
                }
            };
            Archive.DoEnumerateProcess(h);
            // Finding no match at all is reported as FileNotFoundException, so callers never
            // receive null.
            if (result == null) throw new FileNotFoundException( String.Format("FindDll for {0}", DllFileName) );

            return result;
        }

        public virtual Boolean FileExists(String ArchiveRelativeName)
        {
            return Archive.RootDrive.FileExists(ArchiveRelativeName);
        }
        public virtual IVFSFile GetFile(String ArchiveRelativeName)
        {
            return Archive.RootDrive.GetFile(ArchiveRelativeName, FileOpenMode.Open);
        }
    }
}
