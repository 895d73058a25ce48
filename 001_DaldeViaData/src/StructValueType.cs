/*
 * Restricts unsafeStructValueType to value types and adds no behavior.
 */
namespace DaldeVia.Data
{
    public class StructValueType<T> :  unsafeStructValueType<T>
        where T : struct
    {

    }
}
