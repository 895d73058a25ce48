/*
 * Exposes named attributes of an entry as the children of a stream tree. Reads, existence checks,
 * deletes and the key list all go straight to that parent tree, with names checked by DSPathParser
 * before reads and deletes.
 */
namespace DaldeVia.Data.Implementations
{
	using System;

	public class DataEntryAttributes
		: MarshalByRefObject, IDataEntryAttributes
	{
		private IStreamTree parent;

		public DataEntryAttributes(IStreamTree parent)
		{
			ArgumentsHelper.CheckNullArg(parent, "parent");

			this.parent = parent;
		}

		public virtual IStreamObject this[string attribute_id, bool canCreate]
		{
			get
			{
				DSPathParser.CheckNamePath(attribute_id);

				// Whether a missing attribute is created or reported as absent depends on
				// canCreate, which is passed on to the tree unchanged.
				return parent[attribute_id, canCreate];
			}
		}

		public virtual bool Exists(string attribute_id)
		{
			return parent.ChildExists(attribute_id);
		}

		public virtual void Delete(string attribute_id)
		{
			DSPathParser.CheckNamePath(attribute_id);

			// The existence check means deleting an unknown attribute does nothing instead of
			// failing.
			if (parent.ChildExists(attribute_id))
				parent[attribute_id].Delete();
		}

		public virtual string[] Attribute_ids
		{
			get
			{
				return parent.ChildKeys;
			}
		}
	}
}
