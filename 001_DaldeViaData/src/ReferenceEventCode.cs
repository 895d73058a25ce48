/*
 * Change kinds passed to HandleRefererEvent: none, delete or rename.
 */
namespace DaldeVia.Data
{
    public enum ReferenceEventCode
    {
        None = 0,
        Delete = 1,
        Rename = 2,
    }
}
