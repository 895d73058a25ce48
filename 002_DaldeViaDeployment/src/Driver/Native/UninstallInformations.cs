using System;

namespace DaldeVia.Deployment.Driver.Native {
    /// <summary>
    /// Décrit les informations d'un Add/Remove Program d'un produit
    /// </summary>
    public class UninstallInformations : MarshalByRefObject {
        #region Fields

		/// <summary>
		/// Le format de date du champ InstallDate.
		/// </summary>
		public const string InstallDateFmt = "yyyyMMdd";

		/// <summary>
		/// Every string field starts non-null, so reading a property needs no null check until a
		/// setter stores null. The setters store values as given, without validation.
		/// </summary>
		private string comments = "";
		private string contact = "";
		private string displayName = "";
		/// <summary>
		/// DisplayVersion is free text kept apart from Version. Setting one never updates the
		/// other.
		/// </summary>
		private string displayVersion = "0";
		private long estimatedSize = 0;
		/// <summary>
		/// Has the same eight-digit width as InstallDateFmt, but month and day 00 make it fail an
		/// exact parse with that format.
		/// </summary>
		private string installDate = "00000000";
		private string installLocation = "";
		private string installSource = "";
		private string publisher = "";
		private string uRLInfoAbout = "";
		private string uRLUpdateInfo = "";
		/// <summary>
		/// All four parts are given, so Build and Revision read 0. With new Version(0, 0) they
		/// would read -1.
		/// </summary>
		private Version version = new Version(0, 0, 0, 0);
	    private string	uninstallString = "";
	    private string	displayIcon		= "";
        #endregion

        #region Propriétaires

        /// <summary>
        /// Commentaires.
        /// </summary>
        public string Comments { get { return comments; } set { comments = value; } }

        /// <summary>
        /// Contact.
        /// </summary>
        public string Contact { get { return contact; } set { contact = value; } }

        /// <summary>
        /// Valeur afficher.
        /// </summary>
        public string DisplayName { get { return displayName; } set { displayName = value; } }

        /// <summary>
        /// Version afficher.
        /// </summary>
        public string DisplayVersion { get { return displayVersion; } set { displayVersion = value; } }

        /// <summary>
        /// Taille
        /// </summary>
        public long EstimatedSize { get { return estimatedSize; } set { estimatedSize = value; } }

        /// <summary>
        /// Date d'installation
        /// </summary>
        public string InstallDate { get { return installDate; } set { installDate = value; } }

        /// <summary>
        /// Lieu d'installation
        /// </summary>
        public string InstallLocation { get { return installLocation; } set { installLocation = value; } }

        /// <summary>
        /// Source d'installation.
        /// </summary>
        public string InstallSource { get { return installSource; } set { installSource = value; } }

        /// <summary>
        /// Publisher
        /// </summary>
        public string Publisher { get { return publisher; } set { publisher = value; } }

        /// <summary>
        /// Lien vers à propos.
        /// </summary>
        public string URLInfoAbout { get { return uRLInfoAbout; } set { uRLInfoAbout = value; } }

        /// <summary>
        /// URL de mise à jour.
        /// </summary>
        public string URLUpdateInfo { get { return uRLUpdateInfo; } set { uRLUpdateInfo = value; } }

        /// <summary>
        /// Version du produit.
        /// </summary>
        public Version Version { get { return version; } set { version = value; } }

		/// <summary>
		/// Obtient ou défini la chaine de desinstallation.
		/// </summary>
		public string	UninstallString	{ get { return this.uninstallString; } set { this.uninstallString = value; } }

		/// <summary>
		/// Obtient ou définit l'icone
		/// </summary>
		public string	DisplayIcon		{ get { return this.displayIcon; } set { this.displayIcon = value; } }
        #endregion
    }
}
