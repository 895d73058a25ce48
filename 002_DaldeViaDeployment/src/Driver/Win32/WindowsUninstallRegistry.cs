/*
 * Writes, reads and removes a per-product entry under the machine-wide Uninstall registry key,
 * named from a product Guid. RegisterApplicationUninstall copies each field of an
 * UninstallInformations into that subkey. IsRegisteredApplicationUninstall opens the same subkey
 * read-only and rebuilds an UninstallInformations from it. UnRegisterApplicationUninstall first
 * checks registration, then deletes the subkey. All three reach the entry through GetKeyPath or
 * GetKeyPathNoRoot, so the entry name is defined in one place.
 */
using System;
using System.Text;
using Microsoft.Win32;

namespace DaldeVia.Deployment.Driver.Win32
{
	/// <summary>
	/// Permet de gérer la base de registre pour le présence de l'application en matière de désinstallation
	/// </summary>
	public static class WindowsUninstallRegistry
	{
		/// <summary>
		/// The trailing backslash lets GetKeyPath append the entry name directly, and the path is
		/// relative to HKEY_LOCAL_MACHINE.
		/// </summary>
		private const string UninstallBaseKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

		#region Public static methodes

		public static void RegisterApplicationUninstall(Guid ProductGuid, UninstallInformations Infos)
		{
			ArgumentsHelper.CheckNullArg(Infos, "Infos");
			// An empty Guid is refused here, which matches IsRegisteredApplicationUninstall
			// reporting false for it.
			if (ProductGuid == Guid.Empty)
				throw new ArgumentNullException("ProductGuid");

			// CreateSubKey also opens an existing key, so registering the same Guid again
			// overwrites the values in place.
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(GetKeyPath(ProductGuid)))
			{
				key.SetValue("Comments", Infos.Comments);
				key.SetValue("Contact", Infos.Contact);
				key.SetValue("DisplayName", Infos.DisplayName);
				key.SetValue("DisplayVersion", Infos.DisplayVersion);
				// Stored as QWord so that the read side can cast the value straight back to long.
				key.SetValue("EstimatedSize", Infos.EstimatedSize, RegistryValueKind.QWord);
				key.SetValue("InstallDate", Infos.InstallDate);
				key.SetValue("InstallLocation", Infos.InstallLocation);
				key.SetValue("InstallSource", Infos.InstallSource);
				key.SetValue("Publisher", Infos.Publisher);
				key.SetValue("URLInfoAbout", Infos.URLInfoAbout);
				key.SetValue("URLUpdateInfo", Infos.URLUpdateInfo);
				byte[] ba = BitConverter.GetBytes(Infos.Version);
				key.SetValue("Version", ba, RegistryValueKind.Binary);
				key.SetValue("UninstallString", Infos.UninstallString);
				// ModifyPath gets the same command as UninstallString and is never read back.
				key.SetValue("ModifyPath", Infos.UninstallString);

				// Marker value 1 stored as a DWord; nothing in this class reads it.
				key.SetValue("DaldeVia", 1, RegistryValueKind.DWord);
			}
		}

		public static void UnRegisterApplicationUninstall(Guid ProductGuid)
		{
			UninstallInformations infos;
			// The read is only used as an existence test, so deleting an entry that is not
			// registered does nothing.
			if (IsRegisteredApplicationUninstall(ProductGuid, out infos))
			{
				// The parent is opened writable because DeleteSubKey needs write access on it, and
				// DeleteSubKey throws if the entry has subkeys of its own.
				RegistryKey baseKey = Registry.LocalMachine.OpenSubKey(UninstallBaseKey, true);
				baseKey.DeleteSubKey(GetKeyPathNoRoot(ProductGuid));
			}
		}

		public static bool IsRegisteredApplicationUninstall(Guid ProductGuid, out UninstallInformations Infos)
		{
			Infos = null;
			if (ProductGuid == Guid.Empty)
				return false;
			// A null key means the entry does not exist, and Infos then stays null.
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(GetKeyPath(ProductGuid), false))
			{
				if (key == null)
					return false;
				Infos = new UninstallInformations();
				// Each value is read in its own try, so a missing or wrongly typed value keeps
				// that property's default without stopping the other reads.
				try
				{
					Infos.Comments = (string)key.GetValue("Comments", string.Empty);
				}
				catch
				{
				}
				try
				{
					Infos.Contact = (string)key.GetValue("Contact", string.Empty);
				}
				catch
				{
				}
				try
				{
					Infos.DisplayName = (string)key.GetValue("DisplayName", string.Empty);
				}
				catch
				{
				}
				try
				{
					Infos.DisplayVersion = (string)key.GetValue("DisplayVersion", string.Empty);
				}
				catch
				{
				}
				try
				{
					Infos.EstimatedSize = (long)key.GetValue("EstimatedSize", (long)0);
				}
				catch
				{
				}
				try
				{
					Infos.InstallDate = (string)key.GetValue("InstallDate", string.Empty);
				}
				catch
				{
				}
				try
				{
					Infos.InstallLocation = (string)key.GetValue("InstallLocation", string.Empty);
				}
				catch
				{
				}
				try
				{
					Infos.InstallSource = (string)key.GetValue("InstallSource", string.Empty);
				}
				catch
				{
				}
				try
				{
					Infos.Publisher = (string)key.GetValue("Publisher", string.Empty);
				}
				catch
				{
				}
				try
				{
					Infos.URLInfoAbout = (string)key.GetValue("URLInfoAbout", string.Empty);
				}
				catch
				{
				}
				try
				{
					Infos.URLUpdateInfo = (string)key.GetValue("URLUpdateInfo", string.Empty);
				}
				catch
				{
				}
				try
				{
					// When Version is absent, the default is a boxed int 0, so the byte[] cast
					// throws and Version keeps its default of 0.
					byte[] ba = (byte[])key.GetValue("Version", 0);
					Infos.Version = BitConverter.ToDouble(ba, 0);
				}
				catch
				{
				}
				try
				{
					Infos.UninstallString = (string)key.GetValue("UninstallString", string.Empty);
				}
				catch
				{
				}
				// Returns true as soon as the key opened, even if some values could not be read.
				return true;
			}
		}

		#endregion

		#region Private static methodes

		private static string GetKeyPath(Guid ProductGuid)
		{
			return UninstallBaseKey + GetKeyPathNoRoot(ProductGuid);
		}

		private static string GetKeyPathNoRoot(Guid ProductGuid)
		{
			// The entry name is "DaldeVia_" plus the Guid in its default hyphenated form.
			return "DaldeVia_" + ProductGuid.ToString();
		}

		#endregion

		#region Classes

		/// <summary>
		/// Data carried between registering and reading back; the fields start with defaults such
		/// as DisplayVersion "0" and InstallDate "00000000", and InstallDateFmt gives the pattern
		/// for InstallDate, although nothing here applies it.
		/// </summary>
		public class UninstallInformations
		{
			private string comments = "";
			public string Comments
			{
				get { return comments; }
				set { comments = value; }
			}
			private string contact = "";
			public string Contact
			{
				get { return contact; }
				set { contact = value; }
			}
			private string displayName = "";
			public string DisplayName
			{
				get { return displayName; }
				set { displayName = value; }
			}
			private string displayVersion = "0";
			public string DisplayVersion
			{
				get { return displayVersion; }
				set { displayVersion = value; }
			}
			private long estimatedSize = 0;
			public long EstimatedSize
			{
				get { return estimatedSize; }
				set { estimatedSize = value; }
			}
			/// <summary>
			/// Constant qui renvoi la chaine de formatage pour la date d'installation
			/// </summary>
			public const string InstallDateFmt = "yyyyMMdd";
			private string installDate = "00000000";
			public string InstallDate
			{
				get { return installDate; }
				set { installDate = value; }
			}
			private string installLocation = "";
			public string InstallLocation
			{
				get { return installLocation; }
				set { installLocation = value; }
			}
			private string installSource = "";
			public string InstallSource
			{
				get { return installSource; }
				set { installSource = value; }
			}
			private string publisher = "";
			public string Publisher
			{
				get { return publisher; }
				set { publisher = value; }
			}
			private string uRLInfoAbout = "";
			public string URLInfoAbout
			{
				get { return uRLInfoAbout; }
				set { uRLInfoAbout = value; }
			}
			private string uRLUpdateInfo = "";
			public string URLUpdateInfo
			{
				get { return uRLUpdateInfo; }
				set { uRLUpdateInfo = value; }
			}
			private double version = 0;
			public double Version
			{
				get { return version; }
				set { version = value; }
			}
			private string uninstallString = "";
			public string UninstallString
			{
				get { return uninstallString; }
				set { uninstallString = value; }
			}
		}

		#endregion
	}
}
