using System;

namespace DaldeVia.Data
{
    /// <summary>
    /// Marque une méthode d'entrée qui suit les liens physiques (hard links)
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = false)]
    public sealed class LinkedHardLinkMethodAttribute : Attribute
    {
    }
}
