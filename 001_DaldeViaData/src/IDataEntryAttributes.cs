using System;

namespace DaldeVia.Data
{
    /// <summary>
    /// Named stream attributes of one entry, each attribute being an IStreamObject.
    /// </summary>
    public interface IDataEntryAttributes
    {
        /// <summary>
        /// Return a StreamObject.
        /// </summary>
        IStreamObject this[string attribute_id, bool canCreate] { get; }

        /// <summary>
        /// Check if a attribute exists.
        /// </summary>
        bool Exists(string attribute_id);

        /// <summary>
        /// Delete a attribute.
        /// </summary>
        void Delete(String attribute_id);

        /// <summary>
        /// Identifiers of all attributes currently in the collection.
        /// </summary>
        String[] Attribute_ids { get; }
    }
}
