using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.IO;
using System.Windows.Forms;
using DaldeVia.Data.Models;
using System.Diagnostics;

namespace DaldeVia.Deployment
{
	/// <summary>
	/// Utilitaires pour la libaire registre
	/// </summary>
	public static class RegistryUtils
	{
		#region Registry

		/// <summary>
		/// Permet de supprimer la sous-clef si elle ne contient pas de valeurs ou de clefs ou alors si l'indication <paramref name="ignoreValues"/> est a true
		/// </summary>
		/// <param name="RootKey">Clef racine</param>
		/// <param name="KeyName">Sous-clef</param>
		/// <param name="ignoreValues">Permet d'ignorer la présence de valeur dans le registre</param>
		public static void DeleteKeyIfEmpty(RegistryKey RootKey, string KeyName, bool ignoreValues)
		{
			// A null root or an empty name is a silent no-op.
			if (RootKey == null || KeyName == null || KeyName == "") return;
			// Only values are ignored. DeleteSubKey still throws when the key has subkeys, but not
			// when it is missing.
			if (ignoreValues) RootKey.DeleteSubKey(KeyName, false);
			else
			{
				if (RegistryKeyExists(RootKey, KeyName))
				{
					RegistryKey key = RootKey.OpenSubKey(KeyName);
					bool empty = true;
					try
					{
						if (key.GetSubKeyNames().Length > 0)
							empty = false;
						else
						{
							// The unnamed default value does not count, so a key holding only its
							// default value is treated as empty.
							foreach (String s in key.GetValueNames())
							    if (s != "" && s != null) empty = false;
						}
					}
					finally { key.Close(); }
					if (empty)
						RootKey.DeleteSubKey(KeyName, false);
				}
			}
		}

		/// <summary>
		/// Indique si une valeur existe a partir d'un port d'entrée de registre
		/// </summary>
		/// <param name="RootKey">Clef racine</param>
		/// <param name="KeyName">Sous-clef</param>
		/// <param name="ValueName">Nom de la valeur</param>
		/// <returns>vrai s'il existe cette valeur dans le registre</returns>
		public static bool RegistryValueExists(RegistryKey RootKey, string KeyName, string ValueName)
		{
			// False for a null root, an empty name or a missing key.
			bool Result = RegistryKeyExists(RootKey, KeyName);
			if (!Result) return false;
			RegistryKey TKey = RootKey.OpenSubKey(KeyName);
			try
			{
				// Names are compared case-insensitively, as the registry does. A null ValueName
				// never matches.
				foreach (string Name in TKey.GetValueNames())
					if (Name.Equals(ValueName, StringComparison.OrdinalIgnoreCase)) return true;
				return false;
			}
			finally { TKey.Close(); }
		}

		/// <summary>
		/// Indique si la sous clef existe dans le registre
		/// </summary>
		/// <param name="RootKey">Clef racine</param>
		/// <param name="KeyName">Sous-clef</param>
		/// <returns>vrai si la sous-clef existe dans le registre</returns>
		public static bool RegistryKeyExists(RegistryKey RootKey, string KeyName)
		{
			if (RootKey == null || KeyName == null || KeyName == "") return false;
			RegistryKey Result = RootKey.OpenSubKey(KeyName, false);
			try
			{
				return Result != null;
			}
			finally { if (Result != null) Result.Close(); }
		}

		/// <summary>
		/// Permet de convertir le nom d'une racine de registre en une instance de racine
		/// </summary>
		/// <param name="RootName">Nom de la racine</param>
		/// <returns>Racine de registre</returns>
		public static RegistryKey RetrieveRootKey(string RootName)
		{
			if (RootName == "" || RootName == null) return null;
			// Only full hive names are matched, in any case; abbreviations such as HKLM return
			// null.
			switch (RootName.ToUpper())
			{
				case "HKEY_CLASSES_ROOT":
					return Registry.ClassesRoot;
				case "HKEY_CURRENT_USER":
					return Registry.CurrentUser;
				case "HKEY_LOCAL_MACHINE":
					return Registry.LocalMachine;
				case "HKEY_USERS":
					return Registry.Users;
				case "HKEY_CURRENT_CONFIG":
					return Registry.CurrentConfig;
			}
			// Only logged through Debug; callers just receive null.
			Debug.WriteLine(string.Format("Racine de registre inconue : {0}", RootName));
			return null;
		}

		/// <summary>
		/// Permet d'assigner une valeur a un endroit du registre
		/// </summary>
		/// <param name="root">Racine du registre</param>
		/// <param name="key_name">Clef du registre</param>
		/// <param name="value_name">Valeur du registre</param>
		/// <param name="obj">Valeur a assigner</param>
		/// <returns>vrai si l'opération a été menée a terme</returns>
		public static bool AssignRegistryValue(RegistryKey root, string key_name, string value_name, DynamicObjectType obj)
		{
			// Returns false only for invalid arguments; an unsupported type throws instead.
			if (root == null || key_name == null || key_name == "" || obj == null) return false;
			// Opened writable and created if missing. The key remains even if SetValue below
			// throws.
			RegistryKey key = root.CreateSubKey(key_name);
			try
			{
				// Exact type match against registryTypes: a derived type gives Unknown.
				RegistryValueKind kind = ParseRegistryValueKind(obj.ValueType);
				if (kind == RegistryValueKind.Unknown)
					throw new NotSupportedException(obj.ValueType.AssemblyQualifiedName);
				// An ExpandString value is written through its wrapped string, not the wrapper.
				if (kind == RegistryValueKind.ExpandString)
					key.SetValue(value_name, obj.Value != null ? ((RegistryExpandString)obj.Value).Value : "", kind);
				else
					key.SetValue(value_name, obj.Value, kind);
			}
			finally { key.Close(); }
			return true;
		}

		/// <summary>
		/// Récupère une valeur du registre
		/// </summary>
		/// <param name="root">Racine du registre</param>
		/// <param name="key_name">Clef du registre</param>
		/// <param name="value_name">Valeur du registre</param>
		/// <returns>Valeur récupérée sinon null</returns>
		public static DynamicObjectType ObtainRegistryValue(RegistryKey root, string key_name, string value_name)
		{
			// A missing root, key or value returns null. Any other failure below is rethrown as
			// IOException.
			if (root == null || key_name == null || key_name == "")  return null;
			if (!RegistryKeyExists(root, key_name)) return null;
			if (!RegistryValueExists(root, key_name, value_name)) return null;

			try
			{
				RegistryKey key = root.OpenSubKey(key_name);
				try
				{
					// Kinds absent from registryTypes, such as None, throw here and end up as
					// IOException.
					Type estimedType = ParseRegistryValueType(key.GetValueKind(value_name));
					if (estimedType == null)
						throw new NotSupportedException(key.GetValueKind(value_name).ToString());
					DynamicObjectType converted = new DynamicObjectType(estimedType, key.GetValue(value_name, null, RegistryValueOptions.DoNotExpandEnvironmentNames));
					return converted;
				}
				finally { key.Close(); }
			}
			catch (Exception e)
			{
				e.TraceException(true);
				// The original exception appears only as text in the message, not as
				// InnerException.
				throw new IOException(string.Format("Registry error for value {0}, key {1}, root {2}\n{3}", value_name, key_name, root.Name, e));
			}
		}

		/// <summary>
		/// Permet d'estimer le type de registre
		/// </summary>
		/// <param name="registryValueKind">valeur de type registre</param>
		/// <returns>type CLR adéquat</returns>
		public static Type ParseRegistryValueType(RegistryValueKind registryValueKind)
		{
			// The same table drives both directions, so a pair added there changes reads and
			// writes alike.
			foreach (KeyValuePair<RegistryValueKind, Type> pair in registryTypes)
			{
				if (registryValueKind == pair.Key)
				{
					return pair.Value;
				}
			}
			return null;
		}

		/// <summary>
		/// Permet d'estimer la table de correspondance de type
		/// </summary>
		private static KeyValuePair<RegistryValueKind, Type>[] registryTypes = new KeyValuePair<RegistryValueKind, Type>[]
		{
			new KeyValuePair<RegistryValueKind, Type>(RegistryValueKind.Binary, typeof(byte[])),
			new KeyValuePair<RegistryValueKind, Type>(RegistryValueKind.DWord, typeof(Int32)),
			new KeyValuePair<RegistryValueKind, Type>(RegistryValueKind.ExpandString, typeof(RegistryExpandString)),
			new KeyValuePair<RegistryValueKind, Type>(RegistryValueKind.MultiString, typeof(String[])),
			new KeyValuePair<RegistryValueKind, Type>(RegistryValueKind.QWord, typeof(Int64)),
			new KeyValuePair<RegistryValueKind, Type>(RegistryValueKind.String, typeof(String)),
		};

		/// <summary>
		/// Permet de parser un type CLR en type de registre
		/// </summary>
		/// <param name="type">type CLR</param>
		/// <returns>type de registre</returns>
		public static RegistryValueKind ParseRegistryValueKind(Type type)
		{
			// A null type gives Unknown, which AssignRegistryValue turns into
			// NotSupportedException.
			if (type == null) return RegistryValueKind.Unknown;
			foreach (KeyValuePair<RegistryValueKind, Type> pair in registryTypes)
			{
				if (type == pair.Value)
				{
					return pair.Key;
				}
			}
			return RegistryValueKind.Unknown;
		}

		#endregion
	}
}
