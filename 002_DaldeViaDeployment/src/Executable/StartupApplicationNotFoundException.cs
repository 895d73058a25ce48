/*
 * Thrown by ApplicationPackage.Run when no extracted file matches the package's startup path; it
 * provides the standard Exception constructors, including the protected one used for
 * serialization.
 */
using System;
using System.Runtime.Serialization;

namespace DaldeVia.Deployment.Executable
{
    [Serializable]
    public class StartupApplicationNotFoundException : Exception
    {
        public StartupApplicationNotFoundException()
        {
        }

        public StartupApplicationNotFoundException(string message) : base(message)
        {
        }

        public StartupApplicationNotFoundException(string message, Exception inner) : base(message, inner)
        {
        }

        protected StartupApplicationNotFoundException(
        SerializationInfo info,
        StreamingContext context)
            : base(info, context)
        {
        }
    }
}
