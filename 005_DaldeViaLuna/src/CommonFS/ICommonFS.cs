using System;

using DaldeVia.Luna.Interfaces.Streams;
using DaldeVia.Luna.Commons;
using DaldeVia.Luna.FS;
using System.Runtime.InteropServices;
using DaldeVia.Luna.Interfaces.DbObjects;

namespace DaldeVia.Luna.CommonFS
{
    /// <summary>
    /// ICommonFile System
    /// </summary>
    public interface ICommonFS : ILunaFS, IDSCommitableObject
    {
        /// <summary>
        /// Change the storage stream (to other place).
        /// </summary>
        /// <param name="newStream">New storage stream. (Old stream is closed, too.)</param>
        void MoveStorageFile(IDSBasicStream newStream);
        /// <summary>
        /// Copy storage data as another instance of ICommonFile stream.
        /// </summary>
        /// <param name="target">Target stream.</param>
        /// <returns>The length of data written.</returns>
        long StorageCopy(IDSBasicStream target);
    }
    /// <summary>
    /// Common File System Factory.
    /// </summary>
    /// <remarks>
    /// This interface defines a cs-object could provide some CommonFile constructions.
    /// </remarks>
    public interface IFSFactory
    {
        string FactoryName { get; }
        Guid FactoryGuid { get; }
        int FactoryMajorVersion { get; }
        int FactoryMinorVersion { get; }
        /// <summary>
        /// Tells whether this factory understands an existing header, used to choose a factory when
        /// opening a container.
        /// </summary>
        bool CanLoad(CommonFSHeader header);
        /// <summary>
        /// Fills a header for a new container so that Construct can open it later.
        /// </summary>
        void GenerateHeader(CommonFSHeader header);
        /// <summary>
        /// closeStreamOnClose decides whether closing the file system also closes the stream passed
        /// here.
        /// </summary>
        ICommonFS Construct(
            CommonFSHeader header,
            IDSBasicStream stream,
            bool readOnly,
            bool closeStreamOnClose
            );
        /// <summary>
        /// Opens a stream from the stream alone, without a header already read.
        /// </summary>
        ICommonFS CompatibilityConstruct(IDSBasicStream stream, bool readOnly, bool closeStreamOnClose);
    }
}
