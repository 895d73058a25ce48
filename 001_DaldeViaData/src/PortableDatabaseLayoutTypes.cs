/*
 * Maps CLR types to database value formatters (IDatabaseValueTypable) and works out which one
 * applies to a given type. A shared system manager holds the built-in primitive formatters. Each
 * database gets its own manager, which registers its string and dynamic-object formatters and
 * defers to the system manager for anything it cannot resolve itself. A lookup tries a per-manager
 * cache, then a layout attribute on the type, then explicit registrations; only the system manager
 * then falls back to formats built from the type's kind. Attributes build formatters by
 * reflection, and a read-only subclass forwards lookups to another manager while rejecting
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DaldeVia.Data.Models;

namespace DaldeVia.Data
{
    /// <summary>
    /// Provides a generic attribute class for determining whether the targeted class has a special
    /// _type descriptor class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Struct, Inherited = true) ]
    public abstract class DSDataLayoutTypeAttribute
        : Attribute
    {
        /// <summary>
        /// Implementations return the formatter for the type carrying the attribute;
        /// GetClassAttributeLayout calls this and discards the result unless it is a
        /// DatabaseValueType of that exact type.
        /// </summary>
        public abstract IDatabaseValueTypable GetTypeFormat();
    }

    /// <summary>
    ///  Provides a base class that encapsulates a type that implements the IDatabaseValueTypable interfaces.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Struct, Inherited = true)]
    public class DSAutoDataLayoutTypeAttribute
        : DSDataLayoutTypeAttribute
    {
        /// <summary>
        /// The formatter type; it must have a public parameterless constructor and implement
        /// IDatabaseValueTypable, or GetTypeFormat throws.
        /// </summary>
        private Type t;

        public DSAutoDataLayoutTypeAttribute(Type t)
        {
            this.t = t;
        }

        private ConstructorInfo cachedConstructorInfo = null;
        /// <summary>
        /// Looked up on first use and then reused; throws InvalidOperationException when the
        /// formatter type has no public parameterless constructor.
        /// </summary>
        protected virtual ConstructorInfo Constructor
        {
            get
            {
                if (cachedConstructorInfo == null)
                {
                    cachedConstructorInfo = t.GetConstructor(new Type[0]);

                    if (cachedConstructorInfo == null)
                        throw new InvalidOperationException(
                            string.Format("Impossible de trouver un constructeur sans paramètres pour {0}",
                                           t.FullName));
                }

                return cachedConstructorInfo;
            }
        }
        
        /// <summary>
        /// Builds a new formatter instance on every call, so the manager's descriptor cache is what
        /// keeps one instance per type.
        /// </summary>
        public override IDatabaseValueTypable GetTypeFormat()
        {
            return (IDatabaseValueTypable) Constructor.Invoke(new Object[0]);
        }
    }

    /// <summary>
    /// Provides a general-purpose manager object for determining database field type formatting.
    /// </summary>
    public class DatabaseValueTypeManager
        : MarshalByRefObject
    {
        /// <summary>
        /// Retrieves the static manager for all default database formattable types
        /// </summary>
        public static DatabaseValueTypeManager SystemManager
        {
            get
            {
                return defaultManager;
            }
        }

        /// <summary>
        /// Retrieves the parent database that this manager is for.
        /// </summary>
        public virtual IDatabase Parent
        {
            get
            {
                return parent;
            }
        }

        /// <summary>
        /// Explicit registrations, keyed by the formatter's own GetValueType() rather than by the
        /// generic argument used to register it.
        /// </summary>
        private Dictionary<System.Type, IDatabaseValueTypable> registeredTypes
            = new Dictionary<System.Type, IDatabaseValueTypable>();

        /// <summary>
        /// Resolved descriptors keyed by requested type; holds registrations plus every result
        /// GetTypeDescription has already worked out, including the kind-based fallback formats.
        /// </summary>
        private Dictionary<System.Type, IDatabaseValueTypable> cachedDescriptors
            = new Dictionary<System.Type, IDatabaseValueTypable>();

        private static DatabaseValueTypeManager defaultManager;
        
        private IDatabase parent;

        /// <summary>
        /// Creates a new database formattable type manager with the specified parent.
        /// </summary>
        public DatabaseValueTypeManager(IDatabase parent)
        {
            this.parent = parent;

            // The system manager is built with a null parent, so only per-database managers
            // receive the parent-bound string and dynamic-object formatters.
            if (parent != null)
            {
                RegisterDatabaseType<string>(new StringValueType(parent));
                RegisterDatabaseType<DynamicObjectType>(new DynamicObjectTypeProvider(parent, this));
            }
        }

        /// <summary>
        /// Initializes the SystemManager default type manager.
        /// </summary>
        static DatabaseValueTypeManager()
        {
            // The null parent skips the per-database registrations, leaving the formatters
            // registered below as the shared defaults.
            defaultManager = new DatabaseValueTypeManager(null);

            defaultManager.RegisterDatabaseType(new ByteValueType());
            defaultManager.RegisterDatabaseType(new ShortValueType());
            defaultManager.RegisterDatabaseType(new Int32ValueType());
            defaultManager.RegisterDatabaseType(new Int64ValueType());
            defaultManager.RegisterDatabaseType(new DoubleValueType());
            defaultManager.RegisterDatabaseType(new FloatValueType());
            defaultManager.RegisterDatabaseType(new BoolValueType());
            defaultManager.RegisterDatabaseType(new DateTimeValueType());
            defaultManager.RegisterDatabaseType(new FileAttributesValueType());
            defaultManager.RegisterDatabaseType(new CLRTypeValueType());
            defaultManager.RegisterDatabaseType(new ImageValueType());
            defaultManager.RegisterDatabaseType(new VersionValueType());
            defaultManager.RegisterDatabaseType(new CultureInfoValueType());
        }

        /// <summary>
        /// Safely registers a new type format with the manager if the type format was not already registered
        /// </summary>
        public virtual void SafeRegisterDatabaseType<T>(DatabaseValueType<T> Formatter)
        {
            // IsDatabaseTypeRegistered also consults the system manager, so on a database manager
            // this does nothing for any type the system manager already has.
            if (!IsDatabaseTypeRegistered<T>())
                RegisterDatabaseType<T>(Formatter);
        }

        /// <summary>
        /// Registers a new type format with the manager, overwriting any previous type fmt formatters.
        /// </summary>
        public virtual void RegisterDatabaseType<T>(DatabaseValueType<T> Formatter)
        {
            // Writing the cache as well makes the new formatter win over any descriptor already
            // resolved for the same type.
            CachedDescriptors[typeof(T)] = Formatter;
            registeredTypes[Formatter.GetValueType()] = Formatter;
        }

        /// <summary>
        /// Determines whether the specified type has already been registered with this manager.
        /// </summary>
        public virtual bool IsDatabaseTypeRegistered<T>()
        {
            if (!registeredTypes.ContainsKey(typeof(T)))
            {
                // Falls through to the shared manager once; the identity check stops the system
                // manager from recursing into itself.
                if (!object.ReferenceEquals(this, SystemManager))
                    return SystemManager.IsDatabaseTypeRegistered<T>();

                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Unregisters the specified type from the manager.
        /// </summary>
        public virtual void UnRegisterDatabaseType<T>()
        {
            if (CachedDescriptors.ContainsKey(typeof(T)))
                CachedDescriptors.Remove(typeof(T));

            if (registeredTypes.ContainsKey(typeof(T)))
                registeredTypes.Remove(typeof(T));
        }

        /// <summary>
        /// Retrieves all types that have descriptors.
        /// </summary>
        public virtual IDatabaseValueTypable[] RegisteredTypes
        {
            get
            {
                List<IDatabaseValueTypable> result = new List<IDatabaseValueTypable>();

                // System entries come first, then this manager's own, so a type registered in both
                // appears twice.
                if (!object.ReferenceEquals(this, SystemManager))
                    result.AddRange(SystemManager.RegisteredTypes);

                foreach (KeyValuePair<System.Type, IDatabaseValueTypable> pair in registeredTypes)
                {
                    result.Add(pair.Value);
                }

                return result.ToArray();
            }
        }

        protected virtual Dictionary<System.Type, IDatabaseValueTypable> CachedDescriptors
        {
            get
            {
                return cachedDescriptors;
            }
        }

        /// <summary>
        /// Clears the type type->DatabaseValueType descriptor cache.
        /// </summary>
        public virtual void ClearDescriptorsCache()
        {
            // Registrations survive in registeredTypes, so later lookups rebuild entries from
            // them; attribute-derived and fallback descriptors are recreated on demand.
            CachedDescriptors.Clear();
        }

        /// <summary>
        /// Retrieves the descriptor object for the specified type.
        /// </summary>
        public virtual IDatabaseValueTypable GetTypeDescriptionObject(Type t)
        {
            IDatabaseValueTypable cachedobj = null;

            // A cached null entry is treated as a miss.
            if (CachedDescriptors.TryGetValue(t, out cachedobj))
            {
                if (cachedobj != null)
                    return cachedobj;
            }

            Type thisType = typeof(DatabaseValueTypeManager);
            // Uses reflection because the generic method needs its type argument at compile time;
            // the empty parameter array selects the parameterless GetTypeDescription, and invoking
            // it on this reaches any override.
            MethodInfo m = thisType.GetMethod("GetTypeDescription", new Type[] { });
            MethodInfo mspecial = m.MakeGenericMethod(t);
            return (IDatabaseValueTypable)mspecial.Invoke(this, new object[] { });
        }

        /// <summary>
        /// Retrieves the descriptor object for the specified Type T type.
        /// </summary>
        public virtual DatabaseValueType<T> GetTypeDescription<T>()
        {
            IDatabaseValueTypable cachedobj = null;
            if (CachedDescriptors.TryGetValue(typeof(T), out cachedobj))
            {
                if (cachedobj != null)
                    return (object)cachedobj as DatabaseValueType<T>;
            }            

            DatabaseValueType<T> dvt;
            
            // A layout attribute on the type takes priority over explicit registrations, both here
            // and, through delegation, in the system manager.
            dvt = GetClassAttributeLayout<T>(typeof(T));

            if (dvt != null)
            {
                return (DatabaseValueType<T>)(CachedDescriptors[typeof(T)] = dvt);
            }
            else if (registeredTypes.ContainsKey(typeof(T)))
            {
                return (DatabaseValueType<T>)(CachedDescriptors[typeof(T)] = (DatabaseValueType<T>)registeredTypes[typeof(T)]);
            }
            else if (typeof(T) == typeof(String))
            {
                return (DatabaseValueType<T>)(CachedDescriptors[typeof(String)] = (DatabaseValueType<T>)(object)new StringValueTypeUnicode());
            }
            else if (!object.ReferenceEquals(this, SystemManager))
                return SystemManager.GetTypeDescription<T>();
            else
            {
                // Fall back to automatic formats based on the type's kind

                if (typeof(T).IsValueType && typeof(T).StructLayoutAttribute.Value == System.Runtime.InteropServices.LayoutKind.Sequential)
                    return (DatabaseValueType<T>)(CachedDescriptors[typeof(T)] = new unsafeStructValueType<T>());
                else if (typeof(T).IsEnum)
                    return (DatabaseValueType<T>)(CachedDescriptors[typeof(T)] = new unsafeEnumValueType<T>());
                else if (typeof(T).IsArray)
                    return (DatabaseValueType<T>)(CachedDescriptors[typeof(T)] = new automatedArrayValueType<T>(this));
                return null;
            }
        }

        private DatabaseValueType<T> GetClassAttributeLayout<T>(Type t)
        {
            Attribute a;
            DatabaseValueType<T> value;

            // Includes attributes inherited from base types; the first one derived from
            // DSDataLayoutTypeAttribute decides the result.
            Attribute[] attribs = Attribute.GetCustomAttributes(t);
            for (int i = 0; i < attribs.Length; i++)
            {
                a = attribs[i];
                if (typeof(DSDataLayoutTypeAttribute).IsAssignableFrom(a.GetType()))
                {
                    value = ((DSDataLayoutTypeAttribute)a).GetTypeFormat() as DatabaseValueType<T>;
                    // Formatters implementing the parented interface are bound to this manager
                    // before being returned and cached.
                    IDatabaseValueTypableParented parented = value as IDatabaseValueTypableParented;
                    if (parented != null)
                        parented.SetOwner(this);
                    // Returns even when the cast produced null, so later matching attributes are
                    // never tried and the caller moves on to registrations.
                    return value;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Provides a read-only database type manager
    /// </summary>
    public class ReadOnlyDatabaseValueType
        : DatabaseValueTypeManager
    {
        /// <summary>
        /// The manager to which all lookups and registered-type listings are forwarded; the
        /// overrides below never consult this instance's own tables.
        /// </summary>
        private DatabaseValueTypeManager _data;
        /// <summary>
        /// Stays false while the base constructor runs, so its RegisterDatabaseType calls,
        /// dispatched to the override below, are silently skipped instead of throwing.
        /// </summary>
        private bool _constructed;

        public ReadOnlyDatabaseValueType(IDatabase parent, DatabaseValueTypeManager data)
            : base(parent)
        {
            _data = data;
            _constructed = true;
        }

        private void readOnlyExcept()
        {
            throw new InvalidOperationException("L'objet est en lecture seule");
        }

        public override void RegisterDatabaseType<T>(DatabaseValueType<T> Formatter)
        {
            if (_constructed)
                readOnlyExcept();
        }

        public override void UnRegisterDatabaseType<T>()
        {
            readOnlyExcept();
        }

        public override void SafeRegisterDatabaseType<T>(DatabaseValueType<T> Formatter)
        {
            readOnlyExcept();
        }

        /// <summary>
        /// Because of this forwarding, descriptors resolved through this manager are cached in the
        /// wrapped manager, not in this instance.
        /// </summary>
        public override DatabaseValueType<T> GetTypeDescription<T>()
        {
            return _data.GetTypeDescription<T>();
        }

        public override bool IsDatabaseTypeRegistered<T>()
        {
            return _data.IsDatabaseTypeRegistered<T>();
        }

        public override IDatabaseValueTypable[] RegisteredTypes
        {
            get
            {
                return _data.RegisteredTypes;
            }
        }
    }
}
