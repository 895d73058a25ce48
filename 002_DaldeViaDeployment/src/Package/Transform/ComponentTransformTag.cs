/*
 * Single-byte action tags for components and files, plus an int enum that picks how generated
 * files are compared.
 */
namespace DaldeVia.Deployment.Package.Transform
{
    public enum ComponentTransformTag : byte
    {
        Nothing,
        Install,
        Update,
        Remove
    }

    public enum FileTransformTag : byte
    {
        Nothing,
        Install,
        UpdateFile,
        DeleteFile
    }

    public enum GeneratorFileCompareMode : int
    {
        CheckSize,
        CheckHash,
        CheckEveryBytes,
    }
}
