using System;
using System.Drawing;
using System.Reflection;

namespace DaldeVia.Extentions {
	/// <summary>
	/// Cet attribut permet de configure les plugins exportés à leurs sèrie
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly|AttributeTargets.Class)]
	public class ExtentionAttribute : Attribute {

		/// <summary>
		/// Both identifiers are set once by the constructors; the unique id is never null or empty
		/// after construction, the type id may be.
		/// </summary>
		protected string _ExtentionUniqueId;
		protected string _ExtentionTypeId;
		
		public string ExtentionUniqueId {
			get {
				return _ExtentionUniqueId;
			}
			set {
				_ExtentionUniqueId = value;
			}
		}
		
		public string ExtentionTypeId {
			get {
				return _ExtentionTypeId;
			}
			set {
				_ExtentionTypeId = value;
			}
		}
		
		public ExtentionAttribute(string extentionTypeId, string extentionUniqueId) {
			// An empty unique id is rejected with the same exception as null.
			if (extentionUniqueId == null || extentionUniqueId=="") {
				throw new ArgumentNullException("extentionUniqueId");
			}
			_ExtentionTypeId = extentionTypeId;
			_ExtentionUniqueId = extentionUniqueId;
			// Version-specific ids are off unless the three-argument constructor turns them on.
			GenerateVersionSpecificId = false;
		}
		
		private bool generateVersionSpecificId;

		public virtual bool GenerateVersionSpecificId {
			get {
				return generateVersionSpecificId;
			}
			set {
				generateVersionSpecificId = value;
			}
		}
		
		public ExtentionAttribute(string extentionTypeId, string extentionUniqueid, bool generateVersionSpecificId)
		: this(extentionTypeId, extentionUniqueid) {
			// Runs after the two-argument constructor, so the unique id check has already passed.
			GenerateVersionSpecificId = generateVersionSpecificId;
		}
	}
	
	/// <summary>
	/// Cette classe permet d'implémenter un Plugin environnemental
	/// </summary>
	public class DefaultExtention : MarshalByRefObject , ExtentionModel {

		/// <summary>
		/// Obtient l'image du Plugin environnmental
		/// </summary>
		public virtual Image PluginImage {
			get {
				return pluginImage;
			}
		}
		
		/// <summary>
		/// Obtient le nom du fournisseur du Plugin environnmental
		/// </summary>
		public virtual string ProviderName {
			get {
				return providerName;
			}
		}
		
		/// <summary>
		/// Obtient le nom du Plugin environnmental
		/// </summary>
		public virtual string ExtentionName {
			get {
				return extentionName;
			}
		}
		
		/// <summary>
		/// Obtient la société du Plugin environnmental
		/// </summary>
		public virtual string ExtentionCompany {
			get {
				return extentionCompany;
			}
		}
		
		/// <summary>
		/// Obtient la version du Plugin environnmental
		/// </summary>
		public virtual double ExtentionVersion {
			get {
				return extentionVersion;
			}
		}
		
		/// <summary>
		/// Returns true by default; derived plugins override this to report whether they loaded.
		/// </summary>
		public virtual bool Load() {
			return true;
		}
		
		/// <summary>
		/// Obtient l'auteur du Plugin environnmental
		/// </summary>
		public virtual string ExtentionAuthor {
			get {
				return extentionAuthor;
			}
		}
		
		/// <summary>
		/// Obtient la description du Plugin environnmental
		/// </summary>
		public virtual string ExtentionDescription {
			get {
				return extentionDescription;
			}
		}
		
		public virtual void AfterLoad(ExtentionsMem context) {
		}

		
		/// <summary>
		/// Text fields start as empty strings rather than null, so readers need no null check; only
		/// the image may be null.
		/// </summary>
		protected Image pluginImage = null;
		protected string providerName = "";
		protected string extentionName = "";
		protected string extentionCompany = "";
		/// <summary>
		/// Zero means no version has been set by the derived plugin.
		/// </summary>
		protected double extentionVersion = 0.0d;
		protected string extentionAuthor = "";
		protected string extentionDescription = "";
	}

}
