using System;
using System.Collections.Generic;
using DaldeVia.Data;
using DaldeVia.Data.Collections;
using DaldeVia.IO.Utils;
using DaldeVia.IO.Utils.VFS;
using DaldeVia.Deployment.Package;
using DaldeVia.Deployment.Sequencers;
using DaldeVia.Deployment.Installers.Interfaces;
using DaldeVia.Deployment.Listers;
using DaldeVia.Deployment.RegistryApis;
using System.IO;

namespace DaldeVia.Deployment.Installers.Handlers
{
    /// <summary>
    /// Représente un gestionnaire d'évenement implemetant la technologie de roll-back
    /// </summary>
    public class RollBackHandler : BaseInstallerEventHandler, IRollBackHandler
    {


        /// <summary>
        /// Représente un ActionId pour la table de roll-back
        /// </summary>
        public enum RollBackActionId
        {
            /// <summary>
            /// N'apporte pas d'action
            /// </summary>
            None,
            /// <summary>
            /// Représente une action personnalisée pour laquelle des valeurs (*) supplémentaires doivent être saisie (*) vous devez surchager la fontion HandleCustomRollBackKey pour personalisé votre action de roll-back
            /// </summary>
            Custom,
            /// <summary>
            /// Créatio d'un répertoire
            /// </summary>
            CreateDirectory,
            /// <summary>
            /// Met à jour les attributes (FileAttributes) pour un répertoire existant : veuillez noter que l'attribut System sera toujours appliqué
            /// </summary>
            UpdateDirectory,
            /// <summary>
            /// Supprime un répertoire et son contenu : utilser cette action avec le plus de discernement possible

            /// </summary>
            DeleteDirectory,
            /// <summary>
            /// Installe un fichier en leurrant son contenu, et supprime le fichier durant le rollback 
            /// </summary>
            InstallFileNew,
            /// <summary>
            /// Installe un fichier en supprimant son contenu, la sauvegarde est impliqué (backup), le roll-back consiste à replacer toutes les données et attributs du fichier en question
            /// </summary>
            InstallFileReplace,
            /// <summary>
            /// Supprime un fichier simplement durant l'installation
            /// </summary>
            DeleteFileSimple,
            /// <summary>
            /// Supprime un fichier durant l'installation, la sauvegarde est implicue (backup), le roll-back consiste à restaurer le contenu (data et attributs) du fichier pour que cehi ci ai le meme aspect qu'avant l'installation
            /// </summary>
            DeleteFileRestore,
            /// <summary>
            /// Créatio d'une clé de registre
            /// </summary>
            RegistryCreateKey,
            /// <summary>
            /// Mise à jour de la valeur sans d'une clé de registre
            /// </summary>
            RegistryUpdateKey,
            /// <summary>
            /// Supprime une clé de registre : evitez d'utiliser cette valeur , elle est differente de l'action standard, le roll-back n'implique pas la sauvegarde mais plutot une vérification de l'état de base
            /// </summary>
            RegistryDeleteKey,
            /// <summary>
            /// Créatio d'une valeur de registre
            /// </summary>
            RegistryCreateValue,
            /// <summary>
            /// Met à jour une valeur de registre
            /// </summary>
            RegistryUpdateValue,
            /// <summary>
            /// Supprime une valeur de registre : evitez d'utiliser cette valeur , elle est differente de l'action standard, le roll-back n'implique pas la sauvegarde mais plutot une vérification de l'état de base
            /// </summary>
            RegistryDeleteValue
        }


        /// <summary>
        /// Backup store for this rollback. The constructor rejects null, so every file backup and
        /// every restore can reach it without a null check.
        /// </summary>
        DaldeVia.IO.Utils.BackupStorage.BackupEntry backup = null;
        /// <summary>
        /// Rollback journal. Each new record is inserted at index 0, so the list always runs newest
        /// first, and undoing it from the front reverses the installation order.
        /// </summary>
        DataEntryList targetRecord = null;
        PackageComponent ownerComponent = null;

        /// <summary>
        /// Représente l'évenement déclanché avant de reculer une opération
        /// </summary>
        public event RollBackExecuteEvent OnBeforeRollBackExecute = null;

        /// <summary>
        /// Représente l'évenement déclanché après un roll-back
        /// </summary>
        public event RollBackExecuteEvent OnAfterRollBackExecute = null;

        /// <summary>
        /// Représente l'évenement déclanché avant qu'un fichier soit remplacé,permet aux concepteurs d'information de demander des actions alternatives au roll-back pendant cet évenement en passant skipRollBackProcess à true
        /// </summary>
        public event RollBackBackupCreateEvent OnBeforeReplaceFile = null;

        /// <summary>
        /// Représente l'évenement déclanché avant qu'un fichier soit supprimé,permet aux concepteurs d'information de demander des actions alternatives au roll-back pendant cet évenement en passant skipRollBackProcess à true
        /// </summary>
        public event RollBackBackupCreateEvent OnBeforeDeleteFile = null;

        /// <summary>
        /// Représente l'évenement appellé en cas d'erreur silencieuses pendant le roll-back
        /// </summary>
        public event RollBackErrorEvent OnRollBackSilentError = null;
        /// <summary>
        /// Paths left behind during rollback. When either list is non-empty at the end of a
        /// rollback, both lists are passed to the deletion process. Each rollback clears them
        /// first.
        /// </summary>
        List<string> failedToDelDirs = new List<string>();
        List<string> failedToDelFiles = new List<string>();

        /// <summary>
        /// Obtient la liste des dossiers à supprimer lors d'un redémarrage
        /// </summary>
        public virtual List<string> FailedToDelDirs
        {
            get
            {
                return failedToDelDirs;
            }
        }

        /// <summary>
        /// Obtient la liste des fichiers à supprimer lors d'un redémarrage
        /// </summary>
        public virtual List<string> FailedToDelFiles
        {
            get
            {
                return failedToDelFiles;
            }
        }

        /// <summary>
        /// Obtient le backup utilisé pour la gestion du roll-back (qui est null si aucune action concernant des fichiers n'a été effectuée par l'installer)

        /// </summary>
        public virtual DaldeVia.IO.Utils.BackupStorage.BackupEntry Backup
        {
            get
            {
                return backup;
            }
        }
        /// <summary>
        /// Obtient le nombre d'étapes nécessaire pour le roll-back
        /// </summary>
        public virtual int StepCount
        {
            get
            {
                // Counts only the records that are still pending. Each executed step deletes its
                // record, so this value drops to zero after a full rollback.
                return targetRecord.Count;
            }
        }

        /// <summary>
        /// Obtient le composant dont est issue cette entrée de roll-back
        /// </summary>
        public virtual PackageComponent OwnerComponent
        {
            get
            {
                return ownerComponent;
            }
        }

        /// <summary>
        /// Vous devez obligatoirement préciser l'instance du composant d'installation qui l'a instancié
        /// </summary>
        /// <param name="owner"> Le composant d'installation propriétaire</param>
        /// <param name="backup">Le système d'entrée de sauvegardes correspondant à ce roll-back</param>
        /// <param name="targetRecord">La table de données correspondante à l'installation des données pour le roll-back</param>
        /// <param name="ownerComponent">L'instance du composant ayant lancé le roll-back</param>
        public RollBackHandler(PackageInstallerProvider owner, DaldeVia.IO.Utils.BackupStorage.BackupEntry backup, DataEntryList targetRecord, PackageComponent ownerComponent)
            : base(owner)
        {
            // The fields are assigned before the null checks. A null argument still throws before
            // any other member can be used.
            this.ownerComponent = ownerComponent;
            this.backup = backup;
            this.targetRecord = targetRecord;
            ArgumentsHelper.CheckNullArg(ownerComponent, "ownerComponent");
            ArgumentsHelper.CheckNullArg(backup, "backup");
            ArgumentsHelper.CheckNullArg(targetRecord, "targetRecord");
        }


        /// <summary>
        /// Appellez cette méthode pour procéder au roll-back, vous pouvez renommer backup si préalablement l'installation s'est déroulé correctement
        /// </summary>
        /// <returns>False en cas d'annulation, sinon true</returns>
        public virtual bool ExecuteRollBack(ISequencerCallBack callBack)

        {
            try
            {
                // Paths from an earlier rollback must not be passed to the deletion process again.
                FailedToDelDirs.Clear();
                FailedToDelFiles.Clear();
                bool cancel = false;
                // The count is captured once because the list shrinks while the loop runs. i and
                // count only report progress to the listeners.
                int count = targetRecord.Count;
                IDataEntry entry;
                bool backreal;
                for (int i = 0; i < count; i++)
                {
                    // Always reads index 0, never index i. The entry.Delete() call below removes
                    // the head record, so the next record moves to the front. With three records,
                    // each turn reads slot 0 and the list goes from 3 to 2 to 1 to 0.
                    entry = targetRecord[0];
                    if (OnBeforeRollBackExecute != null)
                    {
                        // A listener can stop the rollback before this step runs. The record is
                        // then kept, so a later call resumes at the same step.
                        OnBeforeRollBackExecute(i, count, entry, true, ref cancel);
                        if (cancel)
                        {

                            return false;
                        }
                    }
                    backreal = true;
                    // A failed step does not stop the rollback. The error is reported as a
                    // warning, the record is still removed, and the listeners receive false for
                    // it.
                    try
                    {
                        HandleRollBackKey(entry);

                    }
                    catch (Exception e)
                    {
                        Utils.TraceException(e, true);


                        callBack.OnReportWarning(e.Message, e.ToString());

                        if (OnRollBackSilentError != null)
                            OnRollBackSilentError(e);

                        backreal = false;




                    }
                    // The record is removed even when its undo failed. This keeps the next record
                    // at index 0, and a failed step is never retried.
                    entry.Delete();
                    if (OnAfterRollBackExecute != null)
                    {
                        // A cancel here returns after the record has already been removed, so the
                        // steps completed so far stay undone.
                        OnAfterRollBackExecute(i, count, entry, backreal, ref cancel);
                        if (cancel)
                        {

                            return false;
                        }

                    }
                }

                // The deletion process for leftover paths runs only when the loop finished without
                // a cancel.
                if (FailedToDelDirs.Count > 0 || FailedToDelFiles.Count > 0)
                {
                    DeletionUtils.SuspendForExit();
                    DeletionUtils.CreateDeletionProcess(FailedToDelFiles.ToArray(), FailedToDelDirs.ToArray());
                }



                return !cancel;
            }
            finally
            {
                // Runs on every exit path, including a cancel or an exception. After any rollback
                // attempt the component is marked as not installed, even if the rollback was
                // partial.
                OwnerComponent.Installed = false;
            }
        }

        /// <summary>
        /// Utilisez cette méthode pour intercepter les entrées inconnues

        /// </summary>
        /// <param name="entry"></param>
        protected virtual void HandleRollBackKey(IDataEntry entry)
        {
            // The action id is stored in the record's own value. Its named children, such as
            // "Dir", "File", "Backup", "Root", "Key", "ValueName", "OldValue" and "Att", depend on
            // the action.
            RollBackActionId id = entry.ValueField.getValue<RollBackActionId>();
            switch (id)
            {
                case RollBackActionId.None:
                    break;
                case RollBackActionId.DeleteFileSimple:
                    // The file was deleted without a backup, so there is nothing to restore.
                    break; // Ne rien faire
                case RollBackActionId.CreateDirectory:
                    {
                        string Dir = entry["Dir"].Value;
                        DirectoryInfo di = new DirectoryInfo(Dir);
                        // A directory that is already gone counts as undone. di.Delete() without
                        // recursion only removes an empty directory, so any later content keeps it
                        // in place and it falls to the scheduled task.
                        if (di.Exists)
                        {
                            try
                            {
                                // Attributes are reset before deleting so that a read-only or
                                // system flag does not block the delete.
                                di.Attributes = FileAttributes.Normal;
                                di.Delete();
                            }
                            catch (Exception e)
                            {
                                Utils.TraceException(e, true);

                                // On sheduled le shedule handler pour suppresion au redmarrage
                                InstallerProvider.SheduledInstallTask.GetCategory("Directories").Add(new Shedulers.DirectoryDeletionShedulerTask(di, InstallerProvider));
                            }
                        }
                    }
                    break;
                case RollBackActionId.UpdateDirectory:
                    {
                        string Dir = entry["Dir"].Value;
                        FileAttributes Attb = entry["Att"].getValue<FileAttributes>();
                        DirectoryInfo di = new DirectoryInfo(Dir);
                        // The directory is recreated if it went missing, so that its old
                        // attributes can still be applied.
                        if (!di.Exists) di.Create();
                        di.Attributes = Attb;
                    }
                    break;
                case RollBackActionId.InstallFileNew:
                    {
                        string Filename = entry["File"].Value;
                        FileInfo fi = new FileInfo(Filename);
                        // A missing file counts as already removed.
                        if (File.Exists(Filename))
                        {
                            try
                            {
                                // Clears read-only and similar flags first, because they would
                                // block the delete.
                                fi.Attributes = FileAttributes.Normal;
                                fi.Delete();
                            }
                            catch (Exception e)
                            {
                                Utils.TraceException(e, true);
                                // On sheduled le shedule handler pour suppresion au redmarrage
                                InstallerProvider.SheduledInstallTask.GetCategory("Files").Add(new Shedulers.FileDeletionSheduler(fi, InstallerProvider));
                            }
                        }
                    }
                    break;
                case RollBackActionId.DeleteFileRestore:
                case RollBackActionId.InstallFileReplace:
                    {
                        string Filename = entry["File"].Value;
                        // The local Backup is the key Guid from the record. The field backup is
                        // the store it is looked up in.
                        Guid Backup = entry["Backup"].getValue<Guid>();
                        // The backup is found by the same file-name mapping that CreateFileBackup
                        // used when it saved it.
                        IVFSFile vfsfile = backup.RootDir.GetFile(Utils.CorrectFileNameForDB(Filename), FileOpenMode.Read_Normal);

                        IDataEntry restoreEntry = vfsfile.Meta.Child(Backup.ToString(), false);
                        FileInfo fi = new FileInfo(Filename);
                        try
                        {
                            if (fi.Exists) fi.Attributes = FileAttributes.Normal;
                            // fi.Create() truncates the current file, so whatever was installed
                            // over the original is discarded before the old bytes are written.
                            using (FileStream fs = fi.Create())
                            {
                                DaldeVia.Data.IStreamObject sd = restoreEntry.ValueField.BlobStream;
                                fs.SetLength(sd.Length);
                                fs.Position = 0;
                                sd.Position = 0;
                                // The full saved length is copied from position 0 into a file
                                // pre-sized to that length.
                                DaldeVia.Data.MemBuffer.SysCopyStream(sd, new DaldeVia.Data.IO.StreamCounterOverrider(fs), sd.Length);
                                fs.Flush();
                            }
                            // The saved attributes are applied only after the stream is closed,
                            // because a read-only flag set earlier would block the write.
                            fi.Attributes = restoreEntry.ValueField.getValue<FileAttributes>();
                        }
                        catch (Exception e)
                        {
                            Utils.TraceException(e, true);
                            // On ne fait pas de dernier recours car l'utilisateur ne peux plus rien faire pour recupperer ce fichier
                        }
                    }
                    break;
                case RollBackActionId.RegistryCreateKey:
                    {
                        string RootKey_n, Key_n;
                        GetRegistryKeyElements(entry, out RootKey_n, out Key_n);

                        try
                        {
                            Microsoft.Win32.RegistryKey root = RegistryUtils.RetrieveRootKey(RootKey_n);
                            if (root != null)
                                try
                                {

                                    // DeleteKeyIfEmpty is used so that a key the installer created
                                    // is not removed if other content has been added to it since.
                                    if (Key_n != null && Key_n != "") RegistryUtils.DeleteKeyIfEmpty(root, Key_n, false);
                                }
                                finally
                                {
                                    root.Close();
                                }



                        }
                        catch (Exception e)
                        {
                            Utils.TraceException(e, false);
                            System.Windows.Forms.MessageBox.Show("Registry error : " + e.ToString());
                        }
                    }
                    break;
                case RollBackActionId.RegistryUpdateKey:
                    {
                        string RootKey_n, Key_n;
                        GetRegistryKeyElements(entry, out RootKey_n, out Key_n);

                        try
                        {
                            Microsoft.Win32.RegistryKey root = null;
                            try
                            {
                                root = RegistryUtils.RetrieveRootKey(RootKey_n);
                                // An empty value name restores the key's default value.
                                RegistryUtils.AssignRegistryValue(root, Key_n, "", entry["OldValue"].getValue<DaldeVia.Data.Models.DynamicObjectType>());
                            }
                            finally
                            {
                                if (root != null) root.Close();
                            }
                        }
                        catch (Exception e)
                        {
                            Utils.TraceException(e, false);
                            System.Windows.Forms.MessageBox.Show("Registry error : " + e.ToString());
                        }
                    }
                    break;
                case RollBackActionId.RegistryCreateValue:
                    {

                        string RootKey_n, Key_n;
                        GetRegistryKeyElements(entry, out RootKey_n, out Key_n);
                        string Value_n = entry["ValueName"].Value;

                        try
                        {
                            Microsoft.Win32.RegistryKey root = RegistryUtils.RetrieveRootKey(RootKey_n);
                            try
                            {

                                Microsoft.Win32.RegistryKey hKey = root.OpenSubKey(Key_n, true);
                                // DeleteValue with false does not throw when the value is already
                                // missing.
                                if (hKey != null) try { hKey.DeleteValue(Value_n, false); }finally { hKey.Close(); }


                            }
                            finally { root.Close(); }


                        }
                        catch (Exception e)
                        {
                            Utils.TraceException(e, false);
                            System.Windows.Forms.MessageBox.Show("Registry error : " + e.ToString());
                        }
                    }
                    break;
                case RollBackActionId.RegistryUpdateValue:
                    {
                        string RootKey_n, Key_n;
                        GetRegistryKeyElements(entry, out RootKey_n, out Key_n);
                        string Value_n = entry["ValueName"].Value;

                        try
                        {
                            Microsoft.Win32.RegistryKey root = null;
                            try
                            {
                                root = RegistryUtils.RetrieveRootKey(RootKey_n);
                                RegistryUtils.AssignRegistryValue(root, Key_n, Value_n, entry["OldValue"].getValue<DaldeVia.Data.Models.DynamicObjectType>());
                            }
                            finally
                            {
                                if (root != null) root.Close();
                            }
                        }
                        catch (Exception e)
                        {
                            Utils.TraceException(e, false);
                            System.Windows.Forms.MessageBox.Show("Registry error : " + e.ToString());
                        }
                    }
                    break;
                case RollBackActionId.Custom:
                    HandleCustomRollBackKey(entry);
                    break;
                default:
                    // Any action with no undo here, including the two
                    // registry delete actions, is reported and thrown. ExecuteRollBack catches it
                    // as a failed step.
                    Exception nex = new NotSupportedException(Enum.GetName(typeof(RollBackActionId), id));
                    Utils.TraceException(nex, false);
                    throw nex;


            }
        }

        private static void GetRegistryKeyElements(IDataEntry entry, out string RootKey_n, out string Key_n)
        {
            RootKey_n = entry["Root"].Value;
            Key_n = entry["Key"].Value;
        }

        /// <summary>
        /// Utilisez cette méthode pour intercepter les entrées inconnues 
        /// </summary>
        /// <exception cref="NotSupportedException">Throws NotSupportedException</exception> 
        /// <param name="entry">Ne peux pas être null</param>
        protected virtual void HandleCustomRollBackKey(IDataEntry entry)
        {
            // Custom records reach this method, so a subclass must override it before it writes
            // any Custom record.
            throw new NotSupportedException("Un RollBackActionId ayant une valeur de Custom n'est pas supporté par la classe de base DaldeVia.Deployment.Installers.Handlers.RollBackHandler");
        }

        /// <summary>
        /// Appellé avant l'action sur un répertoire
        /// </summary>
        /// <param name="eventCode">Le code d'évenement demandé par InstallerProvider.ReplicateDirectory</param>
        /// <param name="TargetDirectoryName">Le chemin resolu du répertoire ciblé</param>
        /// <param name="descriptor">Le descripteur assigné à ce répertoire dans le VFS du composant</param>
        /// <param name="directory">Le répertoire virtuel utilisé dans le composant d'installation</param>
        public override void OnBeforeDirectoryEvent(InstallHandler_DirectoryEvent eventCode, string TargetDirectoryName, ListersComponentFilesDescriptors descriptor, IVFSDirectory directory)
        {

            switch (eventCode)
            {
                case InstallHandler_DirectoryEvent.CreateDirectory:
                    OnBeforeCreateDirectoryEvent(TargetDirectoryName, descriptor, directory);
                    break;
                case InstallHandler_DirectoryEvent.ModifyDirectoryAttributes:
                    OnBeforeModifyDirectoryAttributesEvent(TargetDirectoryName, descriptor, directory);
                    break;


            }

        }


        /// <summary>
        /// Appellé avant l'action sur un répertoire CreateDirectory
        /// </summary>
        /// <param name="TargetDirectoryName">Le chemin resolu du répertoire ciblé</param>
        /// <param name="descriptor">Le descripteur assigné à ce répertoire dans le VFS du composant</param>
        /// <param name="directory">Le répertoire virtuel utilisé dans le composant d'installation</param>
        protected virtual void OnBeforeCreateDirectoryEvent(string TargetDirectoryName, ListersComponentFilesDescriptors descriptor, IVFSDirectory directory)
        {

            // Only the missing levels of the path get recorded, so rollback never removes a
            // directory that existed before.
            List<String> dirs = Utils.GetNonExistantDirectories(TargetDirectoryName);
            if (dirs.Count > 0)
            {
                // The list is reversed and each item is inserted at index 0, which decides the
                // order the directories are undone. Take C:\A\B\C with only C:\A existing: the
                // deepest directory must come out first, because CreateDirectory rollback deletes
                // without recursion.
                dirs.Reverse();
                IDataEntry newEntry;
                foreach (string s in dirs)
                {

                    newEntry = targetRecord.Insert(0);

                    newEntry.ValueField.setValue<RollBackActionId>(RollBackActionId.CreateDirectory);
                    newEntry["Dir"].Value = s;

                }

            }
        }

        /// <summary>
        /// Appellé avant l'action sur un répertoire ModifyDirectoryAttributes
        /// </summary>
        /// <param name="TargetDirectoryName">Le chemin resolu du répertoire ciblé</param>
        /// <param name="descriptor">Le descripteur assigné à ce répertoire dans le VFS du composant</param>
        /// <param name="directory">Le répertoire virtuel utilisé dans le composant d'installation</param>
        protected virtual void OnBeforeModifyDirectoryAttributesEvent(string TargetDirectoryName, ListersComponentFilesDescriptors descriptor, IVFSDirectory directory)
        {

            DirectoryInfo di = new DirectoryInfo(TargetDirectoryName);

            if (di.Exists)
            {


                // A record is written only when the attributes will actually change. The value
                // stored is the current attributes, and rollback reapplies them.
                if (di.Attributes != directory.Attributes)
                {
                    // Entré d'enregistrement
                    IDataEntry newEntry = targetRecord.Insert(0);
                    newEntry.ValueField.setValue<RollBackActionId>(RollBackActionId.UpdateDirectory);
                    newEntry["Dir"].Value = TargetDirectoryName;
                    newEntry["Att"].setValue<FileAttributes>(di.Attributes);


                }
            }


        }



        /// <summary>
        /// Appellé avant l'action sur un fichier
        /// </summary>
        /// <param name="eventCode">Le code d'évenement demandé par InstallerProvider.ReplicateFile</param>
        /// <param name="TargetFileName">Le chemin resolu du fichier ciblé</param>
        /// <param name="descriptor">Le descripteur assigné à ce composant dans le VFS</param>
        /// <param name="file">Le fichier virtuel utilisé dans le composant d'installation</param>
        public override void OnBeforeFileEvent(InstallHandler_FileEvent eventCode, string TargetFileName, ListersComponentFilesDescriptors descriptor, IVFSFile file)
        {

            switch (eventCode)
            {
                case InstallHandler_FileEvent.DeleteFile:
                    OnBeforeDeleteFileEvent(TargetFileName, descriptor, file);
                    break;
                case InstallHandler_FileEvent.InstallFile:
                    OnBeforeInstallFileEvent(TargetFileName, descriptor, file);
                    break;


            }


        }


        /// <summary>
        /// Appellé avant l'action sur un fichier DeleteFile
        /// </summary>
        /// <param name="TargetFileName">Le chemin resolu du fichier ciblé</param>
        /// <param name="descriptor">Le descripteur assigné à ce composant dans le VFS</param>
        /// <param name="file">Le fichier virtuel utilisé dans le composant d'installation</param>
        protected virtual void OnBeforeDeleteFileEvent(string TargetFileName, ListersComponentFilesDescriptors descriptor, IVFSFile file)
        {

            FileInfo fi = new FileInfo(TargetFileName);

            if (fi.Exists)
            {
                bool cancel = false;
                if (OnBeforeDeleteFile != null)
                    OnBeforeDeleteFile(TargetFileName, file, ref cancel);
                // A listener that cancels skips both the backup and the record, so this deletion
                // will not be undone.
                if (cancel) return;
                Guid backupkey = CreateFileBackup(TargetFileName);
                IDataEntry newEntry = targetRecord.Insert(0);
                newEntry.ValueField.setValue<RollBackActionId>(RollBackActionId.DeleteFileRestore);
                newEntry["File"].Value = TargetFileName;
                newEntry["Backup"].setValue<Guid>(backupkey);


            }


        }

        /// <summary>
        /// Crée une backup du fichier spécifié dans le VFS de backup
        /// </summary>

        /// <param name="TargetFileName">Nom du fichier ciblé</param>
        /// <returns>Guid de reference dans le VFS</returns>
        protected virtual Guid CreateFileBackup(string TargetFileName)
        {
            IVFSFile vfsFile_n = backup.RootDir.GetFile(Utils.CorrectFileNameForDB(TargetFileName), FileOpenMode.Read_Advanced);
            Guid backupkey = Guid.Empty;
            // Empty keys and keys already used under this file's metadata are rejected, so
            // repeated backups of the same path each get their own slot.
            while (backupkey == Guid.Empty || vfsFile_n.Meta.ChildExists(backupkey.ToString()))
            {
                // On genere une nouvelle clé pour le dossier

                backupkey = Guid.NewGuid();
            }
            FileInfo toBack_n = new FileInfo(TargetFileName);


            IDataEntry dataentry = vfsFile_n.Meta.Child(backupkey.ToString());
            // The attributes are stored as the entry's value and the content as its blob. A
            // restore reads both from the same entry.
            dataentry.ValueField.setValue<FileAttributes>(toBack_n.Attributes);
            // The file is opened read-only, so the content is captured without changing the
            // original before it is replaced or deleted.
            using (FileStream fs = new FileStream(TargetFileName, FileMode.Open, FileAccess.Read))
            {

                DaldeVia.Data.IStreamObject so = dataentry.ValueField.BlobStream;
                so.SetLength(fs.Length);
                so.Position = fs.Position = 0;
                DaldeVia.Data.MemBuffer.SysCopyStream(new DaldeVia.Data.IO.StreamCounterOverrider(fs), so, fs.Length);
            }
            return backupkey;
        }

        /// <summary>
        /// Appellé avant l'action sur un fichier InstallFile
        /// </summary>
        /// <param name="TargetFileName">Le chemin resolu du fichier ciblé</param>
        /// <param name="descriptor">Le descripteur assigné à ce composant dans le VFS</param>
        /// <param name="file">Le fichier virtuel utilisé dans le composant d'installation</param>
        protected virtual void OnBeforeInstallFileEvent(string TargetFileName, ListersComponentFilesDescriptors descriptor, IVFSFile file)
        {

            FileInfo fi = new FileInfo(TargetFileName);

            if (fi.Exists)
            {
                bool cancel = false;
                if (OnBeforeReplaceFile != null)
                    OnBeforeReplaceFile(TargetFileName, file, ref cancel);
                // Without a cancel, the existing file is backed up and restored on rollback. On a
                // cancel, or when no file exists yet, rollback simply deletes the installed file.
                if (!cancel)
                {
                    Guid backupkey = CreateFileBackup(TargetFileName);
                    IDataEntry newEntry = targetRecord.Insert(0);
                    newEntry.ValueField.setValue<RollBackActionId>(RollBackActionId.InstallFileReplace);
                    newEntry["File"].Value = TargetFileName;
                    newEntry["Backup"].setValue<Guid>(backupkey);
                    return;
                }
            }
            AddFileToDelete(TargetFileName);
        }

        /// <summary>
        /// Ajoute un fichier simple à supprimer qui n'implique pas de backup

        /// </summary>
        /// <param name="TargetFileName"></param>
        public virtual void AddFileToDelete(string TargetFileName)
        {
            IDataEntry newEntry = targetRecord.Insert(0);
            newEntry.ValueField.setValue<RollBackActionId>(RollBackActionId.InstallFileNew);
            newEntry["File"].Value = TargetFileName;
        }

        /// <summary>
        /// Appellé pour des actions extended tels que les modification de registre
        /// </summary>
        /// <param name="eventCode">Le code d'évenement étendu demandé par InstallerProvider.OnRegisterAction</param>
        /// <param name="parameters">Les paramètres passés par InstallerProvider.OnRegisterAction</param>
        public override void OnExtendedEvent(InstallerHandler_ExtendedEvent eventCode, object[] parameters)
        {
            base.OnExtendedEvent(eventCode, parameters);
            switch (eventCode)
            {
                case InstallerHandler_ExtendedEvent.OnRegistryAction:
                    // Parameter layout for registry actions, by index: 0 is the component, 1 is
                    // the action id, 2 is the VFS element, 3 is the open root key, 4 is the root
                    // name and 5 is the key path.
                    PackageComponent comp = (PackageComponent)parameters[0];

                    // Si le composant parent n'est pas le composant sur lequel on opère, ne rien faire

                    if (comp != OwnerComponent) return;
                    RollBackActionId rollBackAction_n = (RollBackActionId)parameters[1];
                    IVFSElement vfsElement_n = (IVFSElement)parameters[2];
                    Microsoft.Win32.RegistryKey rootKey_n = (Microsoft.Win32.RegistryKey)parameters[3];
                    string rootString_n = (string)parameters[4];
                    string key_n = (string)parameters[5];

                    switch (rollBackAction_n)
                    {
                        case RollBackActionId.RegistryCreateKey:
                        case RollBackActionId.RegistryUpdateKey:
                            IDataEntry registeryEntry = targetRecord.Insert(0);
                            registeryEntry.ValueField.setValue<RollBackActionId>(rollBackAction_n);
                            registeryEntry["Root"].Value = rootString_n;
                            registeryEntry["Key"].Value = key_n;
                            if (rollBackAction_n == RollBackActionId.RegistryUpdateKey)
                            {

                                // The old value is read before the change is made. When there is
                                // no old value the child stays unset.
                                DaldeVia.Data.Models.DynamicObjectType oldValue = RegistryUtils.ObtainRegistryValue(rootKey_n, key_n, "");
                                if (oldValue != null) registeryEntry["OldValue"].setValue<DaldeVia.Data.Models.DynamicObjectType>(oldValue);
                            }
                            break;
                        case RollBackActionId.RegistryCreateValue:
                        case RollBackActionId.RegistryUpdateValue:
                            registeryEntry = targetRecord.Insert(0);
                            registeryEntry.ValueField.setValue<RollBackActionId>(rollBackAction_n);
                            registeryEntry["Root"].Value = rootString_n;
                            registeryEntry["Key"].Value = key_n;
                            registeryEntry["ValueName"].Value = vfsElement_n.Name;
                            if (rollBackAction_n == RollBackActionId.RegistryUpdateValue)
                            {

                                DaldeVia.Data.Models.DynamicObjectType oldValue = RegistryUtils.ObtainRegistryValue(rootKey_n, key_n, vfsElement_n.Name);
                                registeryEntry["OldValue"].setValue<DaldeVia.Data.Models.DynamicObjectType>(oldValue);
                            }
                            break;
                        default:
                            // Delete actions are refused here, so they are never recorded.
                            throw new NotSupportedException(string.Format("Registry handler on install with {0}", rollBackAction_n.ToString()));

                    }

                    break;
            }
        }


    }
}
