/*
 * Top-level handle for a virtual file system image. It names and describes the image, exposes its
 * root directory, and flushes or closes it, optionally flushing first. It enumerates the whole
 * tree or a chosen subtree.
 */
namespace DaldeVia.IO.Utils.VFS
{
    public interface IVFSIOImage : IVFSEnumerator
    {
        void Close(bool doFlush);
        bool Closed { get; }
        bool CloseOwnedDatabaseOnClose { get; set; }
        bool CreateFileAsExternal { get; set; }
        string ImageName { get; set; }
        string ImageType { get; }
        string ImageDescription { get; set; }
        string ImageGenerator { get; }
        IVFSDirectory RootDrive { get; }
        void Flush();
        void DoEnumerateProcess(IVFSProcessorHandler handler, IVFSDirectory rootDirectory);
    }
}
