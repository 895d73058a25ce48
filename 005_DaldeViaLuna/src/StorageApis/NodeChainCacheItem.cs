namespace DaldeVia.Luna.StorageApis
{
	/// <summary>
	/// Provides a pooled object containing data for dealing with node chains.
	/// </summary>
	public class	NodeChainCacheItem
	{
#region data
		/// The node currently being handled.
		public  ulong	node=0;
		/// <summary>
		/// The defrag id currently being tested.
		/// </summary>
		public	ulong	defragId=0;
		/// <summary>
		/// The node's chain (in bytes) actually requested.
		/// </summary>
		public	ulong	actualStarting=0;
		/// <summary>
		/// The node's chain (in bytes) actually reached.
		/// </summary>
		public	ulong	actualChain=0;

		/// <summary>
		/// The node's chain (in bytes) of the last node progression.
		/// </summary>
		public	ulong	lastStarting=0;
		/// <summary>
		/// The node chain reached on the last progression.
		/// </summary>
		public	ulong	lastChain=0;
		
#endregion
		#region Methods
		/// <summary>
		/// Resets all counters
		/// </summary>
		public virtual void Reset()
		{
			// Zeroes all six fields, node and defragId included, so a reused pooled item starts in
			// the same state as a new instance. An override should keep clearing these fields.
			this.node    =this.defragId=this.actualStarting=
				this.actualChain=	this.lastStarting=	this.lastChain=0;
		}
		#endregion		
	}
}
