namespace DaldeVia.Data
{
    /// <summary>
    /// Stored as a byte; reordering members changes the meaning of stored values.
    /// </summary>
    public enum DataStringEncoding : byte
    {
        UTF32 = 0,
        BigEndianUnicode,
        Unicode,
        UTF8,
        UTF7,
        ASCII,
        /// <summary>
        /// Page de code ANSI du système
        /// </summary>
        Ansi
    }
}
