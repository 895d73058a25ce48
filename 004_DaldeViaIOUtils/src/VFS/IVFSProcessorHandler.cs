/*
 * Visitor callbacks for enumerating directories and files; entering a directory sets out flags
 * that choose whether its files and subdirectories are visited. The extended interface adds a
 * cancellation flag.
 */
namespace DaldeVia.IO.Utils.VFS
{
    public interface IVFSProcessorHandler
    {
        void OnHandleDirectory(IVFSDirectory[] parent_tree, IVFSDirectory obj, out bool do_process_files, out bool do_process_dirs);
        void OnHandleFile(IVFSDirectory[] parent_tree, IVFSFile obj);
        void OnHandleLeaveDirectory(IVFSDirectory[] parent_tree, IVFSDirectory obj);
    }

    public interface IVFSProcessorHandlerEx : IVFSProcessorHandler
    {
        bool CancelEnumeration { get; }
    }
}
