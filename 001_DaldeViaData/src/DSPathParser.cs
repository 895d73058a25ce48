using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DaldeVia.Data
{
    /// <summary>
    /// Parses paths inside a database. "/" (or "\") separates entries and ":" introduces a
    /// property, so "a/b:p" is the property p of the entry b under a. A hard link target may
    /// also be an external link "?LINK?:|guid|path" or an assembly link
    /// "?ASSEMBLY?:|type|method|param"; '?' is not allowed in names, so neither can be a path.
    /// </summary>
    public static class DSPathParser
    {
        /// <summary>
        /// One step of a parsed path: an entry name, or a property name when IsProperty is true.
        /// </summary>
        public struct DSPathItem
        {
            public DSPathItem(string name, bool isProperty)
            {
                Name = name;
                IsProperty = isProperty;
            }

            public string Name { get; }
            public bool IsProperty { get; }
        }

        /// <summary>
        /// Separator written between entries, as in FullName.
        /// </summary>
        public const string DatabaseDefaultPathSeparator = "/";

        /// <summary>
        /// Every entry separator accepted when a path is read.
        /// </summary>
        public static readonly char[] DatabasePathSeparator = new char[] { '/', '\\' };

        /// <summary>
        /// Separator written before a property name.
        /// </summary>
        public const string DatabasePropertyNameSeparator = ":";

        /// <summary>
        /// Characters that an entry, property or attribute name cannot contain.
        /// </summary>
        public static readonly char[] DatabaseNameInvalidCharChar = new char[] { '/', '\\', ':', '?', '*' };

        /// <summary>
        /// DatabaseNameInvalidCharChar as shown in error messages.
        /// </summary>
        public const string InvalidPathCharsString = "/ \\ : ? *";

        /// <summary>
        /// Splits a path into its entries and properties. Empty parts from leading, trailing or
        /// doubled separators are dropped, so "" and "/" give an empty array. Names are not
        /// checked, so ChildExists on a link target such as "?LINK?:|..." (as DeleteHardLink
        /// does) returns false rather than throwing.
        /// </summary>
        public static DSPathItem[] ParsePath(string path)
        {
            if (path == null) throw new ArgumentNullException("path");
            List<DSPathItem> items = new List<DSPathItem>();
            foreach (string part in path.Split(DatabasePathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                // The first name of a part is an entry, each name after a ':' a property of the
                // previous one.
                string[] names = part.Split(new string[] { DatabasePropertyNameSeparator }, StringSplitOptions.None);
                for (int i = 0; i < names.Length; i++)
                {
                    if (names[i] == "") continue;
                    items.Add(new DSPathItem(names[i], i > 0));
                }
            }
            return items.ToArray();
        }

        /// <summary>
        /// True when the path holds a separator and so must be parsed rather than used as a
        /// plain name.
        /// </summary>
        public static bool IsMultipartPath(string path)
        {
            if (path == null) return false;
            return path.IndexOfAny(DatabasePathSeparator) > -1 || path.IndexOf(DatabasePropertyNameSeparator, StringComparison.Ordinal) > -1;
        }

        /// <summary>
        /// Checks a single name (no path).
        /// </summary>
        /// <exception cref="ArgumentNullException">The name is null or empty.</exception>
        /// <exception cref="InvalidPathSyntaxException">The name contains one of DatabaseNameInvalidCharChar.</exception>
        public static void CheckNamePath(string name)
        {
            if (name == null || name == "") throw new ArgumentNullException("name");
            if (name.IndexOfAny(DatabaseNameInvalidCharChar) > -1)
                throw new InvalidPathSyntaxException(string.Format("Le nom '{0}' ne peut pas contenir les caractères suivants : {1}", name, InvalidPathCharsString));
        }

        /// <summary>
        /// Returns the normalized path of the parent of the last item, "" when the item is at the
        /// top, and gives that item in name. A property keeps its ':' in name ("a/b:p" gives "a/b"
        /// and ":p"), so parent path plus name still resolves it.
        /// </summary>
        /// <param name="allowProperties">When false, a path holding a property throws InvalidPathSyntaxException.</param>
        public static string GetParentPath(string path, bool allowProperties, out string name)
        {
            string normalized = NormalizePath(path);
            if (!allowProperties && normalized.IndexOf(DatabasePropertyNameSeparator, StringComparison.Ordinal) > -1)
                throw new InvalidPathSyntaxException(string.Format("Les propriétés ne sont pas permises ici : {0}", path));
            int index = normalized.LastIndexOfAny(new char[] { DatabaseDefaultPathSeparator[0], DatabasePropertyNameSeparator[0] });
            if (index < 0)
            {
                name = normalized;
                return "";
            }
            name = normalized[index] == DatabasePropertyNameSeparator[0] ? normalized.Substring(index) : normalized.Substring(index + 1);
            return normalized.Substring(0, index);
        }

        /// <summary>
        /// Rewrites a database path in the FullName form: "/" between entries, ":" before
        /// properties, no leading, trailing or doubled separators. "/a//b\c:p/" gives "a/b/c:p".
        /// </summary>
        public static string NormalizePath(string path)
        {
            return NormalizePath(path, false);
        }

        /// <summary>
        /// With fileSystemPath false, same as NormalizePath(path). With true, path is a disk path:
        /// %VARIABLES% are expanded, the path is made full (Path.GetFullPath, which may throw) and
        /// a trailing separator is removed unless the path is a root.
        /// </summary>
        public static string NormalizePath(string path, bool fileSystemPath)
        {
            if (fileSystemPath)
            {
                string full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path));
                if (full.Length > Path.GetPathRoot(full).Length)
                    full = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return full;
            }
            StringBuilder result = new StringBuilder();
            foreach (DSPathItem item in ParsePath(path))
            {
                if (item.IsProperty) result.Append(DatabasePropertyNameSeparator);
                else if (result.Length > 0) result.Append(DatabaseDefaultPathSeparator);
                result.Append(item.Name);
            }
            return result.ToString();
        }

        /// <summary>
        /// Returns path relative to basePath, so that combining basePath (or its parent with
        /// includeBaseName) and the result gives path back: ("/x/y", "/x/y/z/f.db") gives "z/f.db",
        /// ("/x/y", "/x/w") gives "../w" and the same path gives "". Both are made full with
        /// Path.GetFullPath and the result uses Path.DirectorySeparatorChar. A path on another
        /// root (drive) is returned full.
        /// </summary>
        /// <param name="includeBaseName">Start the result with the last name of basePath ("y/z/f.db").</param>
        /// <param name="ignoreCase">Compare names without regard to case.</param>
        public static string BuildRelativePath(string basePath, string path, bool includeBaseName, bool ignoreCase)
        {
            if (basePath == null) throw new ArgumentNullException("basePath");
            if (path == null) throw new ArgumentNullException("path");
            StringComparison comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            string fullBase = Path.GetFullPath(basePath);
            string fullPath = Path.GetFullPath(path);
            if (includeBaseName)
                fullBase = Path.GetDirectoryName(fullBase) ?? fullBase;

            string root = Path.GetPathRoot(fullPath);
            if (!string.Equals(Path.GetPathRoot(fullBase), root, comparison)) return fullPath;
            char[] separators = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string[] baseParts = fullBase.Substring(root.Length).Split(separators, StringSplitOptions.RemoveEmptyEntries);
            string[] pathParts = fullPath.Substring(root.Length).Split(separators, StringSplitOptions.RemoveEmptyEntries);

            int common = 0;
            while (common < baseParts.Length && common < pathParts.Length && string.Equals(baseParts[common], pathParts[common], comparison))
                common++;

            List<string> result = new List<string>();
            for (int i = common; i < baseParts.Length; i++)
                result.Add("..");
            for (int i = common; i < pathParts.Length; i++)
                result.Add(pathParts[i]);
            return string.Join(Path.DirectorySeparatorChar.ToString(), result.ToArray());
        }

        /// <summary>
        /// True for a link into another segment: "?LINK?:|guid|path".
        /// </summary>
        public static bool IsExternalLink(string path)
        {
            return path != null && path.StartsWith("?LINK?:|", StringComparison.Ordinal);
        }

        /// <summary>
        /// True for a link resolved by a static method: "?ASSEMBLY?:|type|method|param", where
        /// method takes (IDataEntry, IDatabase, string) and returns the target IDataEntry.
        /// </summary>
        public static bool IsAssemblyLink(string path)
        {
            return path != null && path.StartsWith("?ASSEMBLY?:|", StringComparison.Ordinal);
        }
    }
}
