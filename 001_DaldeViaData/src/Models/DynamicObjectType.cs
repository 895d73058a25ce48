/*
 * Holds one value together with a declared Type and checks every assignment through Value against
 * it. Reads through Value raise OnBeforeValueRead first, and successful assignments raise
 * OnValueAssigned, so listeners can act around each access; DirectGetValue skips the read event.
 */
using System;

namespace DaldeVia.Data.Models
{
    public class DynamicObjectType
    {
        private object value = null;

        public virtual object DirectGetValue()
        {
            return this.value;
        }

        public virtual object Value
        {
            get
            {
                if (this.OnBeforeValueRead != null)
                    this.OnBeforeValueRead(this, EventArgs.Empty);

                return DirectGetValue();
            }
            set
            {
                // Null is refused only for non-nullable value types, such as int.
                if (value == null)
                {
                    // Null is accepted for Nullable<T>, even though it reports IsValueType.
                    if (this.ValueType.IsValueType && Nullable.GetUnderlyingType(this.ValueType) == null)
                    {
                        throw new ArgumentException(string.Format("Impossible de convertir null vers le type {0}", this.ValueType.AssemblyQualifiedName));
                    }
                }
                else
                {
                    // Derived types are accepted: a declared Stream takes a MemoryStream but not a
                    // string.
                    if (!this.ValueType.IsAssignableFrom(value.GetType()))
                    {
                        throw new ArgumentException(string.Format(
                            "value doit être du type {0} ( ou d'un type décendant de {0} ) mais est du type {1}",
                            ValueType.AssemblyQualifiedName, value.GetType().AssemblyQualifiedName));
                    }
                }
                this.value = value;

                if (this.OnValueAssigned != null)
                    this.OnValueAssigned(this, EventArgs.Empty);
            }
        }

        private Type valueType = null;

        public virtual Type ValueType
        {
            get
            {
                return this.valueType;
            }
            set
            {
                ArgumentsHelper.CheckNullArg(value, "value");
                this.valueType = value;
            }
        }

        /// <summary>
        /// The default value goes through the Value setter, so it is checked against valueType like
        /// any later assignment; no handlers can be subscribed yet, so no event is seen.
        /// </summary>
        public DynamicObjectType(Type valueType, object defaultValue)
        {
            this.valueType = valueType;

            ArgumentsHelper.CheckNullArg(valueType, "valueType");

            this.Value = defaultValue;
        }

        public event EventHandler OnValueAssigned;

        public event EventHandler OnBeforeValueRead;
    }
}
