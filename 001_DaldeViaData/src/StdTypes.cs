/*
 * Declares value types for byte, short, int, long, bool, double and float, each taking its raw
 * byte serialization from StructValueType with no added members.
 */
using System;

namespace DaldeVia.Data
{
    public class ByteValueType : DaldeVia.Data.StructValueType<Byte>
    {

    }

    public class ShortValueType : DaldeVia.Data.StructValueType<Int16>
    {
       
    }

    public class Int32ValueType : DaldeVia.Data.StructValueType<Int32>
    {
      
    }

    public class Int64ValueType : DaldeVia.Data.StructValueType<Int64>
    {
      
    }

    public class BoolValueType : DaldeVia.Data.StructValueType<bool>
    {
      
    }

    public class DoubleValueType : DaldeVia.Data.StructValueType<double>
    {
      
    }

    public class FloatValueType : DaldeVia.Data.StructValueType<float>
    {
      
    }
}
