/*
 * Callbacks before and after each source-to-target operation, plus a Cancel flag callers can read.
 */
namespace DaldeVia.IO.Utils.VFS
{
    public interface IMergeOperationProgressHandler
    {
        bool Cancel { get; }
        void BeforeOperation(IVFSElement source, IVFSElement target);
        void AfterOperation(IVFSElement source, IVFSElement target);
    }
}
