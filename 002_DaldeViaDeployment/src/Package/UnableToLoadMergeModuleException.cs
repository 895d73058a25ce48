/*
 * A serializable exception type with the four usual constructors, each of which passes its
 * message, inner exception or serialization data straight to Exception without adding state.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using System.Xml.XPath;
using System.Windows.Forms;

using System.Runtime.Serialization;
using DaldeVia.Deployment.Helpers;

namespace DaldeVia.Deployment.Package
{
    #region Exceptions
    [Serializable]
    public class UnableToLoadMergeModuleException : Exception
    {
        public UnableToLoadMergeModuleException()
        { }

        public UnableToLoadMergeModuleException(string message)
            : base(message)
        { }

        public UnableToLoadMergeModuleException(string message, Exception inner)
            : base(message, inner)
        { }

        /// <summary>
        /// Needed for deserialization, together with the Serializable attribute, so an instance can
        /// be rebuilt from stored SerializationInfo.
        /// </summary>
        protected UnableToLoadMergeModuleException(SerializationInfo info,
           StreamingContext context)
            : base(info, context) { }
    }
 
    #endregion
 
}
