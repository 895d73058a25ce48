/*
 * Gives object collections keyed by plain strings by casting them to and from
 * NotCaseSensitiveString. A deletable variant adds removal of the backing data entry.
 */
namespace DaldeVia.Data.Models
{
	using DaldeVia.Data.Utils;

	using DaldeVia.Data.Collections;
	public abstract class GenericDbObjectCollection<T>
		: CustomDbObjectCollection<string, T>
		where T : CustomDbObject
	{
		public GenericDbObjectCollection(IDataEntry Key)
			: base(Key)
		{
		}

		protected override NotCaseSensitiveString KeyToString(string key)
		{
			// Both conversions are plain casts, so how keys compare is decided by
			// NotCaseSensitiveString.
			return (NotCaseSensitiveString)key;
		}
		protected override string StringToKey(NotCaseSensitiveString value)
		{
			return (string)value;
		}
	}

	/// <summary>
	/// T is restricted to DeletableCustomDbObject, so only collections of deletable objects get
	/// this Delete.
	/// </summary>
	public abstract class DeletableGenericDbObjectCollection<T>
		: GenericDbObjectCollection<T>
		where T : DeletableCustomDbObject
	{
		public DeletableGenericDbObjectCollection(
			IDataEntry Key) : base(Key)
		{
		}

		/// <summary>
		/// Deletes the backing entry itself.
		/// </summary>
		public virtual void Delete()
		{
			Key.Delete();
		}
	}
}
