/*
 * Root exception type for the deployment code: a serializable Exception subclass whose four
 * constructors pass a message, an inner exception or serialization data straight to Exception.
 */
using System;
namespace DaldeVia.Deployment
{
    [Serializable]
    public class DeploymentBaseException : Exception
    {
        public DeploymentBaseException() { }
        public DeploymentBaseException(string message) : base(message) { }
        public DeploymentBaseException(string message, Exception inner) : base(message, inner) { }
        protected DeploymentBaseException(
        System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }
}
