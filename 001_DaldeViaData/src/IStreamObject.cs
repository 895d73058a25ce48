/*
 * Core stream contract: Luna stream, closing and object interfaces plus layering, state flags, and
 * counted copying between stream objects.
 */
using System.Windows.Forms;
using DaldeVia.Luna.Interfaces.Streams;
using DaldeVia.Luna.Interfaces.DbObjects;


namespace DaldeVia.Data
{
    public interface IStreamObject : IDSBasicStream, IDSCloseableObject, IDSObject, IStreamLayerable
    {
        bool ReadOnly { get; }
        bool Eof { get; }
        long ReadFrom(IStreamObject source, long count);
        long WriteTo(IStreamObject target, long count);
        bool Closed { get; }
    }
}
