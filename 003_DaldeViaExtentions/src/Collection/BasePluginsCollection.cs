#define TRACE

using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Xml;

using DaldeVia.Data;
using DaldeVia.Data.IO;
using DaldeVia.Data.Implementations.Luna;
using DaldeVia.Extentions;

namespace DaldeVia.Extentions.Collection {
	/// <summary>
	/// Wraps one assembly file and exposes only the loaded extensions whose runtime type can be
	/// assigned to T.
	/// </summary>
	public abstract class BasePluginElement<T> : MarshalByRefObject, IPluginElementGeneric<T>, IPluginElement
	where T : ExtentionModel {

		public string assembly_file;
		
		public abstract void AddAdditionnalSearchDir(string dir);

		public BasePluginElement(string assembly_file) {
			this.assembly_file = assembly_file;
		}
		
		private bool loaded = false;
		
		public virtual bool Loaded {
			get {
				return loaded;
			}
		}
		
		private Exception last_error = null;

		public virtual bool ContainsError {
			get {
				return ! (LastError == null);
			}
		}
		
		public virtual Exception LastError {
			get {
				return last_error;
			}
		}
		
		
		private T[] extentions = new T[0];
		
		public virtual T[] Extentions {
			get {
				// Reading the array triggers a load on first access.
				if (! loaded) LoadExtention();
				return extentions;
			}
		}
		
		/// <summary>
		/// Runs at most once; after a failure the element stays loaded with an empty array and the
		/// exception in LastError, so later calls do not retry.
		/// </summary>
		public virtual T[] LoadExtention() {
			if (! Loaded) {
				try {
					FileInfo file_info = new FileInfo(assembly_file); 
					// The assembly's own folder is registered as a search location before loading
					// so that its dependencies can be resolved.
					if (Directory.Exists(Path.GetDirectoryName(file_info.FullName))) AddAdditionnalSearchDir(Path.GetDirectoryName(file_info.FullName));
					ExtentionModel[] extention_pure_object = ExtentionsMem.DefaultExtentionsMem.LoadAssembly(file_info.FullName);
					List<T> map = new List<T>();
					foreach (ExtentionModel i in extention_pure_object) {
						// Null entries and extensions of other types are dropped silently.
						if (i != null) {
							if (typeof(T).IsAssignableFrom(i.GetType()))
								map.Add((T) i);
						}
					}
					extentions = map.ToArray();
				} catch(Exception ex) {
					extentions = new T[0];
					last_error = ex;
					Trace.WriteLine(ex.ToString());
				}
				// Set on both success and failure, which is what stops a second attempt.
				loaded = true;
			}
			return extentions;
		}
		
		public virtual ExtentionModel[] ObjExtentions {
			get {
				return ConvertTToExtentionModel(this.Extentions);
			}
		}
		
		public virtual ExtentionModel[] ObjLoadExtention() {
			return ConvertTToExtentionModel(LoadExtention());
		}
		
		/// <summary>
		/// Produces a new array on each call, so callers cannot alter the stored extension array
		/// through it.
		/// </summary>
		protected virtual ExtentionModel[] ConvertTToExtentionModel(T[] Extentions) {
			List<ExtentionModel> map = new List<ExtentionModel>();
			foreach (T i in Extentions) {
				map.Add(i); // Implicit cast
			}
			return map.ToArray();
		}
	}
	
	
	
	/// <summary>
	/// Représente une collection de Plugins
	/// </summary>
	public class BasePluginsCollection : MarshalByRefObject {

		/// <summary>
		/// Initialise une nouvelle instance de la classe BasePluginsCollection.
		/// </summary>
		/// <param name="DataFileName">Le fichier de base de donnée associé</param>
		/// <param name="readOnly">lecture seule</param>
		public BasePluginsCollection(string DataFileName, bool readOnly) :
		this(DataFileName, true, Path.GetDirectoryName(DataFileName)+Path.DirectorySeparatorChar+"Plugins", readOnly) {
		}
		
		protected virtual void LoadDefaults() {
			// Looks for the defaults file beside the entry executable, not beside the data file.
			string plFile = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "DefaultPlugins.plug");
			Trace.WriteLine("DefaultPlugins : "+plFile);
			if (File.Exists(plFile)) { // On le fait une fois
				// On charge les plugins par défaut dans le if
				AddDynamicPluginXml(plFile);
			}
		}

		/// <summary>
		/// Static, so turning it off affects every collection created afterwards in the process.
		/// </summary>
		private static bool enableDefaultsLoading = true;

		/// <summary>
		/// Indique wi on doit charger les plugins par défaut
		/// </summary>
		public static bool EnableDefaultsLoading {
			get {
				return enableDefaultsLoading;
			}
			set {
				enableDefaultsLoading = value;
			}
		}
		
		private List<string> dynamics_plugins = new List<string>();
		private string plugins_dir = null;
		
		/// <summary>
		/// Initialise une nouvelle instance de la classe BasePluginsCollection.
		/// </summary>
		/// <param name="DataFileName">Le nom du fichier</param>
		/// <param name="enable_dynamics">Autoriser ou non les Plugins Dynamiques</param>
		/// <param name="dynamics_dir">Le chemin d'accès aux Plugins Dynamiques</param>
		/// <param name="readOnly">lecture seule</param>
		public BasePluginsCollection(string DataFileName, bool enable_dynamics, string dynamics_dir, bool readOnly) {
			// Defaults are loaded before the data file is opened, so a failing defaults file
			// throws before any database is created.
			if (EnableDefaultsLoading) {
				LoadDefaults();
			}
			plugins_dir = dynamics_dir;
			// A null or empty name always throws here, so the else branch below that creates an
			// unnamed database is never reached.
			if (DataFileName == null || DataFileName == "") throw new ArgumentNullException("DataFileName");
			dataFile = null;
			
			// Initialisation de la Base de Données utilisée
			if (DataFileName != null && DataFileName != "") {
				if (readOnly) {
					// Read-only mode opens an existing file; otherwise Create is used on the given
					// name.
					dataFile = LunaDatabaseFactory.Factory.LoadFile(DataFileName, DatabaseOpenFileMode.ReadOnly);
				} else {
					dataFile = LunaDatabaseFactory.Factory.Create(DataFileName);
				}
			} else {
				dataFile = LunaDatabaseFactory.Factory.Create();
			}
			
			plKey = dataFile.RootKey.Child("Plugins/Collection");
			// Dynamic plugins are only scanned after plKey exists.
			if (enable_dynamics) LoadDynamicsPlugins();
		}
		
		/// <summary>
		/// Ajoute un Plugin dynamique
		/// </summary>
		/// <param name="file_name">L'emplacement du Plugin dynamique</param>
		public virtual void AddDynamicPlugin(string file_name) {
			if (file_name==null || file_name=="") throw new ArgumentNullException("file_name");
			FileInfo fi = new FileInfo(file_name);
			if (! fi.Exists) throw new FileNotFoundException(fi.FullName);
			// Paths are stored in full form so the same file given by different relative paths is
			// added once.
			if (dynamics_plugins.IndexOf(fi.FullName) < 0)
				dynamics_plugins.Add(fi.FullName);
		}
		
		private List<string> invalidDynamicsFiles = new List<string>();

		
		/// <summary>
		/// Obtient la liste alterable des Plugins dynamique non-chargés
		/// </summary>
		protected virtual List<string> ListInvalidDynamicsFiles {
			get {
				return invalidDynamicsFiles;
			}
		}
		
		/// <summary>
		/// Obtient les noms de fichiers Plugins Dynamique qui n'ont pas chargés
		/// </summary>
		public virtual string[] InvalidDynamicsFiles {
			get {
				return ListInvalidDynamicsFiles.ToArray();
			}
		}
		
		/// <summary>
		/// Charge les Plugins Dynamiques
		/// </summary>
		protected virtual void LoadDynamicsPlugins() {
			AddDynamicPluginDir(plugins_dir);
		}
		
		/// <summary>
		/// Ajoute un répertoire de plugins dynamiques
		/// </summary>
		/// <param name="pl_dir">Le chemin du Répertoire</param>
		public virtual void AddDynamicPluginDir(string pl_dir) {
			// A missing directory is ignored without error.
			DirectoryInfo dir_info = new DirectoryInfo(pl_dir);
			if (dir_info.Exists) {
				ExtentionsMem.AddSearchDir(dir_info.FullName);
				// Only description files are scanned; assemblies come from the addin entries
				// inside them.
				FileInfo[] fi = dir_info.GetFiles("*.plug");
				for(int i = 0; i < fi.Length; i++) {
					AddDynamicPluginXml(fi[i].FullName);
				}
			}
		}
		
		/// <summary>
		/// Ajoute un Plugin Dynamique à partir d'un fichier de description XML
		/// </summary>
		/// <param name="file_name">L'emplacement du fichier de description XML</param>
		public virtual void AddDynamicPluginXml(string file_name) {
			try {
				XmlDocument document = new XmlDocument();
				// External entities and DTDs are not resolved while reading description files.
				document.XmlResolver = null;
				document.Load(file_name);
				foreach (XmlNode node in document.ChildNodes) {
					// Only top-level IDE elements are read, matched without regard to case; other
					// root content is ignored.
					if (node.Name.ToUpper() == "IDE") {
						foreach(XmlNode sub in node.ChildNodes) {
							ParseXmlNode(sub, file_name);
						}
					}
				}
			} catch(Exception ex) {
				// Every failure, including ones from nested description files, is wrapped with the
				// file name, so a nested error is wrapped once per level.
				throw new InvalidOperationException(String.Format("Fichier de plugin {0} invalide\n{1}", file_name, ex), ex);
			}
		}

		private void ParseXmlNode(XmlNode sub, string xml_file) {
			if (sub.Name.ToUpper() == "ADDIN") {
				// A missing path attribute causes a null reference that is reported as an invalid
				// plugin file.
				string d_file_name = sub.Attributes["path"].Value;
				d_file_name = execute_global_file_test(xml_file, d_file_name);				
				AddDynamicPlugin(d_file_name);
			} else {
				if (sub.Name.ToUpper() == "SEARCHPATH") {
					string d_file_name = sub.Attributes["path"].Value;
					ExtentionsMem.AddSearchDir(d_file_name);
				} else {
					if (sub.Name.ToUpper() == "DIR") {
						string d_dir_name = sub.Attributes["path"].Value;
						if (!Directory.Exists(d_dir_name)) {
							// A directory that is not found as given is tried relative to this
							// assembly's folder, then relative to the description file; if neither
							// exists the original name is kept and later ignored.
							if (! execute_test_path_dir(ref d_dir_name, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)+Path.DirectorySeparatorChar+d_dir_name))
								execute_test_path_dir(ref d_dir_name, Path.GetDirectoryName(xml_file)+Path.DirectorySeparatorChar+d_dir_name);
						}
						AddDynamicPluginDir(d_dir_name);
					} else {
						if (sub.Name.ToUpper() == "ADDINXML") {
							string d_file_name = sub.Attributes["path"].Value;
							d_file_name = execute_global_file_test(xml_file, d_file_name);
							// Nested description files are read recursively; nothing prevents a
							// file from including itself.
							AddDynamicPluginXml(d_file_name);
						}
					}
				}
			}
		}
		
		
		private static string execute_global_file_test(string xml_file, string d_file_name) {
			if (!File.Exists(d_file_name)) {
				// Same lookup order as for directories; if no candidate exists the original name
				// is returned and AddDynamicPlugin then throws FileNotFoundException.
				if (! execute_test_path(ref d_file_name, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)+Path.DirectorySeparatorChar+d_file_name))
					execute_test_path(ref d_file_name, Path.GetDirectoryName(xml_file)+Path.DirectorySeparatorChar+d_file_name);
			}
			return d_file_name;
		}
		
		private static bool execute_test_path_dir(ref string d_dir_name, string test) {
			if (Directory.Exists(test)) {
				d_dir_name = test;
				return true;
			}
			return false;
		}

		private static bool execute_test_path(ref string d_file_name, string test) {
			if (File.Exists(test)) {
				d_file_name = test;
				return true;
			}
			return false;
		}
		
		IDatabase dataFile;
		
		/// <summary>
		/// Valide les changements sur la collection
		/// </summary>
		public virtual void Commit() {
			// Throws rather than silently skipping when opened read-only.
			if (dataFile.ReadOnly)
				throw new ReadOnlyException("Le fichier est en lecture seule");
			dataFile.Commit();
		}
		
		/// <summary>
		/// Décharge le contenu
		/// </summary>
		public virtual void Unload() {
			// Unload commits pending changes itself, except in read-only mode.
			if (! dataFile.ReadOnly) {
				dataFile.Commit();
			}
			dataFile.Close();
			
			dataFile = null;
			// The collection is unusable after Unload; PluginFiles and AddDynamicPlugin would then
			// throw.
			dynamics_plugins = null;
		}
		
		/// <summary>
		/// Retourne toute les clefs des Plugins installés
		/// </summary>
		public virtual string[] PluginKeys {
			get {
				return plKey.ChildNames;
			}
		}
		
		/// <summary>
		/// Retourne tout les Plugin installés.
		/// </summary>
		public virtual string[] PluginFiles {
			get {
				List<string> list = new List<string>();
				// Installed entries whose file no longer exists are skipped, and dynamic plugins
				// are appended after them without removing duplicates.
				foreach (string i in PluginKeys)
					if (PluginExists(i))
						list.Add(PluginFile(i));
				list.AddRange(dynamics_plugins.ToArray());
				return list.ToArray();
			}
		}
		
		IDataEntry plKey;
		
		public virtual IDataEntry PluginEntry(string key) {
			return plKey.Child(key);
		}

		/// <summary>
		/// Retourne l'emplacement d'un Plugin installé
		/// </summary>
		/// <param name="key">La clef associé</param>
		public virtual string PluginFile(string key) {
			// Reads the FileName value stored by Install for that key.
			return plKey.Child(key)["FileName"].Value;
		}
		
		/// <summary>
		/// Teste si un Plugin est installé
		/// </summary>
		/// <param name="key">La clef associé</param>
		public virtual bool PluginExists(string key) {
			return File.Exists(PluginFile(key));
		}
		
		/// <summary>
		/// Supprime un Plugin dans la collection
		/// </summary>
		/// <param name="key">La clef associé</param>
		public virtual void Uninstall(string key) {
			plKey.Child(key).Delete();
		}
		
		/// <summary>
		/// Installe un Plugin dans la collection
		/// </summary>
		/// <param name="key">La clef associé</param>
		/// <param name="file">L'emplacement du Plugin</param>
		public virtual void Install(string key, string file) {
			plKey.Child(key)["FileName"].Value = file;
		}
	}
}
