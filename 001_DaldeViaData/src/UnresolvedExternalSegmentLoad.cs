/*
 * Handler for unresolved external segments, returning a segment from a default file name, Guid and
 * description.
 */
using System;
using DaldeVia.Data.Segments;

namespace DaldeVia.Data
{
    public delegate IDatabaseSegment UnresolvedExternalSegmentLoad(string defaultFileName, Guid segmentGuid, string segmentDescription);
}
