using DaldeVia.Data;
using DaldeVia.Data.Models;

namespace DaldeVia.Deployment.Package.Patch
{
    /// <summary>
    /// Sequences of a patch package, one entry per product version the patch applies to.
    /// </summary>
    public class PatchSequenceList : GenericDbObjectList<PatchSequence>
    {
        public PatchSequenceList(IDataEntry entry)
            : base(entry)
        {
        }

        protected override PatchSequence protectedGetChild(IDataEntry entry)
        {
            return new PatchSequence(entry);
        }
    }
}
