using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace DaldeVia.Deployment.Driver
{
    /// <summary>
    /// Store of the installed DaldeVia runtimes. Each version of DaldeVia.Deployment is copied with
    /// the assemblies beside it into a folder of its own, "ElleNia/Programs/Runtimes/&lt;version&gt;",
    /// which stays after the setup exits so the launchers of installed products can load it. A
    /// version counts as installed once its descriptor file, written last, is there.
    /// </summary>
    public class DriversManager
    {
        /// <summary>
        /// Name of the descriptor file (a serialized DaldeViaDeploymentDriver) in each version folder.
        /// </summary>
        public const string DescriptorFileName = "DaldeViaDeploymentDriver.xml";

        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(DaldeViaDeploymentDriver));

        /// <summary>
        /// Folders that may hold the installer's data, in the order they are tried: "ElleNia/Programs"
        /// under CommonApplicationData, then under ApplicationData, for a setup that may not write
        /// the first (a non-root user on Linux, where CommonApplicationData is /usr/share).
        /// </summary>
        public static string[] DataRoots
        {
            get
            {
                List<string> roots = new List<string>();
                foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.ApplicationData })
                {
                    string path = Environment.GetFolderPath(folder);
                    if (path != null && path != "")
                        roots.Add(path + Path.DirectorySeparatorChar + "ElleNia" + Path.DirectorySeparatorChar + "Programs");
                }
                return roots.ToArray();
            }
        }

        /// <summary>
        /// The store's folder under each of DataRoots, in the same order.
        /// </summary>
        public static string[] RuntimesRoots
        {
            get { return Array.ConvertAll(DataRoots, root => Path.Combine(root, "Runtimes")); }
        }

        /// <summary>
        /// True when the runtime of the given version is in the store.
        /// </summary>
        public virtual bool IsDriverInstalled(Version version)
        {
            return GetDriverForVersion(version, false) != null;
        }

        /// <summary>
        /// Reads the descriptor of the installed runtime of the given version. When it is missing,
        /// throws if throwOnFail is set, otherwise returns null. A damaged descriptor counts as
        /// missing, so the next setup installs the version again.
        /// </summary>
        public virtual DaldeViaDeploymentDriver GetDriverForVersion(Version version, bool throwOnFail)
        {
            if (version == null) throw new ArgumentNullException("version");
            foreach (string root in RuntimesRoots)
            {
                string dir = Path.Combine(root, version.ToString());
                string descriptor = Path.Combine(dir, DescriptorFileName);
                if (!File.Exists(descriptor)) continue;
                DaldeViaDeploymentDriver driver;
                try
                {
                    using (FileStream stream = new FileStream(descriptor, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        driver = (DaldeViaDeploymentDriver)serializer.Deserialize(stream);
                    }
                }
                catch (InvalidOperationException)
                {
                    continue;
                }
                // The folder the descriptor was found in is where the files are.
                driver.DriverInfo = NewDriverInfo(dir);
                return driver;
            }
            if (throwOnFail)
                throw new DeploymentBaseException(string.Format("Le runtime DaldeVia {0} n'est pas installé", version));
            return null;
        }

        /// <summary>
        /// Adds to references the assembly files beside the given assembly that it needs, directly
        /// or through each other, and to files their .pdb files. The assembly itself and the
        /// framework's assemblies are not added.
        /// </summary>
        public virtual void AppendAssemblyReferences(Assembly assembly, List<FileInfo> files, List<FileInfo> references)
        {
            if (assembly == null) throw new ArgumentNullException("assembly");
            // CodeBase is where the assembly was loaded from, also when it runs from a shadow copy.
            FileInfo self = new FileInfo(new Uri(assembly.CodeBase).LocalPath);
            Dictionary<string, bool> seen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            seen[self.FullName] = true;
            AppendReferences(assembly, self.DirectoryName, files, references, seen);
            // The forms' resources name their reader, System.Resources.Extensions, instead of
            // referencing it.
            FileInfo reader = new FileInfo(Path.Combine(self.DirectoryName, "System.Resources.Extensions.dll"));
            if (reader.Exists && !seen.ContainsKey(reader.FullName))
            {
                seen[reader.FullName] = true;
                references.Add(reader);
                AppendReferences(Assembly.LoadFrom(reader.FullName), self.DirectoryName, files, references, seen);
            }
        }

        private static void AppendReferences(Assembly assembly, string dir, List<FileInfo> files, List<FileInfo> references, Dictionary<string, bool> seen)
        {
            foreach (AssemblyName name in assembly.GetReferencedAssemblies())
            {
                FileInfo file = new FileInfo(Path.Combine(dir, name.Name + ".dll"));
                if (!file.Exists) file = new FileInfo(Path.Combine(dir, name.Name + ".exe"));
                if (!file.Exists || seen.ContainsKey(file.FullName)) continue;
                seen[file.FullName] = true;
                references.Add(file);
                FileInfo pdb = new FileInfo(Path.ChangeExtension(file.FullName, ".pdb"));
                if (pdb.Exists) files.Add(pdb);
                // LoadFrom returns the already loaded assembly when there is one.
                AppendReferences(Assembly.LoadFrom(file.FullName), dir, files, references, seen);
            }
        }

        /// <summary>
        /// Copies the assembly, its .pdb, the assemblies beside it that it needs, the given
        /// references and extra files into the version's folder of the store, then writes the
        /// descriptor. Uses the first root of RuntimesRoots that may be written.
        /// </summary>
        public virtual DaldeViaDeploymentDriver InstallDriver(DaldeViaDeploymentDriverVersionInfo versionInfo, Version version, Assembly assembly, FileInfo[] references, FileInfo[] extra)
        {
            if (version == null) throw new ArgumentNullException("version");
            if (assembly == null) throw new ArgumentNullException("assembly");

            List<FileInfo> files = new List<FileInfo>();
            List<FileInfo> needed = new List<FileInfo>();
            files.Add(new FileInfo(assembly.Location));
            FileInfo pdb = new FileInfo(Path.ChangeExtension(assembly.Location, ".pdb"));
            if (pdb.Exists) files.Add(pdb);
            AppendAssemblyReferences(assembly, files, needed);
            files.AddRange(needed);
            if (references != null) files.AddRange(references);
            if (extra != null) files.AddRange(extra);

            UnauthorizedAccessException denied = null;
            foreach (string root in RuntimesRoots)
            {
                try
                {
                    return CopyInto(Path.Combine(root, version.ToString()), versionInfo, files);
                }
                catch (UnauthorizedAccessException ex)
                {
                    denied = ex;
                }
            }
            throw new DeploymentBaseException(string.Format("Le runtime DaldeVia {0} n'a pu être installé dans aucun dossier", version), denied);
        }

        private static DaldeViaDeploymentDriver CopyInto(string dir, DaldeViaDeploymentDriverVersionInfo versionInfo, List<FileInfo> files)
        {
            Directory.CreateDirectory(dir);
            foreach (FileInfo file in files)
            {
                string target = Path.Combine(dir, file.Name);
                // A file already in the store (a setup run from there) is not copied onto itself.
                if (!string.Equals(Path.GetFullPath(target), file.FullName, StringComparison.OrdinalIgnoreCase))
                    file.CopyTo(target, true);
            }
            DaldeViaDeploymentDriver driver = new DaldeViaDeploymentDriver();
            driver.DriverInfo = NewDriverInfo(dir);
            driver.VersionInfo = versionInfo;
            using (FileStream stream = new FileStream(Path.Combine(dir, DescriptorFileName), FileMode.Create, FileAccess.Write))
            {
                serializer.Serialize(stream, driver);
            }
            return driver;
        }

        private static DaldeViaDeploymentDriverDriverInfo NewDriverInfo(string dir)
        {
            DaldeViaDeploymentDriverDriverInfo info = new DaldeViaDeploymentDriverDriverInfo();
            info.RuntimesDirectory = new DaldeViaDeploymentDriverDriverInfoRuntimesDirectory();
            info.RuntimesDirectory.value = dir;
            return info;
        }
    }
}
