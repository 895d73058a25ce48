/*
 * Prepares an AppDomain to run code from the package. StartRuntimeProcess hooks assembly
 * resolution for managed assemblies and extracts every native assembly, with its pdb when one is
 * stored, into a fresh temporary directory that is appended to the process PATH. Managed
 * assemblies are not written to disk by this code. TargetDomain_AssemblyResolve finds them in the
 * archive by name, and LoadFileAssembly loads their bytes, either in the current domain directly
 * or in another domain through a loader object created there.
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
using System.Diagnostics;
using System.IO;
using DaldeVia.Luna.Interfaces.Streams;

namespace DaldeVia.IO.Utils.Runtime
{
    public partial class AssembliesRuntimePackage
    {
        public virtual void StartRuntimeProcess(AppDomain TargetDomain)
        {
            ArgumentsHelper.CheckNullArg(TargetDomain, "TargetDomain");
            // The handler is registered first, so that later loads in the domain that the runtime
            // cannot resolve on its own are looked up in the archive.
            TargetDomain.AssemblyResolve += new ResolveEventHandler(TargetDomain_AssemblyResolve);


            String cacheDir = TemporaryStream.CreateTemporaryDirectory("AssembliesNativeCache");
            // Native DLLs are found by the Windows loader through PATH, so the cache directory is
            // appended for this process only, using the ';' separator.
            Environment.SetEnvironmentVariable("PATH", Environment.GetEnvironmentVariable("PATH") + ";" + cacheDir, EnvironmentVariableTarget.Process);


            //Extract all native assemblies to temporaly directory
            System.Collections.Generic.List<String> tempfiles = new System.Collections.Generic.List<String>();
            try
            {
                foreach (IVFSFile fhl in FindDlls(AssemblyRuntimeType.Native))
                {
                    String temppath = cacheDir + Path.DirectorySeparatorChar + fhl.Name;

                    // All native files are flattened into one directory, so two archive files with
                    // the same name, even in different folders, raise
                    // DuplicateNativeAssemblyNameException.
                    if (File.Exists(temppath)) throw new DuplicateNativeAssemblyNameException(fhl.Name);

                    using (FileStream fs = new FileStream(temppath, FileMode.Create))
                    {
                        // The path is recorded as soon as the file is created, so a copy that
                        // fails midway still hands its file to the cleanup in finally.
                        tempfiles.Add(temppath);
                        IStreamObject StrmDst = fhl.OpenData(true);
                        fs.Position = StrmDst.Position = 0;

                        MTBufferUtils.CopyStreams(StrmDst, new StreamCounterOverrider(fs), StrmDst.Length);

                        fs.Flush();
                        fs.Close();
                    }

                    if (fhl.Meta.FieldExists("pdb"))
                    {
                        // The symbols sit beside the DLL under the same base name, for example
                        // native.dll gets native.pdb.
                        temppath = Path.ChangeExtension(temppath, ".pdb");
                        using (FileStream fs = new FileStream(temppath, FileMode.Create))
                        {
                            tempfiles.Add(temppath);
                            IStreamObject StrmDst = fhl.Meta["pdb"].BlobStream;
                            fs.Position = StrmDst.Position = 0;

                            MTBufferUtils.CopyStreams(StrmDst, new StreamCounterOverrider(fs), StrmDst.Length);

                            fs.Flush();
                            fs.Close();
                        }

                    }
                }
            }
            finally 
            {
                // Runs whether extraction succeeded or not, handing every written file and the
                // cache directory to DeletionUtils.CreateDeletionProcess.
                DeletionUtils.CreateDeletionProcess(tempfiles.ToArray(), new String[] { cacheDir });
            }
        }

        protected System.Reflection.Assembly TargetDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                // The requested full name is matched with the ambiguity check on. If two managed
                // archive files match the same name, the lookup throws and the handler returns
                // null.
                IVFSFile fl = FindDll(args.Name, AssemblyRuntimeType.Managed, true);

                Assembly asm = LoadFileAssembly(fl);

                Debug.WriteLine( "AssembliesRuntimePackage::TargetDomain_AssemblyResolve Loaded : " + args.Name);

                return asm;
            }
            catch (Exception e)
            {
                Debug.WriteLine( "AssembliesRuntimePackage::TargetDomain_AssemblyResolve Failed" );
                Debug.WriteLine(e.ToString());
                // Returning null tells the runtime that this handler could not resolve the
                // assembly, instead of letting an exception escape the event.
                return null;
            }
        }
        public virtual Assembly LoadFileAssembly(IVFSFile file)
        {
            return LoadFileAssembly(file, AppDomain.CurrentDomain);
        }

        protected class __Distant__Assembly__Loader : MarshalByRefObject
        {
            public virtual Assembly ExecuteLoad(byte[] asm_b, byte[] pdb_b)
            {
                if (pdb_b == null) return Assembly.Load(asm_b);
                else return Assembly.Load(asm_b, pdb_b);
            }
        }

        public virtual Assembly LoadFileAssembly(IVFSFile file, AppDomain domain)
        {
            IStreamObject StrmDll = file.OpenData(true);

            IStreamObject StrmPdb = null;
            

            // Symbols are skipped when IgnoreDebugInfos is set, which is always the case off
            // Windows.
            if (!IgnoreDebugInfos && file.Meta.FieldExists("pdb"))
            {
                StrmPdb = file.Meta["pdb"].BlobStream;
            }


            
            byte[] asm_bin = new byte [StrmDll.Length];
            StrmDll.Position = 0;
            StrmDll.Read(asm_bin, 0, asm_bin.Length);
            
            byte[] pdb_bin = null;

            if (StrmPdb != null)
            {
                pdb_bin = new byte[StrmPdb.Length];
                StrmPdb.Position = 0;
                StrmPdb.Read(pdb_bin, 0, pdb_bin.Length);
            }

            //Check if thoses assemblies must be loaded in current AppDomain or in new one

            if (domain == AppDomain.CurrentDomain)
            {
                Assembly result = null;


                if (pdb_bin == null)
                    result = Assembly.Load(asm_bin);
                else
                    result = Assembly.Load(asm_bin, pdb_bin);

                return result;
            }
            else
            {   
                // The loader type is instantiated inside the target domain from this assembly's
                // file. Because it derives from MarshalByRefObject, the call returns a proxy, and
                // ExecuteLoad runs in that domain with the byte arrays marshaled across.
                __Distant__Assembly__Loader loader = (__Distant__Assembly__Loader)domain.CreateInstanceFromAndUnwrap(Assembly.GetExecutingAssembly().Location, typeof(__Distant__Assembly__Loader).FullName);

                return loader.ExecuteLoad(asm_bin, pdb_bin);
            }
        }
    }
}
