/*
 * Defines the exception family for the virtual file system. VFSException is the general type
 * derived from IOException, and narrower types cover failed directory and file creation.
 */
using System;

namespace DaldeVia.IO.Utils.VFS
{
	/// <summary>Generic Virtual File System exception.</summary> 
	[Serializable]
	public class VFSException : System.IO.IOException 
	{
		public VFSException() {}
		public VFSException(string message) : base(message) {}
		public VFSException(string message, Exception inner) : base(message, inner) {}

		/// <summary>
		/// Binary serialization calls this constructor to rebuild the exception, for example when
		/// it crosses an application domain boundary.
		/// </summary>
		protected VFSException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) 
			: base(info, context) {}
	}

	/// <summary>
	/// Because these types derive from VFSException, callers can catch every VFS error with one
	/// handler or single out directory failures.
	/// </summary>
	[Serializable]
	public class DirectoryCreateException : VFSException 
	{
		public DirectoryCreateException() {}
		public DirectoryCreateException(string message) : base(message) {}
		public DirectoryCreateException(string message, Exception inner) : base(message, inner) {}

		protected DirectoryCreateException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) 
			: base(info, context) {}
	}

	[Serializable]
	public class FileCreateException : VFSException 
	{
		public FileCreateException() {}
		public FileCreateException(string message) : base(message) {}
		public FileCreateException(string message, Exception inner) : base(message, inner) {}

		protected FileCreateException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) 
			: base(info, context) {}
	}
}
