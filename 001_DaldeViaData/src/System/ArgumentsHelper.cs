/*
 * Guard helpers that throw ArgumentNullException with the given parameter name. The string check
 * also rejects empty strings, and the object check is an extension method.
 */
using System;
using DaldeVia.Data.IO;
using DaldeVia.Data;
using DaldeVia.Data.Utils.BaseObjects;

namespace System
{
    public static class ArgumentsHelper
    {
        public static void CheckNullString(String value, String value_name)
        {
            if (String.IsNullOrEmpty(value))
                throw new ArgumentNullException(value_name);
        }

        public static void CheckNullArg(this object o, String p)
        {
            if (o == null)
                throw new ArgumentNullException(p);
        }
   }
}
