using System;

namespace DaldeVia.Deployment.Driver.Native {
    /// <summary>
    /// Décrit des informations utiles à la création ou à la modification d'un raccourci
    /// </summary>
    public class ShortcutInfo : MarshalByRefObject {
        #region Propriétaires

        /// <summary>
        /// All texts and paths start empty rather than null. Values are stored as given, with no
        /// path checks.
        /// </summary>
        private string arguments = "";
        private string description = "";
        private string workingDirectory = "";
        private string path = "";
        private string iconPath = "";
        /// <summary>
        /// IconIndex defaults to 0, and any int is accepted without range checks, including
        /// negatives.
        /// </summary>
        private int iconIndex = 0;

        /// <summary>
        /// Arguments.
        /// </summary>
        public string Arguments { get { return arguments; } set { arguments = value; } }

        /// <summary>
        /// Description du raccourci
        /// </summary>
        public string Description { get { return description; } set { description = value; } }

        /// <summary>
        /// Répertoir de travail
        /// </summary>
        public string WorkingDirectory { get { return workingDirectory; } set { workingDirectory = value; } }

        /// <summary>
        /// Chemin de la cible.
        /// </summary>
        public string Path { get { return path; } set { path = value; } }

        /// <summary>
        /// Chemin de l'icone.
        /// </summary>
        public string IconPath { get { return iconPath; } set { iconPath = value; } }

        /// <summary>
        /// Index ed l'icone
        /// </summary>
        public int IconIndex { get { return iconIndex; } set { iconIndex = value; } }
        #endregion
    }
}
