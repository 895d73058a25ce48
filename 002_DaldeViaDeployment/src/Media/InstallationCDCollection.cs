/*
 * Defines the exceptions for installation media errors: one when a media already exists, one when
 * it is not found, and one for an invalid CD. The first two derive from DeploymentBaseException.
 * Each type offers the usual empty, message and message-plus-inner constructors, plus a protected
 * one that serialization uses.
 */
using System;
using bl = System.Runtime.InteropServices;
using DaldeVia.Data;
using DaldeVia.Deployment.Driver;
using DaldeVia.Deployment.Package;
using System.Windows.Forms;
using DaldeVia.Deployment.Media;

namespace DaldeVia.Deployment.Media
{
    /// <summary>
    /// Exception related that media already exists
    /// </summary>
    [Serializable()]
	public class MediaAlreadyExistsException : DeploymentBaseException
	{
		public MediaAlreadyExistsException() { }
		public MediaAlreadyExistsException(string message) : base(message) { }
		public MediaAlreadyExistsException(string message, Exception inner) : base(message, inner) { }
		/// <summary>
		/// Rebuilds the exception from serialized data. The [Serializable] attribute does not
		/// supply this constructor, so removing it breaks deserialization.
		/// </summary>
		protected MediaAlreadyExistsException(
		  System.Runtime.Serialization.SerializationInfo info,
		  System.Runtime.Serialization.StreamingContext context)
			: base(info, context) { }
	}


    /// <summary>
    /// Exception related that media was not found
    /// </summary>
    [Serializable()]
	public class MediaNotFoundException : DeploymentBaseException
	{
		public MediaNotFoundException() { }
		public MediaNotFoundException(string message) : base(message) { }
		public MediaNotFoundException(string message, Exception inner) : base(message, inner) { }
		protected MediaNotFoundException(
		  System.Runtime.Serialization.SerializationInfo info,
		  System.Runtime.Serialization.StreamingContext context)
			: base(info, context) { }
	}

    /// <summary>
    /// Exception related to invalid CD error
    /// </summary>
    [Serializable()]
	public class InvalidCDException : Exception
	{
		/// <summary>
		/// This type derives from Exception directly, so a handler that catches
		/// DeploymentBaseException does not catch it.
		/// </summary>
		public InvalidCDException() { }
		public InvalidCDException(string message) : base(message) { }
		public InvalidCDException(string message, Exception inner) : base(message, inner) { }
		protected InvalidCDException(
		  System.Runtime.Serialization.SerializationInfo info,
		  System.Runtime.Serialization.StreamingContext context)
			: base(info, context) { }
	}
}
