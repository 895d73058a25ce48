using DaldeVia.Luna.Commons;
using DaldeVia.Luna.Interfaces.Streams;
using System;

namespace DaldeVia.Luna.StorageApis
{
    /// <summary>
    /// Spécifie une instance de gestionnaire de noeud standard
    /// </summary>
    public interface IStorageNodesManager
    {
        /// <summary>
        /// Indique si le gestionnaire de noeud a été fermé.
        /// </summary>
        Boolean Closed { get; }

        /// <summary>
        /// Récupère l'élément de cache associé au noeud.
        /// </summary>
        NodeChainCacheItem Cache_RetrieveCacheForNode(ulong node);

        /// <summary>
        /// Tells whether item is still valid for node. A stale cache entry must not be used for
        /// reads or writes.
        /// </summary>
        Boolean Cache_ValidateCache(UInt64 node, NodeChainCacheItem item);

        /// <summary>
        ///     Créé un noeud dans le noeud spécifié.
        /// </summary>
        ulong Node_Create_Node(ulong parentNode, String name, NodeType nodeType);

        /// <summary>
        /// Créé un noeud racine. Utile pour créer un noeud racine sur un système de fichiers
        /// existant.
        /// </summary>
        ulong Node_Create_Root();

        /// <summary>
        ///  Retourne la longueur des données du noeud.
        /// </summary>
        ulong Node_Data_GetLength(ulong node);

        /// <summary>
        /// Méthode de lecture de buffer en direct depuis une source de lecture.
        /// </summary>
        Int32 Node_Data_Read(UInt64 node, Byte[] buffer, Int32 offset, Int32 count, UInt64 start, NodeChainCacheItem cache);

        /// <summary>
        /// Méthode de lecture de flux en direct depuis une source de lecture
        /// </summary>
        void Node_Data_ReadFrom(UInt64 node, IDSBasicStream source, UInt64 start, Int64 count);

        /// <summary>
        /// Modifie la taille d'un noeud dans le gestionnaire de noeuds.
        /// </summary>
        void Node_Data_SetLength(UInt64 node, UInt64 newLength, NodeChainCacheItem cache);

        /// <summary>
        /// Méthode d'écriture de buffer en direct depuis une source d'écriture.
        /// </summary>
        void Node_Data_Write(UInt64 node, Byte[] buffer, Int32 offset, Int32 count, UInt64 start, NodeChainCacheItem cache);

        /// <summary>
        /// Méthode de lecture de flux en direct depuis une source d'écriture
        /// </summary>
        void Node_Data_WriteTo(UInt64 node, IDSBasicStream target, UInt64 start, Int64 count);


        /// <summary>
        /// Supprime un noeud et les données liées à lui
        /// </summary>
        /// <param name="node">Noeud à supprimer</param>
        void Node_Delete_Node(UInt64 node);

        /// <summary>
        /// Récupère le nombre d'enfants de noeuds éligibles dans un noeud (par exemple // ou /ordinaires/séquentiels/)
        /// </summary>
        UInt32 Node_ElementsCount(UInt64 node);

        /// <summary>
        /// Concatène une liste d'enfants éligibles contenus dans notre noeud et liés au noeud sous la forme d'un tableau.
        /// </summary>
        NodeArrayItem[] Node_EnumElements(UInt64 node, UInt32 startIndex);

        /// <summary>
        /// Same as the startIndex overload, starting from the first element.
        /// </summary>
        NodeArrayItem[] Node_EnumElements(UInt64 node);

        /// <summary>
        /// Récupère le noeud alternatif du noeud actuel si il existe sinon retourne le noeud actuel.
        /// </summary>
        /// <returns>Noeud alternatif ou noeud actuel si le noeud n'admet pas d'enfant alternatif</returns>
        UInt64 Node_Get_AlternativeRoot(UInt64 node);

        /// <summary>
        /// Récupère le noeud alternatif du noeud spécifié avec si nécessaire sa création
        /// </summary>
        UInt64 Node_Get_AlternativeRoot(UInt64 node, Boolean canCreate);

        /// <summary>
        /// Récupère un noeud dans l'arborescence de noeuds en fonction d'un chemin d'accès. Le chemin d'accès peut être un chemin
        /// complet c'est à dire relatif à la racine.
        /// </summary>
        UInt64 Node_Get_AsPath(UInt64 root, String path, Boolean canCreate);

        /// <summary>
        /// Récupère un noeud dans l'arborescence de noeuds en fonction d'un chemin d'accès. Le chemin d'accès peut être un chemin
        /// complet c'est à dire relatif à la racine.
        /// </summary>
        UInt64 Node_Get_AsPath(String path, Boolean canCreate);

        /// <summary>
        /// Récupère un attribut d'un noeud
        /// </summary>
        Byte Node_Get_Attribute(UInt64 node, Node_AttributeItem item);

        /// <summary>
        /// Retourne le nom complet du noeud en fonction de l'arrivée dans la racine de classement.
        /// </summary>
        string Node_Get_FullName(ulong node);

        /// <summary>
        /// Récupère le nom du noeud spécifié
        /// </summary>
        String Node_Get_Name(UInt64 node);

        /// <summary>
        /// Récupère l'identifiant du noeud parent depuis un noeud enfant.
        /// </summary>
        ulong Node_Get_Parent(ulong node);

        /// <summary>
        /// Récupère un noeud enfant en fonction du nom spécifié.
        /// </summary>
        ulong Node_Get_SubItemWithPath(ulong parentNode, string childName, bool canCreate);

        /// <summary>
        /// Retourne le type d'un noeud suivant sa nature.
        /// </summary>
        NodeType Node_Get_Type(UInt64 node);

        /// <summary>
        /// Retourne le noeud racine du gestionnaire de noeud
        /// </summary>
        UInt64 Node_GetRoot();

        /// <summary>
        /// Ids along the path of the tree for node, in the order given by the implementation.
        /// </summary>
        UInt64[] Node_GetTree(UInt64 node);

        /// <summary>
        /// Indique si le noeud spécifié est un enfant direct du noeud possible parent
        /// </summary>
        bool Node_IsChildOf(UInt64 node, UInt64 possibleParent);

        /// <summary>
        /// Indique si le noeud spécifié est dans la liste des identifiants de noeuds parents.
        /// </summary>
        bool Node_IsIntoList(UInt64 node, UInt64[] list);

        /// <summary>
        /// Ajoute une ressource de noeud à la séquence liée au noeud spécifié.
        /// </summary>
        void Node_List_AddItem(UInt64 registerBlock, UInt64 value);

        /// <summary>
        /// Vide la séquence de noeuds spécifiés en effaçant les données de longueur et de nom
        /// liés à chaque noeud.
        /// </summary>
        void Node_List_Clear(UInt64 registerBlock);

        /// <summary>
        /// Indique si la séquence contient une valeur d'identifiant de noeud.
        /// </summary>
        bool Node_List_Contains(UInt64 registerBlock, UInt64 value);

        /// <summary>
        /// Concatène la liste interne des identifiants de noeuds attachés à un noeud que nous spécifions.
        /// </summary>
        UInt64[] Node_List_GetAllItems(UInt64 registerBlock, UInt32 startIndex);

        /// <summary>
        /// Récupère l'identifiant de noeud de la séquence du noeud à l'index spécifié.
        /// </summary>
        UInt64 Node_List_GetItem(UInt64 registerBlock, UInt32 index);

        /// <summary>
        /// Reads the item without the index check of Node_List_GetItem. The caller must keep index
        /// below the list length.
        /// </summary>
        UInt64 Node_List_GetItem_NoCheck(UInt64 registerBlock, UInt32 index);

        /// <summary>
        /// Récupère la longueur le nombre d'items des noeuds se trouvant dans la liste du noeud indiqué.
        /// </summary>
        UInt32 Node_List_GetLength(UInt64 registerBlock);

        /// <summary>
        /// Retourne l'index de l'élément dans la liste.
        /// </summary>
        UInt32 Node_List_IndexOf(UInt64 registerBlock, UInt64 value);

        /// <summary>
        /// Insère une ressource de noeud à la séquence liée au noeud spécifié à l'index considéré.
        /// </summary>
        void Node_List_InsertItem(UInt64 registerBlock, UInt32 index, UInt64 value);

        /// <summary>
        /// Compacts the list storage of registerBlock.
        /// </summary>
        void Node_List_Pack(UInt64 registerBlock);

        /// <summary>
        /// Supprime un item de la liste pour le noeud spécifié.
        /// </summary>
        void Node_List_RemoveItem(UInt64 registerBlock, UInt32 index, Boolean preserveOrder);

        /// <summary>
        /// Overwrites the value at index, with the same checks as Node_List_GetItem.
        /// </summary>
        void Node_List_SetItem(UInt64 registerBlock, UInt32 index, UInt64 newValue);

        /// <summary>
        /// Overwrites without checking the index. The caller must keep it in range.
        /// </summary>
        void Node_List_SetItem_NoCheck(UInt64 registerBlock, UInt32 index, UInt64 value);

        /// <summary>
        /// Sets the item count of the list directly.
        /// </summary>
        void Node_List_SetLength(UInt64 registerBlock, UInt32 newLength);

        /// <summary>
        /// Supprime un caractère du nom du noeud le cas échéant parmi : \, /, :, *, ?, " 
        /// </summary>
        void Node_Name_BanishSeperator(String name);

        /// <summary>
        /// Adds a new sequential child at the end and returns its block id.
        /// </summary>
        UInt64 Node_SequentialChilds_AddNew(UInt64 node);

        /// <summary>
        /// Removes all sequential child streams of node.
        /// </summary>
        void Node_SequentialChilds_Clear(UInt64 node);

        /// <summary>
        /// Tells whether value is one of node's sequential children.
        /// </summary>
        Boolean Node_SequentialChilds_Contains(UInt64 node, UInt64 value);

        /// <summary>
        /// Number of sequential child streams of node.
        /// </summary>
        UInt32 Node_SequentialChilds_Count(UInt64 node);

        /// <summary>
        /// Block id of the sequential child at index.
        /// </summary>
        UInt64 Node_SequentialChilds_Get(UInt64 node, UInt32 index);

        /// <summary>
        /// Block ids of the sequential children, from startIndex on.
        /// </summary>
        UInt64[] Node_SequentialChilds_GetAll(UInt64 node, UInt32 startIndex);

        /// <summary>
        /// Récupère les informations internes sur les attributs du noeud séquentiel
        /// </summary>
        byte Node_SequentialChilds_GetAttribute(UInt64 sequentialChild, SequentialChildAttribute item);

        /// <summary>
        /// Récupère la longueur des données du noeud séquentiel.
        /// </summary>
        UInt64 Node_SequentialChilds_GetLength(UInt64 sequentialChild);

        /// <summary>
        /// Position of value among node's sequential children.
        /// </summary>
        UInt32 Node_SequentialChilds_IndexOf(UInt64 node, UInt64 value);

        /// <summary>
        /// Inserts a new sequential child at index and returns its block id.
        /// </summary>
        UInt64 Node_SequentialChilds_InsertNew(UInt64 node, UInt32 index);

        /// <summary>
        /// Reads from the child's data at byte start and returns the count read. cache is the entry
        /// fetched for that child.
        /// </summary>
        Int32 Node_SequentialChilds_Read(UInt64 sequentialChild, byte[] buffer, Int32 offset, Int32 count, UInt64 start, NodeChainCacheItem cache);

        /// <summary>
        /// Fills the child's data from source, starting at byte start.
        /// </summary>
        void Node_SequentialChilds_ReadFrom(UInt64 sequentialChild, IDSBasicStream source, UInt64 start, Int64 count);

        /// <summary>
        /// Removes the sequential child at index from node.
        /// </summary>
        void Node_SequentialChilds_RemoveAt(UInt64 node, UInt32 index);

        /// <summary>
        /// Fixe les informations internes sur les attributs du noeud séquentiel
        /// </summary>
        void Node_SequentialChilds_SetAttribute(UInt64 sequentialChild, SequentialChildAttribute item, byte newValue);

        /// <summary>
        /// Fixe la longueur des données du noeud séquentiel.
        /// </summary>
        void Node_SequentialChilds_SetLength(UInt64 sequentialChild, UInt64 newLength, NodeChainCacheItem cache);

        /// <summary>
        /// Writes count bytes into the child's data at byte start, using its cache entry.
        /// </summary>
        void Node_SequentialChilds_Write(UInt64 sequentialChild, Byte[] buffer, Int32 offset, Int32 count, UInt64 start, NodeChainCacheItem cache);

        /// <summary>
        /// Copies count bytes of the child's data, starting at byte start, into target.
        /// </summary>
        void Node_SequentialChilds_WriteTo(UInt64 sequentialChild, IDSBasicStream target, UInt64 start, Int64 count);

        /// <summary>
        /// Adds a sequential sub-node at the end and returns its id.
        /// </summary>
        UInt64 Node_SequentialNodes_AddNew(UInt64 node);

        /// <summary>
        /// Removes every sequential sub-node of node.
        /// </summary>
        void Node_SequentialNodes_Clear(UInt64 node);

        /// <summary>
        /// Tells whether value is one of node's sequential sub-nodes.
        /// </summary>
        Boolean Node_SequentialNodes_Contains(UInt64 node, UInt64 value);

        /// <summary>
        /// Id of the sequential sub-node at index.
        /// </summary>
        UInt64 Node_SequentialNodes_Get(UInt64 node, UInt32 index);

        /// <summary>
        /// Ids of the sequential sub-nodes, from startIndex on.
        /// </summary>
        UInt64[] Node_SequentialNodes_GetAll(UInt64 node, UInt32 startIndex);

        /// <summary>
        /// Number of sequential sub-nodes of node.
        /// </summary>
        UInt32 Node_SequentialNodes_GetCount(UInt64 node);

        /// <summary>
        /// Position of value among node's sequential sub-nodes.
        /// </summary>
        UInt32 Node_SequentialNodes_IndexOf(UInt64 node, UInt64 value);

        /// <summary>
        /// Inserts a sequential sub-node at index and returns its id.
        /// </summary>
        UInt64 Node_SequentialNodes_InsertNew(UInt64 node, UInt32 index);

        /// <summary>
        /// Removes the sequential sub-node at index.
        /// </summary>
        void Node_SequentialNodes_RemoveAt(UInt64 node, UInt32 index);

        /// <summary>
        /// Links newBlock as the alternative root of node.
        /// </summary>
        void Node_Set_AlternativeRoot(UInt64 node, UInt64 newBlock);

        /// <summary>
        /// Writes one attribute byte. Slots 2 to 5 depend on the node type.
        /// </summary>
        void Node_Set_Attribute(UInt64 node, Node_AttributeItem item, byte newValue);

        /// <summary>
        /// Renames node. Names are bound by the separator rule of Node_Name_BanishSeperator.
        /// </summary>
        void Node_Set_Name(UInt64 node, String newName);

        /// <summary>
        /// Changes the stored type of node, which is kept in the Node_Type attribute.
        /// </summary>
        void Node_Set_Type(UInt64 node, NodeType newType);
    }
}
