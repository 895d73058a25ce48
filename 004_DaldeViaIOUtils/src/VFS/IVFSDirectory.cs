/*
 * Directory node of the virtual file system. It lists child files and directories by name or as
 * objects, checks existence, and fetches a file with an open mode or a subdirectory, optionally
 * creating it. It also clears contents, totals sizes, tests ancestry, and can be enumerated with a
 * processor handler.
 */
namespace DaldeVia.IO.Utils.VFS
{
    public interface IVFSDirectory : IVFSElement, IVFSEnumerator
    {
        string[] FileNames { get; }
        string[] DirectoryNames { get; }

        IVFSFile[] Files { get; }
        IVFSDirectory[] Directories { get; }
        bool FileExists(string FileName);
        bool DirectoryExists(string DirectoryName);
        bool FileOrDirectoryExists(string ElementName);
        IVFSFile GetFile(string FileName, FileOpenMode OpenMode);
        IVFSDirectory GetDirectory(string DirectoryName, bool CanCreate);
        void ClearFiles();
        void ClearDirectories();
        void Clear();
        long Calculate_TotalFileSizes();
        long Calculate_TotalDirectorySizes();
        bool IsChildOf(IVFSDirectory directory);
    }
}
