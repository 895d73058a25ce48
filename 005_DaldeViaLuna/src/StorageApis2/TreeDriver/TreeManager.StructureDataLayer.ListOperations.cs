using System;
using System.Collections.Generic;

using DaldeVia.Luna.Interfaces.Streams;
using DaldeVia.Luna.StorageApis2.Driver;
using DaldeVia.Luna.Helpers;

namespace DaldeVia.Luna.StorageApis2.TreeDriver
{
    public partial class TreeManager
    {
        /// <summary>
        ///   Charge le registre spécifié dans la cache
        /// </summary>
        /// <param name="registerBlock">Le registre à charger</param>
        protected virtual BaseTypes.Collections.ChangedMonitoredList<ulong> Node_List_Cache_Load(ulong registerBlock)
        {
            lock (this.node_list_cache_sync)
            {
                //	Look at the first item, if it is the first one, return as is
                if (node_list_cache_registers_usage.Count > 0)
                {
                    if (node_list_cache_registers_usage[0] == registerBlock)
                    {
                        // The most recent list is checked first, so repeated use of one list costs
                        // no reordering.
                        return node_list_cache_items[registerBlock];
                    }

                    int currentItem = node_list_cache_registers_usage.IndexOf(registerBlock);
                    if (currentItem >= 0)
                    {
                        // A list found later in the usage order moves to the front, keeping the
                        // most recent first.
                        node_list_cache_registers_usage.RemoveAt(currentItem);
                        node_list_cache_registers_usage.Insert(0, registerBlock);
                        return node_list_cache_items[registerBlock];
                    }
                }

                //	Since the item is not in the first block, if the cache is full, eliminate the last and load into the first
                if (node_list_cache_registers_usage.Count >= Node_List_Cache_MaxLength)
                {
                    // The least recently used list (the last one) is saved when changed and then
                    // dropped to make room.
                    ulong elementToRemove = node_list_cache_registers_usage[Node_List_Cache_MaxLength - 1];
                    BaseTypes.Collections.ChangedMonitoredList<ulong> oldObject = node_list_cache_items[elementToRemove];

                    if (oldObject.Changed)
                    {
                        Node_List_Cache_Dump(elementToRemove, oldObject);
                    }

                    oldObject.ReadOnly = false;
                    oldObject.Clear();
                    node_list_cache_items.Remove(elementToRemove);
                    node_list_cache_registers_usage.RemoveAt(Node_List_Cache_MaxLength - 1);
                }

                // The freshly loaded list is stored and marked as most recent.
                BaseTypes.Collections.ChangedMonitoredList<ulong> loaded = node_list_cache_items[registerBlock] = Node_List_Cache_InternalLoad(registerBlock);
                node_list_cache_registers_usage.Insert(0, registerBlock);
                return loaded;
            }
        }

        /// <summary>
        ///   Charge la liste chainée de l'emplacement spécifié
        /// </summary>
        /// <param name="registerBlock">Le premier registre de la liste</param>
        protected virtual BaseTypes.Collections.ChangedMonitoredList<ulong> Node_List_Cache_InternalLoad(ulong registerBlock)
        {
            lock (this.node_list_cache_sync)
            {
                BaseTypes.Collections.ChangedMonitoredList<ulong> output = new BaseTypes.Collections.ChangedMonitoredList<ulong>(false);
                uint length = 0;

                lock (MiniBuffer)
                {
                    Array.Clear(MiniBuffer, 0, MiniBuffer.Length);
                    ChainManager.Chain_Read(registerBlock, MiniBuffer, 0, 4, 0);
                    length = BitConvertionHelper.ReadUInt32(MiniBuffer, 0);
                }

                output.Changed = false;
                output.ReadOnly = false;

                if (length == 0)
                {
                    // An empty list is read-only when the file is, the same as a loaded one.
                    output.ReadOnly = ReadOnly;
                    return output;
                }

                // The list count must fit an int, since the cached list is indexed by int.
                if (length >= int.MaxValue) throw new System.IO.InvalidDataException(String.Format("Trop d'éléments dans la liste : {0}", length));

                ulong start = 4;
                for (uint i = 0; i < length; i++)
                {
                    lock (MiniBuffer)
                    {
                        Array.Clear(MiniBuffer, 0, MiniBuffer.Length);
                        ChainManager.Chain_Read(registerBlock, MiniBuffer, 0, 8, start);
                        output.Add(BitConvertionHelper.ReadUInt64(MiniBuffer, 0));
                    }

                    // Moving to the next block when start passes the block space keeps each 8-byte
                    // slot inside one block.
                    ChainManager.Chain_Seek_Closer(ref registerBlock, ref start, false);
                    start += 8;
                }

                output.Changed = false;
                output.ReadOnly = ReadOnly;
                return output;
            }
        }

        /// <summary>
        ///   Enregistre toutes les informations présentes dans la cache
        /// </summary>
        protected virtual void Node_List_Cache_DumpAll()
        {
            // This loop locks node_list_cache_sync, which Node_List_Cache_Dump also
            // takes.
            lock (this.node_list_cache_sync)
            {
                foreach (BaseTypes.Collections.KeyValuePair<ulong, BaseTypes.Collections.ChangedMonitoredList<ulong>> item in node_list_cache_items)
                {
                    if (item.Value.Changed)
                    {
                        Node_List_Cache_Dump(item.Key, item.Value);
                    }
                }
            }
        }

        /// <summary>
        ///   Enregistre un registre de cache si celui-ci es chargé en mémoire
        /// </summary>
        /// <param name="registerBlock">Le SRB</param>
        protected virtual void Node_List_Cache_Dump(ulong registerBlock)
        {
            lock (this.node_list_cache_sync)
            {
                if (node_list_cache_registers_usage.Contains(registerBlock))
                {
                    BaseTypes.Collections.ChangedMonitoredList<ulong> data = node_list_cache_items[registerBlock];
                    Node_List_Cache_Dump(registerBlock, data);
                }
            }
        }

        /// <summary>
        ///   Dump un registre dans la cache en fonction du tableau spécifié
        /// </summary>
        /// <param name="registerBlock">Le registre à enregistrer</param>
        /// <param name="data">Les données à enregistrer dans ce registre</param>
        protected virtual void Node_List_Cache_Dump(ulong registerBlock, BaseTypes.Collections.ChangedMonitoredList<ulong> data)
        {
            lock (this.node_list_cache_sync)
            {
                lock (MiniBuffer)
                {
                    // The count is written at offset 0 and the entries follow from offset 4,
                    // matching Node_List_Cache_InternalLoad.
                    BitConvertionHelper.WriteUInt32(MiniBuffer, 0, (uint)data.Count);
                    ChainManager.Chain_Write(registerBlock, MiniBuffer, 0, 4, 0);
                }

                ulong start = 4;
                int l = data.Count;
                for (int i = 0; i < l; i++)
                {
                    lock (MiniBuffer)
                    {
                        BitConvertionHelper.WriteUInt64(MiniBuffer, 0, data[i]);
                        ChainManager.Chain_Write(registerBlock, MiniBuffer, 0, 8, start);
                    }

                    ChainManager.Chain_Seek_Closer(ref registerBlock, ref start, false);
                    start += 8;
                }

                // The chain is cut to one block after writing, relative to the block the loop
                // ended on.
                ChainManager.Chain_AdjustCount(registerBlock, 1);

                //	Now it is flushed
                data.Changed = false;
            }
        }

        /// <summary>
        ///   Supprime de la cache un registre spécifié
        /// </summary>
        /// <param name="registerBlock">Le registre dont la cache doit être effacée SANS ENREGISTREMENT !</param>
        protected virtual void Node_List_Cache_RemoveDiscard(ulong registerBlock)
        {
            lock (this.node_list_cache_sync)
            {
                int index = node_list_cache_registers_usage.IndexOf(registerBlock);
                if (index >= 0)
                {
                    node_list_cache_registers_usage.RemoveAt(index);
                    node_list_cache_items.Remove(registerBlock);
                }
            }
        }
    }
}
