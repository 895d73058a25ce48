/*
 * Exception for DreamWorker installer failures; each constructor only forwards its arguments to
 * DeploymentBaseException.
 */
using System;

namespace DaldeVia.Deployment.Installers.DreamWorker
{
    [Serializable()]
    public class DreamWorkerFailException : DeploymentBaseException
    {
        public DreamWorkerFailException()
            : base()
        { }

        public DreamWorkerFailException(string message)
            : base(message)
        { }

        public DreamWorkerFailException(string message, Exception inner)
            : base(message, inner)
        { }

        /// <summary>
        /// Together with the Serializable attribute, this constructor lets the exception be rebuilt
        /// from serialized data, such as when it crosses an application domain boundary.
        /// </summary>
        protected DreamWorkerFailException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }

    }
}
