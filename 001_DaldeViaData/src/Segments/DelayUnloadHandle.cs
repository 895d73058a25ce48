/*
 * Handler type for OnDelayUnload, taking the segment and returning a boolean.
 */
using System;

namespace DaldeVia.Data.Segments
{
    public delegate Boolean DelayUnloadHandler(IDatabaseSegment sender);
}
