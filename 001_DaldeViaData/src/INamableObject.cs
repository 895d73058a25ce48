/*
 * Renamable object with a keyed name setter and a name-changed event.
 */
using System;

namespace DaldeVia.Data
{
    public interface INamableObject
    {
        event EventHandler OnNameChanged;
        String Name { get; set; }
        void setName(object key, string newName);
    }
}
