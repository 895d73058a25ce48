using System;
using System.Reflection;
using DaldeVia.Data.Models.Generated;

namespace DaldeVia.Data.Models
{
	/// <summary>
	/// Décrit la sérialisation d'une propriété : la propriété, sa valeur par défaut et si celle-ci
	/// est appliquée quand le champ manque.
	/// </summary>
	public class SerializedPropertyDescriptor
	{
		public SerializedPropertyDescriptor(PropertyInfo property, object defaultValue, bool assignDefaultValue)
		{
			Property = property;
			DefaultValue = defaultValue;
			AssignDefaultValue = assignDefaultValue;
		}

		public PropertyInfo Property { get; private set; }
		public object DefaultValue { get; private set; }
		public bool AssignDefaultValue { get; private set; }
	}

	/// <summary>
	/// Objet dont les propriétés sont enregistrées dans les champs de son entrée, un champ par
	/// propriété et sous son nom. Sont sérialisées les propriétés marquées DSSerializable, ou toutes
	/// les propriétés publiques en lecture et écriture non marquées DSSerializableIgnore quand
	/// SerializePropertiesByDefault vaut true. Elles sont lues à la construction.
	/// </summary>
	public class SerializableDbObjectAttributed : DeletableCustomDbObject
	{
		private bool loading = false;

		public SerializableDbObjectAttributed(IDataEntry entry) : base(entry)
		{
			Load();
		}

		protected virtual bool SerializePropertiesByDefault
		{
			get { return false; }
		}

		protected virtual SerializedPropertyDescriptor GetDescriptor(PropertyInfo property)
		{
			if (!property.CanRead || !property.CanWrite || property.GetIndexParameters().Length > 0) return null;
			if (Attribute.IsDefined(property, typeof(DSSerializableIgnore))) return null;
			DSSerializable att = (DSSerializable)Attribute.GetCustomAttribute(property, typeof(DSSerializable));
			if (att != null) return new SerializedPropertyDescriptor(property, att.DefaultValue, att.AssignDefaultValue);
			if (SerializePropertiesByDefault && property.GetSetMethod() != null) return new SerializedPropertyDescriptor(property, null, false);
			return null;
		}

		protected virtual void Load()
		{
			loading = true;
			try
			{
				foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
				{
					SerializedPropertyDescriptor d = GetDescriptor(property);
					if (d == null) continue;
					if (Key.FieldExists(property.Name))
						property.SetValue(this, Key[property.Name].getValueObject(property.PropertyType), null);
					else if (d.AssignDefaultValue)
						property.SetValue(this, d.DefaultValue, null);
				}
			}
			finally
			{
				loading = false;
			}
		}

		/// <summary>
		/// Enregistre la valeur actuelle de la propriété nommée dans le champ du même nom.
		/// </summary>
		protected virtual void Save(string propertyName)
		{
			if (loading) return;
			PropertyInfo property = GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			if (property == null || GetDescriptor(property) == null) throw new ArgumentException(propertyName);
			Key[propertyName].setValueObject(property.GetValue(this, null), property.PropertyType);
		}
	}
}
