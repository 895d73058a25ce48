using DaldeVia.Luna.StorageApis;

namespace DaldeVia.Luna.Extenso
{
    /// <summary>
    /// Spécifie un objet allocateur de blocs.
    /// </summary>
    public interface IExtensoAllocator
    {
        /// <summary>
        /// Returns the id of the block taken, with preferedPage as a hint for where to place it.
        /// </summary>
        ulong Allocator_AllocateBlock(ulong preferedPage);
        void Allocator_DisposeGarbage();
        /// <summary>
        /// Libère le bloc sur lequel l'allocateur a prit possession.
        /// </summary>
        /// <param name="block">Bloc devant être libéré à l'allocateur</param>
        void Allocator_FreeBlock(ulong block);
        /// <summary>
        /// Frees the whole chain that starts at index, where Allocator_FreeBlock frees a single
        /// block.
        /// </summary>
        void Allocator_FreeChain(ulong index);
        StorageBitmapManager Bitmap { get; }
        StorageKernel Kernel { get; }
    }
}
