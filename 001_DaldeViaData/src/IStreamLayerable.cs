/*
 * Optional layering: capability flag, rebuild reference, and long-returning store and load against
 * another stream.
 */
using DaldeVia.Data.Models;

namespace DaldeVia.Data
{
    public interface IStreamLayerable
    {
        bool SupportLayerFunctions { get;}
        StorableMethodRef RebuildMethod { get; }
        long Store(IStreamObject target);
        long Load(IStreamObject source);
    }
}
