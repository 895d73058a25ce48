namespace DaldeVia.Data
{
    /// <summary>
    /// Stored as a byte, so the numeric values must stay fixed.
    /// </summary>
    public enum CompressionMethod : byte
    {
        None = 0,
        GZIP = 1,
        LZMA = 2,
        Deflate = 3,
    }
}
