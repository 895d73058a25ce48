/*
 * Serializable exception derived from DeploymentBaseException, so a handler that catches the base
 * type also catches this one.
 */
using System;
namespace DaldeVia.Deployment.Package
{
    [Serializable]
    public class PackageComponentNotFoundException : DeploymentBaseException
    {
        public PackageComponentNotFoundException() { }
        public PackageComponentNotFoundException(string message) : base(message) { }
        public PackageComponentNotFoundException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Serialization constructor, used when an instance is rebuilt from SerializationInfo; it
        /// adds no fields beyond the base class.
        /// </summary>
        protected PackageComponentNotFoundException(
        System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }
}
