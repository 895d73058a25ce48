/*
 * Serializes a System.Type as its assembly-qualified name string and restores it with
 * Type.GetType, which yields null when the name cannot be resolved in the reading process.
 */
using System;
using System.IO;
using DaldeVia.Luna.Interfaces;
using DaldeVia.Luna;
using DaldeVia.Luna.Interfaces.Streams;

namespace DaldeVia.Data
{
    public class CLRTypeValueType : AbstractValueType<Type>
    {
        public override Type FromStream(IStreamObject Source)
        {
            string name = StringIO_IStreamObject.DatabaseReadString(Source);
            return Type.GetType(name);
        }

        public override void ToStream(IStreamObject Target, Type value)
        {
            StringIO_IStreamObject.DatabaseWriteString(Target, DataStringEncoding.Unicode, value.AssemblyQualifiedName);
        }
    }
}
