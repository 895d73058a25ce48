/*
 * File node of the virtual file system. It exposes size, descriptive text fields, whether its data
 * is external, and compression settings; OpenData returns the content as a stream object,
 * read-only when requested.
 */
using DaldeVia.Data.IO.Compression;
using DS = DaldeVia;

namespace DaldeVia.IO.Utils.VFS
{
    public interface IVFSFile : IVFSElement
    {
        long Size { get; }
        string Description_Title { get; set; }
        string Description_Object { get; set; }
        string Description_Author { get; set; }
        bool IsExternal { get; }
        bool SupportCompression { get; }
        DS.Data.CompressionMethod CompressionMethod { get; set; }
        void SetExternal(bool newState);
        DS.Data.IStreamObject OpenData(bool ReadOnly);
    }
}
