using System;
using DaldeVia.Data;
using System.IO;

namespace DaldeVia.Deployment
{
	/// <summary>
	/// Provider pour le type RegistryExpandString
	/// </summary>
	public class RegistryExpandStringProvider : DatabaseValueType<RegistryExpandString>
	{
		/// <summary>
		/// Read a DatabaseValueType
		/// </summary>
		/// <param name="Source">Stream</param>
		/// <returns>RegistryExpandString value</returns>
		public override RegistryExpandString FromStream(IStreamObject Source)
		{
			return new RegistryExpandString(Source.DatabaseReadString());
		}

		/// <summary>
		/// Write a DatabaseValueType
		/// </summary>
		/// <param name="Target">stream</param>
		/// <param name="value">RegistryExpandString value</param>
		public override void ToStream(IStreamObject Target, RegistryExpandString value)
		{
			// Must stay the reverse of FromStream, which reads this string back into a new
			// wrapper. A null value throws here.
			Target.DatabaseWriteString(DataStringEncoding.ANSICompatible_Fixed, value.Value);
		}
	}


	/// <summary>
	/// Classe providant un type de donnée registre
	/// </summary>
	[DSAutoDataLayoutType(typeof(RegistryExpandStringProvider))]
	public class RegistryExpandString : MarshalByRefObject
	{
		/// <summary>
		/// Value
		/// </summary>
		public virtual string Value
		{
			get { return value; }
			set { this.value = value; }
		}
		/// <summary>
		/// Kept as a separate type so RegistryUtils maps it to ExpandString, while a plain string
		/// maps to String.
		/// </summary>
		private string value = "";

		/// <summary>
		/// Constructor
		/// </summary>
		public RegistryExpandString()
		{
			
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="value">string as ExpandString</param>
		public RegistryExpandString(string value)
		{
			this.value = value;
		}
	}

}
