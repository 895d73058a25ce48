/*
 * Declares a node file system that is driven by numeric node ids: it loads, unloads, tests and
 * deletes nodes, exposes a root node and a low-level nodes manager, and commits changes to a named
 * file, to the current storage or to another stream. Close takes an optional flush flag, and
 * CloseStreamOnClose controls the underlying stream.
 */
using DaldeVia.Luna.Interfaces.Streams;
using DaldeVia.Luna.StorageApis;
using System;
using System.Text;

namespace DaldeVia.Luna.FS
{
    public interface ILunaFS : IDisposable
    {
        Encoding StandardTextEncoding { get; set; }
        /// <summary>
        /// MoonSequentialChild calls this on an incoming id before it stores that id.
        /// </summary>
        void Chain_CheckInvalidBlock(ulong id);
        IStorageNodesManager Nodes { get; }
        bool Changed { get; }
        void Close();
        void Close(Boolean flush);
        bool Closed { get; }
        bool CloseStreamOnClose { get; set; }
        void Commit(string fileName);
        void Commit();
        long Commit(IDSStream targetStream);
        ulong CompactId { get; set; }
        void DeleteLunaNode(ulong node);
        void FlushDisk();
        Boolean IsRunningNode(UInt64 node);
        ILunaNode LoadLunaNode(UInt64 node);
        /// <summary>
        /// The createIfNotFound flag selects between lookup only and create on miss.
        /// </summary>
        ILunaNode LoadLunaNode(UInt64 node, Boolean createIfNotFound);
        bool ReadOnly { get; }
        /// <summary>
        /// Noeud racine du système de fichiers.
        /// </summary>
        ILunaNode Root { get; }
        void UnLoadLunaNode(UInt64 node);
        /// <summary>
        /// Décharge un noeud
        /// </summary>
        /// <param name="node">Noeud à décharger</param>
        void UnLoadLunaNode(ILunaNode node);

        /// <summary>
        /// Nombre de pages
        /// </summary>
        UInt64 PageCount { get; }


        UInt64 CacheFileSize { get; }
    }
}
