/*
 * Byte-sized choice of when a registry key is created or overwritten.
 */
namespace DaldeVia.Deployment.Installers.Handlers.RegistryHandler
{
    public enum RegistryKeyCreationMode : byte
    {
        PlaceHolder,
        Never,
        CreateIfNotExists,
        OverwriteOnlyIfExists,
        CreateAlways
    }
}
