using DaldeVia.Luna.Commons;
using DaldeVia.Luna.Interfaces.DbObjects;
using DaldeVia.Luna.Interfaces.Streams;
using System;

namespace DaldeVia.Luna.FS
{
    /// <summary>
    /// Spécifie une instance de classe de gestion de noeuds standards.
    /// </summary>
    public interface ILunaNode : IDSStream
    {
        /// <summary>
        /// Récupère un enfant du noeud en fonction d'un chemin.
        /// </summary>
        ILunaNode Child(String ChildPath, Boolean CanCreate);

        /// <summary>
        /// Retourne le nombre d'enfants contenus dans ce noeud.
        /// </summary>
        Int32 ChildCount { get; }

        /// <summary>
        /// Indique si un enfant est membre du noeud en fonction d'un chemin.
        /// </summary>
        bool ChildExists(String ChildPath);

        /// <summary>
        /// Récupère les noms des enfants du noeud.
        /// </summary>
        String[] ChildNames { get; }

        /// <summary>
        /// Récupère les noeuds enfants du noeud.
        /// </summary>
        ILunaNode[] Childs { get; }

        /// <summary>
        /// Purge les enfants de la liste des enfants du noeud.
        /// </summary>
        /// <remarks>Vous devez appeler Commit pour sauvegarder la modification.</remarks>
        void ClearChilds();

        /// <summary>
        /// Spécifie si le noeud est fermé.
        /// </summary>
        Boolean Closed { get; }

        /// <summary>
        /// Efface le noeud de manière immédiate en enlevant son référencement dans
        /// le noeud parent.
        /// </summary>
        void Delete();

        /// <summary>
        /// Spécifie si le noeud a été effacé par la méthode Delete
        /// </summary>
        bool Deleted { get; }

        /// <summary>
        /// Spécifie si le noeud à été finalisé c'est à dire fermé
        /// par passage dans méthode Finalize.
        /// </summary>
        bool Finalized { get; }

        /// <summary>
        /// Spécifie le FS LunaNode.
        /// </summary>
        ILunaFS FS { get; }

        /// <summary>
        /// Retourne le nom complet du noeud en fonction de l'arrivée dans la racine de classement.
        /// </summary>
        string FullName { get; }

        /// <summary>
        /// Récupère le noeud alternatif du noeud.
        /// </summary>
        /// <returns>Noeud alternatif du noeud actuel ou noeud actuel si pas d'alternatif</returns>
        ILunaNode GetAlternativeRoot();

        /// <summary>
        /// Récupère le noeud parent si il est ordinaire, il remonte jusqu'à individualiser un parent ordinaire.
        /// </summary>
        ILunaNode GetFirstNonAlternativeParent();

        /// <summary>
        /// Indique si le noeud est racine dans sa structure alternative.
        /// </summary>
        bool IsAlternativeRoot { get; }

        /// <summary>
        /// Indique si ce noeud est un enfant direct du noeud spécifié
        /// la comparaison se fait par contrôle de la source de l'enfant
        /// </summary>
        bool IsChildOf(ILunaNode node);

        /// <summary>
        /// Indique si ce noeud est un enfant direct du noeud spécifié
        /// la comparaison se fait par contrôle de l'identifiant du noeud parent
        /// </summary>
        Boolean IsChildOf(UInt64 node);

        /// <summary>
        /// Indique si le noeud est séquentiel
        /// </summary>
        Boolean IsSequentialNode { get; }

        /// <summary>
        /// Informe l'identifiant interne de la ressource de noeud.
        /// </summary>
        ulong LunaElement { get; }

        /// <summary>
        /// Récupère ou fixe le nom donné au noeud.
        /// </summary>
        String Name { get; set; }

        /// <summary>
        /// Raised just before the node is finalized, while its state can still be read.
        /// </summary>
        event EventHandler OnBeforeFinalize;

        /// <summary>
        /// Récupère la liste ordonnée des parents ayant un caractère ordinaire
        /// en remontant de notre noeud jusqu'à la racine de la structure.
        /// </summary>
        UInt64[] ParentList { get; }

        /// <summary>
        /// Récupère le noeud parent du noeud actuel.
        /// </summary>
        ILunaNode ParentNode { get; }

        /// <summary>
        /// Récupère l'ensemble des noeuds séquentiels du noeud ordinaire.
        /// </summary>
        ILunaSequentialChild[] SequentialChilds { get; }

        /// <summary>
        /// Ajoute un noeud séquentiel à la fin de ceux-ci dans le noeud courant.
        /// </summary>
        ILunaSequentialChild SequentialChilds_Add();

        /// <summary>
        /// Retire tous les noeuds séquentiels du noeud courant.
        /// </summary>
        void SequentialChilds_Clear();

        /// <summary>
        /// Récupère le nombre de noeuds séquentiels du noeud courant.
        /// </summary>
        Int32 SequentialChilds_Count { get; }

        /// <summary>
        /// Récupère le noeud séquentiel à l'index spécifié dans le noeud courant.
        /// </summary>
        ILunaSequentialChild SequentialChilds_Get(Int32 index);

        /// <summary>
        /// Retourne l'index du noeud séquentiel spécifié dans la liste des noeuds séquentiel dans le noeud courant.
        /// </summary>
        Int32 SequentialChilds_IndexOf(ILunaSequentialChild sequentialNode);

        /// <summary>
        /// Insère un noeud séquentiel dans le noeud courant à l'index spécifié.
        /// </summary>
        ILunaSequentialChild SequentialChilds_Insert(Int32 index);

        /// <summary>
        /// Retire le noeud spécifié dans la liste des noeuds séquentiel du noeud courant.
        /// </summary>
        bool SequentialChilds_Remove(ILunaSequentialChild sequentialNode);

        /// <summary>
        /// Retire le noeud séquentiel spécifié par un index du noeud courant.
        /// </summary>
        void SequentialChilds_RemoveAt(Int32 index);
        /// <summary>
        /// Sequential sub-nodes, which are full nodes with their own children. These differ from
        /// SequentialChilds, which are data streams only.
        /// </summary>
        ILunaNode[] SequentialNodes { get; }

        /// <summary>
        /// Ajoute un noeud séquentiel à la fin des noeuds séquentiels du noeud courant.
        /// </summary>
        ILunaNode SequentialNodes_Add();

        /// <summary>
        /// Retire tous les noeuds séquentiels et leurs enfants du noeud courant.
        /// </summary>
        void SequentialNodes_Clear();

        /// <summary>
        /// Récupère le nombre de noeuds séquentiels du noeud courant.
        /// </summary>
        Int32 SequentialNodes_Count { get; }

        /// <summary>
        /// Récupère le noeud séquentiel du noeud courant à l'index spécifié.
        /// </summary>
        ILunaNode SequentialNodes_Get(Int32 index);

        /// <summary>
        /// Retourne l'index du noeud séquentiel spécifié dans le noeud courant.
        /// </summary>
        Int32 SequentialNodes_IndexOf(ILunaNode sequentialNode);

        /// <summary>
        /// Insère un noeud séquentiel dans la liste du noeud courant.
        /// </summary>
        ILunaNode SequentialNodes_Insert(Int32 index);

        /// <summary>
        /// Retire le noeud séquentiel spécifié dans la liste des noeuds séquentiels du noeud courant et purge ses enfants.
        /// </summary>
        bool SequentialNodes_Remove(ILunaNode sequentialNode);

        /// <summary>
        /// Retire le noeud séquentiel spécifié par un index dans la liste des noeuds séquentiels du noeud courant et purge ses enfants.
        /// </summary>
        void SequentialNodes_RemoveAt(Int32 index);

        /// <summary>
        /// Spécifie le type de flux lié à l'interface
        /// ordinaire ou enfant séquentiel.
        /// </summary>
        LunaStreamType StreamType { get; }

        /// <summary>
        /// One byte per attribute slot. Only User1 and User2 are free for callers, and slots 2 to 5
        /// hold settings that depend on the node type.
        /// </summary>
        Byte this[Node_AttributeItem item] { get; set; }

        /// <summary>
        /// Récupère le noeud défini comme enfant du noeud spécifié dans un chemin d'accès sous style BASE (On/Path/To/child)
        /// si le noeud enfant n'est pas créé dans le cas de canCreate = true, une ArgumentException est levée.
        /// </summary>
        /// <param name="ChildPath">Chemin d'accès de l'enfant par rapport au noeud racine du chemin d'accès</param>
        /// <param name="CanCreate">Indique si le noeud peut être créé</param>
        /// <param name="Node">Noeud récupéré ou null</param>
        /// <returns>True si un noeud enfant a été crée ou trouvé correctement</returns>
        Boolean TryGetChild(String ChildPath, Boolean CanCreate, out ILunaNode Node);

        /// <summary>
        /// Purge la liste des noeuds séquentiels éligibles dans notre noeud.
        /// </summary>
        void UnloadAllSequentialChilds();
    }
}
