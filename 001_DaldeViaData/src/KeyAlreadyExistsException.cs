/*
 * Signals a key that is already present. It keeps the usual four exception constructors, and the
 * serialization one lets it be rebuilt after crossing a serialization boundary.
 */
namespace DaldeVia.Data
{
	using System;

	using System.Runtime.Serialization;
	using DaldeVia.Data.Utils.BaseObjects;

	[Serializable]
	public class KeyAlreadyExistsException : DSDataBaseException
	{
		public KeyAlreadyExistsException() { }
		public KeyAlreadyExistsException(string message) : base(message) { }
		public KeyAlreadyExistsException(string message, Exception inner) : base(message, inner) { }
		protected KeyAlreadyExistsException(
			SerializationInfo info,
			StreamingContext context)
			: base(info, context) { }
	}
}
