using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using DaldeVia.Data.Models;

namespace DaldeVia.Deployment.RegistryApis {
	/// <summary>
	/// Utilitaires liés au registre de Windows.
	/// </summary>
	public static class RegistryUtils {
		/// <summary>
		/// This table maps each kind to one type both ways. Kinds not listed, such as None or
		/// Unknown, give null, and types not listed give Unknown, so the readers and writers reject
		/// them.
		/// </summary>
		private static KeyValuePair<RegistryValueKind, Type>[] registryTypes = new KeyValuePair<RegistryValueKind, Type>[] {
			new KeyValuePair<RegistryValueKind, Type>(RegistryValueKind.Binary, typeof(byte[])),
			new KeyValuePair<RegistryValueKind, Type>(RegistryValueKind.DWord, typeof(int)),
			new KeyValuePair<RegistryValueKind, Type>(RegistryValueKind.ExpandString, typeof(RegistryExpandString)),
			new KeyValuePair<RegistryValueKind, Type>(RegistryValueKind.MultiString, typeof(string[])),
			new KeyValuePair<RegistryValueKind, Type>(RegistryValueKind.QWord, typeof(long)),
			new KeyValuePair<RegistryValueKind, Type>(RegistryValueKind.String, typeof(string)),

		};
		#region Public Methods

		/// <summary>
		/// Supprime la clé de registre si vide ou si ignorValues est vrai.
		/// </summary>
		/// <param name="RootKey">Clé de base "ClassesRoot"</param>
		/// <param name="KeyName">Chemin de la clé à supprimer</param>
		/// <param name="ignoreValues">Si vrai, supprimer la clé même si elle contient des valeurs</param>
		public static void DeleteKeyIfEmpty(RegistryKey RootKey, string KeyName, bool ignoreValues) {
			if(RootKey == null || KeyName == null || KeyName == "")
				return;
			if(ignoreValues) {
				// The key is removed even when it holds values, but DeleteSubKey still throws if
				// the key has subkeys. The false argument means a missing key raises no error.
				RootKey.DeleteSubKey(KeyName, false);
			} else {
				if(RegistryKeyExists(RootKey, KeyName)) {
					RegistryKey key = RootKey.OpenSubKey(KeyName);
					bool canDelete = true;
					try {
						// La clé a des sous clés? Alors on ne la supprime pas
						if(key.GetSubKeyNames().Length > 0) {
							canDelete = false;
						} else {
							// La clé a des valeurs non-nulles? Alors on ne la supprime pas
							string[] valuesNames = key.GetValueNames();
							// Values with a non-empty name block the deletion, but the unnamed
							// default value is skipped, so a key holding only a default value is
							// still deleted.
							foreach(string valueName in valuesNames)
								if(valueName != "" && valueName != null) {
									canDelete = false;
									break;
								}
						}
					} finally {
						// The handle is closed before DeleteSubKey, because deleting a key while a
						// handle on it is still open here would leave it marked for deletion only.
						key.Close();
					}

					if(canDelete)
						RootKey.DeleteSubKey(KeyName, false);
				}
			}
		}

		/// <summary>
		/// Vérifie qu'une valeur donnée existe dans la clé du registre sous la racine fournie.
		/// </summary>
		/// <returns>vrai si la clé et la valeur existent</returns>
		public static bool RegistryValueExists(RegistryKey RootKey, string KeyName, string ValueName) {
			bool keyExists = RegistryKeyExists(RootKey, KeyName);
			if(!keyExists)
				return false;
			RegistryKey key = RootKey.OpenSubKey(KeyName, false);
			try {
				string[] valueNames = key.GetValueNames();
				for(int i = 0; i < valueNames.Length; i++) {
					// Windows value names are case-insensitive, so the comparison must be too. A
					// null ValueName never matches, and the unnamed default value is reported only
					// when an empty name is asked for.
					if(valueNames[i].Equals(ValueName, StringComparison.OrdinalIgnoreCase))
						return true;
				}
				return false;
			} finally {
				key.Close();
			}
		}

		/// <summary>
		/// Vérifie qu'une sous-clé donnée existe dans la clé de registre sous la racine fournie.
		/// </summary>
		/// <returns>vrai si la clé existe, faux sinon</returns>
		public static bool RegistryKeyExists(RegistryKey RootKey, string KeyName) {
			if(RootKey == null || KeyName == null || KeyName == "")
				return false;
			// Opening read-only is enough to test that the key exists. OpenSubKey gives null when
			// the key is missing.
			RegistryKey key = RootKey.OpenSubKey(KeyName, false);
			try {
				return (key != null);
			} finally {
				if(key != null)
					key.Close();
			}
		}

		/// <summary>
		/// Détermine la racine du registre demandée par le nom passé en paramètre (ClassesRoot, CurrentUser, LocalMachine, Users ou CurrentConfig).
		/// </summary>
		/// <returns>La racine de registre recherchée</returns>
		public static RegistryKey RetrieveRootKey(string RootName) {
			if (RootName == "" || RootName == null) {
				return null;
			}

			// The hive name must be given in full, as HKEY_LOCAL_MACHINE. Short forms such as HKLM
			// land on the warning and give null. ToUpper uses the current culture.
			switch (RootName.ToUpper()) {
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
			Utils._sTraceWarning(string.Format("Racine de registre inconue : {0}", RootName));
			return null;
		}

		/// <summary>
		/// Affecte la valeur demandée dans le registre.
		/// </summary>
		/// <param name="root">Racine de registre à utiliser</param>
		/// <param name="key_name">Nom de la clé de registre</param>
		/// <param name="value_name">Nom de la valeur à assigner</param>
		/// <param name="obj">Object servant d'emplacement à la donnée demandée</param>
		public static bool AssignRegistryValue(RegistryKey root, string key_name, string value_name, DynamicObjectType obj) {
			if (root == null || key_name == null || key_name == "") {
				return false;
			}

			// CreateSubKey opens the key or creates it, so the whole path exists even when obj is
			// null and no value gets written.
			RegistryKey key = root.CreateSubKey(key_name);
			try {
				if (obj != null) {
					RegistryValueKind valueType = ParseRegistryValueKind(obj.ValueType);
					// An unsupported value type is refused before anything is written, although
					// the key has already been created by then.
					if (valueType == RegistryValueKind.Unknown)
						throw new NotSupportedException(obj.ValueType.AssemblyQualifiedName);
					if (valueType == RegistryValueKind.ExpandString) {
						// ExpandString values are stored through their wrapped string, so the raw
						// %VAR% text is written with the ExpandString kind and a null value
						// becomes an empty string.
						key.SetValue(value_name, obj.Value != null ? ((RegistryExpandString)obj.Value).Value : "", valueType);
					} else {
						key.SetValue(value_name, obj.Value, valueType);
					}
				}
			} finally {
				key.Close();
			}
			return true;
		}

		/// <summary>
		/// Supprime la valeur donnée du registre.
		/// </summary>
		/// <param name="root">Racine de registre à utiliser</param>
		/// <param name="key_name">Nom de la clé dans laquelle doit etre effectuée la recherche</param>
		/// <param name="value_name">Nom de la valeur, sous la clé indiquée, qui doit etre supprimée</param>
		/// <exception cref="System.Security.SecurityException">Privilèges insuffisants</exception>
		/// <exception cref="System.IO.IOException">Erreur d'entrée/sortie</exception>
		public static void DeleteRegistryValue(RegistryKey root, string key_name, string value_name) {
			if (root == null || key_name == null || key_name == "") {
				return;
			}

			// A value that does not exist is treated as already deleted, so DeleteValue is never
			// reached for it and the method has no effect.
			if (!RegistryValueExists(root, key_name, value_name)) {
				return;
			}

			try {
				// The key must be opened writable for DeleteValue to work. Any failure, access
				// denial included, is logged and then raised again as an IOException that keeps
				// the original as its inner exception.
				RegistryKey key = root.OpenSubKey(key_name, true);
				try {
					key.DeleteValue(value_name);
				} finally {
					key.Close();
				}
			} catch (Exception ex) {
				Utils.TraceException(ex, true);
				throw new IOException(string.Format("Registry error for value {0}, key {1}, root {2}\n{3}", value_name, key_name, root.Name, ex), ex);
			}
		}

		/// <summary>
		/// Récupère la valeur demandée dans le registre.
		/// </summary>
		/// <param name="root">Racine de registre à utiliser</param>
		/// <param name="key_name">Nom de la clé de registre</param>
		/// <param name="value_name">Nom de la valeur à obtenir</param>
		public static DynamicObjectType ObtainRegistryValue(RegistryKey root, string key_name, string value_name) {
			if (root == null || key_name == null || key_name == "") {
				return null;
			}
			if (!RegistryKeyExists(root, key_name)) {
				return null;
			}

			if (!RegistryValueExists(root, key_name, value_name)) {
				return null;
			}

			try {
				RegistryKey key = root.OpenSubKey(key_name);
				try {
					Type type = ParseRegistryValueType(key.GetValueKind(value_name));
					if (type == null)
						throw new NotSupportedException(key.GetValueKind(value_name).ToString());

					DynamicObjectType obj = null;
					if (type == typeof(RegistryExpandString)) {
						// ExpandString data is wrapped so the caller keeps the kind and
						// AssignRegistryValue can write it back as ExpandString rather than
						// String.
						obj = new DynamicObjectType(type, new RegistryExpandString((string)key.GetValue(value_name, null, RegistryValueOptions.DoNotExpandEnvironmentNames)));
					} else {
						// Convert.ChangeType works only with IConvertible targets, so for Binary
						// and MultiString it throws unless the stored value already has the target
						// type. Any failure here is logged and raised again as an IOException.
						obj = new DynamicObjectType(type, Convert.ChangeType(key.GetValue(value_name), type));
					}
					return obj;
				} finally {
					key.Close();
				}
			} catch (Exception ex) {
				Utils.TraceException(ex, true);
				throw new IOException(string.Format("Registry error for value {0}, key {1}, root {2}\n{3}", value_name, key_name, root.Name, ex), ex);
			}
		}

		/// <summary>
		/// Converts a RegistryValueKind to a .NET Framework type.
		/// </summary>
		/// <param name="registryValueKind">An instance of RegistryValueKind</param>
		/// <returns>A valid System.Type instance</returns>
		public static Type ParseRegistryValueType(RegistryValueKind registryValueKind) {
			foreach (KeyValuePair<RegistryValueKind, Type> kvp in registryTypes) {
				if (registryValueKind == kvp.Key) {
					return kvp.Value;
				}
			}
			return null;
		}

		/// <summary>
		/// Converts a .NET Framework type to a RegistryValueKind.
		/// </summary>
		/// <param name="type">The type to convert</param>
		/// <returns>The matching RegistryValueKind, or Unknown</returns>
		public static RegistryValueKind ParseRegistryValueKind(Type type) {
			if (type == null) {
				return RegistryValueKind.Unknown;
			}
			foreach (KeyValuePair<RegistryValueKind, Type> kvp in registryTypes) {
				if (type == kvp.Value) {
					return kvp.Key;
				}
			}
			return RegistryValueKind.Unknown;
		}

		#endregion
	}
}
