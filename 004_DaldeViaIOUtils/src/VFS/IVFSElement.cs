using System;
using System.Collections.Generic;
using DS = DaldeVia;

namespace DaldeVia.IO.Utils.VFS
{
    public interface IVFSElement
    {
        /// <summary>
        /// Values kept here may be lost once no reference to the element remains and it is garbage
        /// collected.
        /// </summary>
        [Obsolete("Rien ne garentit que les variables seront gardées si il arrive à un moment qu'aucune référence ne soit faite sur l'élément en cours (GC)")]
        IDictionary<DS.Data.Collections.NotCaseSensitiveString, object> InstanceVariables { get; }
        /// <summary>
        /// Load and Unload report success; Loaded reflects the current state.
        /// </summary>
        bool LoadElement();
        bool UnloadElement();
        bool Loaded { get; }
        string Name { get; set; }
        string FullName { get; }

        /// <summary>
        /// Obtient le chemin d'accès complet à partir de l'élément spécifié.
        /// </summary>
        /// <param name="element">Élément racine.</param>
        string FullNameFrom(IVFSElement element);

        /// <summary>
        /// Obtient le chemin d'accès complet à partir de l'élément spécifié.
        /// </summary>
        /// <param name="element">Élément racine.</param>
        /// <param name="includeRootElementName">Indique si le nom de l'élément root doit être inclu.</param>
        string FullNameFrom(IVFSElement element, bool includeRootElementName);

        DateTime CreationDate { get; set; }
        DateTime LastModificationDate { get; set; }
        System.IO.FileAttributes Attributes { get; set; }
        /// <summary>
        /// Check Deletable before calling Delete.
        /// </summary>
        bool Deletable { get; }
        bool Deleted { get; }
        void Delete();

        string Description { get; set; }
        string Keywords { get; set; }

        /// <summary>
        /// Raw database entry holding the element's stored metadata.
        /// </summary>
        DS.Data.IDataEntry Meta { get; }

        /// <summary>
        /// Gives the parent element.
        /// </summary>
        IVFSElement ParentElement { get; }

        /// <summary>
        /// Fusionne le fichier actuel dans un dossier cible.
        /// UNIQUE POINT DE FIN
        /// </summary>
        /// <param name="target">Le dossier cible.</param>
        void Merge(IVFSElement target, OverwriteMode oMode, IOverwritePromptHandler promptHandler);

        /// <summary>
        /// Fusionne le fichier actuel dans un dossier cible.
        /// UNIQUE POINT DE FIN
        /// </summary>
        /// <param name="target">Le dossier cible.</param>
        void Merge(IVFSElement target, OverwriteMode oMode, IOverwritePromptHandler promptHandler, IMergeOperationProgressHandler progressHandler);

        /// <summary>
        /// Copie le fichier actuel vers un dossier cible.
        /// </summary>
        /// <param name="target">Dossier cible.</param>
        void CopyTo(IVFSDirectory target, OverwriteMode oMode, IOverwritePromptHandler promptHandler);

        /// <summary>
        /// Copie le fichier actuel vers un dossier cible.
        /// </summary>
        /// <param name="target">Dossier cible.</param>
        void CopyTo(IVFSDirectory target, OverwriteMode oMode, IOverwritePromptHandler promptHandler, IMergeOperationProgressHandler progressHandler);

        /// <summary>
        /// Déplace le fichier actuel dans un dossier cible.
        /// UNIQUE POINT DE FIN
        /// </summary>
        /// <param name="target">Le dossier cible.</param>
        void MoveTo(IVFSDirectory target, OverwriteMode mode, IOverwritePromptHandler promptHandler);

        /// <summary>
        /// Déplace le fichier actuel dans un dossier cible.
        /// UNIQUE POINT DE FIN
        /// </summary>
        /// <param name="target">Le dossier cible.</param>
        void MoveTo(IVFSDirectory target, OverwriteMode mode, IOverwritePromptHandler promptHandler, IMergeOperationProgressHandler progressHandler);
    }
}
