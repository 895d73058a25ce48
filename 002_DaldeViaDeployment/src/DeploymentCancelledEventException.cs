/*
 * Deployment exception used when a deployment is cancelled; its four standard constructors forward
 * to DeploymentBaseException. The Serializable attribute and the protected constructor let it be
 * serialized and rebuilt.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace DaldeVia.Deployment
{
    /// <summary>
    /// Deployment Cancell*
    /// </summary>
    [Serializable]
    public class DeploymentCancelledEventException : DeploymentBaseException
    {
        public DeploymentCancelledEventException()
            :
            base()
        {

        }
        public DeploymentCancelledEventException(string message)
            :
            base(message)
        {

        }
        public DeploymentCancelledEventException(string message, Exception inner)
            :
            base(message, inner)
        {

        }

        /// <summary>
        /// Deserialization constructor; it restores the base state and adds no fields of its own.
        /// </summary>
        protected DeploymentCancelledEventException(SerializationInfo info, StreamingContext context)
            :
            base(info, context)
        {

        }
    }
}
