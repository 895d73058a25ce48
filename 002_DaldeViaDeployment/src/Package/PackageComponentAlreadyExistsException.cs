/*
 * Deployment exception for a package component that already exists; its four standard constructors
 * forward to DeploymentBaseException and add no state of their own.
 */
using System;
using System.Runtime.Serialization;

namespace DaldeVia.Deployment.Package
{
    [Serializable]
    public class PackageComponentAlreadyExistsException : DeploymentBaseException
    {
        public PackageComponentAlreadyExistsException()
            :
            base()
        {

        }
        public PackageComponentAlreadyExistsException(string message)
            :
            base(message)
        {

        }
        public PackageComponentAlreadyExistsException(string message, Exception inner)
            :
            base(message, inner)
        {

        }

        /// <summary>
        /// Deserialization constructor that restores only the base exception state.
        /// </summary>
        protected PackageComponentAlreadyExistsException(SerializationInfo info, StreamingContext context)
            :
            base(info, context)
        {

        }
    }
}
