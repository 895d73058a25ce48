using System;
using System.Runtime.Serialization;

namespace DaldeVia.Deployment.Package.Patch
{
    /// <summary>
    /// The exception that is thrown when a patch sequence cannot be found.
    /// </summary>
    [Serializable]
    public class PatchSequenceNotFoundException : Exception
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="PatchSequenceNotFoundException"/> class.
        /// </summary>
        public PatchSequenceNotFoundException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PatchSequenceNotFoundException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public PatchSequenceNotFoundException(String message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PatchSequenceNotFoundException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="inner">The inner.</param>
        public PatchSequenceNotFoundException(String message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PatchSequenceNotFoundException"/> class.
        /// </summary>
        /// <param name="info">The info.</param>
        /// <param name="context">The context.</param>
        protected PatchSequenceNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #endregion Constructors
    }
}
