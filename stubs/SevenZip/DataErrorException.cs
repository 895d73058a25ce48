// A small stand-in replacing the LZMA SDK's encoder/decoder, handing the work to SharpCompress.
// This is the SDK's exception for corrupt compressed data, thrown by Decoder and CompressManager.
using System;

namespace SevenZip
{
    /// <summary>
    /// The compressed data is corrupt or cut short.
    /// </summary>
    public class DataErrorException : ApplicationException
    {
        public DataErrorException()
            : base("Data Error")
        {
        }
    }
}
