using DaldeVia.Luna.Commons;
using System;

namespace DaldeVia.Luna.StorageApis
{
    /// <summary>
    /// Spécifie une instance de StorageNodesManager triant les noeuds dans un
    /// arbre binaire de comparaison de noms.
    /// </summary>
    /// <include file='documentation.xml' path='documentation/*'/>
    public interface IBTreeEnabledStorageNodesManager : IStorageNodesManager
    {
        /// <summary>
        /// Walks the tree from startNode to check that it holds together.
        /// </summary>
        void BinaryTree_CheckIntegrity(UInt64 startNode);

        void BinaryTree_Node_Add(UInt64 target, UInt64 node);

        /// <summary>
        /// Deletes by name inside target's tree. The bool tells whether a node of that name was
        /// found.
        /// </summary>
        bool BinaryTree_Node_Delete(UInt64 target, String nodeName);

        UInt32 BinaryTree_Node_GetChildCount(UInt64 node);

        UInt64 BinaryTree_Node_GetElement(UInt64 node, BinaryTreeElement element);

        void BinaryTree_Node_Init(UInt64 node);

        /// <summary>
        /// With autoInit true, a node that is not a tree yet may be set up as one.
        /// </summary>
        Boolean BinaryTree_Node_IsBinaryTree(UInt64 node, Boolean autoInit);

        /// <summary>
        /// Looks up by name below target. A miss comes back as a special id, not an exception.
        /// </summary>
        UInt64 BinaryTree_Node_Search(UInt64 target, String nodeName);

        void BinaryTree_Node_SetElement(UInt64 node, BinaryTreeElement element, UInt64 value);

        UInt64[] BinaryTree_Node_Traverse(UInt64 node, Int32 maxcount);

        /// <summary>
        /// Récupère l'ensemble des noms des enfants d'un noeud pour un arbre binaire.
        /// </summary>
        /// <param name="startNode">Noeud divisionnaire de début</param>
        /// <param name="maxcount">Nombre maximum de noms d'objets à retourner.
        /// Fournissez -1 pour sans limitation de nombre d'enfants.</param>
        /// <returns>Liste des noms des enfants</returns>
        UInt64[] BinaryTree_Node_Traverse_Continue(UInt64 startNode, Int32 maxcount);

        /// <summary>
        /// Same as Traverse_Continue but starts at startIndex within the ordered children. -1 as
        /// maxcount means no limit.
        /// </summary>
        UInt64[] BinaryTree_Node_Traverse_Continue_FromIndex(UInt64 startNode, UInt32 startIndex, Int32 maxcount);
    }
}
