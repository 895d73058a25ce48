namespace DaldeVia.Luna.Interfaces.DbObjects
{
    /// <summary>
    /// Base of every storage object interface
    /// </summary>
    public interface IDSObject
    {
    }
}
