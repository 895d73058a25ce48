using System.Collections.Generic;

namespace DaldeVia.Data.Models
{
	/// <summary>
	/// Represents a object in database which can be deleted
	/// </summary>
	public class DeletableCustomDbObject : CustomDbObject {
		/// <summary>
		/// Creates a new instance
		/// </summary>
		/// <param name="_key">Key bound to this instance</param>
		protected DeletableCustomDbObject(IDataEntry _key) : this(_key, null) { }

		/// <summary>
		/// Creates a new instance
		/// </summary>
		/// <param name="_key">Key bound to this instance</param>
		/// <param name="arguments">Initialization arguments</param>
		protected DeletableCustomDbObject(IDataEntry _key, Dictionary<string, object> arguments) : base(_key, arguments) { }

		/// <summary>
		/// Delete this object
		/// </summary>
		public virtual void Delete() {
			Key.Delete();
		}
	}
}
