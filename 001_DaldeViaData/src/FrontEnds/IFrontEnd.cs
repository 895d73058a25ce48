using System.Collections.Generic;
using DaldeVia.Data.Collections;

namespace DaldeVia.Data.FrontEnds
{
  /// <summary>
  /// Import and export of a database to another file format, set by a dictionary of named options.
  /// </summary>
  public interface IFrontEnd
  {
    string Author { get; }
    string Description { get; }

    string DefaultFileExtention { get; }

    /// <summary>
    /// Default option values, with keys matched without regard to case.
    /// </summary>
    Dictionary<NotCaseSensitiveString, object> DefaultProperties { get; }

    IDatabase Import(string FileName, Dictionary<string, IStreamObject> blobs, Dictionary<NotCaseSensitiveString, object> properties);

    IDatabase Import(IStreamObject Source, Dictionary<string, IStreamObject> blobs, Dictionary<NotCaseSensitiveString, object> properties);

    /// <summary>
    /// Offset is How many bytes to skip at the begin of the stream
    /// length is the total lenght that will be read (the end will be at offset+length)
    /// </summary>
    IDatabase Import(IStreamObject Source, Dictionary<string, IStreamObject> blobs, long offset, long length, Dictionary<NotCaseSensitiveString, object> properties);

    /// <summary>
    /// The file form is written only when CanOverwrite allows replacing an existing file.
    /// </summary>
    void Export(IDatabase Data, Dictionary<string, IStreamObject> blobs, string FileName, bool CanOverwrite, Dictionary<NotCaseSensitiveString, object> properties);
    /// <summary>
    /// Writes at offset and returns the number of bytes written through length.
    /// </summary>
    void Export(IDatabase Data, Dictionary<string, IStreamObject> blobs, IStreamObject Output, long offset, out long length, Dictionary<NotCaseSensitiveString, object> properties);
  }
}
