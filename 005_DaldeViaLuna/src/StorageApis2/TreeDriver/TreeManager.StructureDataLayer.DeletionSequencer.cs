/*
 * Deletes nodes in the background: DelayedDeleteNode only queues a block, and ThreadedStart or
 * WaitForAsyncronCompletion later drains the queue through DeleteQueueStep. Each step frees one
 * node's own blocks and queues its child nodes rather than recursing, so a subtree is removed over
 * many steps. Both drain paths take nodeOperations, then thread_deleter_sync, then the queue lock,
 * so they never run a step at the same time. StartDeleterThread must run before anything is queued
 * because it creates the queue, and PrepareClosing stops the background loop at its next check.
 */
using System;
using System.Collections.Generic;

using DaldeVia.Luna.Interfaces.Streams;
using DaldeVia.Luna.StorageApis2.Driver;
using DaldeVia.Luna.Helpers;
using DaldeVia.Luna.Commons;
using System.Threading;

namespace DaldeVia.Luna.StorageApis2.TreeDriver
{
    public partial class TreeManager
    {
        protected virtual void StartDeleterThread()
        {
            Closing = false;
            // A new queue replaces any earlier one, so entries still in it are no longer
            // processed.
            DeletionQueue = new Queue<ulong>();

            if (ReadOnly)
            {
                // C'est pour cela qu'il y a pas de thread de nettoyage
            }
            else
            {
                // As a background thread it does not keep the process alive on exit.
                new Thread(ThreadedStart) { Name = "StorageBNodesManager Deleter Thread", IsBackground = true }.Start();
            }
        }

        public virtual void PrepareCommit()
        {
            // Draining first lets each step discard the cached lists whose blocks it releases, so
            // the dump below does not write them back.
            WaitForAsyncronCompletion();
            Node_List_Cache_DumpAll();
        }

        public virtual void PrepareClosing()
        {
            Closing = true;
        }

        protected virtual void ThreadedStart()
        {
            StepQueueWorking = false;
            try
            {
                bool c = false;
                while (!Closing && Blocks != null && !Blocks.Closed && !Environment.HasShutdownStarted)
                {
                    try
                    {
                        while (true)
                        {
                            lock (nodeOperations)
                            {
                                lock (thread_deleter_sync)
                                {
                                    lock (DeletionQueue)
                                    {
                                        // Only the count is read under the queue lock; the step
                                        // itself runs outside it but under the two outer locks.
                                        c = DeletionQueue.Count < 1;
                                    }

                                    if (c) break;
                                    DeleteQueueStep();
                                }
                            }
                        }

                        // Once the queue is empty, the loop waits 500 ms before checking again.
                        Thread.Sleep(500);
                    }
                    catch (Exception error)
                    {
                        System.Diagnostics.Trace.WriteLine(error);
                        // The rethrow reaches the outer empty catch, so any failed step ends the
                        // thread and later queued nodes wait for WaitForAsyncronCompletion.
                        throw;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        protected virtual void DeleteQueueStep()
        {
            // Reset in the finally block, so it is false again even when a step returns early or
            // throws.
            this.StepQueueWorking = true;
            try
            {
                ulong node = 0;
                lock (DeletionQueue)
                {
                    if (DeletionQueue.Count < 1) return;
                    node = DeletionQueue.Dequeue();
                }

                // Zero is never a node block, so such an entry is dropped.
                if (node == 0) return;

                uint length, searchlength;

                ulong[] arr;

                ulong indexed_childs;
                length = 0; searchlength = 0;
                // Sequential child entries are plain data chains, not nodes, so they are released
                // directly instead of being queued.
                indexed_childs = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedChildsBlock, false);
                if (indexed_childs != 0)
                {
                    length = Node_List_GetLength(indexed_childs);
                    searchlength = 0;
                    while (length != 0)
                    {
                        arr = Node_List_GetAllItems(indexed_childs, searchlength);
                        length -= (uint)arr.Length;

                        for (int i = 0; i < arr.Length; i++)
                        {
                            ChainManager.Chain_Release(arr[i]);
                        }

                        // Node_List_GetAllItems returns everything from searchlength onward, so
                        // this loop usually finishes in one pass.
                        if (length != 0) searchlength += (uint)arr.Length;
                    }

                    // Discarded without saving, because the list's block is released on the next
                    // line.
                    Node_List_Cache_RemoveDiscard(indexed_childs);
                    ChainManager.Chain_Release(indexed_childs);
                }

                ulong alternative = Node_Direct_GetBlockForId(node, Node_FlatDataItem.AlternativeRoot, false);
                if (alternative != 0)
                {
                    lock (DeletionQueue)
                    {
                        // The alternative root is itself a node, so it is queued to have its own
                        // blocks freed by a later step.
                        DeletionQueue.Enqueue(alternative);
                    }
                }

                ulong indexed_nodes;
                indexed_nodes = Node_Direct_GetBlockForId(node, Node_FlatDataItem.IndexedNodesBlock, false);
                if (indexed_nodes != 0)
                {
                    length = Node_List_GetLength(indexed_nodes);
                    searchlength = 0;
                    while (length != 0)
                    {
                        ulong[] childs = Node_List_GetAllItems(indexed_nodes, searchlength);
                        length -= (uint)childs.Length;

                        for (int i = 0; i < childs.Length; i++)
                        {
                            lock (DeletionQueue)
                            {
                                // Sequential nodes are full nodes and are queued the same way.
                                DeletionQueue.Enqueue(childs[i]);
                            }
                        }

                        if (length != 0) searchlength += (uint)childs.Length;
                    }

                    Node_List_Cache_RemoveDiscard(indexed_nodes);
                    ChainManager.Chain_Release(indexed_nodes);
                }

                ulong childs_direct;
                childs_direct = Node_Direct_GetBlockForId(node, Node_FlatDataItem.ChildsBlock, false);
                if (childs_direct != 0)
                {
                    ulong search = BinaryTree_Node_GetElement(node, BinaryTreeElement.ChildsRoot);
                    bool continued = false;
                    while (true)
                    {
                        // The tree is walked in slices of 0x8000 entries; each full slice goes on
                        // from its last entry, so that entry is skipped when it comes again.
                        ulong[] _childs = BinaryTree_Node_Traverse_Continue(search, 0x8000);
                        for (int i = continued ? 1 : 0; i < _childs.Length; i++)
                        {
                            lock (DeletionQueue)
                            {
                                DeletionQueue.Enqueue(_childs[i]);
                            }
                        }

                        if (_childs.Length < 1) break;
                        else if (_childs.Length == 0x8000) { search = _childs[_childs.Length - 1]; continued = true; }
                        else break;
                    }

                    ChainManager.Chain_Release(childs_direct);
                }

                ulong name;
                name = Node_Direct_GetBlockForId(node, Node_FlatDataItem.NameBlock, false);
                if (name != 0) ChainManager.Chain_Release(name);

                // The node's own block goes last, because every block number above was read from
                // it.
                ChainManager.Chain_Release(node);
            }
            finally
            {
                this.StepQueueWorking = false;
            }
        }

        /// <summary>
        ///   Effectue une opération de suppression sur une node
        /// </summary>
        /// <param name="node">Le noeud à supprimer</param>
        /// <remarks>
        ///   Cette méthode ajoute le noeud à la file de suppressions, et retourne.
        ///   La suppression effective des noeuds sera effectué dès que possible dans un thread de priorité minimale.
        /// </remarks>
        protected virtual void DelayedDeleteNode(ulong node)
        {
            // The queue must already exist, which requires an earlier call to StartDeleterThread.
            lock (this.DeletionQueue) DeletionQueue.Enqueue(node);
        }

        /// <summary>
        ///   Attend la fin de toutes les opérations en cours (dont la suppression de noeuds en arrière plan
        /// </summary>
        public virtual void WaitForAsyncronCompletion()
        {
            // Taking the same locks as the background loop means this waits for any step in
            // progress to finish before draining on the caller's thread.
            lock (this.nodeOperations)
            {
                lock (this.thread_deleter_sync)
                {
                    while (true)
                    {
                        lock (DeletionQueue)
                        {
                            if (DeletionQueue.Count == 0)
                            {
                                break;
                            }
                        }

                        // A step can queue more nodes, so the loop runs until the whole subtree
                        // has been processed.
                        DeleteQueueStep();
                    }
                }
            }
        }
    }
}
