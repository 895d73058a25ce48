using DaldeVia.Data;
using DaldeVia.Data.Collections;
using DaldeVia.Data.Models;
using DaldeVia.IO.Utils.VFS;
using DaldeVia.Luna.BaseTypes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace DaldeVia.IO.Utils.VFS
{
    /// <summary>
    /// Fournit un base commune à un élément de Système Virtuel de Fichier
    /// </summary>
    public class StdVFSElement : CustomDbObject, IVFSElement
    {
        /// <summary>
        /// Image this element belongs to. It is set once by the constructor and cleared by
        /// ObjectDestroy, after which FullName and the loaders can no longer reach the image.
        /// </summary>
        StdVFSIOImage parent;
        /// <summary>
        /// Retourne l'image de VFS
        /// </summary>
        protected StdVFSIOImage Parent { get { return parent; } }
        /// <summary>
        /// Containing directory, or null for an element with no parent. FullNameFrom and IsChildOf
        /// walk this chain upward, so it must never form a cycle.
        /// </summary>
        StdVFSElement parentElem;
         /// <summary>
        /// Retourne l'élément père
        /// </summary>
        public IVFSElement ParentElement { get { return parentElem; } }

        /// <inheritdoc />
        protected StdVFSElement(StdVFSIOImage parent, StdVFSElement parentElem, IDataEntry key)
            : base(key, new Dictionary<string, object>())
        {
            // The parent links are stored before any use. The base constructor receives an empty
            // dictionary, so no instance data exists until the key is read.
            this.parentElem = parentElem;
            this.parent = parent;
        }

        /// <summary>
        /// Procédure de destruction de l'objet
        /// </summary>
        internal virtual void ObjectDestroy()
        {
            // Breaking both links lets the image and the parent be collected even while callers
            // still hold this object. Any later call that walks parents or reads the image will
            // fail.
            this.parent = null;
            this.parentElem = null;
        }

        /// <summary>
        /// Retourne le nom de l'élement actuel
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return FullName;
        }

        /// <summary>
        /// Retourne le chemin complet de l'objet (Nom de la base incluse)
        /// </summary>
        public virtual string FullName { get { return Key.FullNameFrom(this.parent.rootDrive.Key); } }

        /// <summary>
        /// Retourne le chemin complet de l'objet par rapport à un chemin spécifié (Le chemin doit appartenir au même système VFS)
        /// </summary>
        /// <param name="element">Chemin de départ</param>
        public virtual string FullNameFrom(IVFSElement element)
        {
            return FullNameFrom(element, true);
        }

        /// <summary>
        /// Retourne le chemin complet de l'objet par rapport à un chemin spécifié (le chemin doit appartenir au même système VFS)
        /// </summary>
        /// <param name="element">Chemin de départ</param>
        /// <param name="includeRootElementName">Inclure le nom du fichier du chemin de départ ?</param>
        public virtual string FullNameFrom(IVFSElement element, bool includeRootElementName)
        {
            // The path starts from this element's own name and grows leftward. Each ancestor
            // visited adds its name and a separator in front.
            string buffer = this.Name;

            IVFSElement current_elem = this, buffer_elem = null;
            // Ancestors are matched by reference, not by name. A different object standing for the
            // same entry will not stop the walk, and the walk then throws when it reaches the
            // root.
            while (current_elem != element)
            {
                buffer_elem = current_elem.ParentElement;
                if (buffer_elem == null)
                    throw new InvalidOperationException("element n'est pas un parent de this");

                current_elem = buffer_elem;
                // When includeRootElementName is false, the name of the starting element is left
                // out. For example, with "a/b/c" measured from "a", the result is "a/b/c" when it
                // is true and "b/c" when it is false.
                if ((buffer_elem != element) || includeRootElementName)
                {
                    buffer = current_elem.Name + System.IO.Path.DirectorySeparatorChar + buffer;
                }
            }
            return buffer;
        }

        /// <summary>
        /// Charge l'élément actuel
        /// </summary>
        public virtual bool LoadElement()
        {
            // Only an external hard link can be loaded. Here "loaded" means that the owning
            // segment is present.
            if (Key.IsHardLinkExternal)
                return Key.OwnerSegment != null;
            return false;
        }

        /// <summary>
        /// Décharge l'élément actuel
        /// </summary>
        public virtual bool UnloadElement()
        {
            // Only an external hard link whose segment is currently loaded can be unloaded. Every
            // other element returns false and nothing changes.
            if (Key.IsHardLinkExternal && Key.IsExternalLoaded)
            {
                Key.ParentDatabase.UnloadSegment(Key.OwnerSegment);
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Retourne la valeur booléenne indiquant si l'élément actuel est chargé ou non
        /// </summary>
        public virtual bool Loaded
        {
            get
            {
                return Key.IsHardLinkExternal && Key.IsExternalLoaded;
            }
        }

        /// <summary>
        /// This per-object store is never written to the database, so it is lost when the object is
        /// dropped from the running caches. Its keys ignore case.
        /// </summary>
        Dictionary<NotCaseSensitiveString, object> instanceVariables = new Dictionary<NotCaseSensitiveString, object>();
        /// <summary>
        /// Retourne la collection des variables d'instance
        /// </summary>
        public virtual IDictionary<NotCaseSensitiveString, object> InstanceVariables
        {
            get { return this.instanceVariables; }
        }

        /// <summary>
        /// Nom de l'élément actuel
        /// </summary>
        [Browsable(false)]
        public virtual string Name
        {
            get
            {
                return Key.Name;
            }
            set
            {
                Key.Name = value;
            }
        }

        /// <summary>
        /// Date de création de l'élément actuel
        /// </summary>
        public virtual DateTime CreationDate
        {
            get
            {
                return Key["CrDate"].getValue<DateTime>();
            }
            set
            {
                Key["CrDate"].setValue<DateTime>(value);
            }
        }

        /// <summary>
        /// Date de dernière modification de l'élément
        /// </summary>
        public virtual DateTime LastModificationDate
        {
            get
            {
                return Key["MfDate"].getValue<DateTime>();
            }
            set
            {
                Key["MfDate"].setValue<DateTime>(value);
            }
        }

        /// <summary>
        /// Retourne ou définit les attributs de l'élément actuel
        /// </summary>
        public virtual FileAttributes Attributes
        {
            get
            {
                return Key["Atts"].getValue<FileAttributes>();
            }
            set
            {
                Key["Atts"].setValue<FileAttributes>(value);
            }
        }

        /// <summary>
        /// Teste si l'élément actuel est supprimable ou non
        /// </summary>
        [Browsable(false)]
        public virtual bool Deletable
        {
            get
            {
                // A missing "Del" value counts as deletable. An element is protected only when the
                // flag is explicitly false.
                if (Key["Del"].IsNullValue || Key["Del"].getValue<bool>()) return true;
                return false;
            }
        }

        /// <summary>
        /// Supprime l'élément actuel
        /// </summary>
        /// <exception cref="VFSException">L'élément ne peut pas être supprimé</exception>
        public virtual void Delete()
        {
            if (Deletable)
                Key.Delete();
            else
                throw new VFSException("L'élément ne peut pas être supprimé");
        }

        /// <summary>
        /// Description de l'élément actuel
        /// </summary>
        public virtual string Description
        {
            get { return Key["Descr"].Value; }
            set { Key["Descr"].Value = value; }
        }

        /// <summary>
        /// Mots clés de l'élément actuel
        /// </summary>
        public virtual string Keywords { get { return Key["Keywords"].Value; } set { Key["Keywords"].Value = value; } }

        /// <summary>
        /// Retourne l'élément Meta
        /// </summary>
        [Browsable(false)]
        public virtual IDataEntry Meta
        {
            get
            {
                return Key.Property("$/Meta");
            }
        }

        /// <summary>
        /// Fusionne l'élément actuel dans la destination
        /// </summary>
        /// <param name="target">Le dossier de fusion</param>
        /// <param name="oMode">Mode d'application</param>
        /// <param name="promptHandler">Handler en cas de prompt</param>
        public virtual void Merge(IVFSElement target, OverwriteMode oMode, IOverwritePromptHandler promptHandler)
        {
            Merge(target, oMode, promptHandler, null);
        }

        /// <summary>
        /// Fusionne l'élément actuel dans la destination
        /// </summary>
        /// <param name="target">Le dossier de fusion</param>
        /// <param name="oMode">Mode d'application</param>
        /// <param name="promptHandler">Handler en cas de prompt</param>
        /// <param name="progressHandler">Handler du processus de fusion</param>
        public virtual void Merge(IVFSElement target, OverwriteMode oMode, IOverwritePromptHandler promptHandler, IMergeOperationProgressHandler progressHandler)
        {
            // The prompt handler is required only in Prompt mode, because that is the only mode
            // that calls it.
            ArgumentsHelper.CheckNullArg(target, "target");
            if (oMode == OverwriteMode.Prompt)
                ArgumentsHelper.CheckNullArg(promptHandler, "promptHandler");

            // A file can only merge into a file and a directory only into a directory. A mismatch
            // is rejected before anything is written to the target.
            if (target.GetType() != this.GetType())
                throw new ArithmeticException("target.GetType() != this.GetType()");

            if (progressHandler != null)
            {
                // Cancellation is checked once per element, on entry. A cancel request stops the
                // next element but never stops one that is already in progress.
                if (progressHandler.Cancel) return;
                progressHandler.BeforeOperation(this, target);
            }

            // Metadata is copied before the content. A failure during the data copy therefore
            // leaves the target with the new attributes but the old or partial data.
            target.Attributes = this.Attributes;
            target.Description = this.Description;
            target.Keywords = this.Keywords;

            // The "$/Meta" subtree is merged rather than replaced. The boolean flags control how
            // DatabaseUtils.Merge treats existing values.
            DatabaseUtils.Merge(this.Meta, target.Meta, true, true, true, true, true, false);
            if (target is IVFSFile)
            {
                IVFSFile source_file_ = (IVFSFile)this, target_file_ = (IVFSFile)target;
                target_file_.Description_Author = source_file_.Description_Author;
                target_file_.Description_Object = source_file_.Description_Object;
                target_file_.Description_Title = source_file_.Description_Title;

                IStreamObject file_target_st_ = target_file_.OpenData(false);
                IStreamObject file_source_st_ = source_file_.OpenData(true);
                // Both streams are rewound so the whole source is copied from the start, whatever
                // position an earlier use left them at.
                file_source_st_.Position = file_target_st_.Position = 0;
                MTBufferUtils.CopyStreams(file_source_st_, file_target_st_, file_source_st_.Length); // Copie du fichier
            }
            else if (target is IVFSDirectory)
            {
                IVFSDirectory source_drc_ = (IVFSDirectory)this, target_drc_ = (IVFSDirectory)target;
                // The flag is reset by every call to ParseFileOverwriteCondition, so one refusal
                // never carries over to the next child.
                bool valid = true;

                foreach (IVFSFile elem_f in source_drc_.Files)
                {
                    ParseFileOverwriteCondition(oMode, promptHandler, target_drc_, ref valid, elem_f);
                    if (!valid) continue;

                    // A directory with the same name as an incoming file is deleted first. Without
                    // this step, GetFile would throw FileCreateException for that name.
                    if (target_drc_.DirectoryExists(elem_f.Name))
                    {
                        target_drc_.GetDirectory(elem_f.Name, false).Delete();
                    }
                    elem_f.Merge(target_drc_.GetFile(elem_f.Name, FileOpenMode.OpenOrCreate), oMode, promptHandler, progressHandler);
                }
                foreach (IVFSDirectory elem_d in source_drc_.Directories)
                {
                    ParseFileOverwriteCondition(oMode, promptHandler, target_drc_, ref valid, elem_d);
                    if (!valid) continue;

                    // A file with the same name as an incoming directory is deleted first. An
                    // existing directory of the same name is merged recursively into its old
                    // content.
                    if (target_drc_.FileExists(elem_d.Name))
                    {
                        target_drc_.GetFile(elem_d.Name, FileOpenMode.Open).Delete();
                    }
                    elem_d.Merge(target_drc_.GetDirectory(elem_d.Name, true), oMode, promptHandler, progressHandler);
                }
            }
            else throw new NotSupportedException(target.GetType().ToString());

            if (progressHandler != null)
                progressHandler.AfterOperation(this, target);
        }

        /// <summary>
        /// Sets valid to false only when the name already exists in the target and the mode or the
        /// user refuses the overwrite. A name that does not exist is always valid.
        /// </summary>
        private static void ParseFileOverwriteCondition(OverwriteMode oMode, IOverwritePromptHandler promptHandler,
            IVFSDirectory target_d, ref bool valid, IVFSElement elem_f)
        {
            valid = true;
            if (target_d.FileOrDirectoryExists(elem_f.Name))
            {
                switch (oMode)
                {
                    case OverwriteMode.Always: break;
                    case OverwriteMode.Never: valid = false; break;
                    // The user is shown the element that is actually there, either a file or a
                    // directory, so the handler can tell a type clash from a plain overwrite.
                    case OverwriteMode.Prompt: valid = promptHandler.CanOverwrite(elem_f, target_d.FileExists(elem_f.Name) ? target_d.GetFile(elem_f.Name, FileOpenMode.Open) : target_d.GetDirectory(elem_f.Name, false)); break;
                    default: throw new NotSupportedException(oMode.ToString());
                }
            }
        }

        /// <summary>
        /// Copie l'élément actuel dans la destination
        /// </summary>
        /// <param name="target">Le dossier de fusion</param>
        /// <param name="oMode">Mode d'application</param>
        /// <param name="promptHandler">Handler en cas de prompt</param>
        public virtual void CopyTo(IVFSDirectory target, OverwriteMode oMode, IOverwritePromptHandler promptHandler)
        {
            CopyTo(target, oMode, promptHandler, null);
        }

        /// <summary>
        /// Copie l'élément actuel dans la destination
        /// </summary>
        /// <param name="target">Le dossier de fusion</param>
        /// <param name="oMode">Mode d'application</param>
        /// <param name="promptHandler">Handler en cas de prompt</param>
        /// <param name="progressHandler">Handler du processus de fusion</param>
        public virtual void CopyTo(IVFSDirectory target, OverwriteMode oMode, IOverwritePromptHandler promptHandler, IMergeOperationProgressHandler progressHandler)
        {
            ArgumentsHelper.CheckNullArg(target, "target");
            if (oMode == OverwriteMode.Prompt)
                ArgumentsHelper.CheckNullArg(promptHandler, "promptHandler");

            bool valid = true;
            // The overwrite check is done here once for the top element. Merge then only checks
            // the children.
            ParseFileOverwriteCondition(oMode, promptHandler, target, ref valid, this);
            if (!valid) return;

            // The target is created on demand: a file with OpenOrCreate, or a directory with
            // CanCreate set to true. Merge then fills it.
            this.Merge(this is IVFSFile ? target.GetFile(this.Name, FileOpenMode.OpenOrCreate)
                                        : target.GetDirectory(this.Name, true),

                                oMode, promptHandler, progressHandler);
        }

        /// <summary>
        /// Déplace l'élément actuel dans la destination
        /// </summary>
        /// <param name="target">Le dossier de destination</param>
        /// <param name="oMode">Mode d'application</param>
        /// <param name="promptHandler">Handler en cas de prompt</param>
        public virtual void MoveTo(IVFSDirectory target, OverwriteMode oMode, IOverwritePromptHandler promptHandler)
        {
            MoveTo(target, oMode, promptHandler, null);
        }

        /// <summary>
        /// Déplace l'élément actuel dans la destination
        /// </summary>
        /// <param name="target">Le dossier de destination</param>
        /// <param name="oMode">Mode d'application</param>
        /// <param name="promptHandler">Handler en cas de prompt</param>
        /// <param name="progressHandler">Handler du processus de déplacement</param>
        public virtual void MoveTo(IVFSDirectory target, OverwriteMode oMode, IOverwritePromptHandler promptHandler, IMergeOperationProgressHandler progressHandler)
        {
            ArgumentsHelper.CheckNullArg(target, "target");
            if (oMode == OverwriteMode.Prompt)
                ArgumentsHelper.CheckNullArg(promptHandler, "promptHandler");

            // On teste si target est un dossier enfant
            if (this as IVFSDirectory != null)
            {
                if (target.IsChildOf(this as IVFSDirectory))
                {
                    throw new InvalidOperationException("target est un dossier enfant du dossier actuel");
                }
            }

            __MoveToHandler hand = new __MoveToHandler();
            // The source is deleted only after its own merge has finished. Because Merge calls
            // AfterOperation for the children first, the deepest elements are removed before their
            // parents.
            hand.OnAfterOperation += (source, _target) =>
            {
                IVFSDirectory source_d = source as IVFSDirectory;
                if (source_d == null || !HasChildren(source_d))
                    source.Delete();
                if (progressHandler != null)
                    progressHandler.AfterOperation(source, _target);
            };
            hand.OnBeforeOperation += (source, _target) =>
            {
                if (progressHandler != null)
                    progressHandler.BeforeOperation(source, _target);
            };
            // Cancellation is forwarded to the caller's progress handler. With no progress
            // handler, a move can never be cancelled.
            hand.CancelHandler += (ref bool cancel) =>
            {
                if (progressHandler != null)
                    cancel = progressHandler.Cancel;
            };
            // A move is a copy in which each element deletes itself after it is merged. A child
            // skipped by an overwrite refusal therefore stays in the source.
            this.CopyTo(target, oMode, promptHandler, hand);
        }

        /// <summary>
        /// Indique si le dossier contient encore des fichiers ou des dossiers
        /// </summary>
        private static bool HasChildren(IVFSDirectory d)
        {
            foreach (IVFSFile f in d.Files) return true;
            foreach (IVFSDirectory sd in d.Directories) return true;
            return false;
        }
        /// <summary>
        /// Gère la fusion du dossier/fichier
        /// </summary>
        protected class __MoveToHandler : IMergeOperationProgressHandler
        {
            /// <summary>
            /// Delegate utilisé pour les événements MoveToHandler
            /// </summary>
            /// <param name="source">Elément source de l'opération</param>
            /// <param name="target">Elément de destination de l'opération</param>
            public delegate void MoveHandlerCallBack(IVFSElement source, IVFSElement target);
            /// <summary>
            /// Se déclenche avant l'exécution de l'opération
            /// </summary>
            public event MoveHandlerCallBack OnBeforeOperation;
            /// <summary>
            /// Se déclenche après l'exécution de l'opération
            /// </summary>
            public event MoveHandlerCallBack OnAfterOperation;
            /// <summary>
            /// Delegate utilisé pour l'événement MoveToHandler.Cancel
            /// </summary>
            /// <param name="cancel">Variable permettant de passer l'état à annuler</param>
            public delegate void MoveHandlerCancel(ref bool cancel);
            /// <summary>
            /// Se déclenche quand vérifie si le processus a été annulé
            /// </summary>
            public event MoveHandlerCancel CancelHandler;
            /// <inheritdoc />
            public virtual void BeforeOperation(IVFSElement source, IVFSElement target)
            {
                if (OnBeforeOperation != null)
                    OnBeforeOperation(source, target);
            }
            /// <inheritdoc />
            public virtual void AfterOperation(IVFSElement source, IVFSElement target)
            {
                if (OnAfterOperation != null)
                    OnAfterOperation(source, target);
            }
            /// <inheritdoc />
            public virtual bool Cancel
            {
                get
                {
                    // With no subscriber, Cancel reports false, so the operation goes on.
                    if (CancelHandler != null)
                    {
                        bool ret = false;
                        CancelHandler(ref ret);
                        return ret;
                    }
                    else return false;
                }
            }
        }

        /// <summary>
        /// Retourne le type de l'élément actuel
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        internal static ElementType getElementType(IDataEntry key)
        {
            // Reads the type tag directly. Unlike elementType, this does not check for a null
            // value first.
            return key["$§"].getValue<ElementType>();
        }

        /// <summary>
        /// Conserve le type de l'élément actuel
        /// </summary>
        internal ElementType elementType
        {
            get
            {
                // An entry with no "$§" tag is reported as VFS_None, so it is listed neither as a
                // file nor as a directory.
                if (Key["$§"].IsNullValue) return ElementType.VFS_None;
                return Key["$§"].getValue<ElementType>();
            }
            set
            {
                Key["$§"].setValue<ElementType>(value);
            }
        }

    }
}
