using System;

namespace DaldeVia.Data.Models.Generated
{
    /// <summary>
    /// Indicates that a property should be ignored during automatic processus
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DSSerializableIgnore : Attribute
    {
        /// <summary>
        /// Create a new instance
        /// </summary>
        public DSSerializableIgnore()
        {
        }
    }

    /// <summary>
    /// Indicates that a property or field should be serialized during automatic processus
    /// </summary>
    [AttributeUsage(AttributeTargets.Property|AttributeTargets.Field)]
    public class DSSerializable : Attribute
    {
        /// <summary>
        /// Default value if given element is not found
        /// </summary>
        public virtual object DefaultValue
        {
            get
            {
                return defaultValue;
            }
            // Can also be set as a named argument where the attribute is applied.
            set
            {
                defaultValue = value;
            }
        }

        /// <summary>
        /// Assign default value if element is not present
        /// </summary>
        public virtual bool AssignDefaultValue
        {
            get
            {
                return assignDefaultValue;
            }
            set
            {
                assignDefaultValue = value;
            }
        }

        /// <summary>
        /// Create a new instance with default attributes (no default assignment)
        /// </summary>
        public DSSerializable() : this(null, false)
        { }

        /// <summary>
        /// Create a new instance with default assignment enabled
        /// </summary>
        public DSSerializable(object defaultValue) : this(defaultValue, true)
        {

        }

        /// <summary>
        /// Create a new instance manually
        /// </summary>
        public DSSerializable(object defaultValue, bool assignDefaultValue)
        {
            // Every constructor sets both fields, so the field initializers below never decide the
            // result. Example: [DSSerializable(0)] assigns 0 when the element is missing,
            // [DSSerializable] assigns nothing, and [DSSerializable(null)] assigns null.
            this.defaultValue = defaultValue;
            this.assignDefaultValue = assignDefaultValue;
        }

        object defaultValue = null;
        bool assignDefaultValue = true;

        /// <summary>
        /// Return the serialization descriptor
        /// </summary>
        /// <returns></returns>
        public virtual SerializedPropertyDescriptor GetDescriptor()
        {
            // A new descriptor is built on each call from the current values, so property changes
            // show in later descriptors.
            return new SerializedPropertyDescriptor(null, defaultValue, assignDefaultValue);
        }
    }
}
