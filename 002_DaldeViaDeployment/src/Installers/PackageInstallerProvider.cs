using System;
using System.Collections.Generic;
using System.Text;
using DaldeVia.Deployment.Package;
using DaldeVia.Deployment.Media;
using System.IO;
using DaldeVia.Deployment.Helpers;
using System.Reflection;
using DaldeVia.Deployment.Driver.Processors;
using DaldeVia.Deployment.Driver;
using DaldeVia.Luna;
using DaldeVia.Luna.BaseTypes;
using DaldeVia.Luna.Interfaces.Streams;
using DaldeVia.Data;
using DaldeVia.Data.IO;
using System.Diagnostics;
using DaldeVia.Deployment.Driver.Indexer;
using DaldeVia.IO.Utils.BackupStorage;
using DaldeVia.Data.Collections;
using DaldeVia.Data.Models;
using System.Runtime.CompilerServices;
using DaldeVia.Extentions;
using DaldeVia.IO.Utils;
using System.Windows.Forms;
using DaldeVia.Deployment.Listers;
using DaldeVia.Deployment.Installers.Interfaces;
using DaldeVia.Deployment.Installers.DreamPlugins;
using DaldeVia.IO.Utils.VFS;
using DaldeVia.Deployment.Driver.Native;

namespace DaldeVia.Deployment.Installers
{
    /// <summary>
    /// Drives the installation of one package: target path resolution, file and folder extraction,
    /// shortcuts, runtime launcher and disk space estimate. It derives from MarshalByRefObject, so
    /// callers in another AppDomain work through a proxy instead of a serialized copy.
    /// </summary>
    public class PackageInstallerProvider : MarshalByRefObject , IDisposable
    {

        #region Event OnSubMessage
        /// <summary>
        /// Décrit une méthode à appeler pour recevoir les controles de message.
        /// </summary>
        public delegate void SubMessageDelegateHandler(string sub_message, int sub_progress_max, int sub_progress_current);
        /// <summary>
        /// Evenment permettant la réception des messages de modulation du progrès de l'installation.
        /// </summary>
        public event SubMessageDelegateHandler OnSubMessage;
        /// <summary>
        /// Invoke the OnSubMessage Event.
        /// </summary>
        public virtual void RaiseSubMessage(String sub_message, Int32 sub_progress_max, Int32 sub_progress_current)
        {
            // Raising with no subscriber does nothing.
            if (OnSubMessage != null) OnSubMessage(sub_message, sub_progress_max, sub_progress_current);
        }
        #endregion

        /// <summary>
        /// Décrit une méthode sans paramètre ni retour.
        /// </summary>
        public delegate void StdMethodHandler();

        /// <summary>
        /// Gestionnaire globalisé pour l'installation.
        /// </summary>
        InstallerGlobalizationService globalizationService = null;
        /// <summary>
        /// Provider par défaut permettant la lecture des ressources de l'installation.
        /// </summary>
        InstallerGlobalizationService defaultGlobalizationService = new InstallerGlobalizationService(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
        /// <summary>
        /// Obtient le gestionnaire globalisé de l'installation.
        /// </summary>
        public virtual InstallerGlobalizationService GlobalizationService
        {
            get { return globalizationService; }
            set { globalizationService = value; }
        }

        /// <summary>
        /// Méthode permettant de forcer la regénération du service de globalisation. à utiliser quand il y a un contexte non, comme des ressources non embarquées.
        /// </summary>
        /// <param name="forceCreate"></param>
        public virtual void GenerateGlobalizationService(Boolean forceCreate)
        {
            // Keeps a service that was explicitly assigned (anything other than the default)
            // unless forceCreate is true. The default service always gets replaced.
            if (!forceCreate &&
                GlobalizationService != null && !ReferenceEquals(GlobalizationService, defaultGlobalizationService)) return;
            //Treatment for extracting globalization service.
            String temporaryPath = TemporaryStream.CreateTemporaryDirectory("InstallerLanguages");
            if (!Directory.Exists(temporaryPath)) Directory.CreateDirectory(temporaryPath);
            //Obtain the set of ressources.
            DeletionUtils.CreateDeletionProcess(new String[] { }, new[] { temporaryPath });
            IDataEntry entry = Package.GlobalizationResourcesKey;
            String[] children = entry.ChildNames;
            foreach (String child in children)
            {
                FileStream stream = new FileStream(Path.Combine(temporaryPath, child), FileMode.Create);
                try
                {
                    // The file is handed to CreateDeletionProcess right after it is created and
                    // before the copy that can throw, so it is registered even when extraction
                    // fails.
                    DeletionUtils.CreateDeletionProcess(new[] { Path.Combine(temporaryPath, child) }, new String[] { });
                    IStreamObject o = entry.Child(child).ValueField.BlobStream;
                    o.Position = stream.Position = 0;
                    MTBufferUtils.CopyStreams(o, new StreamCounterOverrider(stream), o.Length);
                    stream.Flush();
                }
                finally
                {
                    if (stream != null)
                        stream.Dispose();
                }
            }
            // The new service reads from the temporary directory, which now holds one file per
            // child of the globalization resources entry.
            GlobalizationService = new InstallerGlobalizationService(temporaryPath);
        }

        /// <summary>
        /// Contient les extentions statiques chargées pour l'installation. Ces extentions sont des assembly enregistré avec un apis précis, permettant une extention dynamique de l'installation.
        /// </summary>
        ExtentionsMem installerExtentions = new ExtentionsMem();
        /// <summary>
        /// Obtient les extentions chargées pour cette installation.
        /// </summary>
        public virtual ExtentionsMem InstallerExtentions
        {
            get { return installerExtentions; }
        }

        /// <summary>
        /// Contient les Apis techniques accessible aux Plugins, spécifiant les méthodes à utiliser pour intéragir avec les composants du package d'installation.
        /// </summary>
        private DaldeVia.Deployment.Listers.ListersComponentFilesUtils installerFilesApis = new ListersComponentFilesUtils();
        /// <summary>
        /// Obtient les Apis techniques accessible aux Plugins, spécifiant les méthodes à utiliser pour intéragir avec les composants du package d'installation.
        /// </summary>
        public virtual ListersComponentFilesUtils InstallerFilesApis
        {
            get { return installerFilesApis; }
        }

        private Dictionary<String, Object> contextProperties = new Dictionary<string, object>();
        /// <summary>
        /// Obtient le dictionaire de propriétés partagé lors de l'installation, permettant de diffuser les propriétés à travers tous les plugins.
        /// </summary>
        public virtual Dictionary<String, Object> ContextProperties { get { return contextProperties; } }
        /// <summary>
        /// Obtient une valeur partagée.
        /// </summary>
        public virtual Boolean GetContextProperty(String key, out Object value)
        {
            // A missing key gives false and a null value. A null key throws ArgumentNullException
            // from the dictionary.
            if (ContextProperties.ContainsKey(key))
            {
                value = ContextProperties[key];
                return true;
            }
            value = null;
            return false;
        }

        /// <summary>
        /// Protocol de formattage de dossiers.
        /// </summary>
        private IInstallerDirectoriesProvider directoriesProvider;
        /// <summary>
        /// Obtient le protocol de formattage de dossiers.
        /// </summary>
        public virtual IInstallerDirectoriesProvider DirectoriesProvider { get { return directoriesProvider; } }

        #region IDisposable Support
        private bool disposed = false;
        #endregion

        #region Context
        /// <summary>
        /// Racine du package ayant à être installé.
        /// </summary>
        private InstallationPackage package;
        /// <summary>
        /// Gestionnaire de media de l'installation.
        /// </summary>
        private InstallationMediasManager mediasManager;
        /// <summary>
        /// Obtient la racine du package ayant à être installé.
        /// </summary>
        public virtual InstallationPackage Package { get { return package; } }
        /// <summary>
        /// Obtient le gestionnaire de media de l'installation.
        /// </summary>
        public virtual InstallationMediasManager MediasManager { get { return mediasManager; } }

        /// <summary>
        /// Stock le fournisseur d'objets runtime stockable.
        /// </summary>
        protected readonly StorableMethodRefProvider storableMethodProvider = new StorableMethodRefProvider();
        #endregion

        /// <summary>
        /// Création d'une nouvelle instance d'installation.
        /// </summary>
        public PackageInstallerProvider(InstallationPackage package, InstallationMediasManager mediasManager, IInstallerDirectoriesProvider directoriesProvider)
        {
            ArgumentsHelper.CheckNullArg(package, "package");
            ArgumentsHelper.CheckNullArg(mediasManager, "mediasManager");
            ArgumentsHelper.CheckNullArg(directoriesProvider, "directoriesProvider");
            this.package = package;
            this.mediasManager = mediasManager;
            this.directoriesProvider = directoriesProvider;
            // The instance starts with the resources found next to this assembly, until
            // GenerateGlobalizationService or the setter replaces them.
            this.globalizationService = defaultGlobalizationService;
            // The trace listener is added before plugins load, and plugin loading writes a trace
            // message.
            InitializeEventLog();
            InitPluginsObject();
        }

        /// <summary>
        /// Contient les Plugins de l'instance d'installation image.
        /// </summary>
        DaldeVia.Deployment.Installers.DreamPlugins.DreamPluginsEngine plugins;
        /// <summary>
        /// Obtient les plugins spécifié dans le package d'installation.
        /// </summary>
        public virtual DreamPluginsEngine Plugins { get { return plugins; } }
        /// <summary>
        /// Initialise l'object récupérant tous les plugins pour l'installation.
        /// </summary>
        protected virtual void InitPluginsObject()
        {
            Utils._sTraceMessage(String.Format("Plugins load. Package:{0}, Domain:{1}", Package.ProductGuid.ToString() + ":" + Package.ProductName, AppDomain.CurrentDomain.FriendlyName));
            plugins = new DreamPluginsEngine(Package);
        }

        /// <summary>
        /// Les plugins de la génération Sequencer/Bootstrapper (<see cref="BaseInstallerPlugin.InstallerPluginGuid"/>), pris du moteur de plugins.
        /// </summary>
        public virtual IInstallerPlugin[] InstallerPlugins { get { return Plugins.GetModelsOf<IInstallerPlugin>(new Guid(BaseInstallerPlugin.InstallerPluginGuid)); } }

        private readonly InstallerEventsManager installerEventsObjects = new InstallerEventsManager();
        /// <summary>
        /// Diffuse les évènements d'installation de la génération Sequencer/Bootstrapper à ses gestionnaires.
        /// </summary>
        public virtual InstallerEventsManager InstallerEventsObjects { get { return installerEventsObjects; } }

        private readonly Shedulers.SheduledInstallerSequenceManager sheduledInstallTask = new Shedulers.SheduledInstallerSequenceManager();
        /// <summary>
        /// Les tâches (suppressions de fichiers et de répertoires) exécutées en fin de séquence.
        /// </summary>
        public virtual Shedulers.SheduledInstallerSequenceManager SheduledInstallTask { get { return sheduledInstallTask; } }


        /// <summary>
        /// Initialise la sortie de log pour l'installation.
        /// </summary>
        protected virtual void InitializeEventLog()
        {
            LogsManager.DeleteOldLogs();
            FileInfo info = LogsManager.NewLog("DaldeVia.PackageInstallerProvider");
            TextWriterTraceListener listener = new TextWriterTraceListener(info.FullName);
            // Trace.Listeners and Trace.AutoFlush are process-wide. AutoFlush writes every message
            // to the log file immediately, so entries survive an abrupt end.
            listener.TraceOutputOptions = TraceOptions.DateTime | TraceOptions.ThreadId;
            Trace.Listeners.Add(listener);
            Trace.AutoFlush = true;
        }

        /// <summary>
        /// Dispose l'installation
        /// </summary>
        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // Si disposing vaut true , Dispose(bool disposing) a été appelée directement ou
                // indirectement par un code utilisateur.
                // Les ressources managées et non managées peuvent être supprimées
                if (disposing)
                {
                    // Dispose des ressources managées
                    Close();
                }
            }
            // The flag is set only after Close has run. Close does nothing once disposed is true,
            // so setting the flag first would leave the package open.
            disposed = true;
        }

        /// <summary>
        /// Ferme tous les flux temporairement créé pour l'installation du flux d'installation.
        /// </summary>
        public virtual void Close()
        {
            // The package is nulled after closing. From then on, members that go through Package
            // throw NullReferenceException.
            if (!disposed && Package != null)
            {
                if (!Package.Closed) Package.Close();
                package = null;
            }
        }

        #region States
        /// <summary>
        /// Obtient ou spécifie le dossier racine de l'installation. Cette valeur est obtenue à partir du contexte des propriété, mais peut être définit de façon intelligit. Elle est considérée comme le chemin de base du programme à installer en production.
        /// </summary>
        public virtual String TargetDir
        {
            get
            {
                // Computed lazily on first read. After that the stored value wins until the setter
                // or ReFormatTargetPath replaces it.
                if (!ContextProperties.ContainsKey("TARGET_DIR")) ReFormatTargetPath();
                // ContextProperties is shared with plugins, so a non-string stored under
                // TARGET_DIR makes this cast throw InvalidCastException.
                return (String)ContextProperties["TARGET_DIR"];
            }
            set
            {
                // The setter keeps the context property and the package value in step. Set only
                // one of them and a later ReFormatTargetPath would restore the other.
                ContextProperties["TARGET_DIR"] = value;
                Package.PackageTargetDir = value;
                Utils._sTraceMessage(String.Format("{1} - TargetDir : {0}", ContextProperties["TARGET_DIR"], Package.ProductName));
            }
        }

        /// <summary>
        /// Evalue et formatte le chemin racine pour l'installation.
        /// </summary>
        public virtual void ReFormatTargetPath()
        {

            // An empty or missing target directory falls back to the package default before it is
            // formatted.
            if (Package.PackageTargetDir == "" || Package.PackageTargetDir == null)
                Package.PackageTargetDir = Package.PackageDefaultTargetDir;
            // A null base is passed on purpose. Using TargetDir here would re-enter this method
            // through the getter, since TARGET_DIR is not set yet.
            ContextProperties["TARGET_DIR"] = directoriesProvider.FormatPath(Package.PackageTargetDir, null);
            // The stack trace is logged because this runs implicitly from the TargetDir getter,
            // and the caller is otherwise hard to tell.
            Utils._sTraceMessage(String.Format("ReFormatTargetPath from : {0}", Environment.StackTrace));
            Utils._sTraceMessage(String.Format("{1} - TargetDir : {0}", ContextProperties["TARGET_DIR"], Package.ProductName));
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Obtient le nom du fichier une fois qu'il a été extrait.
        /// </summary>
        public virtual String GetFileTargetName(IVFSFile file)
        {
            return GetElementTargetName(file);
        }

        /// <summary>
        /// Obtient le nom du dossier après extraction.
        /// </summary>
        public virtual String GetDirectoryTargetName(IVFSDirectory directory)
        {
            return GetElementTargetName(directory);
        }

        /// <summary>
        /// Obernetient le nom d'un élément lors de l'extraction.
        /// </summary>
        /// <exception cref="CannotGenerateTargetNameException"/>
        /// <param name="element"></param>
        /// <returns></returns>
        public virtual String GetElementTargetName(IVFSElement element)
        {
            String value = internalRetrieveTargetPath(element);
            IVFSElement current = element;
            // Walks up the parent chain, prefixing each parent's target name, until the path is
            // rooted. Example: "a.txt" under "bin", whose parent resolves to "C:\App", gives
            // "C:\App\bin\a.txt". An element that itself resolves to a rooted path stops at once.
            while (!Path.IsPathRooted(value))
            {
                current = current.ParentElement;
                // Reaching the top of the tree without a rooted path means no ancestor maps to a
                // disk location, so no target name can be produced.
                if (current == null) throw new CannotGenerateTargetNameException(element.FullName + "\n Dir : " + value);
                value = internalRetrieveTargetPath(current) + Path.DirectorySeparatorChar + value;
                value = directoriesProvider.FormatPath(value, TargetDir);
            }
            return value;
        }

        String internalRetrieveTargetPath(IVFSElement element)
        {
            String value = InstallerFilesApis.RetrieveTargetPath(element);
            // An element with no explicit target path uses its own name, resolved relative to its
            // parent.
            if (value == "" || value == null)
                value = element.Name;
            value = directoriesProvider.FormatPath(value, TargetDir);
            return value;
        }
        //Files role implementation

        #region Folders
        /// <summary>
        /// Crée un dossier sur le disque dur.
        /// </summary>
        public virtual void CreateDirectory(ListersComponentFilesDescriptors descriptor, IVFSDirectory directory)
        {
            if (InstallerFilesApis.IsDirectoryDefined(directory))
            {
                ForceCreateDirectory(descriptor, directory);
            }
        }

        /// <summary>
        /// Crée un dossier sur le disque dur. Attention contrairement à CreateDirectory, cette méthode ne vérifie pas la définition du dossier dans les composants. Cette méthode doit être utilisée dans le cas d'un apis de création de dossiers supplémentaires.
        /// </summary>
        public virtual void ForceCreateDirectory(ListersComponentFilesDescriptors descriptor, IVFSDirectory directory)
        {
            String target_name = GetDirectoryTargetName(directory);
            InstallerEventsObjects.OnBeforeDirectoryEvent(InstallHandler_DirectoryEvent.CreateDirectory, target_name, descriptor, directory);
            ForceCreateDirectoryEx(descriptor, directory, target_name);
            InstallerEventsObjects.OnAfterDirectoryEvent(InstallHandler_DirectoryEvent.CreateDirectory, target_name, descriptor, directory);
        }


        void ForceCreateDirectoryEx(ListersComponentFilesDescriptors descriptor, IVFSDirectory directory, String target_name)
        {
            // Missing parent directories are created first by recursion. The same VFS directory is
            // passed down, so every level created here also receives its attributes.
            String dirName = Path.GetDirectoryName(target_name); //< Permet de faire de création de structures
            if (dirName != null && dirName != "" && !Directory.Exists(dirName))
                ForceCreateDirectoryEx(descriptor, directory, dirName);
            DirectoryInfo info = new DirectoryInfo(target_name);
            Boolean exists = info.Exists;
            if (!exists)
                info.Create();
            // Attributes are applied even when the directory already existed. Mono's setter
            // checks the cached state, which still says missing after Create.
            info.Refresh();
            info.Attributes = directory.Attributes;
        }

        /// <summary>
        /// Supprime un dossier sur le disque dur.
        /// </summary>
        public virtual void DeleteDirectory(ListersComponentFilesDescriptors descriptor, IVFSDirectory directory)
        {
            String target_name = GetDirectoryTargetName(directory);
            DirectoryInfo info = new DirectoryInfo(target_name);
            if (info.Exists)
            {
                try
                {
                    // Clearing attributes first lets a read-only directory be removed. Delete() is
                    // non-recursive, so a non-empty directory throws, and the error is only
                    // traced.
                    info.Attributes = FileAttributes.Normal;
                    info.Delete();
                }
                catch (Exception ex)
                {
                    Utils.TraceException(ex, true);
                }
            }
        }
        #endregion

        #region Files

        /// <summary>
        /// Extrait un fichier spécifié dans un package de composant et l'installe sur le disque dur.
        /// </summary>
        public virtual void InstallFile(ListersComponentFilesDescriptors descriptor, IVFSFile file)
        {
            String target_name = GetFileTargetName(file);
            InstallFile(descriptor, file, target_name);
        }

        /// <summary>
        /// Extrait un fichier spécifié dans un package de composant et l'installe sur le disque dur.
        /// </summary>
        public virtual void InstallFile(ListersComponentFilesDescriptors descriptor, IVFSFile file, String file_name)
        {
            InstallerEventsObjects.OnBeforeFileEvent(InstallHandler_FileEvent.InstallFile, file_name, descriptor, file);
            // Files carrying a non-empty $ext meta are never copied. They are produced by
            // ExtendedFileHandler instead.
            if (IsExtendedAttributeFile(file)) ExtendedFileHandler(descriptor, file_name, file);
            else
            {
                IStreamObject inputStream = RetrieveFileData(file);
                FileInfo fileInfo = new FileInfo(file_name);
                // Resetting an existing file to Normal lets Create overwrite read-only or hidden
                // targets.
                if (fileInfo.Exists)
                    fileInfo.Attributes = FileAttributes.Normal;
                using (inputStream)
                using (FileStream targetStream = fileInfo.Create())
                {
                    // The data length must equal the "$s" meta size. The target has already been
                    // created and truncated at this point, so a mismatch leaves an empty file
                    // behind.
                    if (inputStream.Length != file.Meta["$s"].getValue<Int64>())
                        throw new System.IO.InvalidDataException(this.GlobalizationService.GetStringFmt("InvalidFilePackageData", false, file.FullName, inputStream.Length, file.Meta["$s"].getValue<Int64>()));
                    inputStream.Position = targetStream.Position = 0L;
                    // Pre-sizing the target to the source length before the copy.
                    targetStream.SetLength(inputStream.Length);
                    MTBufferUtils.CopyStreams(inputStream, new StreamCounterOverrider(targetStream), inputStream.Length);
                    targetStream.Flush();
                }
                // Package attributes are applied only after the stream is closed, so a read-only
                // attribute cannot block the write. Mono's setter checks the cached state.
                fileInfo.Refresh();
                fileInfo.Attributes = file.Attributes;
            }
            InstallerEventsObjects.OnAfterFileEvent(InstallHandler_FileEvent.InstallFile, file_name, descriptor, file);
        }

        /// <summary>
        /// Obtient les données liées à un fichier. Cette méthode ferme le media ouvert. Attention à ne pas libérer l'object si le fichier contient l'instruction $embed qui permet la récupération des données du package directemnet en mémoire.
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public virtual IStreamObject RetrieveFileData(IVFSFile file)
        {
            IStreamObject o_val = null;
            // Data comes either from a media file referenced by the package or from data embedded
            // in the package itself. A missing media reference is an InvalidDataException.
            if (!InstallerFilesApis.IsEmbeddedElementData(file))
            {
                MediaFileReference reference = InstallerFilesApis.RetrieveElementData(file);
                if (reference == null) throw new System.IO.InvalidDataException(file.FullName + " : No Data");
                IVFSFile mediaFile = (IVFSFile)mediasManager.OpenReference(reference, true);
                o_val = mediaFile.OpenData(true);
            }
            else
            {
                o_val = InstallerFilesApis.RetrieveElementEmbeddedData(file);
            }
            return o_val;
        }

        /// <summary>
        /// Traite l'écriture d'un fichier étendu.
        /// </summary>
        protected virtual void ExtendedFileHandler(ListersComponentFilesDescriptors descriptor, String target_name, IVFSFile file)
        {
            // Only shortcut ("$lnk") extended files are supported. Any other $ext value throws
            // NotSupportedException.
            if (file.Meta["$ext"].Value == "$lnk")
            {
                String icon_target = file.Meta["SCIcon"].Value;
                String shortcut_target = file.Meta["SCTarget"].Value;
                String processFilePath = file.Meta["SCArgs"].Value;
                String descriptionTarget = file.Meta["SCDir"].Value;
                String descriptionVal = file.Meta["SCDescription"].Value;

                // Missing meta values become empty strings so the checks below only need to test
                // for "".
                if (icon_target == null) icon_target = "";
                if (shortcut_target == null) shortcut_target = "";
                if (processFilePath == null) processFilePath = "";
                if (descriptionTarget == null) descriptionTarget = "";
                if (descriptionVal == null) descriptionVal = "";

                // The icon (SCIcon) and working directory (SCDir) are resolved as single package
                // links. The target (SCTarget) and arguments (SCArgs, held in processFilePath) may
                // contain {n} placeholders and go through EvaluateExtendPath.
                if (icon_target != null && icon_target != "")
                {
                    icon_target = GetFileInternalLinkRefPath(descriptor, icon_target);
                }
                else
                {
                    icon_target = "";
                }

                if (processFilePath != null && processFilePath != "")
                {
                    processFilePath = EvaluateExtendPath(descriptor, processFilePath);
                }

                if (descriptionTarget != null && descriptionTarget != "")
                {
                    descriptionTarget = GetFileInternalLinkRefPath(descriptor, descriptionTarget);
                }

                // A shortcut needs a target. An empty SCTarget throws rather than creating a dead
                // link.
                if (shortcut_target != null && shortcut_target != "")
                {
                    shortcut_target = EvaluateExtendPath(descriptor, shortcut_target);
                }
                else throw new ArgumentNullException(String.Format("ShellLink.Target pour le fichier {0}", file.FullName));

                String directoryName = Path.GetDirectoryName(target_name);
                // Makes sure the folder that will hold the shortcut exists, creating missing
                // levels with the parent VFS directory's attributes.
                if (!Directory.Exists(directoryName))
                    ForceCreateDirectoryEx(descriptor, file.ParentElement as IVFSDirectory, directoryName);
                ShortcutInfo info = new ShortcutInfo();
                info.Description = descriptionVal;
                info.Arguments = processFilePath;
                info.IconPath = icon_target;
                info.Path = shortcut_target;
                // With no SCDir, the working directory defaults to the folder containing the
                // shortcut.
                info.WorkingDirectory = descriptionTarget != null && descriptionTarget != "" ? descriptionTarget : Path.GetDirectoryName(target_name);
                try
                {
                    PlatformProvider_Loader.CurrentProvider.CreatePlatformShortcut(target_name, info);
                }
                catch (Exception ex)
                {
                    Utils._sTraceWarning(String.Format("Impossible de créer le raccourcis vers {0} à l'emplacement {1}\n{2}", info.Path, target_name, ex));
                }
            }
            else
            {
                throw new NotSupportedException(String.Format("Fichier étendu de type {0}, addresse : {1}", file.Meta["$ext"].Value, file.FullName));
            }
        }

        private String EvaluateExtendPath(ListersComponentFilesDescriptors descriptor, String target)
        {
            String result; String[] parts;
            // When BuildPathExt splits the value, each part is resolved on its own and substituted
            // for its {i} placeholder. Example: "\"{0}\" -c" with part "bin\tool.exe" resolving to
            // "C:\App\bin\tool.exe" gives "\"C:\App\bin\tool.exe\" -c".
            if (Utils.BuildPathExt(target, out result, out parts))
            {
                String[] resolvedParts = new String[parts.Length];
                for (Int32 i = 0; i < resolvedParts.Length; i++) { resolvedParts[i] = GetFileInternalLinkRefPath(descriptor, parts[i]); }
                for (Int32 i = 0; i < resolvedParts.Length; i++) { result = result.Replace("{" + i.ToString() + "}", resolvedParts[i]); }
                target = result;
            }
            else
            {
                target = GetFileInternalLinkRefPath(descriptor, target);
            }
            // The composed value is formatted once more against TargetDir after substitution.
            target = DirectoriesProvider.FormatPath(target, TargetDir);
            return target;
        }


        private String GetFileInternalLinkRefPath(ListersComponentFilesDescriptors descriptor, String target)
        {
            IVFSElement element = null;
            this.FindInternalReferenceLink(descriptor, ref target, ref element, true);
            // A package element is replaced by its disk target name. Otherwise
            // FindInternalReferenceLink has already formatted the path itself.
            if (element != null)
                target = GetElementTargetName(element);
            return target;
        }

        /// <summary>
        /// Recherche un fichier ou un dossier dans le composant formatté courrant.
        /// </summary>
        public virtual void FindInternalReferenceLink(ListersComponentFilesDescriptors descriptor, ref String path, ref IVFSElement elem, Boolean canBeDirectory)
        {
            PackageComponent comp = descriptor != null ? descriptor.Component : null;
            FindInternalReferenceLink(comp, ref path, ref elem, canBeDirectory);
        }

        /// <summary>
        /// Recherche un fichier ou un dossier dans le composant formatté courrant.
        /// </summary>
        public virtual void FindInternalReferenceLink(PackageComponent descriptorComponent, ref String path, ref IVFSElement elem, Boolean canBeDirectory)
        {
            // Search order is the descriptor's own component first, then the whole component tree
            // from the root. The first match wins. When nothing matches, elem is reset to null and
            // the path is treated as a plain path.
            if (!SearchLinkInComponent(path, ref elem, descriptorComponent))
            {
                if (!SearchLinkInComponentRecursive(path, ref elem, this.Package.PackageComponents.Component(Package.PackageComponents.RootComponentGuid, false, true)))
                {
                    elem = null;
                    path = DirectoriesProvider.FormatPath(path, TargetDir);
                }
            }
        }

        /// <summary>
        /// Recherche un lien dans tous les composants.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="elem"></param>
        /// <param name="packageComponent"></param>
        /// <returns></returns>
        protected virtual Boolean SearchLinkInComponentRecursive(String path, ref IVFSElement elem, PackageComponent packageComponent)
        {
            // Depth-first pre-order: a component is searched before its children, and children are
            // searched in ChildComponents order.
            if (!SearchLinkInComponent(path, ref elem, packageComponent))
                foreach (var component in packageComponent.ChildComponents)
                {
                    if (SearchLinkInComponentRecursive(path, ref elem, packageComponent.Component(component, false)))
                    {
                        return true;
                    }
                }
            else return true;
            return false;
        }

        /// <summary>
        /// Recherche le lien dans le composant courrant.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="elem"></param>
        /// <param name="descriptorComponent"></param>
        /// <returns></returns>
        protected virtual Boolean SearchLinkInComponent(String path, ref IVFSElement elem, PackageComponent descriptorComponent)
        {
            // A null component finds nothing. This is the case when no descriptor was given.
            if (descriptorComponent == null) return false;
            // A file takes precedence over a directory with the same path.
            if (descriptorComponent.InternalDirectory.FileExists(path))
                elem = descriptorComponent.InternalDirectory.GetFile(path, FileOpenMode.ReadOnly);
            else if (descriptorComponent.InternalDirectory.DirectoryExists(path))
                elem = descriptorComponent.InternalDirectory.GetDirectory(path, false);
            else return false;
            return true;
        }

        /// <summary>
        /// Détecte si un fichier est un fichier étendu.
        /// </summary>
        public virtual Boolean IsExtendedAttributeFile(IVFSFile file)
        {
            // All four checks must pass. A missing field, a null value or an empty string all mean
            // an ordinary file.
            return file.Meta.FieldExists("$ext") && !file.Meta["$ext"].IsNullValue && file.Meta["$ext"].Value != null && file.Meta["$ext"].Value != "";
        }

        /// <summary>
        /// Efface le fichier sur le disque dur.
        /// </summary>
        public virtual void DeleteFile(ListersComponentFilesDescriptors descriptor, IVFSFile file)
        {
            String name = GetFileTargetName(file);
            // The deletion outcome passed to the callback is ignored.
            IOProcessor.DeleteFile(name, delegate(bool succesDeleted) { });
        }

        /// <summary>
        /// Met à jour le fichier sur le disque dur.
        /// </summary>
        public virtual void UpdateFile(ListersComponentFilesDescriptors descriptor, IVFSFile file)
        {
            String name = GetFileTargetName(file);
        }

        /// <summary>
        /// Restorre un fichier sur le disque dure.
        /// </summary>
        public virtual void RestoreFile(ListersComponentFilesDescriptors descriptor, IVFSFile file)
        {
            String name = GetFileTargetName(file);
        }
        #endregion

        /// <summary>
        /// Obtient la version du runtime contenu dans le launcher.
        /// </summary>
        public virtual Version GetRuntimeLauncherRuntime(String launcherPath)
        {
            FileInfo info = new FileInfo(launcherPath);
            if (!info.Exists) return null;
            try
            {
                using (FileStream stream = new FileStream(info.FullName, FileMode.Open, FileAccess.Read))
                {
                    String caller = null;
                    BinaryReader reader = new BinaryReader(stream);
                    //Lecture du deuxieme launcher
                    reader.BaseStream.Position = reader.BaseStream.Length - 8;
                    Int64 secondPoint = reader.ReadInt64();
                    reader.BaseStream.Position = secondPoint;
                    // The header block is an Int32 byte count followed by that many bytes of
                    // UTF-16 text, matching the BinaryWriter calls in CreateRuntimeLauncher.
                    Int32 l = reader.ReadInt32();
                    byte[] data = new Byte[l];
                    reader.Read(data, 0, data.Length);
                    caller = Encoding.Unicode.GetString(data);
                    String[] parts = caller.Split(new[] { "??" }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 2) throw new System.IO.InvalidDataException();
                    caller = parts[0];
                    String runtimeVersion = parts[1];
                    return new Version(runtimeVersion);
                }
            }
            catch (Exception ex)
            {
                Utils.TraceException(ex, true);
                return null;
            }

        }

        /// <summary>
        /// Création du lancement runtime.
        /// </summary>
        public virtual void CreateRuntimeLauncher(InstallationPackage package, LocalProductIndexEntry entry, BackupEntry backup, StorableMethodRef defaultMethod, Dictionary<NotCaseSensitiveString, StorableMethodRef> entries)
        {
            String runtime_file = ObtainRuntimeLauncherPath(entry, package.ProductName, package.RegistrationID);
            CreateRuntimeLauncher(defaultMethod, entries, runtime_file);
        }

        /// <summary>
        /// Création du lancement runtime.
        /// </summary>
        public virtual void CreateRuntimeLauncher(StorableMethodRef defaultMethod, Dictionary<NotCaseSensitiveString, StorableMethodRef> entries, String runtime_file)
        {
            Stream executingStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DaldeVia.Deployment.DeployRuntimeApp.exe");
            FileStream targetStream = new FileStream(runtime_file, FileMode.Create);
            executingStream.Position = 0L;
            MTBufferUtils.CopyStreams(executingStream, targetStream, executingStream.Length);
            executingStream.Close();
            // This offset marks where the header block starts. It is written again as the last
            // value of the file so GetRuntimeLauncherRuntime can find the block from the end.
            Int64 position = targetStream.Position;
            BinaryWriter writer = new BinaryWriter(targetStream);
            DriversManager manager = new DriversManager();
            Version ver = Assembly.GetExecutingAssembly().GetName().Version;
            DaldeViaDeploymentDriver driver = manager.GetDriverForVersion(ver, true);
            // The "??" separator sits inside the second Path.Combine argument, so it joins the dll
            // file name and the version rather than forming a path segment.
            // GetRuntimeLauncherRuntime splits on it.
            byte[] data = Encoding.Unicode.GetBytes(Path.Combine(driver.DriverInfo.RuntimesDirectory.value, Path.GetFileName(typeof(DaldeViaDeploymentDriver).Assembly.Location) + "??" + ver));
            writer.Write(data.Length);
            writer.Write(data);
            writer.Flush();
            //Ouverture de fichier.
            IStreamObject ios = new StreamCounterOverrider(targetStream);
            // After the header comes the default method, then the entry count, then one Ansi key
            // plus one method per entry. The trailing Int64 must stay last, because the reader
            // seeks to Length - 8.
            storableMethodProvider.ToStream(ios, defaultMethod);

            ios.WriteInt32(entries.Count);
            foreach (NotCaseSensitiveString key in entries.Keys)
            {
                String id = (String)key;
                ios.DatabaseWriteString(DataStringEncoding.Ansi, id);
                storableMethodProvider.ToStream(ios, entries[id]);
            }

            ios.WriteInt64(position);
            targetStream.Flush();
            targetStream.Close();
        }

        /// <summary>
        /// Obtient le chemin du RuntimeLauncher depuis les paramètres d'installation.
        /// </summary>
        public static String ObtainRuntimeLauncherPath(Guid productGuid, String productName, Guid registrationID)
        {
            // An empty registration id is refused, because it would produce a launcher name shared
            // by every registration of the product.
            if (registrationID == Guid.Empty) throw new ArgumentNullException("registrationID");
            // Example: "<product index dir>\MyApp <product guid>_.<registration guid>.exe", with
            // both guids in the default hyphenated form.
            return String.Format("{0}{1}{2} {3}_.{4}.exe", PacketsRegistryIndex.CurrentRuntimeIndex.Get_ProductIndexDir(), Path.DirectorySeparatorChar, productName, productGuid, registrationID);
        }

        /// <summary>
        /// Obtient le chemin du RuntimeLauncher depuis l'instance interne d'installation.
        /// </summary>
        public static String ObtainRuntimeLauncherPathForProduct(Guid guid)
        {
            using (LocalProductIndexEntry entry = new LocalProductIndexEntry(guid, Guid.Empty, false, null))
            {
                // An unregistered product has no launcher, and returns null instead of throwing.
                if (entry.RegistrationID == Guid.Empty) return null;
                return ObtainRuntimeLauncherPath(entry.ProductGuid, entry.ProductName, entry.RegistrationID);
            }
        }

        /// <summary>
        /// Obtient le chemin du RuntimeLauncher depuis les paramètres d'installation.
        /// </summary>
        public static String ObtainRuntimeLauncherPath(LocalProductIndexEntry entry, String productName, Guid registrationID)
        {
            return ObtainRuntimeLauncherPath(entry.ProductGuid, productName, registrationID);
        }

        /// <summary>
        /// Supression du lanceur runtime.
        /// </summary>
        public virtual void DeleteRuntimeLauncher(InstallationPackage package, LocalProductIndexEntry entry, BackupEntry backup)
        {
            String runtimeFile = ObtainRuntimeLauncherPath(entry, package.ProductName, package.RegistrationID);
            IOProcessor.DeleteFile(runtimeFile, delegate(bool val)
            {
                // The file is checked on disk rather than through the callback argument. If it is
                // still present, for example because it is locked, it is handed to
                // CreateDeletionProcess.
                if (File.Exists(runtimeFile))
                {
                    DaldeVia.IO.Utils.DeletionUtils.CreateDeletionProcess(new[] { runtimeFile }, new String[] { });
                }
            }
            );
        }

        /// <summary>
        /// Calcule la taille requis en octet pour l'installation du package.
        /// </summary>
        public virtual Int64 CalculateRequiredSpace()
        {
            return CalculateRequiredSpace(true);
        }

        /// <summary>
        /// Calcule la taille requis en octet pour l'installation du package.
        /// </summary>
        public virtual long CalculateRequiredSpace(bool includeRuntimeSize)
        {
            // The total is the package source size, plus the runtime when requested and not yet
            // installed, plus every selected component.
            Int64 spaceSize = Package.Database.Actual_Source_Size + (includeRuntimeSize ? CalculateRuntimeSize() : 0L);
            PackageComponent component = Package.PackageComponents.Component(Package.PackageComponents.RootComponentGuid, false, true);
            CalculateRequiredSizeCircle(ref spaceSize, component);
            return spaceSize;
        }
        /// <summary>
        /// Méthode circulaire permettant l'obtention de l'espace global requis pour l'installation.
        /// </summary>
        /// <param name="requiredSpace"></param>
        /// <param name="root"></param>
        protected virtual void CalculateRequiredSizeCircle(ref Int64 requiredSpace, PackageComponent root)
        {
            foreach (Guid compGuid in root.ChildComponents)
            {
                PackageComponent component = Package.PackageComponents.Component(compGuid, false, true);
                // An unselected component is skipped together with its whole subtree, even when a
                // child is selected.
                if (component.ComponentRuntimeSelected)
                {
                    requiredSpace += component.CalculateComponentRequiredDiskSpace();
                    CalculateRequiredSizeCircle(ref requiredSpace, component);
                }
            }
        }

        /// <summary>
        /// Calcule la taille du runtime à installer, ou zéro s'il est déjà installé.
        /// </summary>
        public virtual Int64 CalculateRuntimeSize()
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            DriversManager manager = new DriversManager();
            // Returns 0 when a driver matching this assembly's version is already installed,
            // mirroring the check in InstallDaldeViaRuntime.
            if (!manager.IsDriverInstalled(version))
            {
                Int64 size = 0;
                //Obstention du package
                FileInfo dllFileInfo = new FileInfo(Assembly.GetExecutingAssembly().Location);
                size += dllFileInfo.Length;
                FileInfo pdbFileInformation = new FileInfo(Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, ".pdb"));
                if (pdbFileInformation.Exists)
                {
                    size += pdbFileInformation.Length;
                }
                {
                    List<FileInfo> list = new List<FileInfo>();
                    List<FileInfo> references = new List<FileInfo>();
                    manager.AppendAssemblyReferences(Assembly.GetExecutingAssembly(), list, references);
                    // References are de-duplicated by full path so a file listed twice is counted
                    // once.
                    Dictionary<String, FileInfo> split = new Dictionary<string, FileInfo>();
                    //Find revision not duplicated.
                    foreach (var val in list)
                    {
                        if (!split.ContainsKey(val.FullName)) split[val.FullName] = val;
                    }
                    foreach (var val in references)
                    {
                        if (!split.ContainsKey(val.FullName)) split[val.FullName] = val;
                    }
                    //Concatenation des fichiers non doublés
                    foreach (var val in split.Values)
                    {
                        size += val.Length;
                    }
                }
                //Concatenation du programme d'execution
                Stream manifest = Assembly.GetExecutingAssembly().GetManifestResourceStream("DaldeVia.Deployment.DeployRuntimeApp.exe");
                // Adds the embedded launcher stub, which is also copied into each launcher file.
                size += manifest.Length;
                manifest.Close();


                //Concatenation du runtime puissant si il est disponible
                String currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // The extended runtime dll and its pdb count only when they sit next to this
                // assembly, the same condition InstallDaldeViaRuntime uses to include them.
                if (File.Exists(Path.Combine(currentDirectory, PlatformProvider_Loader.GetExtendedRuntimeDllName())))
                {
                    FileInfo extended_Info_File = new FileInfo(Path.Combine(currentDirectory, PlatformProvider_Loader.GetExtendedRuntimeDllName()));
                    size += extended_Info_File.Length;
                    if (File.Exists(Path.ChangeExtension(extended_Info_File.FullName, ".pdb")))
                        size += new FileInfo(Path.ChangeExtension(extended_Info_File.FullName, ".pdb")).Length;
                }
                return size;
            }
            
            return 0L;
        }

        /// <summary>
        /// Installe le runtime.
        /// </summary>
        public virtual void InstallRuntime(InstallationPackage package, LocalProductIndexEntry entry, BackupEntry backup)
        {
            InstallDaldeViaRuntime();
        }
        /// <summary>
        /// Installe le runtime s'il n'est pas déjà installé.
        /// </summary>
        public static void InstallDaldeViaRuntime()
        {
            DriversManager manager = new DriversManager();
            Version version = GetDaldeViaVersion();
            if (!manager.IsDriverInstalled(version))
            {
                DaldeViaDeploymentDriverVersionInfo driverInfo = new DaldeViaDeploymentDriverVersionInfo();
                driverInfo.VersionAuthor = new DaldeViaDeploymentDriverVersionInfoVersionAuthor();
                driverInfo.VersionComment = new DaldeViaDeploymentDriverVersionInfoVersionComment();
                driverInfo.VersionCompany = new DaldeViaDeploymentDriverVersionInfoVersionCompany();
                driverInfo.VersionGuid = new DaldeViaDeploymentDriverVersionInfoVersionGuid();
                driverInfo.VersionIsBeta = new DaldeViaDeploymentDriverVersionInfoVersionIsBeta();
                driverInfo.VersionName = new DaldeViaDeploymentDriverVersionInfoVersionName();
                driverInfo.VersionYear = new DaldeViaDeploymentDriverVersionInfoVersionYear();
                driverInfo.VersionAuthor.value = "Jordan Mercer";
                driverInfo.VersionComment.value = "DaldeVia Deployment Runtime .NET";
                driverInfo.VersionCompany.value = "Copyright (c) Jordan Mercer 2007-2009";
                // A fresh VersionGuid is generated on every install, so it does not identify the
                // driver across machines or reinstalls.
                driverInfo.VersionGuid.value = Guid.NewGuid().ToString();
                driverInfo.VersionIsBeta.value = true;
                driverInfo.VersionName.value = "DaldeVia Driver";
                driverInfo.VersionYear.value = 2008;
                //Obstention du package
                List<FileInfo> addFiles = new List<FileInfo>();
                List<FileInfo> references = new List<FileInfo>();
                String currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // The extended runtime dll is passed as a reference and its pdb as an additional
                // file, only when present beside this assembly.
                if (File.Exists(Path.Combine(currentDirectory, PlatformProvider_Loader.GetExtendedRuntimeDllName())))
                {
                    FileInfo extended_Info_File = new FileInfo(Path.Combine(currentDirectory, PlatformProvider_Loader.GetExtendedRuntimeDllName()));
                    references.Add(extended_Info_File);
                    if (File.Exists(Path.ChangeExtension(extended_Info_File.FullName, ".pdb")))
                        addFiles.Add(new FileInfo(Path.ChangeExtension(extended_Info_File.FullName, ".pdb")));
                }
                manager.InstallDriver(driverInfo, version, Assembly.GetExecutingAssembly(), references.ToArray(), addFiles.ToArray());
            }

        }

        /// <summary>
        /// Obtient la version du driver DaldeVia inclus dans le programme d'installation.
        /// </summary>
        /// <returns></returns>
        public static Version GetDaldeViaVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version;
        }

        /// <summary>
        /// Déinstalle le runtime.
        /// </summary>
        public virtual void UnInstallRuntime(InstallationPackage package, LocalProductIndexEntry entry, BackupEntry backup)
        {
        }
        #endregion
    }
}
