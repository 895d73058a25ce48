/*
 * Implements a directory of the virtual file system on top of a hierarchical data entry. Its
 * children are the entry's child entries, and a type mark stored on each child separates files
 * from directories. Child wrappers are built on demand and kept in two weak-reference maps keyed
 * by the child's real entry, so repeated lookups return the same live object until it is
 * collected. GetFile and GetDirectory accept multi-segment paths and create the intermediate
 * directories first. Delete, ObjectDestroy, the size totals and DoEnumerateProcess walk the tree
 * recursively through the Files and Directories properties.
 */
using DaldeVia.Data;
using DaldeVia.Data.Collections;
using DaldeVia.IO.Utils.VFS;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace DaldeVia.IO.Utils.VFS
{
    /// <summary>
    /// Fournit un dossier du système VFS
    /// </summary>
    public class StdVFSDirectory : StdVFSElement, IVFSDirectory, IVFSEnumerator
    {
        /// <summary>
        /// Cache of the file wrappers handed out by this directory, keyed by the child's RealEntry.
        /// Weak references let an unused wrapper be collected; a later lookup then builds a new one
        /// and overwrites the slot. Entries leave the map through the OnDelete handler added in
        /// GetFile, or when TryGetRunningFile finds a dead match.
        /// </summary>
        internal Dictionary<IDataEntry, DaldeVia.Data.Collections.WeakReference<StdVFSFile>> runningFiles = new Dictionary<IDataEntry, DaldeVia.Data.Collections.WeakReference<StdVFSFile>>();
        /// <summary>
        /// Same cache for subdirectory wrappers. A directory's Delete removes its own slot from its
        /// parent's map.
        /// </summary>
        internal Dictionary<IDataEntry, DaldeVia.Data.Collections.WeakReference<StdVFSDirectory>> runningDirectories = new Dictionary<IDataEntry, DaldeVia.Data.Collections.WeakReference<StdVFSDirectory>>();

        /// <inheritdoc />
        public StdVFSDirectory(StdVFSIOImage parent, StdVFSDirectory parentElem, IDataEntry key)
            : base(parent, parentElem, key)
        {
        }

        /// <summary>
        /// Procédure de destruction de l'objet
        /// </summary>
        internal override void ObjectDestroy()
        {
            // Children are destroyed before the base clears the parent links. An exception inside
            // one loop ends that loop only; the files loop and the base call still run.
            try
            {
                // Directories builds wrappers through LoadDirectory, so children not yet cached
                // get a wrapper here just to be destroyed.
                foreach (StdVFSDirectory elem_ in this.Directories)
                    elem_.ObjectDestroy();
            }
            catch { }
            try
            {
                foreach (StdVFSFile elem_ in this.Files)
                    elem_.ObjectDestroy();
            }
            catch { }
            base.ObjectDestroy();
        }

        /// <summary>
        /// Writes the directory type mark that getFilteredElements, FileExists and DirectoryExists
        /// read. An entry without this mark is not listed as a directory.
        /// </summary>
        internal void __init()
        {
            elementType = ElementType.VFS_Directory;
        }

        /// <summary>
        /// Retourne ou définit les attributs de l'élément actuel
        /// </summary>
        public override FileAttributes Attributes
        {
            get
            {
                // The Directory flag is added on both read and write, so a directory always
                // reports it even if the stored value lacks it.
                return checkAttributesSecur(base.Attributes, FileAttributes.Directory);
            }
            set
            {
                base.Attributes = checkAttributesSecur(value, FileAttributes.Directory);
            }
        }

        /// <summary>
        /// Retourne la valeur à conserver dans un FileAttributes conte 'value' en fonction de la non-présence d'un attribut 'neededEnum' à 'value'
        /// </summary>
        /// <param name="value">Attribut actuel</param>
        /// <param name="neededEnum">Attribut impératif</param>
        protected static FileAttributes checkAttributesSecur(FileAttributes value, FileAttributes neededEnum)
        {
            // Example: ReadOnly (1) with Directory (16) needed gives 1 & 16 = 0, so the result is
            // 17. A value that is already 17 is returned unchanged.
            if (!((value & neededEnum) == neededEnum))
                value = value | neededEnum;
            return value;
        }
        private string[] getFilteredElements(ElementType filter)
        {
            // Keeps only the child names whose stored type equals filter, in the order ChildNames
            // gives them. Children of any other type are left out.
            string[] names = Key.ChildNames;
            List<string> items = new List<string>();
            foreach (string key in names)
            {
                if (getElementType(Key.Child(key)) == filter)
                    items.Add(key);
            }
            return items.ToArray();
        }

        /// <summary>
        /// Retourne le tableau des noms des fichiers contenus dans ce dossier
        /// </summary>
        [Browsable(false)]
        public virtual string[] FileNames { get { return getFilteredElements(ElementType.VFS_File); } }

        /// <summary>
        /// Retourne le tableau des noms des dossiers contenus dans ce dossier
        /// </summary>
        [Browsable(false)]
        public virtual string[] DirectoryNames { get { return getFilteredElements(ElementType.VFS_Directory); } }

        /// <summary>
        /// Retourne le tableau des fichiers contenus dans ce dossier
        /// </summary>
        [Browsable(false)]
        public virtual IVFSFile[] Files
        {
            get
            {
                // The array is rebuilt on each call, but LoadFile reuses live cached wrappers, so
                // successive calls can return the same objects.
                String[] names = this.FileNames;
                List<IVFSFile> items = new List<IVFSFile>();
                for (int i = 0; i < names.Length; i++)
                    items.Add(LoadFile(Key.Child(names[i]), this));
                return items.ToArray();
            }
        }

        /// <summary>
        /// Supprime l'élément actuel
        /// </summary>
        public override void Delete()
        {
            // The directory first drops its slot in the parent's cache. It then deletes
            // subdirectories and files through their own Delete, and finally deletes its own entry
            // if Deletable. An exception from a child stops the walk before this entry is removed.
            if (ParentElement != null)
            {
                (ParentElement as StdVFSDirectory).runningDirectories.Remove(Key.RealEntry);
            }
            foreach (IVFSDirectory elem_ in this.Directories) elem_.Delete();
            foreach (IVFSFile elem_ in this.Files) elem_.Delete();
            base.Delete();
        }

        /// <summary>
        /// Retourne les dossiers contenus dans ce dossires
        /// </summary>
        [Browsable(false)]
        public virtual IVFSDirectory[] Directories
        {
            get
            {
                String[] names = this.DirectoryNames;
                List<IVFSDirectory> items = new List<IVFSDirectory>();
                for (int i = 0; i < names.Length; i++)
                    items.Add(LoadDirectory(Key.Child(names[i]), this));
                return items.ToArray();
            }
        }

        /// <summary>
        /// Teste si le chemin spécifié existe ou non
        /// </summary>
        /// <param name="ElementName">Chemin de l'élément à tester</param>
        /// <returns></returns>
        public virtual bool FileOrDirectoryExists(string ElementName)
        {
            // True for any child entry, whatever its type mark.
            return Key.ChildExists(ElementName);
        }

        /// <summary>
        /// Teste s'il existe un fichier du nom spécifié
        /// </summary>
        /// <param name="FileName">Nom du fichier à rechercher</param>
        /// <returns></returns>
        public virtual bool FileExists(string FileName)
        {
            // Existence is checked first, so a missing name returns false without reading a type
            // mark.
            if (!Key.ChildExists(FileName)) return false;
            else return getElementType(Key.Child(FileName)) == ElementType.VFS_File;
        }

        /// <summary>
        /// Teste s'il existe un dossier du nom spécifié
        /// </summary>
        /// <param name="DirectoryName">Nom du dossier à rechercher</param>
        /// <returns></returns>
        public virtual bool DirectoryExists(string DirectoryName)
        {
            if (!Key.ChildExists(DirectoryName)) return false;
            else return getElementType(Key.Child(DirectoryName)) == ElementType.VFS_Directory;
        }
        /// <summary>
        /// Retourne le Fichier spécifié par son nom
        /// </summary>
        /// <param name="FileName">Nom du fichier à recevoir</param>
        /// <param name="OpenMode">Mode d'ouverture du flux</param>
        /// <returns></returns>
        public virtual IVFSFile GetFile(string FileName, FileOpenMode OpenMode)
        {
            // Rejects a null, empty or ':'-containing name. For a path such as
            // "a<sep>b<sep>c.txt", createDirectoryForFile loads or creates "a", then "b", and
            // rewrites FileName to "c.txt". Those directories are created even in read modes,
            // before the file's existence is checked.
            checkNameValid(FileName, false);
            StdVFSDirectory parent = this;
            if (FileName.IndexOfAny(DSPathParser.DatabasePathSeparator) > -1)
                parent = createDirectoryForFile(ref FileName);

            // A directory of the same name blocks every mode. The three create modes throw
            // FileCreateException and the other modes throw FileNotFoundException.
            if (parent.DirectoryExists(FileName))
            {
                switch (OpenMode)
                {
                    case FileOpenMode.OpenOrCreate:
                    case FileOpenMode.Create:
                    case FileOpenMode.CreateNew:
                        throw new FileCreateException(string.Format("Un dossier nommé {0} existe déjà", FileName));
                    default: throw new FileNotFoundException(string.Format("L'élément {0} est un dossier", FileName));
                }
            }
            else if (OpenMode == FileOpenMode.Open || OpenMode == FileOpenMode.OpenRead || OpenMode == FileOpenMode.Read || OpenMode == FileOpenMode.ReadOnly)
            {
                // Only the four reading modes require the file to exist already; the other modes
                // go on and build a wrapper for a possibly new entry.
                if (!parent.FileExists(FileName))
                    throw new FileNotFoundException(string.Format("Fichier introuvable : {0}", FileName));
            }

            // The live cache is searched by name, ignoring case. The OnDelete handler is attached
            // only when LoadFile built a new wrapper, so each wrapper subscribes once and its slot
            // is removed when it is deleted.
            StdVFSFile ret = parent.TryGetRunningFile(FileName);
            if (ret == null)
            {
                bool was_in_cache;
                IDataEntry childKey = parent.Key.Child(FileName);
                ret = parent.LoadFile(childKey, parent, out was_in_cache);
                if (!was_in_cache)
                    ret.OnDelete += (sender, e) => { if (parent.runningFiles.ContainsKey(childKey.RealEntry)) parent.runningFiles.Remove(childKey.RealEntry); };
            }
            // __init runs on every returned file while the parent's entry is writable, whether the
            // file is new or not.
            if (!parent.Key.ReadOnly)
                ret.__init();
            return ret;
        }
        private StdVFSFile LoadFile(IDataEntry childKey, StdVFSDirectory parent)
        {
            bool _;
            return LoadFile(childKey, parent, out _);
        }
        /// <summary>
        /// The cache is keyed by RealEntry, so two child handles that resolve to the same real
        /// entry share one wrapper. A dead reference is replaced, and was_in_cache is true only
        /// when a live wrapper is returned.
        /// </summary>
        private StdVFSFile LoadFile(IDataEntry childKey, StdVFSDirectory parent, out bool was_in_cache)
        {
            was_in_cache = false;

            DaldeVia.Data.Collections.WeakReference<StdVFSFile> w_ref = null;
            if (runningFiles.TryGetValue(childKey.RealEntry, out w_ref))
            {
                if (w_ref.IsAlive)
                {
                    was_in_cache = true;
                    return w_ref.Target;
                }
            }

            StdVFSFile ret = new StdVFSFile(Parent, parent, childKey);
            runningFiles[childKey.RealEntry] = DaldeVia.Data.Collections.WeakReference<StdVFSFile>.Create(ret);
            return ret;
        }
        private StdVFSDirectory createDirectoryForFile(ref string FileName)
        {
            // RemoveEmptyEntries drops leading, trailing and doubled separators, so "a<sep><sep>b"
            // splits to ["a","b"]. When only one segment remains, this directory is returned and
            // FileName keeps its original text.
            string[] paths = FileName.Split(DSPathParser.DatabasePathSeparator, StringSplitOptions.RemoveEmptyEntries);
            if (paths.Length > 1)
            {
                StdVFSDirectory ret = this;

                for (int i = 0; i < paths.Length - 1; i++)
                {
                    // Each intermediate directory is created if missing. A file occupying that
                    // name makes GetDirectory throw DirectoryCreateException.
                    ret = (StdVFSDirectory)ret.GetDirectory(paths[i], true);
                }
                FileName = paths[paths.Length - 1];
                return ret;
            }
            else return this;
        }

        private void checkNameValid(string FileName, bool isDir)
        {
            // Both GetFile and GetDirectory use this check; the isDir flag only chooses the
            // parameter name and the wording of the message.
            if (FileName == null || FileName == "") throw new ArgumentNullException(isDir ? "DirectoryName" : "FileName");
            if (FileName.IndexOf(':') > -1) throw new ArgumentException("Un nom de " + (isDir ? "dossier" : "fichier") + " ne peut pas contenir de caractère ':'");
        }

        /// <summary>
        /// Retourne le dossier spécifié par son nom
        /// </summary>
        /// <param name="DirectoryName">Nom du dossier</param>
        /// <param name="CanCreate">Le créer s'il n'existe pas</param>
        /// <returns></returns>
        public virtual IVFSDirectory GetDirectory(string DirectoryName, bool CanCreate)
        {
            // An empty name without CanCreate means this directory. With CanCreate, an empty name
            // goes on to checkNameValid and throws ArgumentNullException.
            if (!CanCreate && (DirectoryName == null || DirectoryName == ""))
                return this;
            checkNameValid(DirectoryName, true);
            // After normalization, a name that reduces to "." also returns this directory.
            DirectoryName = DSPathParser.NormalizePath(DirectoryName);
            if (DirectoryName == ".") return this;
            StdVFSDirectory parent = this;
            // A file with this name throws DirectoryCreateException even when the caller only
            // wants to open the directory.
            if (parent.FileExists(DirectoryName))
                throw new DirectoryCreateException(string.Format("Un fichier nommé {0} existe déjà", DirectoryName));

            // Without CanCreate, a missing directory throws DirectoryNotFoundException.
            if (!CanCreate)
            {
                if (!parent.DirectoryExists(DirectoryName))
                    throw new DirectoryNotFoundException(string.Format("Dossier introuvable : {0}", DirectoryName));
            }

            // Computed on the whole name before any splitting. When a single-segment directory is
            // missing, init is true and __init stamps the directory mark on the new entry.
            bool init = !parent.DirectoryExists(DirectoryName);
            StdVFSDirectory ret = null;
            // For a multi-segment name, every segment but the last is created or loaded. The final
            // GetDirectory call on that parent then handles the last segment and its own __init.
            if (DirectoryName.IndexOfAny(DSPathParser.DatabasePathSeparator) > -1)
                ret = (StdVFSDirectory)createDirectoryForFile(ref DirectoryName).GetDirectory(DirectoryName, true);
            else if ((ret = parent.TryGetRunningDirectory(DirectoryName)) == null)
            {
                bool was_in_cache;
                IDataEntry childKey = parent.Key.Child(DirectoryName);
                // The lookup uses this directory's cache, which is parent's cache here because
                // parent is this.
                ret = LoadDirectory(childKey, parent, out was_in_cache);
            }

            if (init)
                ret.__init();
            return ret;
        }

        private StdVFSFile TryGetRunningFile(string Name)
        {
            // Scans the cache linearly for the first entry whose name matches, ignoring case. A
            // live match is returned. A dead match is removed after the loop, because removing it
            // during the foreach would invalidate the enumerator, and null is returned.
            bool remove = false;
            IDataEntry key = null;
            foreach (KeyValuePair<IDataEntry, DaldeVia.Data.Collections.WeakReference<StdVFSFile>> item in runningFiles)
            {
                if (item.Key.Name.Equals(Name, StringComparison.OrdinalIgnoreCase))
                {
                    if (item.Value.IsAlive)
                        return item.Value.Target;
                    remove = true;
                    key = item.Key;
                    break;
                }
            }
            if (remove)
            {
                runningFiles.Remove(key);
            }
            return null;
        }
        private StdVFSDirectory TryGetRunningDirectory(string Name)
        {
            // Same scan and removal as TryGetRunningFile, applied to the directory cache.
            bool remove = false;
            IDataEntry key = null;
            foreach (KeyValuePair<IDataEntry, DaldeVia.Data.Collections.WeakReference<StdVFSDirectory>> item in runningDirectories)
            {
                if (item.Key.Name.Equals(Name, StringComparison.OrdinalIgnoreCase))
                {
                    if (item.Value.IsAlive)
                        return item.Value.Target;
                    remove = true;
                    key = item.Key;
                    break;
                }
            }
            if (remove)
            {
                runningDirectories.Remove(key);
            }
            return null;
        }

        private StdVFSDirectory LoadDirectory(IDataEntry childKey, StdVFSDirectory parent)
        {
            bool _;
            return LoadDirectory(childKey, parent, out _);
        }
        private StdVFSDirectory LoadDirectory(IDataEntry childKey, StdVFSDirectory parent, out bool was_in_cache)
        {
            // Same scheme as the file LoadFile: the cache is keyed by RealEntry, a dead reference
            // is overwritten, and was_in_cache is true only for a live hit.
            was_in_cache = false;

            DaldeVia.Data.Collections.WeakReference<StdVFSDirectory> w_ref = null;
            if (runningDirectories.TryGetValue(childKey.RealEntry, out w_ref))
            {
                if (w_ref.IsAlive)
                {
                    was_in_cache = true;
                    return w_ref.Target;
                }
            }

            StdVFSDirectory ret = new StdVFSDirectory(Parent, parent, childKey);
            runningDirectories[childKey.RealEntry] = DaldeVia.Data.Collections.WeakReference<StdVFSDirectory>.Create(ret);
            return ret;
        }

        /// <summary>
        /// Efface les fichiers contenus dans ce dossier
        /// </summary>
        public virtual void ClearFiles()
        {
            // Deletes the child entries directly, without the element-level Delete, so the
            // Deletable check and the cache removal do not run.
            string[] names = FileNames;
            foreach (string name in names)
                Key.Child(name).Delete();
        }

        /// <summary>
        /// Efface les dossiers contenus dans ce dossier
        /// </summary>
        public virtual void ClearDirectories()
        {
            string[] names = DirectoryNames;
            foreach (string name in names)
                Key.Child(name).Delete();
        }

        /// <summary>
        /// Efface les fichiers et dossiers contenus dans ce dossier
        /// </summary>
        public virtual void Clear()
        {
            // Subdirectories are cleared before files.
            this.ClearDirectories();
            this.ClearFiles();
        }
        #region Extensions
        /// <summary>
        /// Retourne la taille totale des fichiers contenus dans ce dossier
        /// </summary>
        public virtual long Calculate_TotalFileSizes()
        {
            // Each file is opened in Open mode and its Size is added; for example, files of 10 and
            // 25 bytes give 35. A file that disappears between listing and opening throws
            // FileNotFoundException.
            string[] names = this.FileNames;
            long ret = 0;
            foreach (string name in names)
                ret += this.GetFile(name, FileOpenMode.Open).Size;
            return ret;
        }
        /// <summary>
        /// Retourne la taille totale des fichiers contenus dans ce dossier et de ses sous-dossiers
        /// </summary>
        public virtual long Calculate_TotalDirectorySizes()
        {
            // Depth-first total: this directory's own files plus each subdirectory's full total.
            long ret = this.Calculate_TotalFileSizes();
            string[] names = this.DirectoryNames;
            foreach (string name in names)
                ret += this.GetDirectory(name, false).Calculate_TotalDirectorySizes();
            return ret;
        }
        #endregion

        #region Process
        /// <summary>
        /// Traite les éléments du dossiers selon un handler
        /// </summary>
        public virtual void DoEnumerateProcess(IVFSProcessorHandler handler)
        {
            if (handler == null) throw new ArgumentNullException("handler");
            // The stack starts empty, so the root directory's handler call receives an empty
            // ancestor array.
            Stack<IVFSDirectory> parent_tree = new Stack<IVFSDirectory>();
            this.ProcessLevel(handler, parent_tree, this);
        }

        /// <summary>
        /// The handler sees each directory first and chooses through the out flags whether its
        /// files and subdirectories are visited. Stack.ToArray lists the nearest ancestor first.
        /// The current directory is pushed before its children are visited and popped before
        /// OnHandleLeaveDirectory, so the leave call gets the same ancestors as the entry call.
        /// Cancellation applies only to handlers implementing IVFSProcessorHandlerEx, yet every
        /// directory that was entered still gets its leave call. Elements already marked Deleted in
        /// the snapshot arrays are skipped.
        /// </summary>
        void ProcessLevel(IVFSProcessorHandler handler, Stack<IVFSDirectory> parent_tree, IVFSDirectory current)
        {
            IVFSProcessorHandlerEx ex = handler as IVFSProcessorHandlerEx;
            bool processFiles, processDirectories;

            handler.OnHandleDirectory(parent_tree.ToArray(), current, out processFiles, out processDirectories);

            parent_tree.Push(current);
            if (processFiles && (ex == null || !ex.CancelEnumeration))
            {
                IVFSFile[] files = current.Files;
                foreach (IVFSFile elem in files)
                {
                    if (!elem.Deleted)
                    {
                        handler.OnHandleFile(parent_tree.ToArray(), elem);
                        if (ex != null && ex.CancelEnumeration)
                            break;
                    }
                }
            }
            if (processDirectories && (ex == null || !ex.CancelEnumeration))
            {
                IVFSDirectory[] directories = current.Directories;
                foreach (IVFSDirectory elem in directories)
                {
                    if (!elem.Deleted)
                    {
                        this.ProcessLevel(handler, parent_tree, elem);
                        if (ex != null && ex.CancelEnumeration)
                            break;
                    }
                }
            }
            parent_tree.Pop();
            handler.OnHandleLeaveDirectory(parent_tree.ToArray(), current);
        }
        #endregion



        /// <summary>
        /// Teste si ce dossier est contenu dans le dossier spécifié en paramètre
        /// </summary>
        public bool IsChildOf(IVFSDirectory directory)
        {
            // Walks the ParentElement chain starting from this, comparing references, so a
            // directory counts as a child of itself. MoveTo relies on this to refuse moving a
            // directory into its own subtree.
            for (IVFSElement current_elem = this; current_elem != null; current_elem = current_elem.ParentElement)
            {
                if (current_elem == directory)
                    return true;
            }
            return false;
        }
    }
}
