/*
 * Value type converter that can also be given its owning type manager.
 */
namespace DaldeVia.Data
{
    public interface IDatabaseValueTypableParented : IDatabaseValueTypable
  {
    void SetOwner(DatabaseValueTypeManager manager);
  }
}
