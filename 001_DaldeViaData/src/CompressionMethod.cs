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
        /// <summary>
        /// GZIP au niveau de compression le plus rapide
        /// </summary>
        GZipFast = 4,
        /// <summary>
        /// Fichier de VFS non compressé (comme None)
        /// </summary>
        VFSNone = None,
        /// <summary>
        /// Compression des exécutables et bibliothèques (comme LZMA)
        /// </summary>
        AdaptativeStreaming = LZMA,
        /// <summary>
        /// Compression par défaut (comme GZIP)
        /// </summary>
        Default = GZIP,
    }
}
