namespace DaldeVia.Deployment.Driver.Indexer
{
    using System;
    using System.Security.Permissions;
    using System.Runtime.Serialization;

    /// <summary>
    /// Classe représentant une erreur survenant lors de l'accès au driver de produit
    /// </summary>
    [Serializable]
    public class ProductDriverException : DeploymentBaseException
    {
        //
        // For guidelines regarding the creation of new exception types, see
        //    http://msdn.microsoft.com/library/default.asp?url=/library/en-us/cpgenref/html/cpcondesigningexceptionclasses.asp
        // and
        //    http://msdn.microsoft.com/library/default.asp?url=/library/en-us/dncscol/html/csharp07192001.asp
        //

        public ProductDriverException()
        {
        }

        public ProductDriverException(string message) : base(message)
        {
        }

        public ProductDriverException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Needed for [Serializable] exceptions, so they can be rebuilt when deserialized, for
        /// example when crossing application domains.
        /// </summary>
        protected ProductDriverException(
            SerializationInfo info, 
            StreamingContext context) : base(info, context)
        {
        }

    }
    /// <summary>
    /// Classe représentant une erreur levée lorsqu'un produit est déjà enregistré.
    /// </summary>
    [Serializable]
    public class ProductAlreadyInstalledException : ProductDriverException
    {
        /// <summary>
        /// Derives from ProductDriverException, so a catch of that base type also covers this case.
        /// </summary>
        public ProductAlreadyInstalledException()
        {
        }

        public ProductAlreadyInstalledException(string message)
            : base(message)
        {
        }

        public ProductAlreadyInstalledException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected ProductAlreadyInstalledException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Classe représentant une erreur levée lorsqu'un produit n'a pas été trouvé.
    /// </summary>
    [Serializable]
    public class ProductNotFoundException : ProductDriverException
    {
        /// <summary>
        /// Also derives from ProductDriverException, so it is handled by the same catch blocks.
        /// </summary>
        public ProductNotFoundException()
        {
        }

        public ProductNotFoundException(string message)
            : base(message)
        {
        }

        public ProductNotFoundException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected ProductNotFoundException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
    /// <summary>
    /// Static access point only. It holds no state of its own.
    /// </summary>
    internal class PacketsRegistryIndex
    {
        /// <summary>
        /// Obtient le système d'indexation du système d'exploitation courant
        /// </summary>
        public static IPacketsRegistryIndex CurrentRuntimeIndex
        {
            get
            {
                // Read from the current platform provider on every access. No value is kept here
                // between calls.
                return Native.PlatformProvider_Loader.CurrentProvider.PacketsRegistryIndexManager;
            }
        }
    }
}
