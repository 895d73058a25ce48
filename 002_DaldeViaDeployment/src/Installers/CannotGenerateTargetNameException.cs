using System;
using System.Security.Cryptography.X509Certificates;

namespace DaldeVia.Deployment.Installers
{
    /// <summary>
    /// Thrown when the setup relay is unable to generate a target file name
    /// </summary>
    [Serializable]
    public class CannotGenerateTargetNameException : DeploymentBaseException
    {
        /// <summary>
        /// Default Constructor
        /// </summary>
        public CannotGenerateTargetNameException() { }
        /// <summary>
        /// Constructor with message
        /// </summary>
        public CannotGenerateTargetNameException(string message) : base(message) { }
        /// <summary>
        /// Constructor with message and inner exception
        /// </summary>
        public CannotGenerateTargetNameException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Deserialization constructor
        /// </summary>
        protected CannotGenerateTargetNameException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
