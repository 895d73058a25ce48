namespace DaldeVia.IO.Utils.Runtime
{
    /// <summary>
    /// Byte-sized so it can be stored compactly.
    /// </summary>
    public enum AssemblyRuntimeType: byte
    {
        /// <summary>
        /// Indicates that the assembly has no runtime and will stil be considered as an embedded file.
        /// </summary>
        EmbeddedFileOnly        = 0x00,
        Managed                 = 0x01,
        Native                  = 0x02
    }
}
