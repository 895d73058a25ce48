using System;
namespace DaldeVia.Luna.StorageApis
{
	/// <summary>
	/// Specifies an element stored into a node array. This element is completely anonymous. The library must be aware of how to manipulate stored data.
	/// </summary>
	public	class	NodeArrayItem
	{
		/// <summary>
		/// The element name in memory.
		/// </summary>
		public string ElementName
		{
			// Read-only, with no setter, so the name cannot change after construction.
			get { return	this.elementName;	}
		}
		/// <summary>
		/// The block id in which the data are stored.
		/// </summary>
		public ulong  ElementBlockId
		{
			// Read-only as well; the block id is fixed once the item is built.
			get { return	this.elementBlockId; }
		}
	    /// <summary>
	    /// The element name in memory.
	    /// </summary>
		private	string	elementName=@"";
		/// <summary>
		/// The block id in which the data are stored.
		/// </summary>
		private	ulong	elementBlockId=0;
		/// <summary>
		/// Constructs an instance.
		/// </summary>
		/// <param name="elementName">String identifying the element in memory.</param>
		/// <param name="blockId">The block id in which the data are stored.</param>
		public NodeArrayItem(string elementName,ulong blockId)
		{
			// Stored without any check, so a null argument replaces the empty default and
			// ElementName then returns null.
			this.elementName  =elementName;
			// Zero is also the field default, so an item built with block 0 reads the same as one
			// never given a block.
			this.elementBlockId=blockId;
		}
	};
}
