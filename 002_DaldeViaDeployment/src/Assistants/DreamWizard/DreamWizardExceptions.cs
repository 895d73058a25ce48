/*
 * Defines two serializable exception types for the wizard, each with the usual message,
 * inner-exception and serialization constructors. The first derives directly from Exception, while
 * the second derives from DeploymentBaseException.
 */
using System;
using System.Runtime.Serialization;

namespace DaldeVia.Deployment.Assistants.DreamWizard {
    [Serializable()]
    public class InvalidDatabaseFormatException : Exception {
        public InvalidDatabaseFormatException() { }
        public InvalidDatabaseFormatException(string message) : base(message) { }
        public InvalidDatabaseFormatException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Called during deserialization and hands the stored exception data straight to the base
        /// class.
        /// </summary>
        protected InvalidDatabaseFormatException(
        SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }

    [Serializable()]
    public class InstalledProductNotFoundException : DeploymentBaseException {
        public InstalledProductNotFoundException() { }
        public InstalledProductNotFoundException(string message) : base(message) { }
        public InstalledProductNotFoundException(string message, Exception inner) : base(message, inner) { }
        protected InstalledProductNotFoundException(
        System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }


}
