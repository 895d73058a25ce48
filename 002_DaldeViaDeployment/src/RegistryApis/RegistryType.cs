/*
 * Stores a RegistryExpandString in the database as a single Unicode string. The
 * DSAutoDataLayoutType attribute ties the class to RegistryExpandStringProvider, whose ToStream
 * writes Value and whose FromStream wraps the string it reads in a new instance.
 */
using System;
using DaldeVia.Data;

namespace DaldeVia.Deployment.RegistryApis
{
    /// <summary>
    /// Data provider for values of RegistryExpandString.
    /// </summary>
    public class RegistryExpandStringProvider : DatabaseValueType<RegistryExpandString>
    {
        public override RegistryExpandString FromStream(DaldeVia.Data.IStreamObject Source)
        {
            return new RegistryExpandString(System.IO.StringIO_IStreamObject.DatabaseReadString(Source));
        }

        public override void ToStream(DaldeVia.Data.IStreamObject Target, RegistryExpandString value)
        {
            System.IO.StringIO_IStreamObject.DatabaseWriteString(Target, DataStringEncoding.Unicode, value.Value);
        }
    }

    /// <summary>
    /// Represents an expandable registry string value.
    /// </summary>
    [DSAutoDataLayoutType(typeof(RegistryExpandStringProvider))]
    public class RegistryExpandString: MarshalByRefObject
    {

        public virtual string Value
        {
            get { return value; }
            set { this.value = value; }
        }


        /// <summary>
        /// Starts as an empty string when the parameterless constructor is used.
        /// </summary>
        String value = "";

        public RegistryExpandString()
        {
        }

        public RegistryExpandString(string value)
        {
            this.value = value;
        }
       
    }
}
