/*
 * Which entry aspect to test: name, value field, field or property existence.
 */
using System;

namespace DaldeVia.Data
{
    [Serializable]
    public enum ParamToCheck
    {
        EntryName = 0,
        EntryValueField_Value = 1,
        FieldExists = 2,
        PropertyExists = 3,
    }
}
