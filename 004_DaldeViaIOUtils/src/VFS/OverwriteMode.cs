/*
 * Policy for existing targets: always overwrite, never overwrite, or prompt.
 */
namespace DaldeVia.IO.Utils.VFS
{
    public enum OverwriteMode
    {
        Always, Never, Prompt
    }
}
