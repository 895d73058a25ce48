/*
 * Answers whether a given source may overwrite a given target element.
 */
namespace DaldeVia.IO.Utils.VFS
{
    public interface IOverwritePromptHandler
    {
        bool CanOverwrite(IVFSElement source, IVFSElement target);
    }
}
