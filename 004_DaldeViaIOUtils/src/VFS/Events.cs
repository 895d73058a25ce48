/*
 * Delegate forms of the three processor-handler callbacks, each receiving the parent directory
 * chain. Entering a directory returns out flags for processing its files and subdirectories.
 */
namespace DaldeVia.IO.Utils.VFS
{
    public delegate void Event_OnHandleDirectory(IVFSDirectory[] parent_tree, IVFSDirectory obj, out bool do_process_files, out bool do_process_dirs);
    public delegate void Event_OnHandleLeaveDirectory(IVFSDirectory[] parent_tree, IVFSDirectory obj);
    public delegate void Event_OnHandleFile(IVFSDirectory[] parent_tree, IVFSFile obj);
}
