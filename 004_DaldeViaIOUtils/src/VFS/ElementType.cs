/*
 * Byte-sized tag marking a VFS element as a directory, a file, or neither.
 */
using DS = DaldeVia;

namespace DaldeVia.IO.Utils.VFS
{
    [DS.Data.DSAutoDataLayoutType(typeof(ElementTypeFormatter))]
    internal enum ElementType: byte
    {
        VFS_None            = 0,
        VFS_Directory       = 1,
        VFS_File            = 2,
    }
}
