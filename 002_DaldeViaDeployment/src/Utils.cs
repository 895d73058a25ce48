using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace DaldeVia.Deployment
{
    /// <summary>
    /// Traces de l'installeur (vers System.Diagnostics.Trace, que LogsManager envoie au journal
    /// d'installation) et outils de chemins.
    /// </summary>
    public static class Utils
    {
        public static void TraceException(this Exception e)
        {
            TraceException(e, false);
        }

        /// <summary>
        /// Trace une exception ; handled indique qu'elle est traitée par l'appelant (avertissement).
        /// </summary>
        public static void TraceException(this Exception e, bool handled)
        {
            Trace.WriteLine(e != null ? e.ToString() : "null", handled ? "Warning" : "Error");
        }

        public static void _sTraceMessage(string message)
        {
            Trace.WriteLine(message, "Message");
        }

        public static void _sTraceWarning(string message)
        {
            Trace.WriteLine(message, "Warning");
        }

        public static void _sTraceError(string message)
        {
            Trace.WriteLine(message, "Error");
        }

        /// <summary>
        /// Trace le texte d'une boîte de message montrée à l'utilisateur.
        /// </summary>
        public static void TraceMessageBox(string text, MessageBoxIcon icon)
        {
            Trace.WriteLine(text, "MessageBox " + icon);
        }

        /// <summary>
        /// Nom d'un fichier du disque dans une base (VFS), où ':' est refusé : C:\App\a.dll devient C_\App\a.dll.
        /// </summary>
        public static string CorrectFileNameForDB(string fileName)
        {
            return fileName.Replace(':', '_');
        }

        /// <summary>
        /// Remplace la variable %key% (sans distinction de casse) par value dans path.
        /// </summary>
        public static void ReplaceElem(ref string path, string key, string value)
        {
            if (path == null) return;
            string token = "%" + key + "%";
            int i;
            while ((i = path.IndexOf(token, StringComparison.OrdinalIgnoreCase)) > -1)
                path = path.Substring(0, i) + (value ?? "") + path.Substring(i + token.Length);
        }

        /// <summary>
        /// Remplace les dossiers spéciaux (%ProgramFiles%, %ApplicationData%, ... : les noms de
        /// Environment.SpecialFolder) puis les variables d'environnement de path.
        /// </summary>
        public static string ParsePath(string path, object context)
        {
            if (path == null) return null;
            foreach (Environment.SpecialFolder folder in Enum.GetValues(typeof(Environment.SpecialFolder)))
                ReplaceElem(ref path, folder.ToString(), Environment.GetFolderPath(folder));
            return Environment.ExpandEnvironmentVariables(path);
        }

        /// <summary>
        /// Les dossiers de path qui n'existent pas encore, du plus profond au plus haut.
        /// </summary>
        public static List<string> GetNonExistantDirectories(string path)
        {
            List<string> result = new List<string>();
            DirectoryInfo dir = new DirectoryInfo(path);
            while (dir != null && !dir.Exists)
            {
                result.Add(dir.FullName);
                dir = dir.Parent;
            }
            return result;
        }

        /// <summary>
        /// Sépare une ligne de commande : chaque partie entre guillemets est remplacée par {i} dans
        /// result et rendue dans parts. Faux quand il n'y a pas de partie entre guillemets.
        /// Exemple : "\"bin\tool.exe\" -c" donne "\"{0}\" -c" et { "bin\tool.exe" }.
        /// </summary>
        public static bool BuildPathExt(string target, out string result, out string[] parts)
        {
            List<string> found = new List<string>();
            StringBuilder sb = new StringBuilder();
            int start = 0, open;
            while ((open = target.IndexOf('"', start)) > -1)
            {
                int close = target.IndexOf('"', open + 1);
                if (close < 0) break;
                sb.Append(target, start, open + 1 - start).Append("{" + found.Count + "}").Append('"');
                found.Add(target.Substring(open + 1, close - open - 1));
                start = close + 1;
            }
            sb.Append(target.Substring(start));
            result = sb.ToString();
            parts = found.ToArray();
            return parts.Length > 0;
        }
    }
}
