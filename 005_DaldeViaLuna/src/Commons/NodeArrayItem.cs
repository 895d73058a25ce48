using System;
using DaldeVia.Luna.BaseTypes.Collections;
using BlockId = System.UInt64;

namespace DaldeVia.Luna.Commons
{
    /// <summary>
    /// SAU d'un noeud - elementName est issu du Dd Record CasRz_NodeSchema
    /// </summary>
    public class NodeArrayItem
    {
        /// <summary>
        /// NAme de l'element
        /// </summary>
        public string ElementName
        {
            get { return elementName; }
        }

        /// <summary>
        /// block id du sau
        /// </summary>
        public BlockId ElementBlockId
        {
            get { return elementBlockId; }
        }


        /// <summary>
        /// Both fields are fixed once the constructor runs: the class exposes only getters, so an
        /// item never changes after creation.
        /// </summary>
        String elementName = "";
        BlockId elementBlockId = 0;
        /// <summary>
        /// Constructeur de sau
        /// </summary>
        /// <param name="elementName">issu du DD Record CasRz_NodeSchema</param>
        /// <param name="blockId"></param>
        public NodeArrayItem(String elementName,  BlockId blockId)
        {
            // The name is stored as given; a null argument replaces the empty default, so
            // ElementName can return null.
            this.elementName = elementName;
            elementBlockId = blockId;
        }

    }



    /// <summary>
    /// Conteneur de valeur pour le cache de chain
    /// </summary>
    public class NodeChainCacheItem
    {
        /// <summary>
        /// id du noeud concerné
        /// </summary>
        public ulong node = 0;

        /// <summary>
        /// record defrag concerné
        /// </summary>
        public ulong defragId = 0;

        /// <summary>
        /// starting actuel
        /// </summary>
        public ulong actualStarting = 0;

        /// <summary>
        /// chain actuel
        /// </summary>
        public ulong actualChain = 0;

        /// <summary>
        /// starting précédent
        /// </summary>
        public ulong lastStarting = 0;

        /// <summary>
        /// chain précédent
        /// </summary>
        public ulong lastChain = 0;

        /// <summary>
        /// Reset le conteneur
        /// </summary>
        public virtual void Reset()
        {
            // Every field goes back to zero, the same state as a new instance, so a reused item
            // carries no node, defrag record or chain from earlier use.
            lastChain = lastStarting = actualChain = actualStarting = node = defragId = 0;
        }


    }
}
