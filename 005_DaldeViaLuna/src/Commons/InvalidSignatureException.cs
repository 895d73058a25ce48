using System;
using System.Runtime.Serialization;

namespace DaldeVia.Luna.Commons
{
    /// <summary>
    /// Exception sur la signature invalide
    /// </summary>
    [Serializable]
    public class InvalidSignatureException : Exception
    {
        /// <summary>
        /// Constructeur vide
        /// </summary>
        public InvalidSignatureException() { }

        /// <summary>
        /// Constructeur message
        /// </summary>
        /// <param name="message"></param>
        public InvalidSignatureException(string message)
            : base(message)
        { }

        /// <summary>
        /// Constructeur message et nested
        /// </summary>
        /// <param name="message"></param>
        /// <param name="inner"></param>
        public InvalidSignatureException(string message, Exception inner)
            : base(message, inner)
        { }

        /// <summary>
        /// Constructeur serialisation avec info de serailisation
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected InvalidSignatureException(
        SerializationInfo info,
        StreamingContext context)
            : base(info, context)
        { }
    }

}
