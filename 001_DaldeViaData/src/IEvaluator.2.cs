/*
 * Predicate pair that accepts or rejects a data entry or a data field.
 */
namespace DaldeVia.Data
{
  public interface IEvaluator
  {
    bool checkEntry(IDataEntry entry);
    bool checkField(IDataField field);
  }
}
