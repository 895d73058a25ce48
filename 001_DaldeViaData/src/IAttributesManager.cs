using System.IO;
using DaldeVia.Data.IO;

namespace DaldeVia.Data
{
    /// <summary>
    /// Manage a list of attributes, each atttribute is retriveable using it's numeric ID
    /// </summary>
    public interface IAttributesManager
    {
        /// <summary>
        /// Obtims the count of attribuets in this manager
        /// </summary>
        int Count { get; }

        /// <summary>
        /// Opens a attribute, with the option to create it if it doesn't exists
        /// </summary>
        System.IO.Stream this[long id, bool canCreate] { get;  }
        /// <summary>
        /// Creates a new attribute
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        System.IO.Stream Create(long id);
        /// <summary>
        /// Deletes id
        /// </summary>
        /// <param name="id"></param>
        void Delete(long id);
        /// <summary>
        /// Checks if id exists
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        bool Exists(long id);

        /// <summary>
        /// Gets an array of long representing the ids of the attributes contained in this manager
        /// </summary>
        long[] Attributes { get; }
    }
}
