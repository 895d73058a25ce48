using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using DaldeVia.Luna.Commons;
using DaldeVia.Luna.Helpers;
using DaldeVia.Luna.StorageApis;

namespace DaldeVia.Luna.Extenso
{
    /// <summary>
    /// Implementation de l'arbre des nodes
    /// </summary>
    public class NomadeBTreeImplementation
    {
        #region Blocs de donnees d'une node

        /// <summary>
        /// Every field of a node data block is an 8-byte ulong stored at index times 8, so the
        /// whole layout takes 64 bytes of the block. For example, nId_ChildsRoot (5) sits at offset
        /// 40.
        /// </summary>
        public enum NodeDataEnum { nId_ParentNode = 0, cPtr_ActualNodeName = 1, nId_BTreeLeftChild=2, nId_BTreeRightChild=3, nId_BTreeParent=4, nId_ChildsRoot=5, nb_ChildsRoot_ItemsCount=6, cPtr_UserData=7 }
     
        #endregion

        #region Membres publics et autres

        public virtual StorageKernel Kernel { get; protected set; }
        public virtual StorageBitmapManager Bitmap { get; protected set; }
        public virtual IStorageChainManager ChainManager { get; protected set; }
        public virtual ExtensoNodeIdsManager NodesIdsManager { get; protected set; }
        public virtual IExtensoAllocator Allocator { get; protected set; }

        public NomadeBTreeImplementation(IStorageChainManager manager, ExtensoNodeIdsManager nodesIdsManager)
        {
            if (manager == null) throw new ArgumentNullException("manager");
            if (nodesIdsManager == null) throw new ArgumentNullException("nodesIdsManager");
            // MiniBuffer is one block long and is shared by every field read and write. Those
            // accesses are serialized by locking on it.
            MiniBuffer = new byte[(int)StorageKernel.BlockSize];
            ChainManager = manager;
            Bitmap = ChainManager.Bitmap;
            Kernel = Bitmap.Kernel;
            NodesIdsManager = nodesIdsManager;
            Allocator = NodesIdsManager.Allocator;
            AbortRecyclerThread = false;
            // The recycle queue and its thread only exist when the kernel is writable. On a
            // read-only kernel RecycleBin stays null, and RecyclerExecuteSync returns early
            // because of that.
            if (!Kernel.ReadOnly)
            {
                RecycleBin = new Queue<ulong>();
                RecyclerThread = new Thread(RecyclerThreadedFunction);
                RecyclerThread.IsBackground = true;
                RecyclerThread.Name = "Nomade Recycler Thread";
                RecyclerThread.Priority = ThreadPriority.AboveNormal;
                RecyclerThread.Start();
            }
            // Freed nodes must be drained before each commit, so the committed state never keeps
            // blocks of nodes that were deleted and not yet reclaimed.
            Kernel.OnBeforeCommit += (sender, e) =>
            {
                RecyclerExecuteSync();
            };
            // This only raises the stop flag and waits 500 ms. The recycler checks the flag once
            // per loop and sleeps 1 s between passes, so it is not joined.
            Kernel.OnBeforeClose += (sender, e) =>
            {
                AbortRecyclerThread = true;
                Thread.Sleep(500);
            };
        }

        #endregion


        #region Methodes de bas-niveau pour l'actualisation des nodes et la recherche dans l'arbre
        /// <summary>
        /// Only ids 0 to 7 are accepted. The offset is id times 8, so it ranges from 0 to 56.
        /// </summary>
        public virtual ushort NodeData_Enum_GetOffset(NodeDataEnum id)
        {
            int n = (int)id;
            if (n < 0 || n > 7) throw new NotSupportedException(id.ToString());
            return (ushort)(n * 8);
        }
        protected virtual byte[] MiniBuffer { get; set; }

        /// <summary>
        /// Obtient la valeur d'un bloc de données
        /// </summary>
        public virtual ulong NodeData_GetValue(ulong block, NodeDataEnum id)
        {
           // Reads the whole block into the shared buffer and then decodes one field. The lock
           // keeps a concurrent write from changing the buffer between the read and the decode.
           lock( MiniBuffer )
            {
                Kernel.Block_Low_Read(block, MiniBuffer, 0, MiniBuffer.Length, 0);
                return BitConvertionHelper.ReadUInt64(MiniBuffer, NodeData_Enum_GetOffset(id));
            }
        }
        /// <summary>
        /// Modifier la valeur d'un bloc de données
        /// </summary>
        public virtual void NodeData_SetValue(ulong block, NodeDataEnum id, ulong value)
        {
            // Only the 8 bytes of the field are written back, at the field's offset, so the other
            // fields of the block are left untouched.
            lock (MiniBuffer)
            {
                BitConvertionHelper.WriteUInt64(MiniBuffer, 0, value);
                Kernel.Block_Low_Write(block, MiniBuffer, 0, 8, NodeData_Enum_GetOffset(id));
             }
        }
        /// <summary>
        /// Obtient le bloc de données associé à  un id de node. Avec canAllocate=true, cette méthode autorise l'allocation des blocs de stockage de données si cela est nécessaire
        /// </summary>
        public virtual ulong NodeData_TranslateId(ulong nodeId, bool canAllocate)
        {
            // Id 0 is the "no node" marker used everywhere in the trees, so it can never be
            // translated.
            if (nodeId == 0) throw new ArgumentNullException("nodeId");
            lock (sync_root)
            {
                // Ids above the last one allocated are rejected instead of being looked up.
                if (nodeId > NodesIdsManager.Info_LastAllocatedNodeId) throw new InvalidOperationException("nodeId > NodesIdsManager.Info_LastAllocatedNodeId");

                ulong block = NodesIdsManager.NodeId_GetDataBlock(nodeId);
                // A data block is created lazily only when canAllocate is true. Otherwise a
                // missing block is returned as 0.
                if (block == 0 && canAllocate)
                {
                    block = Allocator.Allocator_AllocateBlock(0);
                    NodesIdsManager.NodeId_SetDataBlock(nodeId, block);
                }
                return block;
            }
        }
        /// <summary>
        /// Same as NodeData_TranslateId without allocation, but an id with no data block is treated
        /// as corruption instead of returning 0.
        /// </summary>
        public virtual ulong NodeData_TranslateId_NoNull(ulong nodeId)
        {
            ulong block = NodeData_TranslateId(nodeId, false);
            if (block == 0) throw new InvalidOperationException(string.Format("Aucun bloc de données n'est associé à la node {0}", nodeId));
            return block;
        }

        /// <summary>
        /// Permet d'obtenir un noeud en suivant l'arbre des nodes vers la droite. Roduit un ID logique. Un NodeId==0 signifie qu'il n'y a pas de node à la suite
        /// </summary>
        protected virtual ulong Node_Direct_GetNext(ulong actualNode)
        {
            if (actualNode == 0) throw new ArgumentNullException("actualNode");
            lock (sync_root)
            {
                
                ulong actualNodeDataBlock = NodeData_TranslateId_NoNull(actualNode);

                //est-ce que ce noeud à un fils à droite ?
                ulong right = NodeData_GetValue(actualNodeDataBlock, NodeDataEnum.nId_BTreeRightChild);
                // When there is a right subtree, the successor is its leftmost node.
                if (right != 0)
                {
                    //oui. Donc on ira tout à gauche du fils de droite
                    ulong leftSeek, leftSeekPtr, leftSeekNext;
                    // The translated block comes from actualNode, which was just set to leftSeek,
                    // so each step reads the left child of the node it has reached.
                    for (leftSeek = right; leftSeek != 0; leftSeekPtr = NodeData_TranslateId_NoNull(actualNode), leftSeekNext = NodeData_GetValue(leftSeekPtr, NodeDataEnum.nId_BTreeLeftChild), leftSeek = leftSeekNext)
                    {
                        actualNode = leftSeek;
                    }
                    return actualNode;
                }

                //noeud sans fils droit. On remonte jusqu'à trouver un noeud dont le fils droit est le noeud actuel, sinon, racine=!=
                ulong prev = 0;
                // With no right subtree, the walk climbs until it arrives from a left subtree. The
                // first ancestor whose right child is not the previous node is the successor.
                // Reaching 0 means this was the last node.
                while (true)
                {
                    prev = actualNode;
                    actualNode = NodeData_GetValue(NodeData_TranslateId_NoNull(actualNode), NodeDataEnum.nId_BTreeParent);
                    // A node that is its own search-tree parent would loop forever, so that case
                    // is reported instead.
                    if (actualNode == prev) throw new InvalidOperationException("Architecture Error : Node_Direct_GetNext");
                    if (actualNode == 0) return 0;
                    if (NodeData_GetValue(NodeData_TranslateId_NoNull(actualNode), NodeDataEnum.nId_BTreeRightChild) != prev) return actualNode;
                }

            }
        }
        /// <summary>
        /// Permet d'obtenir la valeur de la node pointée par la racine de l'arbre des fils du parent. Renvoie 0 si il n'y a pas de noeud.
        /// </summary>
        protected virtual ulong Node_Direct_GetRoot(ulong logicalParentId)
        {
            if (logicalParentId == 0) throw new ArgumentNullException("logicalParentId");

            lock (sync_root)
            {
                
                ulong logicalParentDataBlock = NodeData_TranslateId(logicalParentId, false);
                if (logicalParentDataBlock == 0) return 0;
                // A count below 1 is taken as an empty tree, even if a stale root id is still
                // stored.
                if (NodeData_GetValue(logicalParentDataBlock, NodeDataEnum.nb_ChildsRoot_ItemsCount) < 1) return 0;
                return NodeData_GetValue(logicalParentDataBlock, NodeDataEnum.nId_ChildsRoot);
            }
        }
        /// <summary>
        /// Permet d'obtenir la première node de l'arbre des fils du parent. Renvoie 0 si il n'y a pas de noeud.
        /// </summary>
        protected virtual ulong Node_Direct_GetFirst(ulong logicalParentId)
        {
            if (logicalParentId == 0) throw new ArgumentNullException("logicalParentId");
            lock (sync_root)
            {
                
                ulong logicalParentDataBlock = NodeData_TranslateId(logicalParentId, false);
                if (logicalParentDataBlock == 0) return 0;
                if (NodeData_GetValue(logicalParentDataBlock, NodeDataEnum.nb_ChildsRoot_ItemsCount) < 1) return 0;
                ulong root = NodeData_GetValue(logicalParentDataBlock, NodeDataEnum.nId_ChildsRoot);
                ulong nextLeft = 0;
                ulong nextLeftPtr = 0;
                // The first child is the leftmost node of the sibling search tree. Reaching the
                // end of the loop means the root was already 0.
                while (root != 0)
                {
                    nextLeftPtr = NodeData_TranslateId_NoNull(root);
                    nextLeft = NodeData_GetValue(nextLeftPtr, NodeDataEnum.nId_BTreeLeftChild);
                    if (nextLeft != 0)
                        root = nextLeft;
                    else
                        return root;

                }
                throw new InvalidOperationException("Node_Direct_GetFirst a échoué");
            }
        }

        /// <summary>
        /// Débute une recherche dans la liste TRIEE des noeuds. Renvoie 0 si le nom n'a pas été trouvé
        /// </summary>
        protected virtual ulong Node_Direct_Search(ulong logicalParentId, string nodeName)
        {
            if (logicalParentId == 0) throw new ArgumentNullException("logicalParentId");
            if (string.IsNullOrEmpty(nodeName)) throw new ArgumentNullException("nodeName");
            lock (sync_root)
            {
                
                ulong logicalParentDataBlock = NodeData_TranslateId(logicalParentId, false);
                if (logicalParentDataBlock == 0) return 0;

                //étape 1: si il n'y a pas de fils, on s'arrete
                if (NodeData_GetValue(logicalParentDataBlock, NodeDataEnum.nb_ChildsRoot_ItemsCount) < 1) return 0;
                ulong root = NodeData_GetValue(logicalParentDataBlock, NodeDataEnum.nId_ChildsRoot);
                // The ordering is ordinal and case-insensitive. Insert uses the same comparer, and
                // they must stay identical or searches will miss existing nodes.
                StringComparer comparer = StringComparer.OrdinalIgnoreCase; //le nom des nodes est insensible à la casse :)
                string nodeName_seek;
                ulong nodeData;
                int compare;
                while (root != 0)
                {

                    nodeData = NodeData_TranslateId(root, false);
                    if (nodeData == 0) nodeName_seek = null;
                    else
                        nodeName_seek = Node_Direct_GetName(nodeData);

                    // An empty name can only be a sibling-tree root entry, which is never stored
                    // as a child, so meeting one while walking is treated as corruption.
                    if (string.IsNullOrEmpty(nodeName_seek)) throw new InvalidOperationException(string.Format("Une des nodes rencontrées avait un nom nul. Id de la node : {0}", root));
                    compare = comparer.Compare(nodeName, nodeName_seek);
                    if (compare < 0)
                        root = NodeData_GetValue(nodeData, NodeDataEnum.nId_BTreeLeftChild);
                    else if (compare > 0)
                        root = NodeData_GetValue(nodeData, NodeDataEnum.nId_BTreeRightChild);
                    else
                        return root;
                }
                //on est pas arriva à trouver comment ce fichier existe :(
                return 0;
            }
        }

        /// <summary>
        /// Renvoi le nombre de fils direct du parent donné
        /// </summary>
        protected virtual ulong Node_Direct_ChildsCount(ulong logicalParentId)
        {
            if (logicalParentId == 0) { throw new ArgumentNullException("logicalParentId"); }
            lock (sync_root)
            {
                ulong logicalParentDataBlock = NodeData_TranslateId(logicalParentId, false);
                if (logicalParentDataBlock == 0) return 0;
                return NodeData_GetValue(logicalParentDataBlock, NodeDataEnum.nb_ChildsRoot_ItemsCount);
            }
        }

        /// <summary>
        /// Insertion directe dans l'arbre des nodes d'une nouvelle node. Renvoie le NodeId de la node insérée. Un nouvel identifiant est alloué si desiredId vaut 0
        /// </summary>
        protected virtual ulong Node_Direct_Insert(ulong logicalParentId, string nodeName, ulong nodeData, ulong desiredId)
        {
            // Parent 0 means a root node. It only gets an id and is never linked into any sibling
            // tree, so its name may be empty.
            if (logicalParentId == 0)
            {
                lock (sync_root)
                {
                    ulong nodeId = desiredId !=0? desiredId : NodesIdsManager.NodeId_Allocate(nodeData);
                    return nodeId;
                }
            }

            if (string.IsNullOrEmpty(nodeName)) { throw new ArgumentNullException("nodeName ne peut être nul que si logicalParentId est nul (cas d'une node racine)"); }

            lock (sync_root)
            {
                ulong nodeId  = desiredId !=0? desiredId : NodesIdsManager.NodeId_Allocate(nodeData);
                
                // The parent's data block is allocated if it is missing, so the child can be hung
                // under it.
                ulong logicialParentDataBlock = NodeData_TranslateId(logicalParentId, true);
                ulong node_first = NodeData_GetValue(logicialParentDataBlock, NodeDataEnum.nId_ChildsRoot);
                // The search tree is empty, so the new node becomes its root, with search-tree
                // parent 0.
                if (node_first == 0)
                {
                    NodeData_SetValue(logicialParentDataBlock, NodeDataEnum.nId_ChildsRoot, nodeId);
                    // Only the tree links are written here. The new node's own left and right
                    // links are assumed to be already 0.
                    NodeData_SetValue(nodeData, NodeDataEnum.nId_BTreeParent, 0);
                }
                else
                {
                    StringComparer p = StringComparer.OrdinalIgnoreCase;
                    ulong current = node_first;
                    ulong node_block = 0;
                    string currentNodeName = null;
                    ulong currentNode = 0;
                    // Walks down as a binary search. The new id is attached at the first empty
                    // left or right slot, and that slot's owner is recorded as its parent. Writing
                    // the slot makes current nonzero, so the loop ends on the next check.
                    while (current != 0)
                    {                      
                        node_block = NodeData_TranslateId(current, false);
                        if (node_block == 0) currentNodeName = null;
                        else
                            currentNodeName = Node_Direct_GetName(node_block);

                        if (string.IsNullOrEmpty(currentNodeName)) throw new InvalidOperationException(string.Format("Une des nodes rencontrées avait un nom nul. Id de la node : {0}", current));
                        currentNode = current;
                        int compare = p.Compare(nodeName, currentNodeName);
                        if (compare < 0)
                        {
                            current = NodeData_GetValue(node_block, NodeDataEnum.nId_BTreeLeftChild);
                            if (current == 0)
                            {
                                NodeData_SetValue(node_block, NodeDataEnum.nId_BTreeLeftChild, nodeId);
                                NodeData_SetValue(nodeData, NodeDataEnum.nId_BTreeParent, currentNode);
                            }
                        }
                        else if (compare > 0)
                        {
                            current = NodeData_GetValue(node_block, NodeDataEnum.nId_BTreeRightChild);
                            if (current == 0)
                            {
                                NodeData_SetValue(node_block, NodeDataEnum.nId_BTreeRightChild, nodeId);
                                NodeData_SetValue(nodeData, NodeDataEnum.nId_BTreeParent, currentNode);
                            }
                        }
                        else
                        {
                            //on ne peut pas insérer si le nom existe déjà
                            throw new DuplicateEntryNameException(nodeName);
                        }

                    }

                }
                // The count goes up only after a successful link. A duplicate name throws before
                // this, but any id that was just allocated is not released.
                NodeData_SetValue(logicialParentDataBlock, NodeDataEnum.nb_ChildsRoot_ItemsCount, NodeData_GetValue(logicialParentDataBlock, NodeDataEnum.nb_ChildsRoot_ItemsCount) + 1);
                return nodeId;
            }
        }

        /// <summary>
        /// Suppression d'un noeud fils. True si supprimé avec  succes
        /// </summary>
        protected virtual bool Node_Direct_Delete(ulong logicalParentId, string childName)
        {
            if (logicalParentId == 0) throw new ArgumentNullException("logicalParentId");
            if (string.IsNullOrEmpty(childName)) throw new ArgumentNullException("childName");
            lock (sync_root)
            {
                
                ulong nodeId = Node_Direct_Search(logicalParentId, childName);
                if (nodeId == 0) return false;
                // Name lookup followed by a full delete that also frees the id.
                return Node_Direct_Delete(logicalParentId, nodeId, true);
            }
        }

        /// <summary>
        /// Suppression d'un noeud fils par son Id, avec préservation optionelle de l'Id et de son bloc de données
        /// </summary>
        protected virtual bool Node_Direct_Delete(ulong logicalParentId, ulong nodeId, bool deallocateId)
        {
            if (logicalParentId == 0) throw new ArgumentNullException("logicalParentId");
            // Id 0 is treated as nothing to delete.
            if (nodeId == 0) return false;
            lock (sync_root)
            {
                
                ulong nodeDataBlock = NodeData_TranslateId_NoNull(nodeId); //le bloc avec les infos sur le noeud ..
                ulong left = 0;
                ulong right = 0;
                ulong parent = 0;

                left = NodeData_GetValue(nodeDataBlock, NodeDataEnum.nId_BTreeLeftChild);
                right = NodeData_GetValue(nodeDataBlock, NodeDataEnum.nId_BTreeRightChild);
                parent = NodeData_GetValue(nodeDataBlock, NodeDataEnum.nId_BTreeParent);

                ulong logicalParent_DataBlock = NodeData_TranslateId_NoNull(logicalParentId);
                ulong child_count = NodeData_GetValue(logicalParent_DataBlock, NodeDataEnum.nb_ChildsRoot_ItemsCount);
                // Standard three-case removal from a binary search tree: a leaf, a node with one
                // child, or a node with two children, in which case its successor replaces it.
                if (left == 0 && right == 0) Node_Direct_Delete_ZeroChild(nodeId, nodeDataBlock, logicalParentId, parent, logicalParent_DataBlock, child_count);
                else if (left == 0 || right == 0) Node_Direct_Delete_OneChild(nodeId, nodeDataBlock, logicalParentId, left, right, parent, logicalParent_DataBlock, child_count);
                else Node_Direct_Delete_TwoChilds(nodeId, nodeDataBlock, logicalParentId, left, right, parent, logicalParent_DataBlock, child_count);

                //mise à jour du nombre de fils du parent
                NodeData_SetValue(logicalParent_DataBlock, NodeDataEnum.nb_ChildsRoot_ItemsCount, child_count - 1);

                // When deallocateId is false the id and its data block are kept, so the node can
                // be reinserted after a rename or reclaimed later by the recycler.
                if (deallocateId) NodesIdsManager.NodeId_Free(nodeId);

                return true;
            }
        }


        protected virtual void Node_Direct_Delete_ZeroChild(ulong nodeId, ulong nodeBlock, ulong logicalParentId, ulong parent, ulong parentId_block, ulong child_count)
        {
            // Removing a leaf only clears the link from its search-tree parent. If it has no
            // parent it must be the only child, and the tree root is cleared.
            if (child_count < 1) throw new InvalidOperationException("child_count n'est pas une valeur valide");

            if (parent != 0)
            {

                ulong parentDataBlock = NodeData_TranslateId_NoNull(parent);
                if (nodeId == NodeData_GetValue(parentDataBlock, NodeDataEnum.nId_BTreeLeftChild))
                {
                    NodeData_SetValue(parentDataBlock, NodeDataEnum.nId_BTreeLeftChild, 0);
                }
                else
                {
                    NodeData_SetValue(parentDataBlock, NodeDataEnum.nId_BTreeRightChild, 0);
                }

            }
            else
            {
                if (child_count != 1) throw new InvalidOperationException("child_count n'est pas une valeur valide");
                NodeData_SetValue(parentId_block, NodeDataEnum.nId_ChildsRoot, 0);
            }
        }


        protected virtual void Node_Direct_Delete_OneChild(ulong nodeId, ulong nodeBlock, ulong logicalParentId, ulong left, ulong right, ulong parent, ulong parentId_block, ulong child_count)
        {
            if (child_count < 1) throw new InvalidOperationException("child_count n'est pas une valeur valide");
            // The single child takes the removed node's place, either under the search-tree parent
            // or as the new tree root.
            if (parent != 0)
            {
                ulong parentDataBlock = NodeData_TranslateId_NoNull(parent);

                if (NodeData_GetValue(parentDataBlock, NodeDataEnum.nId_BTreeLeftChild) == nodeId)
                {
                    NodeData_SetValue(parentDataBlock, NodeDataEnum.nId_BTreeLeftChild, right != 0 ? right : left);
                }
                else
                {
                    NodeData_SetValue(parentDataBlock, NodeDataEnum.nId_BTreeRightChild, right != 0 ? right : left);
                }


                NodeData_SetValue(NodeData_TranslateId_NoNull(right != 0 ? right : left), NodeDataEnum.nId_BTreeParent, parent);

            }
            else
            {
                NodeData_SetValue(parentId_block, NodeDataEnum.nId_ChildsRoot, right != 0 ? right : left);
                NodeData_SetValue(NodeData_TranslateId_NoNull(right != 0 ? right : left), NodeDataEnum.nId_BTreeParent, 0);
            }
        }


        protected virtual void Node_Direct_Delete_TwoChilds(ulong nodeId, ulong nodeBlock, ulong logicalParentId, ulong left, ulong right, ulong parent, ulong parentId_block, ulong child_count)
        {
            if (child_count < 1) throw new InvalidOperationException("child_count n'est pas une valeur valide");

            // The successor of a node with two children is the leftmost node of its right subtree,
            // so it has no left child and falls into the zero-child or one-child case.
            ulong next = Node_Direct_GetNext(nodeId);
            // Id false keeps the successor's id and block, because it is relinked right after this
            // into the removed node's position.
            Node_Direct_Delete(logicalParentId, next, false);//on va toucher la structure du header
            ulong next_block = NodeData_TranslateId_NoNull(next);
            if (parent != 0)
            {
                ulong parent_block = NodeData_TranslateId_NoNull(parent);
                if (NodeData_GetValue(parent_block, NodeDataEnum.nId_BTreeLeftChild) == nodeId)
                {
                    NodeData_SetValue(parent_block, NodeDataEnum.nId_BTreeLeftChild, next);
                }
                else
                {
                    NodeData_SetValue(parent_block, NodeDataEnum.nId_BTreeRightChild, next);
                }
                NodeData_SetValue(next_block, NodeDataEnum.nId_BTreeParent, parent);
            }
            else
            {
                //else... c'etait la racine, on l'actualise

                NodeData_SetValue(parentId_block, NodeDataEnum.nId_ChildsRoot, next);
                NodeData_SetValue(next_block, NodeDataEnum.nId_BTreeParent, 0);
            }

            // The removed node's left subtree goes under the successor.
            NodeData_SetValue(next_block, NodeDataEnum.nId_BTreeLeftChild, left); //le fils de gauche du next devient 'left' ,left change, = son fils de gauche
            // When the successor was the direct right child, detaching it already moved its own
            // right child into right's slot. That node is read from right's old block and used as
            // the new right link.
            ulong right_seek = (next != right) ? right : NodeData_GetValue(NodeData_TranslateId_NoNull(right), NodeDataEnum.nId_BTreeRightChild); //si right.right a été atteinte, l'occuper. Sinon le next prend right entierement)
            NodeData_SetValue(next_block, NodeDataEnum.nId_BTreeRightChild, right_seek);
            // Left is never 0 in this path, because the node had two children.
            NodeData_SetValue(NodeData_TranslateId_NoNull(left), NodeDataEnum.nId_BTreeParent, next); //parent de left devient next
            if (right_seek != 0)
                NodeData_SetValue(NodeData_TranslateId_NoNull(right_seek), NodeDataEnum.nId_BTreeParent, next); //le parent de right devient next si y a un fils

        
        }

       protected virtual string Node_Direct_GetName(ulong nodeData)
        {
            // A name pointer of 0 reads as an empty name.
            ulong chainBlock = NodeData_GetValue(nodeData, NodeDataEnum.cPtr_ActualNodeName);
            if (chainBlock == 0) return "";
            return ChainManager.Utils_Chain_ReadString(chainBlock, 0);
        }
        protected virtual void Node_Direct_SetName(ulong nodeData, string name)
        {
            ulong chainBlock = NodeData_GetValue(nodeData, NodeDataEnum.cPtr_ActualNodeName);
            // The old name chain is released and a new one is allocated near the node's page, so
            // it is never rewritten in place.
            if (chainBlock != 0) ChainManager.Chain_Release(chainBlock);
            chainBlock = ChainManager.Chain_Alloc(Kernel.Page_GetPageForBlock(nodeData), 1);
            ChainManager.Utils_Chain_WriteString(chainBlock, 0, name, false);
            NodeData_SetValue(nodeData, NodeDataEnum.cPtr_ActualNodeName, chainBlock);
        }
        #endregion

        #region Methodes de niveau intermediaires et high-level

        /// <summary>
        /// Retourne les caractères invalides dans le chemin d'une node
        /// </summary>
        public static char[] Node_InvalidPathChars
        {
            get
            {
                return node_InvalidPathChars;
            }
        }
        /// <summary>
        /// Retourne les caractères séparateurs possibles dans le chemin d'une node
        /// </summary>
        public static char[] Node_PathSeparators
        {
            get
            {
                return node_PathSeparators;
            }
        }
        #region Helpers internes pour Node_FindByPath
        protected static readonly char[] node_InvalidPathChars = new char[] { '?', '*' };
        protected static readonly char[] node_PathSeparators = new char[] { '\\', '/' };


        #endregion

        /// <summary>
        /// Walks the path one segment at a time from logicalParentId. Segments "." and ".." are
        /// handled, empty segments from repeated separators are dropped, and missing segments are
        /// optionally created.
        /// </summary>
        protected virtual ulong Node_FindByPath(ulong logicalParentId, string path, bool canCreate,out bool created)
        {
            created = false;
            #region Vérifications
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException("path");
            if (logicalParentId == 0) throw new ArgumentNullException("logicalParentId");
            // '?' and '*' are rejected anywhere in the path.
            if (path.IndexOfAny(Node_InvalidPathChars) > -1) throw new ArgumentException("path contient un des caractères de Node_InvalidPathSeparators");
           
            #endregion

            #region Decoupage chemin
            //découper en sections délimitées par \ ou /
            string[] split = path.Split(Node_PathSeparators, StringSplitOptions.RemoveEmptyEntries);
            // A path made only of separators, such as "//", gives no segments and is rejected like
            // an empty path.
            if (split == null || split.Length < 1) throw new ArgumentNullException("path");
            #endregion

            lock (sync_root)
            {
                ulong found = logicalParentId;
                ulong buffer = 0;

                for (int i = 0; i < split.Length; i++)
                {
                    switch( split[i] )
                    {
                        case ".": continue;
                        // ".." follows the logical parent. At a root this gives 0, and the next
                        // lookup then throws on parent id 0.
                        case "..": found = Node_GetParent(found); continue;
                    }

                    buffer = Node_Direct_Search(found, split[i]);
                    if (buffer == 0)
                    {
                        //noeud pas trouvé ...
                        //creeons le à la volée si requis
                        if (!canCreate) return 0;

                        // A new node's block gets its name and logical parent before insertion,
                        // because Node_Direct_Insert compares against stored names.
                        ulong newNodeDataBlock = Allocator.Allocator_AllocateBlock(0);
                        Node_Direct_SetName(newNodeDataBlock, split[i]);
                        NodeData_SetValue(newNodeDataBlock, NodeDataEnum.nId_ParentNode, found);
                        NodeData_SetValue(newNodeDataBlock, NodeDataEnum.cPtr_UserData, 0);

                        found = Node_Direct_Insert(found, split[i], newNodeDataBlock, 0);
                        // created becomes true if any segment was created, not only the last one.
                        created = true;
                    }
                    else
                    {
                        found = buffer;
                    }
                }
                return found;
            }
        }
        /// <summary>
        /// Crée la node racine du système de fichiers Nomade. Appelé uniquement lors de la création du FS.
        /// </summary>
        public virtual ulong Node_CreateRoot(ulong userDataBlock)
        {
            bool created;
            return Node_Create(0, "", userDataBlock, out created);
        }
        public virtual ulong Node_Create(ulong logicalParentId, string newChildName, ulong userDataBlock, out bool created)
        {
            lock (sync_root)
            {
                // Parent 0 creates a root. The name must contain no separator or wildcard, and may
                // be empty.
                if (logicalParentId == 0)
                {
                    //cas particulier : le parent=0 spécifie la création d'un noeud racine
                    //ce noeud invoque Node_Direct_Insert sans spécifier d'identité pour le noeud
                    //dans le cas de la création d'un noeud racine, le nom de la node maitresse doit être vide

                    if (newChildName.IndexOfAny(node_PathSeparators) > -1 || newChildName.IndexOfAny(node_InvalidPathChars) > -1)
                    {
                        throw new ArgumentException("childName pour une racine ne peut pas contenir de séparateur ou de caractères invalides");
                    }
                    ulong newDataBlock = Allocator.Allocator_AllocateBlock(0);
                    Node_Direct_SetName(newDataBlock, newChildName);
                    NodeData_SetValue(newDataBlock, NodeDataEnum.nId_ParentNode, 0);
                    NodeData_SetValue(newDataBlock, NodeDataEnum.cPtr_UserData, userDataBlock);
                    created=true;
                    return Node_Direct_Insert(logicalParentId, newChildName, newDataBlock, 0);
                }
                // Under a real parent, newChildName goes through path parsing, so it may contain
                // separators and create intermediate nodes.
                if (string.IsNullOrEmpty(newChildName)) throw new ArgumentNullException("newChildName");
                
                //n'autorise pas la création de noeuds sous la racine qui ont un nom vide.
               
                //ce cas spécifique est le nom des noeuds sous la racine
                //l'identité de la racine est la seule node qui change ce comportement

                //Node_FindByPath invoquera Node_Direct_Insert sans précisier d'ID, donc l'alloc sera automatique

                ulong found = Node_FindByPath(logicalParentId, newChildName, true,out created);
                // The user data block is attached only when the final node was actually reached
                // through creation. An existing node keeps its own.
                if (created)
                {
                    if (userDataBlock != 0)
                    {
                        ulong nodeData = NodeData_TranslateId_NoNull(found);
                        NodeData_SetValue(nodeData, NodeDataEnum.cPtr_UserData, userDataBlock);
                    }
                }
                return found;
            }
        }

        /// <summary>
        /// Crée un node avec son userdata, en générant le nom à partir de l'identifiant de la node.
        /// </summary>
        public  ulong Node_Create_GenerateName(ulong logicalParentId, ulong newDataBlock, bool skipNameCheck)
        {
            if (logicalParentId == 0)
            {
                throw new ArgumentNullException("logicalParentId");
            }
            lock (sync_root)
            {

                // The node block is allocated as a one-block chain, placed near the user data's
                // page when there is one.
                ulong nodeData = ChainManager.Chain_Alloc(newDataBlock != 0 ? Kernel.Page_GetPageForBlock(newDataBlock) : 0, 1);
                NodeData_SetValue(nodeData, NodeDataEnum.cPtr_UserData, newDataBlock);
                NodeData_SetValue(nodeData, NodeDataEnum.nId_ParentNode, logicalParentId);


                ulong nodeId = NodesIdsManager.NodeId_Allocate(nodeData);

                // The name is built from the hash of the complemented id's text, then the id, then
                // "_" and a counter, for example "<hash>42_0". The counter is raised until the
                // name is free, unless the check is skipped.
                string name = (~nodeId).ToString().GetHashCode() + nodeId.ToString() + "_";
                int num = 0;
                if (!skipNameCheck)
                {
                    while (Node_Exists(logicalParentId, name + num.ToString()))
                    {
                        num++;
                    }
                }
                name += num.ToString();
                Node_Direct_SetName(nodeData, name);
                // The id was already allocated above, so it is passed in and Insert reuses it.
                Node_Direct_Insert(logicalParentId, name, nodeData, nodeId);
                return nodeId;
            }
        }

        /// <summary>
        /// Vérifie si le noeud existe
        /// </summary>
        public virtual bool Node_Exists(ulong logicialParentId, string childName)
        {
            if (logicialParentId == 0) throw new ArgumentNullException("logicalParentId");
            ulong foundId = 0;
            lock (sync_root)
            {
                foundId=0;
                return Node_TryGetChild(logicialParentId,childName, out foundId);
            }
        }
        /// <summary>
        /// Supprime un noeud
        /// </summary>
        public virtual bool Node_Delete(ulong logicialParentId, string childName)
        {
            
            return Node_Delete(logicialParentId, childName, true);
        }
        public virtual void Node_Delete(ulong nodeId, bool autoReleaseDataBlock)
        {
            if (nodeId == 0) throw new ArgumentNullException("nodeId");
            lock (sync_root)
            {
                ulong node_parent = Node_GetParent(nodeId);
                if (node_parent == 0) throw new InvalidOperationException("Impossible de supprimer une node racine");
                // Clearing the user data pointer first keeps the recycler from releasing a block
                // the caller still owns.
                if (!autoReleaseDataBlock)
                {
                    //pour ne pas libérer le userdata lui même lors du recyclage de la node
                    //on force un 0 à cet endroit du code pour casser la référence
                    Node_UserData_SetDataBlock(nodeId, 0);
                }
                // The node is unlinked now, but its id, block and children are only freed later by
                // the recycler.
                Node_Direct_Delete(node_parent, nodeId, false);
                // This may block for 500 ms when more than 100 nodes are waiting.
                Recycle_DropToBin(nodeId);
            }
        }
        /// <summary>
        /// Supprime un noeud en pemettant la libération ou non du bloc de stockage associé au noeud
        /// </summary>
        public virtual bool Node_Delete(ulong logicialParentId, string childName, bool autoReleaseDataBlock)
        {
            if (logicialParentId == 0) throw new ArgumentNullException("logicalParentId");
            if (string.IsNullOrEmpty(childName)) throw new ArgumentNullException("childName");
            lock (sync_root)
            {
                ulong nodeId;
                if (!Node_TryGetChild(logicialParentId, childName, out nodeId)) { return false; }
                if (!autoReleaseDataBlock)
                {
                    //pour ne pas libérer le userdata lui même lors du recyclage de la node
                    //on force un 0 à cet endroit du code pour casser la référence
                    Node_UserData_SetDataBlock(nodeId, 0);
                }
                Node_Direct_Delete(Node_GetParent(nodeId), nodeId, false);
                Recycle_DropToBin(nodeId);
                return true;
            }
        }
        /// <summary>
        /// Essaie de trouver un noeud. 
        /// </summary>
        public virtual bool Node_TryGetChild(ulong logicalParentId, string childName, out ulong foundId)
        {
            
            if (logicalParentId == 0) throw new ArgumentNullException("logicalParentId");
            if (string.IsNullOrEmpty(childName)) throw new ArgumentNullException("childName");
            bool created;
            // childName is parsed as a path, so it may name a deeper descendant, not just a direct
            // child.
            foundId = Node_FindByPath(logicalParentId, childName, false, out created);
            return foundId != 0;
        }
        /// <summary>
        /// Obtient un noeud enfant ou lance une exception
        /// </summary>
        public virtual ulong Node_GetChild(ulong logicalParentId, string childName)
        {
            ulong foundId = 0;
            if( !Node_TryGetChild(logicalParentId,childName,out foundId)) { throw new KeyNotFoundException(childName); }
            return foundId;
        }
        /// <summary>
        /// Obtient un noeud enfant et le crée à la volée si requis
        /// </summary>
        public virtual ulong Node_GetChild(ulong logicalParentId, string childName, bool canCreate)
        {
           // Without creation, this falls back to the throwing lookup.
           if (!canCreate) { return Node_GetChild(logicalParentId, childName); }

            if (logicalParentId == 0) throw new ArgumentNullException("logicalParentId");
            if (string.IsNullOrEmpty(childName)) throw new ArgumentNullException("childName");
            bool created;
            return Node_Create(logicalParentId, childName, 0, out created);
        }
        /// <summary>
        /// Vide la liste des sous-noeuds de ce noeud
        /// </summary>
        public virtual void Node_ClearChilds(ulong logicalParentId)
        {
            if (logicalParentId == 0) throw new ArgumentNullException("logicalParentId");
            lock (sync_root)
            {
                // The parent must already have a data block. Otherwise this throws.
                ulong logicalParentDataBlock = NodeData_TranslateId_NoNull(logicalParentId);
                ulong node = Node_Direct_GetFirst(logicalParentId);
                ulong nodeNext = 0;
                // Each child is queued before the tree is reset. The successor is read first
                // because the walk still needs the child's links, which are only freed later by
                // the recycler.
                lock (RecycleBin)
                {
                    while (node != 0)
                    {
                        nodeNext = Node_Direct_GetNext(node);
                        RecycleBin.Enqueue(node);
                        node = nodeNext;
                    }
                }
                // Resetting the count and root detaches every child at once, without editing the
                // search-tree links one by one.
                NodeData_SetValue(logicalParentDataBlock, NodeDataEnum.nb_ChildsRoot_ItemsCount, 0);
                NodeData_SetValue(logicalParentDataBlock, NodeDataEnum.nId_ChildsRoot, 0);
            }
        }

        /// <summary>
        /// Démarre une énumération des fils d'un noeud
        /// </summary>
        public virtual ulong Node_ChildEnumeration_Start(ulong logicalParentId)
        {
            if (logicalParentId == 0) throw new ArgumentNullException("logicalParentId");
            return Node_Direct_GetFirst(logicalParentId);
        }
        /// <summary>
        /// Avance l'enumeration des fils. Renvoi 0 si la fin est atteinte.
        /// </summary>
        public virtual ulong Node_ChildEnumeration_MoveNext(ulong logicalparentId, ulong actualChildId)
        {
            if (actualChildId == 0) throw new ArgumentNullException("actualChildId");
            return Node_Direct_GetNext(actualChildId);
        }

        /// <summary>
        /// Renvoi le nombre de fils direct
        /// </summary>
        public virtual ulong Node_ChildEnumeration_GetCount(ulong logicalParentId)
        {
            if (logicalParentId == 0) { throw new ArgumentNullException("logicalParentId"); }
            return Node_Direct_ChildsCount(logicalParentId);
        }
        /// <summary>
        /// Renvoi un tableau contenant tous les noms des enfants du parent donné
        /// </summary>
        public virtual string[] Node_ChildEnumeration_Names(ulong logicalParentId)
        {
            if (logicalParentId == 0) throw new ArgumentNullException("logicalParentId");
            lock (sync_root)
            {
                List<string> names = new List<string>();
                ulong node = Node_ChildEnumeration_Start(logicalParentId);
                while (node != 0)
                {
                    names.Add(Node_GetName(node));
                    node = Node_ChildEnumeration_MoveNext(logicalParentId, node);
                }
                return names.ToArray();
            }
        }

        /// <summary>
        /// Obtient le parent direct du noeud spécifié
        /// </summary>
        public virtual ulong Node_GetParent(ulong nodeId)
        {
            if (nodeId == 0) throw new ArgumentNullException("nodeId");

            lock (sync_root)
            {
                ulong nodeDataBlock = NodeData_TranslateId_NoNull(nodeId);
                return NodeData_GetValue(nodeDataBlock, NodeDataEnum.nId_ParentNode);
            }
        }
        /// <summary>
        /// Utilitaire pour savoir si un parent est dans l'arbre un parent indirect de la node spécifiée
        /// </summary>
        public virtual bool Node_Utils_IsChildOf(ulong nodeId, ulong proposedParentId)
        {
            if (nodeId == 0) throw new ArgumentNullException("nodeId");
            if (proposedParentId == 0) throw new ArgumentNullException("proposedParentId");
            lock (sync_root)
            {
                // Climbs the logical parents up to the root, whose parent is 0. A node counts as
                // its own child here.
                while (nodeId != 0)
                {
                    if (nodeId == proposedParentId) return true;
                    nodeId = Node_GetParent(nodeId);
                }
                return false;
            }
        }
        /// <summary>
        /// Obtient la valeur du pointeur vers les données de donées associées au noeud. Association de forme 1-1 donc bloc exclusie par node
        /// </summary>
        public virtual ulong Node_UserData_GetDataBlock(ulong nodeId, bool canAllocate)
        {
            if (nodeId == 0) throw new ArgumentNullException("nodeId");
            lock (sync_root)
            {
               
                // With canAllocate, both the node's data block and a one-block user data chain are
                // created when missing.
                ulong nodeDataBlock = NodeData_TranslateId(nodeId, canAllocate);
                if (nodeDataBlock == 0) return 0;
                ulong dataBlock = NodeData_GetValue(nodeDataBlock, NodeDataEnum.cPtr_UserData);
                if (dataBlock == 0 && canAllocate)
                {
                    dataBlock = ChainManager.Chain_Alloc(Kernel.Page_GetPageForBlock(nodeDataBlock), 1);
                    NodeData_SetValue(nodeDataBlock, NodeDataEnum.cPtr_UserData, dataBlock);
                }
                return dataBlock;
            }
        }
        /// <summary>
        /// Permet de modifier le pointeur vers les données associées au noeud. Notez que dataBlock doit être le numéro d'un chaine de storage allouée
        /// </summary>
        public virtual void Node_UserData_SetDataBlock(ulong nodeId, ulong dataBlock)
        {
            if (nodeId == 0) throw new ArgumentNullException("nodeId");
            lock (sync_root)
            {
                
                // The data block is allocated if missing, so setting 0 still creates one.
                ulong nodeDataBlock = NodeData_TranslateId(nodeId, true);
                NodeData_SetValue(nodeDataBlock, NodeDataEnum.cPtr_UserData, dataBlock);
            }
        }
        /// <summary>
        /// Récupérer le nom du noeud
        /// </summary>
        public virtual string Node_GetName(ulong nodeId)
        {
            if (nodeId == 0) throw new ArgumentNullException("nodeId");
            lock (sync_root)
            {

                ulong nodeData = NodeData_TranslateId(nodeId, false);
                if (nodeData == 0)
                {
                    return "";
                }
                return Node_Direct_GetName(nodeData);
            }
        }
        /// <summary>
        /// Permet de renommer un noeud. Le noeud sera supprimé de l'arbre des noeuds et sera reinséré dans l'arbre du parent. Cette opération déplace le noeud
        /// </summary>
        public virtual void Node_SetName(ulong nodeId, string newName)
        {
            if (nodeId == 0) throw new ArgumentNullException("nodeId");
            // Null is allowed only for a root, where it becomes an empty name. Any other node
            // needs a non-empty name.
            if (newName != null)
            {
                if (newName.IndexOfAny(Node_PathSeparators) > -1) throw new ArgumentException("Le nom d'une node ne peut pas contenir de séparateurs");
                if (newName.IndexOfAny(Node_InvalidPathChars) > -1) throw new ArgumentException("Le nom de la node contient des caractères non valides");
            }
            lock (sync_root)
            {

                ulong nodeDataBlock = NodeData_TranslateId(nodeId, true);
                string nodeOldName = null;
                ulong node_parent = NodeData_GetValue(nodeDataBlock, NodeDataEnum.nId_ParentNode);

                if (node_parent == 0)
                {
                    if (newName == null) newName = "";
                }
                else
                {

                    if (string.IsNullOrEmpty(newName)) throw new ArgumentNullException("newName");
                    //Ligne importante ! Implique qu'une node sous la racine ne peut avoir le nom vide!

                    nodeOldName = Node_Direct_GetName(nodeDataBlock);
                    if (nodeOldName == null) nodeOldName = "";

                    // The duplicate check is skipped when the name is unchanged under the
                    // manager's string comparison. A case-only rename then reaches reinsertion
                    // without a conflict.
                    if (!ChainManager.StringEqual(nodeOldName, newName))
                    {

                        if (Node_Exists(node_parent, newName))
                        {
                            throw new DuplicateEntryNameException(string.Format("Impossible de renommer {0} vers {1}. Une node avec le nom {1} existe déjà", nodeOldName, newName));
                        }
                    }
                }

                //node_parent=0 pour la racine, notez que cette méthode autorise le changement de nom d'une racine
                if (node_parent != 0)
                {
                    //opération délicate ...
                    if (!Node_Direct_Delete(node_parent, nodeId, false))
                    {
                        throw new InvalidOperationException(string.Format("Echec à l'appel Node_Direct_Delete({0},{1}) dans Node_SetName({2},{3})", node_parent, nodeOldName, nodeId, newName));
                    }

                    ulong nodeOldNameData = NodeData_GetValue(nodeDataBlock, NodeDataEnum.cPtr_ActualNodeName);
                    if (nodeOldNameData != 0)
                    {
                        ChainManager.Chain_Release(nodeOldNameData);
                        NodeData_SetValue(nodeDataBlock, NodeDataEnum.cPtr_ActualNodeName, 0);
                    }
                    // The links are cleared before reinsertion, because Insert only sets the
                    // parent link and the slot it attaches to.
                    NodeData_SetValue(nodeDataBlock, NodeDataEnum.nId_BTreeLeftChild, 0);
                    NodeData_SetValue(nodeDataBlock, NodeDataEnum.nId_BTreeRightChild, 0);
                    NodeData_SetValue(nodeDataBlock, NodeDataEnum.nId_BTreeParent, 0);
                    Node_Direct_SetName(nodeDataBlock, newName);

                    Node_Direct_Insert(node_parent, newName, nodeDataBlock, nodeId);
                    
                }
                else
                {
                    ulong chainData = NodeData_GetValue(nodeDataBlock, NodeDataEnum.cPtr_ActualNodeName);
                    if (chainData == 0)
                    {
                        chainData = ChainManager.Chain_Alloc(Kernel.Page_GetPageForBlock(nodeDataBlock), 1);
                        NodeData_SetValue(nodeDataBlock, NodeDataEnum.cPtr_ActualNodeName, chainData);
                    }
                    else
                    {
                        // A root's name chain is rewritten in place, after its length is adjusted
                        // to one block.
                        ChainManager.Chain_AdjustCount(chainData, 1);
                    }
                    ChainManager.Utils_Chain_WriteString(chainData, 0, newName, false);
                }
              
               
               
            }
        }
        #endregion

        #region Membres privés pour la gestion des blocs

        protected object sync_root = new object();
        protected object recyclerLock = new object();

        /// <summary>
        /// Le thread utilisé pour la récupération des blocs de noeuds orphelins
        /// </summary>
        protected virtual System.Threading.Thread RecyclerThread { get; set; }
        protected virtual bool AbortRecyclerThread { get; set; }
        protected virtual Queue<ulong> RecycleBin { get; set; }

        /// <summary>
        /// Ramener une node à la corbeille
        /// </summary>
        protected virtual void Recycle_DropToBin(ulong nodeId)
        {
            bool pause = false;
            // Throttles producers. Once more than 100 nodes are waiting, the caller sleeps 500 ms
            // so the recycler can catch up.
            lock(RecycleBin)
            {
              RecycleBin.Enqueue(nodeId);
              if (RecycleBin.Count > 100) pause = true;
            }
            if (pause) System.Threading.Thread.Sleep(500);
        }
        /// <summary>
        /// Libération synchrone de la corbeille, appelée avant chaque commit du stockage.
        /// </summary>
        public virtual void RecyclerExecuteSync()
        {
            if (RecycleBin == null) return;
            // Locks are taken in the order recyclerLock, sync_root, then RecycleBin. Other paths
            // take RecycleBin while holding sync_root, so this order avoids lock inversion.
            lock (recyclerLock)
            {
                lock (sync_root)
                {
                    lock (RecycleBin)
                    {
                        RecyclerExecuteSyncInternal(false);
                    }
                }
            }
        }
        protected virtual void RecyclerExecuteSyncInternal(bool minor_sleep)
        {
            // Loops until the queue is empty. Children queued along the way are drained in the
            // same run.
            while (RecyclerExecuteStep())
            {
                if (minor_sleep) Thread.Sleep(1);
            }
        }
        /// <summary>
        /// Méthode exécutée par le thread de recyclage
        /// </summary>
        protected virtual void RecyclerThreadedFunction()
        {
            try
            {
                bool running = true;
                while (running)
                {
                    try
                    {
                        // Liveness is checked under the kernel's lock. Closing, an abort request
                        // or the process shutting down ends the loop.
                        if (Kernel == null || Kernel.Sync == null) running = false;
                        else
                        {
                            lock (Kernel.Sync)
                            {
                                running = Kernel != null && !Kernel.Closed && !AbortRecyclerThread && !Environment.HasShutdownStarted;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(string.Format("Recyler Aborted : {0}", ex));
                        running = false;
                    }
                    if( !running )
                    break;
                    // The background pass sleeps 1 ms between nodes, so other threads can take the
                    // locks between them.
                    RecyclerExecuteSyncInternal(true);

                    System.Threading.Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("Recycler Crash : {0}", ex));
                throw new InvalidOperationException("Recycler Crash", ex);
            }

        }
        /// <summary>
        /// Execute un nettoyage.
        /// </summary>
        /// <returns>Vrai si un noeud a été libéré</returns>
        protected virtual bool RecyclerExecuteStep()
        {
            ulong node;
            lock (recyclerLock)
            {
                node = 0ul;
                lock (RecycleBin)
                {
                    // The queue lock is released before the node is freed, so producers are not
                    // blocked while a deletion runs.
                    if (RecycleBin.Count < 1) return false;
                    node = RecycleBin.Dequeue();
                }
                if (node == 0) throw new InvalidOperationException("La corbeille contenait une node vide");
                Recycling_DeleteNodeInternal(node, true);
                return true;
            }
        }
        /// <summary>
        /// Frees one node and its whole subtree. With canFillBin, the children are queued for later
        /// steps. Otherwise they are freed recursively right away.
        /// </summary>
        protected virtual void Recycling_DeleteNodeInternal(ulong binnedNode, bool canFillBin)
        {
            lock (sync_root)
            {

                //etape 1: enfants
                ulong child = Node_Direct_GetFirst(binnedNode);
                ulong nextChild = 0;
                lock (RecycleBin)
                {
                    while (child != 0)
                    {
                        // The successor is read before the child is queued or freed, because the
                        // walk needs the child's links.
                        nextChild = Node_Direct_GetNext(child);

                        //etape 1 : remettre les childs dans la corbeille
                        if (canFillBin)
                        {
                            RecycleBin.Enqueue(child);
                        }
                        else
                        {
                            Recycling_DeleteNodeInternal(child, false);
                        }
                        child = nextChild;
                    }
                }
            }
            lock (sync_root)
            {
                //etape 2: libérer les blocs utilisés par la node (nom, userdata, bloc de données et identifiant)
                ulong nodeData = NodeData_TranslateId(binnedNode, false);
                // Releases the name chain, the user data chain, the data block and finally the id.
                // A user data pointer cleared earlier survives this.
                ulong actualNodeName = NodeData_GetValue(nodeData, NodeDataEnum.cPtr_ActualNodeName);
                if (actualNodeName != 0)
                {
                    ChainManager.Chain_Release(actualNodeName);
                }
                ulong userData = NodeData_GetValue(nodeData, NodeDataEnum.cPtr_UserData);
                if (userData != 0)
                {
                    ChainManager.Chain_Release(userData);
                }
                Allocator.Allocator_FreeBlock(nodeData);
                NodesIdsManager.NodeId_Free(binnedNode);
            }
        }
        #endregion
    }
}
