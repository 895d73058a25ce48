using System;
using System.Linq;

using DaldeVia.Luna.Interfaces.Streams;
using DaldeVia.Luna.Commons;
using System.Runtime.InteropServices;

namespace DaldeVia.Luna.StorageApis2.TreeDriver
{
    /// <summary>
    /// External data handling interface.
    /// </summary>
    /// <remarks>
    /// This interface defines how to handle data which is not suitable to store in-chain-index.<para/>
    /// It's generic that you could store big data in one-node (read every node is fxxking slow).<para/>
    /// </remarks>
    public interface IExternalDataHandler
    {
        /// <summary>
        /// Write a part of data from a node to a stream.
        /// </summary>
        /// <param name="sender">Where it called from.</param>
        /// <param name="node">CAV Node</param>
        /// <param name="target">Output stream</param>
        /// <param name="start">Source start</param>
        /// <param name="count">Count</param>
        void Node_Data_WriteTo(TreeManager sender, ulong node, IDSBasicStream target, ulong start, long count);
        /// <summary>
        /// Write a part of data from a stream to a node.
        /// </summary>
        /// <param name="sender">Where it called from.</param>
        /// <param name="node">CAV Node</param>
        /// <param name="source">Source stream</param>
        /// <param name="start">Destination start</param>
        /// <param name="count">Count</param>
        void Node_Data_ReadFrom(TreeManager sender, ulong node, IDSBasicStream source, ulong start, long count);
        /// <summary>
        /// Write partial data to a node
        /// </summary>
        /// <param name="sender">Where it called from.</param>
        /// <param name="node">CAV Node</param>
        /// <param name="buffer">Data buffer</param>
        /// <param name="offset">Data buffer offset</param>
        /// <param name="count">Count</param>
        /// <param name="start">Destination address</param>
        /// <param name="cache">Position cache</param>
        void Node_Data_Write(TreeManager sender, ulong node, [In] byte[] buffer, int offset, int count, ulong start, NodeChainCacheItem cache);
        /// <summary>
        /// Get [count] bytes from a node to buffer.
        /// </summary>
        /// <param name="sender">Where it called from.</param>
        /// <param name="node">CAV Node</param>
        /// <param name="buffer">Buffer array</param>
        /// <param name="offset">Buffer array offset</param>
        /// <param name="count">Bytes to read.</param>
        /// <param name="start">Start address</param>
        /// <param name="cache">Position cache</param>
        /// <returns>Bytes read. (-1 will be returned if EOF.)</returns>
        int Node_Data_Read(TreeManager sender, ulong node, [In, Out] byte[] buffer, int offset, int count, ulong start, NodeChainCacheItem cache);
        /// <summary>
        /// Set Node Data Length
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="node">Target Node</param>
        /// <param name="newLength">Allocation count.</param>
        /// <param name="cache">Position cache</param>
        void Node_Data_SetLength(TreeManager sender, ulong node, ulong newLength, NodeChainCacheItem cache);
        /// <summary>
        /// Get Node Data Length
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="node">Target Node</param>
        /// <returns>Node Length</returns>
        ulong Node_Data_GetLength(TreeManager sender, ulong node);
        /// <summary>
        /// Is Called after create new node.
        /// </summary>
        /// <param name="sender">Sender/OwnerDriver object</param>
        /// <param name="node">New Node</param>
        void Node_OnAfterCreate(TreeManager sender, ulong node);
        /// <summary>
        /// Is Called before delete THIS node.
        /// </summary>
        /// <param name="sender">Sender/OwnerDriver object</param>
        /// <param name="node">Target Node</param>
        void Node_OnBeforeDelete(TreeManager sender, ulong node);
        /// <summary>
        /// Get small node data length.
        /// </summary>
        /// <param name="sender">Sender/OwnerDriver object</param>
        /// <param name="sequentialChild">Small node</param>
        /// <returns>Data length.</returns>
        ulong Node_SequentialChilds_GetLength(TreeManager sender, ulong sequentialChild);
        /// <summary>
        /// Set small node data length.
        /// </summary>
        /// <param name="sender">Sender/OwnerDriver object</param>
        /// <param name="sequentialChild">Small node</param>
        /// <param name="newLength">New length</param>
        /// <param name="cache">position cache</param>
        void Node_SequentialChilds_SetLength(TreeManager sender, ulong sequentialChild, ulong newLength, NodeChainCacheItem cache);
        /// <summary>
        /// Read small data from a node.
        /// </summary>
        /// <param name="sender">Sender/OwnerDriver object</param>
        /// <param name="sequentialChild">Small node</param>
        /// <param name="buffer">I/O Buffer</param>
        /// <param name="offset">I/O buffer address</param>
        /// <param name="count">I/O buffer length</param>
        /// <param name="start">Target address</param>
        /// <param name="cache">Position cache</param>
        /// <returns>How many bytes have read.</returns>
        int Node_SequentialChilds_Read(TreeManager sender, ulong sequentialChild, [In, Out] byte[] buffer, int offset, int count, ulong start, NodeChainCacheItem cache);
        /// <summary>
        /// Write small data to a nodt.
        /// </summary>
        /// <param name="sender">Sender/OwnerDriver object</param>
        /// <param name="sequentialChild">Target node</param>
        /// <param name="buffer">I/O Buffer</param>
        /// <param name="offset">I/O Buffer address</param>
        /// <param name="count">I/O Buffer length</param>
        /// <param name="start">Target address</param>
        /// <param name="cache">Position cache</param>
        void Node_SequentialChilds_Write(TreeManager sender, ulong sequentialChild, [In] byte[] buffer, int offset, int count, ulong start, NodeChainCacheItem cache);
        /// <summary>
        /// Write small node data from stream.
        /// </summary>
        /// <param name="sender">Sender/OwnerDriver object</param>
        /// <param name="source">Input stream</param>
        /// <param name="sequentialChild">Target node</param>
        /// <param name="start">Node start</param>
        /// <param name="count">Node count</param>
        void Node_SequentialChilds_ReadFrom(TreeManager sender, ulong sequentialChild, IDSBasicStream source, ulong start, long count);
        /// <summary>
        /// Write small node data to stream
        /// </summary>
        /// <param name="sender">Sender/OwnerDriver object</param>
        /// <param name="sequentialChild">Source small node</param>
        /// <param name="target">Output stream</param>
        /// <param name="start">Data node address</param>
        /// <param name="count">Output byte count</param>
        void Node_SequentialChilds_WriteTo(TreeManager sender, ulong sequentialChild, IDSBasicStream target, ulong start, long count);
        /// <summary>
        /// Is Called after create a sbnode/sequential node.
        /// </summary>
        /// <param name="sender">Sender/OwnerDriver object</param>
        /// <param name="newNode">New node</param>
        void Node_SequentialNodes_OnAfterCreate(TreeManager sender, ulong newNode);
        /// <summary>
        /// Is Called after create a sequential child.
        /// </summary>
        /// <param name="sender">Sender/OwnerDriver object</param>
        /// <param name="newElem">New node</param>
        void Node_SequentialChilds_OnAfterCreate(TreeManager sender, ulong newElem);
        /// <summary>
        /// Is Called before delete THIS sequential child.
        /// </summary>
        /// <param name="sender">Sender/OwnerDriver object</param>
        /// <param name="sequentialChild">Target node</param>
        void Node_SequentialChilds_OnBeforeDelete(TreeManager sender, ulong sequentialChild);
    }
}
