/*
 * Serializes any class with a parameterless constructor by reflecting over its public fields and
 * properties marked with a DSSerializable attribute. The stream holds a member count, then for
 * each member a prefixed name followed by its value. Each value is written and read by the
 * formatter that the owning DatabaseValueTypeManager returns for the member's type, so SetOwner
 * must run before any read or write.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;

using DaldeVia.Data.Models.Generated;

namespace DaldeVia.Data.Objects
{
	public class AutomatedClassSerializer<T>
		: DatabaseValueType<T>,
		IDatabaseValueTypableParented
		where T : new()
	{
		protected Dictionary<string, MemberInfo> SupportedMembers { get; set; }

		public AutomatedClassSerializer()
		{
			// Reflection runs once per serializer instance, and the member map is reused for every
			// read and write.
			SupportedMembers = GetSupportedMembers();
		}

		protected virtual Dictionary<string, MemberInfo> GetSupportedMembers()
		{
			Type myT = typeof(T);

			Dictionary<string, MemberInfo> SupportedMembers = new Dictionary<string, MemberInfo>();

			foreach (FieldInfo fi in myT.GetFields())
			{
				foreach (Attribute att in Attribute.GetCustomAttributes(fi))
				{
					if (typeof(DSSerializable).IsAssignableFrom(att.GetType()))
					{
						// Fields get an "f" prefix and properties a "p" prefix, so a field and a
						// property with the same name keep separate keys.
						SupportedMembers["f" + fi.Name] = fi;
						break;
					}
				}
			}

			foreach (PropertyInfo pi in myT.GetProperties()) // Unique id !
			{
				foreach (Attribute att in Attribute.GetCustomAttributes(pi))
				{
					if (typeof(DSSerializable).IsAssignableFrom(att.GetType()))
					{
						// A marked property must have both get and set, or building the member map
						// throws NotSupportedException.
						if (!pi.CanRead || !pi.CanWrite)
							throw new NotSupportedException(
								string.Format("La propriété {0} de la classe {1} marquée DSSerializable doit être accessible en lecture et écriture"
								, pi.Name, pi.DeclaringType.AssemblyQualifiedName)
								);

						SupportedMembers["p" + pi.Name] = pi;
						break;
					}
				}
			}

			return SupportedMembers;
		}

		public override T FromStream(IStreamObject Source)
		{
			T me = new T();

			// An empty stream gives a fresh T with default member values instead of failing.
			if (Source.Length > 0)
			{
				int count = Source.ReadInt32();

				string key = "";

				MemberInfo item = null;
				Type type = null;

				for (int i = 0; i < count; i++)
				{
					key = Source.DatabaseReadString();

					if (string.IsNullOrEmpty(key))
					{
						// An empty name means the data is corrupt, so reading stops with
						// InvalidDataException.
						throw new InvalidDataException("Données pour le AutomatedClassSerializer invalides");
					}

					if (SupportedMembers.TryGetValue(key, out item))
					{
						if (item as FieldInfo != null)
						{
							type = ((FieldInfo)item).FieldType;
							((FieldInfo)item).SetValue(me, Manager.GetTypeDescriptionObject(type).FromStream_Obj(Source));
						}
						else
						{
							type = ((PropertyInfo)item).PropertyType;
							((PropertyInfo)item).SetValue(me, Manager.GetTypeDescriptionObject(type).FromStream_Obj(Source), null);
						}
					}
				}
			}

			return me;
		}

		public override void ToStream(IStreamObject Target, T value)
		{
			if (value == null)
			{
				// A null value is written as a zero count, which reads back as a new default T,
				// not null.
				Target.WriteInt32(0);
				return;
			}

			int count = SupportedMembers.Count;

			Target.WriteInt32(count);

			Type type = null;

			// Members are written in dictionary order; the reader looks each one up by name, so
			// that order doesn't affect reading.
			foreach (var item in SupportedMembers)
			{
				Target.DatabaseWriteString(DataStringEncoding.Unicode, item.Key);

				if (item.Value as FieldInfo != null)
				{
					type = ((FieldInfo)item.Value).FieldType;

					Manager.GetTypeDescriptionObject(type).ToStream_Obj(Target, ((FieldInfo)item.Value).GetValue(value));
				}
				else
				{
					type = ((PropertyInfo)item.Value).PropertyType;

					Manager.GetTypeDescriptionObject(type).ToStream_Obj(Target, ((PropertyInfo)item.Value).GetValue(value, null));
				}
			}
		}

		public override Type GetValueType()
		{
			return typeof(T);
		}

		public override object FromStream_Obj(IStreamObject Source)
		{
			return FromStream(Source);
		}

		public override void ToStream_Obj(IStreamObject Target, object Obj)
		{
			ToStream(Target, ((T)Obj));
		}

		protected virtual DatabaseValueTypeManager Manager { get; set; }

		public virtual void SetOwner(DatabaseValueTypeManager manager)
		{
			Manager = manager;
		}
	}
}
