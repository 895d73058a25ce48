/*
 * Extends the data entry contract with a target entry and a settable deletion flag.
 */
namespace DaldeVia.Data
{
    public interface IDataEntryPointer : IDataEntry
    {
        IDataEntry TargetEntry { get; }
        bool DeleteOnTargetDeleted { get; set; }
    }
}
