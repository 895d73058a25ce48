namespace DaldeVia.Data.IO
{
	/// <summary>
	/// Vues sur des flux existants
	/// </summary>
	public static class CustomBufferedStream
	{
		/// <summary>
		/// Vue en lecture seule de length octets de source à partir de start.
		/// </summary>
		public static IStreamObject ReadOnlyStream(IStreamObject source, long start, long length, bool leaveOpen)
		{
			return new StreamCounterOverrider(new BasicSectionBufferedStream(new StreamObjectContainer(source), start, length, leaveOpen));
		}
	}
}
