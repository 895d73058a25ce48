/*
 * Keeps a registry of running extension instances and helps the runtime find assemblies for them.
 * Assembly loading scans the exported types of an assembly. Each type that implements
 * ExtentionModel, carries an ExtentionAttribute and has a public parameterless constructor is
 * instantiated once and registered through AddExtention under the unique id taken from that
 * attribute. The static constructor sets up the shared search directories and a default instance,
 * then hooks two AssemblyResolve handlers. One handler looks up assemblies already loaded in the
 * domain, and the other probes the search directories for "<simple name>.dll".
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Diagnostics;

using DaldeVia.Data.Collections;

namespace DaldeVia.Extentions
{
    /// <summary>
    /// Derives from MarshalByRefObject, so a caller in another AppDomain reaches the instance
    /// through a proxy and does not get a copy.
    /// </summary>
    public class ExtentionsMem : MarshalByRefObject
    {



        /// <summary>
        /// Created once by the static constructor, which also makes it the owner of every extension
        /// found in this library's own assembly.
        /// </summary>
        private static ExtentionsMem defaultExtentionsMem;
        public static ExtentionsMem DefaultExtentionsMem { get { return defaultExtentionsMem; } }

        /// <summary>
        /// Shared by all instances and used as its own lock object. Keys are the full directory
        /// paths.
        /// </summary>
        static Dictionary<NotCaseSensitiveString, DirectoryInfo> searchDirs;// les endroit où aller chercher les assemblies
        public static Dictionary<NotCaseSensitiveString, DirectoryInfo> SearchDirs { get { return ExtentionsMem.searchDirs; } }
        /// <summary>
        /// Null, empty or missing directories are ignored. A path already present, compared by its
        /// full name, is not added twice.
        /// </summary>
        public static void AddSearchDir(string path)
        {
            if (path != null && path != "")
            {
                DirectoryInfo d = new DirectoryInfo(path);
                if (d.Exists)
                {
                    lock(SearchDirs)
                    {
                        if (!SearchDirs.ContainsKey(d.FullName))
                            SearchDirs[d.FullName] = new DirectoryInfo(path);
                    }
                }
            }
        }

        /// <summary>
        /// The order matters here. searchDirs must exist before the default instance loads an
        /// assembly, because LoadAssembly calls AddSearchDir, which locks SearchDirs.
        /// </summary>
        static ExtentionsMem()
        {
            searchDirs = new Dictionary<NotCaseSensitiveString, DirectoryInfo>();
            defaultExtentionsMem = new ExtentionsMem();
            // permet de relier manuellement cette classe à l'énumerateur d'assembly
            defaultExtentionsMem.LoadAssembly(System.Reflection.Assembly.GetExecutingAssembly());
            // The locator subscribes to AssemblyResolve before the directory-probing handler
            // below, so assemblies already seen in the domain are offered first.
            AssemblyLocator.Init();
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        }
        static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {

            
            Trace.WriteLine("ExtentionsMemResolve:" + args.Name);
            // déterminons le nom de l'assemblie
            if (SearchDirs.Count > 0)
            {
                if (args.Name != null && args.Name != "" && args.Name.IndexOf(",") > -1)
                {
                    string asmname = args.Name.Substring(0, args.Name.IndexOf(","));
                    if (asmname != null && asmname != "" && asmname.Length > 0)
                    {
                        string canonicalName = asmname;
                        asmname += ".dll";
                        //on se met localement à l'abri de ce soucier de l'état actuelle des search dirs
                        List<DirectoryInfo> searchDirsCopy = new List<DirectoryInfo>();
                        // The directories are copied under the lock, so loading files below does
                        // not hold the lock and is not disturbed by concurrent AddSearchDir calls.
                        lock (SearchDirs)
                        {
                            foreach (DirectoryInfo d in SearchDirs.Values)
                                searchDirsCopy.Add(d);
                        }
                        foreach (DirectoryInfo d in searchDirsCopy)
                        {
                            if (d.Exists && File.Exists(Path.Combine(d.FullName, asmname)))
                            {
                                Assembly asm = Assembly.LoadFile(Path.Combine(d.FullName, asmname));
                                Trace.WriteLine("-- item :" + asm.FullName + " && " + asm.GetName().Name);
                                // bon on l'approuve ou pas ? 
                                if ((asm.FullName == args.Name)
                                    || (asm.GetName().Name == canonicalName))
                                {
                                    Trace.WriteLine("-- found");
                                    return asm;
                                }
                            }
                        }
                    }
                }
            }
            Trace.WriteLine("-- not found");
            return null;
        }

        // contient la collection d'extention qui sont en cours de fonctionnent
        protected Dictionary<NotCaseSensitiveString , ExtentionModelContainer> runningExtentions = new Dictionary<NotCaseSensitiveString, ExtentionModelContainer>();
        /// <summary>
        /// Permet de contenir les Extentions déjà chargées en mémoire
        /// </summary>
        private Dictionary<ConstructorInfo, ExtentionModel> alreadyInvokedConstructors = new Dictionary<ConstructorInfo, ExtentionModel>();
        private Dictionary<Assembly, ExtentionModel[]> alreadyInvokedAsms = new Dictionary<Assembly, ExtentionModel[]>();

        /// <summary>
        /// Returns true as soon as any custom attribute on t (inherited ones included) is the
        /// desired type or derives from it.
        /// </summary>
        public static bool checkAttributes(Type t, Type desiredAttributeType)
        {
            foreach (Attribute att in Attribute.GetCustomAttributes(t))
            {
                if (desiredAttributeType.IsAssignableFrom(att.GetType()))
                {
                    return true;
                }
            }
            return false;
        }

        

        
        protected virtual extentionValues extractExtentionValues(Type t)
        {
            if (t.GetInterface("ExtentionModel") == null)
                throw new ArgumentException("Le type ne décend pas de DaldeVia.Extentions.ExtentionModel");
            foreach (Attribute att in Attribute.GetCustomAttributes(t))
            {
                if (typeof(ExtentionAttribute).IsAssignableFrom(att.GetType()))
                {
                    ExtentionAttribute ext = (ExtentionAttribute)att;

                    extentionValues ret = new extentionValues();
                    ret.typeId = ext.ExtentionTypeId;
                    ret.uniqueId = ext.ExtentionUniqueId;
                    if (ext.GenerateVersionSpecificId)
                    {
                        // des id spécifique sont générée, supervisé à partir de l'unique id
                        ret.uniqueId += ":ver-" + t.Assembly.GetName().Version.ToString();
                        if (t.Assembly.ManifestModule != null)
                        {
                            ret.uniqueId += ":id-" + t.Assembly.ManifestModule.ModuleVersionId.ToString();
                        }
                        Trace.WriteLine(String.Format("Modification de l'id d'une extention : {0}", ret.uniqueId));
                    }

                    // A null unique id throws when its Length is read, and this block turns that
                    // case into an invalid result.
                    try
                    {
                        ret.Valid = ret.uniqueId.Length > 0;
                    }
                    catch
                    {
                        ret.Valid = false;
                    }
                    return ret;                    
                }
            }
            // A type without an ExtentionAttribute yields an invalid result, with both ids null.
            return new extentionValues() { Valid = false, typeId = null, uniqueId = null };
        }

        /// <summary>
        /// Builds the text used in the duplicate-id error message. A model that is not registered
        /// has a null type id, so nothing follows the "@".
        /// </summary>
        public virtual string GetExtentionIdHelper(ExtentionModel model, string id)
        {
            return model.ExtentionName + " : " + model.ExtentionDescription + " " + id + "@" + GetExtentionTypeId(model);
        }

        /// <summary>
        /// Rejects null and invalid models with argument exceptions, and rejects a duplicate unique
        /// id with InvalidOperationException. A model whose Load returns false is dropped without
        /// an error. AfterLoad is only called after registration, so the model can already find
        /// itself through GetExtentionUniqueId.
        /// </summary>
        public virtual void AddExtention(ExtentionModel model)
        {
            if (model == null)
                throw new ArgumentNullException("model");
            extentionValues ext = extractExtentionValues(model.GetType());
            if (!ext.Valid)
                throw new ArgumentException("model is invalid");

            CheckAlreadyRunning(model, ext);
            if (model.Load())
            {
                ExtentionModelContainer container= new ExtentionModelContainer(ext.typeId, model);
                runningExtentions[ext.uniqueId] = container;
                model.AfterLoad(this);
            }
            
        }
        private void CheckAlreadyRunning(ExtentionModel model, extentionValues extValues)
        {
            if (isExtentionRunning(extValues.uniqueId))
            {
                // envoie une explication du pourquoi du comment de la raison de l'erreur
                string type;
				// The message names both the registered module and the rejected one, and both are
				// described with the shared unique id.
				throw new InvalidOperationException(
						String.Format("Une autre extention avec le même id {0} est déjà en cours d'exécution.\nmodule déjà chargé : {1}\nmodule échoué : {2}",
							extValues.uniqueId,
							GetExtentionIdHelper(getExtention(extValues.uniqueId, out type), extValues.uniqueId),
							GetExtentionIdHelper(model, extValues.uniqueId))
							);

            }
	    }
		/// <summary>
		/// Null or empty ids always count as not running.
		/// </summary>
		public virtual bool isExtentionRunning(string uniqueId)
		{
			if (uniqueId == null || uniqueId == "") return false;
			return runningExtentions.ContainsKey(uniqueId);
		}
		public virtual void removeExtention(string uniqueId)
		{
			// this code is not warranty, because an agent can add or delete this dictionnary directly, whitout this using this methode
			if (isExtentionRunning(uniqueId))
				runningExtentions.Remove(uniqueId);
		}
		/// <summary>
		/// Throws ArgumentException for an unknown id, so callers should check isExtentionRunning
		/// first. Otherwise it also returns the stored type id.
		/// </summary>
		public virtual ExtentionModel getExtention(string uniqueId, out string typeId)
		{
			if (isExtentionRunning(uniqueId))
			{
				ExtentionModelContainer container = runningExtentions[uniqueId];
				typeId = container.ExtentionTypeId;
                return container.Extention;
			}
			else
				throw new ArgumentException("uniqueId n'est pas enregistré");
		}

		/// <summary>
		/// Scans all running entries in a linear search, matching by reference. It returns null
		/// when obj is null or not registered.
		/// </summary>
		public virtual string GetExtentionTypeId(ExtentionModel obj)
		{
			if (obj == null)
				return null;
			foreach (KeyValuePair<NotCaseSensitiveString, ExtentionModelContainer> kvp in runningExtentions)
			{
				if (kvp.Value.Extention == obj )
					return kvp.Value.ExtentionTypeId;
			}
			return null;
		}
		/// <summary>
		/// Like GetExtentionTypeId, but it returns the registry key, which is the unique id, of the
		/// matching instance.
		/// </summary>
		public virtual string GetExtentionUniqueId(ExtentionModel obj)
		{
			if (obj == null)
				return null;

			foreach (KeyValuePair<NotCaseSensitiveString, ExtentionModelContainer> kvp in runningExtentions)
			{
				if (kvp.Value.Extention == obj)
					return kvp.Key;
			}
			return null;

		}

		/// <summary>
		/// A null or empty typeId returns every running extension. Otherwise type ids are compared
		/// ordinally, ignoring case. The result is a new dictionary, so changing it does not touch
		/// the registry.
		/// </summary>
		public virtual Dictionary<NotCaseSensitiveString, ExtentionModel> getExtentions(string typeId)
		{
			Dictionary<NotCaseSensitiveString, ExtentionModel> ret = new Dictionary<NotCaseSensitiveString, ExtentionModel>();

			foreach (string key in runningExtentions.Keys)
			{
				if (typeId == null || typeId == "" || runningExtentions[key].ExtentionTypeId.Equals(typeId, StringComparison.OrdinalIgnoreCase))
				{
					// on ajoute le type
					ret[key] = runningExtentions[key].Extention;
				}
			}
			return ret;
		}
		public virtual Dictionary<NotCaseSensitiveString, ExtentionModel> getExtentions()
		{
			return getExtentions("");
		}
		/// <summary>
		/// Maps each scanned assembly to the instances created from it. LoadAssembly accesses it
		/// under the alreadyInvokedConstructors lock.
		/// </summary>
		public virtual Dictionary<Assembly, ExtentionModel[]> RunningAssemblies { get { return alreadyInvokedAsms; } }


        private bool IsConstructorInvoked(ConstructorInfo ci)
        {
            lock (alreadyInvokedConstructors)
                return alreadyInvokedConstructors.ContainsKey(ci);
        }

        /// <summary>
        /// Loads the file with Assembly.LoadFrom, then goes through the cached scan.
        /// </summary>
        public virtual ExtentionModel[] LoadAssembly(string AssemblyFile)
        {
            Assembly asm = Assembly.LoadFrom(AssemblyFile);
            return LoadAssembly(asm);
        }
        /// <summary>
        /// Constructor and registration errors are only traced and do not stop the scan.
        /// </summary>
        public virtual ExtentionModel[] LoadAssembly(Assembly asm)
        {
            return LoadAssembly(asm, false);
        }
        /// <summary>
        /// A cached assembly returns its earlier array without scanning again. A non-GAC assembly
        /// that has a file on disk adds its folder to the search directories, so its dependencies
        /// can later be probed there. If ThrowError rethrows, the assembly is not cached, and a
        /// later call rescans it while skipping constructors that already succeeded.
        /// </summary>
        public virtual ExtentionModel[] LoadAssembly(Assembly asm, bool ThrowError)
        {
            ExtentionModel[] ret;
            lock (alreadyInvokedConstructors)
                if (RunningAssemblies.TryGetValue(asm, out ret))
                    return ret;

            // on ajoute le chemin de l'assembly dans le cache des endroits généralement à aller cherché
            if (!asm.GlobalAssemblyCache)
            {
                // on ne fait que ajouter les dossiers jusqu'au moment où l'erreur attendu existera
                //exemple : Tried to invoke a constructor DaldeVia.BW.Objects.Library.GameAPI.TousLesMatchsProvider, but got a version A.B.C.D corresponding to X.Y.Z.W.
                if (asm.Location != null && asm.Location != "" && File.Exists(asm.Location))
                    if (Directory.Exists(Path.GetDirectoryName(asm.Location)))
                        AddSearchDir(Path.GetDirectoryName(asm.Location));
            }

            // Holds only the instances created and recorded by this call. These also include
            // models whose Load returned false, since their constructor is still recorded.
            List<ExtentionModel> lst = new List<ExtentionModel>();
            bool contientModele = false;
            // GetInterfaces also returns interfaces that are inherited, so indirect implementers
            // of ExtentionModel qualify.
            foreach (Type t in asm.GetExportedTypes())
            {
                contientModele = false;
                foreach (Type interfaceType in t.GetInterfaces())
                {
                    if (interfaceType == typeof(ExtentionModel))
                    {
                        contientModele = true;
                        break;
                    }
                }

                if (!contientModele)
                    continue;

                if (!checkAttributes(t, typeof(Extentions.ExtentionAttribute)))
                    continue;
                if (contientModele)
                {

                    // on appelle le constructeur
                    ConstructorInfo ci = t.GetConstructor(new Type[0] { });
                    // Types that have no public parameterless constructor are skipped silently.
                    if (ci != null)
                    {
                        if (!IsConstructorInvoked(ci))
                        {
                            try
                            {
                                // The constructor runs outside the lock, so two threads can each
                                // build an instance. Only the first one to enter the locked block
                                // registers its instance, and the other instance is discarded.
                                ExtentionModel invokedRet = (ExtentionModel)ci.Invoke(new object[0] { });
                                // deux threads peuvent appeler le constructeur en même temps
                                lock (alreadyInvokedConstructors)
                                {
                                    if (!alreadyInvokedConstructors.ContainsKey(ci))
                                    {
                                        // on essai d'enregistrer l'extention seulement maintenant en vu que la totalité de l'asm doit être
                                        // également présente
                                        AddExtention(invokedRet);
                                        alreadyInvokedConstructors[ci] = invokedRet;
                                        lst.Add(invokedRet);
                                    }
                                }
                                
                            }
                            catch (Exception e)
                            {
                                // Exceptions from the constructor arrive wrapped in a
                                // TargetInvocationException. Exceptions from AddExtention arrive
                                // as they are. In both cases the constructor is not recorded.
                                if (ThrowError)
                                    throw;
                                Trace.WriteLine(e.ToString());
                            }
                        }
                    }

                }
                
            }
            // The results are cached after the scan so that later calls return the same instances.
            lock (alreadyInvokedConstructors)
                RunningAssemblies[asm] = lst.ToArray();
            return lst.ToArray();
        }

        /// <summary>
        /// Records every assembly loaded after Init, under its full name and under its lowercased
        /// simple name. This lets a request be answered exactly or by name alone.
        /// </summary>
        private static class AssemblyLocator
        {
            static Dictionary<string, Assembly> assemblies;
            static Dictionary<string, Assembly> softassemblies;
            public static void Init()
            {
                // analyse les id d'assembly et crée le nom fraicheument assemblé
                assemblies = new Dictionary<string, Assembly>();
                softassemblies = new Dictionary<string, Assembly>();
                AppDomain.CurrentDomain.AssemblyLoad += new AssemblyLoadEventHandler(CurrentDomain_AssemblyLoad);
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            }

            /// <summary>
            /// Tries the exact full name first, then the lowercased simple name parsed from the
            /// request. A name that cannot be parsed falls through and returns null.
            /// </summary>
            static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
            {
                // il existe deux inferace d'assembly. Une qui décrit complétement une assembly et une qui essai de
                // demander à gac de fournir l'assemblée correspondante
                // on commence par tester si l'assembly entièrement décrite à déjà fait son apparition
                Assembly ret = null;
                if (assemblies.TryGetValue(args.Name, out ret))
                {
                    return ret;
                }
                else
                {
                    try
                    {
                        AssemblyName asmName = new AssemblyName(args.Name);
                        if (softassemblies.TryGetValue(asmName.Name.ToLower(), out ret))
                        {
                            return ret;
                        }
                    }
                    catch
                    {
                    }

                }
                return ret;

            }

            /// <summary>
            /// Later loads overwrite earlier entries, so the simple-name lookup returns the most
            /// recently loaded assembly with that name.
            /// </summary>
            static void CurrentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args)
            {
                // on ajoute l'assembly chargée aux asssemblies ressencées
                Assembly newLoad = args.LoadedAssembly;
                assemblies[newLoad.FullName] = newLoad;
                softassemblies[newLoad.GetName().Name.ToLower()] = newLoad;
            }


        }

        /// <summary>
        /// Pairs a running instance with the type id it was registered under. getExtentions filters
        /// on that type id.
        /// </summary>
        protected class ExtentionModelContainer : MarshalByRefObject
        {
            private string extentionTypeId = "";
            private ExtentionModel extention = null;

            public string ExtentionTypeId { get { return extentionTypeId; } }
            public ExtentionModel Extention { get { return extention; } }

            public ExtentionModelContainer(string extTypeId, ExtentionModel ext)
            {
                this.extentionTypeId = extTypeId;
                this.extention = ext;
            }
        }

        /// <summary>
        /// The result of reading the attribute. Valid is false when no attribute is present or the
        /// unique id is empty or null.
        /// </summary>
        protected struct extentionValues
        {
            public string typeId;
            public string uniqueId;
            public bool Valid;
        }
    }
}
