/*
 * Single entry point that walks a structure, reporting to a processor handler.
 */
namespace DaldeVia.IO.Utils.VFS
{
    public interface IVFSEnumerator
    {
        void DoEnumerateProcess(IVFSProcessorHandler handler);
    }
}
