using System;
using System.Runtime.Serialization;

namespace DaldeVia.Deployment.Installers
{
    /// <summary>
    /// Thrown when the Installation Plugins are unable to loaded
    /// </summary>
    [Serializable]
    public class PluginsLoadException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PluginsLoadException"/> class.
        /// </summary>
        public PluginsLoadException()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PluginsLoadException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public PluginsLoadException(String message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PluginsLoadException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="inner">The inner.</param>
        public PluginsLoadException(String message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PluginsLoadException"/> class.
        /// </summary>
        /// <param name="info">The info.</param>
        /// <param name="context">The context.</param>
        protected PluginsLoadException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
