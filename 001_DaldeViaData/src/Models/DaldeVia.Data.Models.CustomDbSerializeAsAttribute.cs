/*
 * Defines a class-only attribute holding one Type, stored by the constructor unchecked (null
 * allowed) and returned read-only by refType.
 */
using System;

namespace DaldeVia.Data.Models
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CustomDbSerializeAsAttribute : Attribute
    {
        private Type t;
        public CustomDbSerializeAsAttribute(Type t)
        {
            this.t = t;
        }
        public Type refType
        {
            get { return this.t; }
        }
    }
}
