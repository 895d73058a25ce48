using System;
using System.IO;

namespace SevenZip
{
	/// <summary>
	/// Progress callback for Code; either size is -1 when unknown.
	/// </summary>
	public interface ICodeProgress
	{
		/// <summary>
		/// Callback progress.
		/// </summary>
		/// <param name="inSize">
		/// Input size. -1 if unknown.
		/// </param>
		/// <param name="outSize">
		/// Output size. -1 if unknown.
		/// </param>
		void SetProgress (Int64 inSize, Int64 outSize);
	};

	/// <summary>
	/// This interface is used for compression.
	/// </summary>
	public interface ICoder
	{
		/// <summary>
		/// Encoding function.
		/// </summary>
		void Code(System.IO.Stream inStream, System.IO.Stream outStream,
			Int64 inSize, Int64 outSize, ICodeProgress progress);
	};

	/// <summary>
	/// Optional interface.
	/// </summary>
	public interface ISetCoderProperties
	{
		/// <summary>
		/// propIDs and properties are parallel arrays: the value for each id is at the same index.
		/// </summary>
		void SetCoderProperties(CoderPropID[] propIDs, object[] properties);
	};

	/// <summary>
	/// Optional interface for the outstream object.
	/// </summary>
	public interface IWriteCoderProperties
	{
		/// <summary>
		/// Writes the encoder's properties so that a decoder can be set up from them.
		/// </summary>
		void WriteCoderProperties(System.IO.Stream outStream);
	}
	/// <summary>
	/// Optional interface for the instream object.
	/// </summary>
	public interface ISetDecoderProperties
	{
		/// <summary>
		/// Takes the property bytes written by WriteCoderProperties.
		/// </summary>
		void SetDecoderProperties(byte[] properties);
	}
}
