using System;

namespace DaldeVia.Luna.StorageApis
{
    /// <summary>
    /// Spécifie une instance fournissant une possibilité de protection à l'égard du déplacement d'un noeud
    /// </summary>
    /// <include file='documentation.xml' path='documentation/*'/>
    public interface INodeCanMoveHandler
    {
        /// <summary>
        /// Handlers can set canMove to false to veto a move. The ref flag lets several handlers
        /// vote in turn.
        /// </summary>
        void CanMoveNode(UInt64 node, ref bool canMove);
        void CanDefragChain(UInt64 chain, ref bool canDefrag);
    }
}
