/*
 * Deployment exception for a child component that cannot be found; its four standard constructors
 * forward to DeploymentBaseException and add no state of their own.
 */
using System;
using System.Runtime.Serialization;

namespace DaldeVia.Deployment.Package
{
    [Serializable]
    public class ChildComponentNotFoundException : DeploymentBaseException
    {
        public ChildComponentNotFoundException()
            :
            base()
        {

        }
        public ChildComponentNotFoundException(string message)
            :
            base(message)
        {

        }
        public ChildComponentNotFoundException(string message, Exception inner)
            :
            base(message, inner)
        {

        }

        /// <summary>
        /// Deserialization constructor that restores only the base exception state.
        /// </summary>
        protected ChildComponentNotFoundException(SerializationInfo info, StreamingContext context)
            :
            base(info, context)
        {

        }
    }
}
