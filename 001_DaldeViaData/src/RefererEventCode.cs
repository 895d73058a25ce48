/*
 * Change kinds passed to HandleReferenceEvent: none, delete or rename.
 */
namespace DaldeVia.Data
{
    public enum RefererEventCode
    {
        None = 0,
        Delete = 1,
        Rename = 2,
    }
}
