using System;
using System.Collections.Generic;

namespace DaldeVia.Data.Models
{
	/// <summary>
	/// Provides functionnalities for basic custom objects
	/// </summary>
	public class CustomDbObject : MarshalByRefObject {
		private IDataEntry key;

		/// <summary>
		/// Helper functions for argument generation
		/// </summary>
		public static Dictionary<string, object> __generate_args(params KeyValuePair<string, object>[] values) {
			// A null array gives an empty dictionary.
			Dictionary<string, object> result = new Dictionary<string, object>();
			if (values != null)
				__generate_args(values, result);
			return result;
		}

		/// <summary>
		/// Helper functions for argument generation
		/// </summary>
		public static void __generate_args(KeyValuePair<string, object>[] values, Dictionary<string, object> result) {
			if (values != null && result != null)
				foreach (KeyValuePair<string, object> kvp in values) {
					// Indexer assignment means a repeated key keeps its last value.
					result[kvp.Key] = kvp.Value;
				}
		}

		/// <summary>
		/// Key object
		/// </summary>
		protected IDataEntry Key {
			get { return key; }
		}

		/// <summary>
		/// Creates a new instance with the given parameters
		/// </summary>
		/// <param name="_key">DataEntryBase instance for the key</param>
		protected CustomDbObject(IDataEntry _key) : this(_key, null) { }


		/// <summary>
		/// Creates a new instance with the given parameters
		/// </summary>
		/// <param name="_key">DataEntryBase instance for the key</param>
		/// <param name="arguments">Initialization arguments</param>
		protected CustomDbObject(IDataEntry _key, Dictionary<string, object> arguments) {
			// arguments is not stored here; only subclasses can use it.
			this.key = _key;
		}

		/// <summary>
		/// Indicates if this value is deleted
		/// </summary>
		public virtual bool Deleted
		{
			get { return key.Deleted; }
		}

		private static void notSerializedEntry()
		{
			throw new InvalidCastException("L'entrée specifiée n'est pas serializée");
		}

		/// <summary>
		/// Charge et retourne un objet CustomDbObject d'après l'entrée spécifiée
		/// </summary>
		/// <param name="entry"></param>
		/// <param name="arguments"></param>
		/// <returns></returns>
		public static object LoadSerilizedObject(IDataEntry entry, Dictionary<string, object> arguments)
		{
			if (entry == null) throw new ArgumentNullException("entry");
			// The entry must carry a __System.Serialize property whose value is true and whose Asm
			// field names the type to build. WriteDeSerializeInfo writes exactly that.
			IDataEntry _serialized = entry.Property("__System.Serialize", false);
			// notSerializedEntry always throws, so each failed check stops the load.
			if (_serialized == null) notSerializedEntry();
			if (!_serialized.ValueField.getValue<bool>()) notSerializedEntry();
			if (!_serialized.FieldExists("Asm")) notSerializedEntry();
			string asmName = _serialized["Asm"].Value;
			// Throws when the type name cannot be resolved.
			Type asm = Type.GetType(asmName, true);
			if (!typeof(CustomDbObject).IsAssignableFrom(asm))
				throw new InvalidCastException("Le type lut n'est pas convertible vers CustomDbObject");
			// GetConstructor with a type list finds only public instance constructors. The
			// protected constructors of CustomDbObject do not qualify, so each loadable type needs
			// a public (IDataEntry, Dictionary<string, object>) constructor.
			System.Reflection.ConstructorInfo cInfo = asm.GetConstructor(
				new Type[] { 
					typeof(IDataEntry), 
					typeof(Dictionary<string, object>) 
				});
			if (cInfo == null)
				throw new InvalidOperationException("Le type " + asmName + " n'a pas un constructeur conforme");

			// The constructor receives the entry itself, not its serialization property.
			return cInfo.Invoke(new object[] { entry, arguments });
		}

		/// <summary>
		/// Write serialization informations
		/// </summary>
		protected virtual void WriteDeSerializeInfo()
		{
			IDataEntry _serialized = key.Property("__System.Serialize");
			WriteDeSerializeInfo(_serialized);
		}

		/// <summary>
		/// Sers un autre type pour l'écriture des informations de sérialisation
		/// </summary>
		/// <param name="dat">Entrée de sérialisation</param>
		protected virtual void WriteDeSerializeInfo(IDataEntry dat)
		{
			if (dat == null) throw new ArgumentNullException("dat");
			Type curType = this.GetType();

			// GetCustomAttributes includes inherited attributes, so a base class's
			// CustomDbSerializeAsAttribute also applies to its subclasses. The first one found
			// wins.
			foreach(Attribute att in Attribute.GetCustomAttributes(curType))
				if (att as CustomDbSerializeAsAttribute != null) {
					curType = (att as CustomDbSerializeAsAttribute).refType;
					break;
				}
			WriteDeSerializeInfo(dat, curType);
		}

		/// <summary>
		/// Sers un autre type pour l'écriture des informations de sérialisation
		/// </summary>
		/// <param name="dat">Entrée de sérialisation</param>
		/// <param name="t">Type à écrire</param>
		protected virtual void WriteDeSerializeInfo(IDataEntry dat, Type t)
		{
			if (dat == null) throw new ArgumentNullException("dat");
			if (t == null) throw new ArgumentNullException("t");
			// The assembly-qualified name lets Type.GetType resolve the type from other assemblies
			// when loading.
			dat["Asm"].Value = t.AssemblyQualifiedName;
			dat.ValueField.setValue<bool>(true);
		}

		/// <summary>
		/// Delete Serialization Informations
		/// </summary>
		protected virtual void DeleteDeSerializeInfo()
		{
			IDataEntry _serialized = key.Property("__System.Serialize"); ;
			_serialized.Delete();
		}
	}
}
