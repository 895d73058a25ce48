/*
 * Serializer for stream trees: stores a root tree to a .NET stream or a stream object and reads a
 * tree back, optionally through an IOBuffer. It carries a default string encoding, stream-creation
 * and tree-processed events, and an optional saving progress counter.
 */
using System;
using DaldeVia.Data.Implementations.Luna.Streams;

namespace DaldeVia.Data
{
    public interface IStreamTreeFormatter
    {
        void Close();

        DataStringEncoding DefaultStringEncoding
        {
            get;
            set;
        }

        event FormatterCreateStreamHandler OnReadCreateStream;
        event FormatterOnStreamTreeProcessedHandler OnStreamTreeProcessed;
        bool CurrentSavingCounterEnabled { get; set; }
        int CurrentSavingPosition { get;}
        int CurrentSavingTotalItems { get; }

        long Store(IStreamTree root, System.IO.Stream target);
        long Store(IStreamTree root, IStreamObject target);
        IStreamTree Read(System.IO.Stream source);
        IStreamTree Read(IStreamObject source);
        IStreamTree Read(IStreamObject source, DaldeVia.Data.Buffer.IOBuffer dataBuffer);

        Models.StorableMethodRef FormatterRebuildFunc { get; }
    }
}
