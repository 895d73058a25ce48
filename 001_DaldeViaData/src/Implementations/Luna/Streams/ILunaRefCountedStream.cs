/*
 * Stream with a settable reference count and an in-use flag.
 */
namespace DaldeVia.Data.Implementations.Luna.Streams
{
    public interface ILunaRefCountedStream : IStreamObject
    {
        int RefCount { get; set; }

        bool InUse { get; }
    }
}
