namespace SevenZip
{
	/// <summary>
	/// Provides the fields that represent properties identifiers for compressing.
	/// </summary>
	public enum CoderPropID
	{
		/// <summary>
		/// Specifies size of dictionary.
		/// </summary>
		DictionarySize = 0x400,
		
		/// <summary>
		/// Specifies size of memory for PPM*.
		/// </summary>
		UsedMemorySize,
		
		/// <summary>
		/// Specifies order for PPM methods.
		/// </summary>
		Order,
		
		/// <summary>
		/// Specifies number of pb bits.
		/// </summary>
		PosStateBits = 0x440,

		/// <summary>
		/// Specifies number of literal context bits.
		/// </summary>
		LitContextBits,
		
		/// <summary>
		/// Specifies number of literal position bits.
		/// </summary>
		LitPosBits,
	
		/// <summary>
		/// Specifies number of fast bytes.
		/// </summary>
		NumFastBytes = 0x450,
		
		/// <summary>
		/// Specifies match finder. LZMA: "BT2", "BT4" or "BT4B".
		/// </summary>
		MatchFinder,

		/// <summary>
		/// Specifies number of passes.
		/// </summary>
		NumPasses = 0x460,
		
		/// <summary>
		/// Specifies number of algorithm.
		/// </summary>
		Algorithm = 0x470,

		/// <summary>
		/// Specifies number of previous threads.
		/// </summary>
		MultiThread = 0x480,

		/// <summary>
		/// Specify is it necessary to write "Uncompressed size" to subblock header.
		/// </summary>
		EndMarker = 0x490,
	};
}
