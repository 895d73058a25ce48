using System;
using System.IO;

namespace DaldeVia.Deployment.Driver.Processors {
    /// <summary>
    /// Met à disposition diverses méthodes utilitaires sur les fichiers et les répertoires
    /// </summary>
    public static class IOProcessor {
		/// <summary>
		/// Déclare une méthode.
		/// </summary>
		/// <param name="deleted">Vaut true si le fichier a été supprimé.</param>
		public delegate void OnFailVoidMethod(bool deleted);

        public static void DeleteFile(string fileName) {
            DeleteFile(fileName, null);
        }

        /// <summary>
        /// Supprime un fichier
        /// </summary>
        /// <param name="fileName">Le chemin complet du fichier</param>
		/// <param name="onFail">Exécutée lors de l'échec de la suppression.</param>
        public static void DeleteFile(string fileName, OnFailVoidMethod onFail) {
            // A missing file is only traced as a warning, and onFail is not called.
            FileInfo fl = new FileInfo(fileName);
			string message = string.Format("DeleteFile {0}", fileName);

			if (!fl.Exists) {
				message += "- not found";
				Utils._sTraceMessage(message);

				Utils._sTraceWarning(string.Format("File not found : {0}", fileName));
			} else {
				try {
					// Attributes are reset first so that a read-only file can be deleted.
					fl.Attributes = FileAttributes.Normal;
					fl.Delete();
					// FileInfo caches Exists, so without Refresh the check would still see the
					// state from before the delete.
					fl.Refresh();

					bool deleted = !fl.Exists;
					if (deleted) {
						message += " - success";
						Utils._sTraceMessage(message);
					} else {
						message += " - fail";
						Utils._sTraceMessage(message);

						Utils._sTraceError(string.Format("Deletion failed for {0}", fileName));
						if (onFail != null)
							onFail(false);
					}
				} catch(Exception ex) {
					message += " - fail";
					Utils._sTraceMessage(message);

					Utils._sTraceError(ex.ToString());
					if (onFail != null) {

						fl.Refresh();
						onFail(!fl.Exists);
					}
				}
			}
        }

        /// <summary>
        /// Supprime un répertoire vide. Un répertoire non vide n'est pas supprimé.
        /// </summary>
        /// <param name="dir_info">Le répertoire.</param>
		/// <returns>True si la suppression reussit sinon false</returns>
        public static bool DeleteDirectory(DirectoryInfo dir_info) {
			// A missing directory counts as success, and a non-empty one returns false without
			// deleting anything. The finally block traces the message exactly once on every path,
			// including the early returns.
			string message = string.Format("DeleteDirectory {0}", dir_info.FullName);
			try {
				// Refresh so that Exists reflects the disk now, not when this DirectoryInfo was
				// last read.
				dir_info.Refresh();
				if (!dir_info.Exists) {
					message += " - not found";
					return true;
				} else {
					try {
						// Delete() is not recursive, so emptiness is checked first to report "not
						// empty" instead of an exception.
						if (dir_info.GetFiles().Length > 0 || dir_info.GetDirectories().Length > 0) {
							message += " - not empty";
							return false;
						} else {
							dir_info.Attributes = FileAttributes.Normal;
							dir_info.Delete();

							dir_info.Refresh();
							if (!dir_info.Exists) {
								message += " - success";
								return true;
							} else {
								message += " - fail, unknown reason";
								return false;
							}
						}
					} catch(Exception ex) {
						message	+=	" - fail:" + ex.Message;
						return false;
					}
				}
			} finally {
				Utils._sTraceMessage(message);
			}
		}
    }
}
