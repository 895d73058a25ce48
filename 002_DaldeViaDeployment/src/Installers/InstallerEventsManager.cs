using System;
using System.Collections.Generic;
using DaldeVia.Deployment.Installers.Interfaces;
using DaldeVia.Deployment.Sequencers;
using DaldeVia.IO.Utils.VFS;
using DaldeVia.Deployment.Package;
using DaldeVia.Deployment.Listers;
using DaldeVia.Data.Collections;

namespace DaldeVia.Deployment.Installers
{
    /// <summary>
    /// Est un composant d'aide aux gestion de multiple gestionnaire d'évenement pour evenement de type IInstallerEventsHandler
    /// </summary>
    public class InstallerEventsManager : MarshalByRefObject, IInstallerEventsHandler
    {

        /// <summary>
        /// Handlers run in list order. Null slots are skipped rather than removed.
        /// </summary>
        List<IInstallerEventsHandler> handlers = new List<IInstallerEventsHandler>();

        /// <summary>
        /// Obtient une instance de la liste des gestionnaires d'évenements interne 
        /// </summary>
        public virtual List<IInstallerEventsHandler> Handlers
        {
            // Returns the live list, so callers add and remove handlers directly on it.
            get
            {
                return handlers;
            }
        }


        /// <summary>
        /// Appellé avant une action sur un répertoire
        /// </summary>
        /// <param name="eventCode">Le type d'action de l'évenement</param>
        /// <param name="TargetDirectoryName">Le nom résolu du répertoire ciblé</param>
        /// <param name="descriptor">Le descripteur virtuel assigné au répertoire</param>
        /// <param name="directory">Le répertoire du composant concerné virtuellement</param>
        public virtual void OnBeforeDirectoryEvent(InstallHandler_DirectoryEvent eventCode, string TargetDirectoryName, ListersComponentFilesDescriptors descriptor, IVFSDirectory directory)
        {
            // Count is read on every pass, so a handler added during dispatch also receives this
            // event.
            for (int i = 0; i < Handlers.Count; i++)
            {
                if (Handlers[i] != null)
                    Handlers[i].OnBeforeDirectoryEvent(eventCode, TargetDirectoryName, descriptor, directory);
            }
        }
        /// <summary>
        /// Appellé après une action sur un répertoire
        /// </summary>

        /// <param name="eventCode">Le type d'action de l'évenement</param>
        /// <param name="TargetDirectoryName">Le nom résolu du répertoire ciblé</param>
        /// <param name="descriptor">Le descripteur virtuel assigné au répertoire</param>
        /// <param name="directory">Le répertoire du composant concerné virtuellement</param>
        public virtual void OnAfterDirectoryEvent(InstallHandler_DirectoryEvent eventCode, string TargetDirectoryName, ListersComponentFilesDescriptors descriptor, IVFSDirectory directory)
        {
            for (int i = 0; i < Handlers.Count; i++)
            {
                if (Handlers[i] != null)
                    Handlers[i].OnAfterDirectoryEvent(eventCode, TargetDirectoryName, descriptor, directory);
            }
        }

        /// <summary>
        /// Appellé avant une action sur un fichier
        /// </summary>
        /// <param name="eventCode">Le type d'action de l'évenement</param>

        /// <param name="TargetFileName">Le nom résolu du fichier ciblé</param>
        /// <param name="descriptor">Le descripteur virtuel assigné au fichier</param>
        /// <param name="file">Le fichier du composant concerné virtuellement</param>
        public virtual void OnBeforeFileEvent(InstallHandler_FileEvent eventCode, string TargetFileName, ListersComponentFilesDescriptors descriptor, IVFSFile file)
        {
            for (int i = 0; i < Handlers.Count; i++)
            {
                if (Handlers[i] != null)
                    Handlers[i].OnBeforeFileEvent(eventCode, TargetFileName, descriptor, file);
            }
        }

        /// <summary>
        /// Appellé après une action sur un fichier
        /// </summary>
        /// <param name="eventCode">Le type d'action de l'évenement</param>
        /// <param name="TargetFileName">Le nom résolu du fichier ciblé</param>
        /// <param name="descriptor">Le descripteur virtuel assigné au fichier</param>
        /// <param name="file">Le fichier du composant concerné virtuellement</param>
        public virtual void OnAfterFileEvent(InstallHandler_FileEvent eventCode, string TargetFileName, ListersComponentFilesDescriptors descriptor, IVFSFile file)
        {
            for (int i = 0; i < Handlers.Count; i++)
            {
                if (Handlers[i] != null)
                    Handlers[i].OnAfterFileEvent(eventCode, TargetFileName, descriptor, file);
            }
        }

        /// <summary>
        /// Appellé avant les traitements sequenceurs de type BeforeAfter de tous les composants
        /// </summary>
        /// <param name="sequencer">Le sequenceur courant</param>
        /// <param name="mode">Obtient le mode</param>
        /// <param name="param">Obtient le paramètre</param>
        public virtual void OnBeforeCreateSchemas(ISequencer sequencer, SchemaMode mode, object param)
        {
            for (int i = 0; i < Handlers.Count; i++)
            {
                if (Handlers[i] != null)
                    Handlers[i].OnBeforeCreateSchemas(sequencer, mode, param);
            }
        }   /// <summary>
        /// Appellé après les traitements sequenceurs de type BeforeAfter de tous les composants
        /// </summary>
        public virtual void OnAfterCreateSchemas(ISequencer sequencer, SchemaMode mode, object param)
        {
            for (int i = 0; i < Handlers.Count; i++)
            {
                if (Handlers[i] != null)
                    Handlers[i].OnAfterCreateSchemas(sequencer, mode, param);
            }
        }
        /// <summary>
        /// Appellé pour donner l'opoortunité au composant de créer les étapes de séquencement avant le traitement BeforeAfter composant par composant
        /// </summary>
        public virtual void OnBeforeGenerateComponentSchemas(ISequencer sequencer, PackageComponent component)
        {
            for (int i = 0; i < Handlers.Count; i++)
            {
                if (Handlers[i] != null)
                    Handlers[i].OnBeforeGenerateComponentSchemas(sequencer, component);
            }
        }
        /// <summary>
        /// Appellé pour donner l'opoortunité au composant de créer les étapes de séquencement après le traitement BeforeAfter composant par composant
        /// </summary>
        public virtual void OnAfterGenerateComponentSchemas(ISequencer sequencer, PackageComponent component)
        {
            for (int i = 0; i < Handlers.Count; i++)
            {
                if (Handlers[i] != null)
                    Handlers[i].OnAfterGenerateComponentSchemas(sequencer, component);
            }
        }
        /// <summary>
        /// Appellé pour donner l'opoortunité au composant de créer les étapes de séquencement avant le traitement BeforeAfter composant par composant
        /// </summary>
        public virtual void OnBeforeGenerateDirectorySchemas(ISequencer sequencer, PackageComponent packageComponent, IVFSDirectory directory)
        {
            for (int i = 0; i < Handlers.Count; i++)
            {
                if (Handlers[i] != null)
                    Handlers[i].OnBeforeGenerateDirectorySchemas(sequencer, packageComponent, directory);
            }
        }
        /// <summary>
        /// Appellé pour donner l'opoortunité au composant de créer les étapes de séquencement après le traitement BeforeAfter composant par composant
        /// </summary>
        public virtual void OnAfterGenerateDirectorySchemas(ISequencer sequencer, PackageComponent packageComponent, IVFSDirectory directory)
        {
            for (int i = 0; i < Handlers.Count; i++)
            {
                if (Handlers[i] != null)
                    Handlers[i].OnAfterGenerateDirectorySchemas(sequencer, packageComponent, directory);
            }
        }
        /// <summary>
        /// Appellé avant l'execution du séquencement en cours
        /// </summary>
        public virtual void OnBeforeExecuteSchemas(ISequencer sequencer, ISequencerCallBack callBack)
        {
            for (int i = 0; i < Handlers.Count; i++)
            {
                if (Handlers[i] != null)
                    Handlers[i].OnBeforeExecuteSchemas(sequencer, callBack);
            }
        }
        /// <summary>
        /// Appellé après l'execution du séquencement en cours
        /// </summary>
        public virtual void OnAfterExecuteSchemas(ISequencer sequencer, ISequencerCallBack callBack)
        {
            for (int i = 0; i < Handlers.Count; i++)
            {
                if (Handlers[i] != null)
                    Handlers[i].OnAfterExecuteSchemas(sequencer, callBack);
            }
        }
        /// <summary>
        /// Appellé avant l'execution de l'étape courante par le séquenceur
        /// </summary>
        public virtual void OnBeforeExecuteStep(ISequencer sequencer, ISequencerStep step)
        {
            for (int i = 0; i < Handlers.Count; i++)
            {
                if (Handlers[i] != null)
                    Handlers[i].OnBeforeExecuteStep(sequencer, step);
            }
        }
        /// <summary>
        /// Appellé après l'execution de l'étape courante par le séquenceur
        /// </summary>
        public virtual void OnAfterExecuteStep(ISequencer sequencer, ISequencerStep step)
        {
            for (int i = 0; i < Handlers.Count; i++)
            {
                if (Handlers[i] != null)
                    Handlers[i].OnAfterExecuteStep(sequencer, step);
            }
        }
        /// <summary>
        /// Appellé Par les composants pour demander des actions supplémentaires lorsque nécessaire
        /// </summary>
        public virtual void OnExtendedEvent(InstallerHandler_ExtendedEvent eventCode, params object[] parameters)
        {
            // The same parameter array is passed to every handler. The registry layout read by
            // RollBackHandler depends on the fixed order of its entries.
            for (int i = 0; i < Handlers.Count; i++)
            {
                if (Handlers[i] != null)
                    Handlers[i].OnExtendedEvent(eventCode, parameters);
            }
        }

        /// <summary>
        /// Appellé lorsqu'un séquencement est annullé
        /// </summary>
        public virtual void OnCancelled(ISequencer defaultSequencer)
        {
            // A handler that throws stops the dispatch, and the handlers after it are not
            // notified.
            for (int i = 0; i < Handlers.Count; i++)
            {
                if (Handlers[i] != null)
                    Handlers[i].OnCancelled(defaultSequencer);
            }
        }
    }
}
