/*
 * Reads and writes INI-style text as a two-level map, from section name to key to value, where
 * both levels ignore case. The file-name constructor loads at once through Reload, which parses
 * line by line. GetValue, SetValue and the indexer only touch the in-memory map. Save writes the
 * whole map back to FileName. Keys that appear before any header live in the section named "", and
 * Save writes that section first, without a header.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;

namespace Solnedor.Dotnet.Configuration {

    public class IniFile {

        private string m_filename;
        private Dictionary<string, Dictionary<string, string>> m_sections;
        /// <summary>
        /// Matches a bracketed name made only of word characters and whitespace, and ignores
        /// anything after the closing bracket, so a header such as "[a-b]" is not taken as a
        /// section.
        /// </summary>
        private readonly Regex regexSection = new Regex(@"^\s*\[([\w\s]+)\]", RegexOptions.Compiled);
	    /// <summary>
	    /// Not anchored, and the word must sit directly before "=", so "key = value" with a space
	    /// before "=" is skipped, while the value keeps any leading or trailing spaces.
	    /// </summary>
	    private readonly Regex regexKeyValuePair = new Regex(@"\s*(\w+)=(.*)", RegexOptions.Compiled);

        /// <summary>
        /// Leaves FileName null, so Reload and Save throw until a name is assigned.
        /// </summary>
        public IniFile() {
	        Sections = new Dictionary<string, Dictionary<string, string>>(System.StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Loads at once, so a missing or unreadable file makes the constructor throw.
        /// </summary>
        public IniFile(string fileName) {
	        FileName = fileName;
	        Reload();
        }

        public string FileName {
	        get { return m_filename; }
	        set { m_filename = value; }
        }

        public Dictionary<string, Dictionary<string, string>> Sections {
	        get { return m_sections; }
	        private set { m_sections = value; }
        }

        /// <summary>
        /// Reading a missing section or key returns null, and setting creates the section if
        /// needed.
        /// </summary>
        public string this[string section, string key] {
	        get { return GetValue(section, key); }
	        set { SetValue(section, key, value); }
        }

        /// <summary>
        /// Builds a fresh map on each call, so unsaved changes made through SetValue are lost.
        /// </summary>
        public void Reload() {
	        if (FileName == null) throw new System.InvalidOperationException("The file name is not defined");
	        Sections = new Dictionary<string, Dictionary<string, string>>(System.StringComparer.OrdinalIgnoreCase);
	        using (StreamReader sr = new StreamReader(FileName)) {
		        // Entries before the first header go into the "" section.
		        string sectionname = "";
		        string line;
		        while ((line = sr.ReadLine()) != null) {
			        if (line.Trim().StartsWith(";")) continue;
			        System.Text.RegularExpressions.Match m;
			        if ((m = regexSection.Match(line)).Success) {
				        sectionname = m.Groups[1].Value;
			        } else if ((m = regexKeyValuePair.Match(line)).Success) {
				        string key = m.Groups[1].Value;
				        string value = m.Groups[2].Value;
				        Dictionary<string, string> dictionary = null;
				        // A section is created only when its first key is read, so a header with
				        // no key lines is absent after loading, and a repeated header reuses the
				        // existing dictionary.
				        if (!Sections.TryGetValue(sectionname, out dictionary)) dictionary = AddSection(sectionname);
				        // Add throws on a repeated key within one section, even one differing only
				        // in case, such as "Name=a" then "name=b".
				        dictionary.Add(key, value);
			        }
		        }
	        }
        }
        
        /// <summary>
        /// Throws if a section with that name already exists.
        /// </summary>
        public Dictionary<string, string> AddSection(string name) {
	        Dictionary<string, string> dictionary = new Dictionary<string,string>(System.StringComparer.OrdinalIgnoreCase);
	        Sections.Add(name, dictionary);
	        return dictionary;
        }
        
        /// <summary>
        /// A null section means the "" section, and either a missing section or a missing key
        /// yields defaultValue.
        /// </summary>
        public string GetValue(string section, string key, string defaultValue) {
	        if (section == null) section = "";
	        Dictionary<string, string> dictionary = null;
	        if (Sections.TryGetValue(section, out dictionary)) {
		        string value = null;
		        if (dictionary.TryGetValue(key, out value)) {
			        return value;
		        } else {
			        return defaultValue;
		        }
	        } else {
		        return defaultValue;
	        }
        }
        
        public string GetValue(string section, string key) {
	        return GetValue(section, key, null);
        }

        /// <summary>
        /// Creates the section if it is absent and overwrites any existing value for the key.
        /// </summary>
        public void SetValue(string section, string key, string value) {
	        if (section == null) section = "";
	        Dictionary<string, string> dictionary = null;
	        if (!Sections.TryGetValue(section, out dictionary)) dictionary = AddSection(section);
	        dictionary[key] = value;
        }

        /// <summary>
        /// Overwrites the file completely; sections and keys are written in the dictionary's
        /// enumeration order.
        /// </summary>
        public void Save() {
	        if (FileName == null) throw new System.InvalidOperationException("The file name is not defined");
            
            using (StreamWriter sw = new StreamWriter(FileName)) {
		        Dictionary<string, string> dictionary = null;
		        string key;
		        if (Sections.TryGetValue("", out dictionary)) {
			        foreach (string k in dictionary.Keys) {
				        key = k;
				        sw.WriteLine("{0}={1}", key, Sections[""][key]);
			        }
			        sw.WriteLine();
		        }
		        foreach (string sectionname in Sections.Keys) {
			        // The "" section was already written above without a header.
			        if (sectionname.Length == 0) continue;
			        sw.WriteLine("[{0}]", sectionname);
			        foreach (string k in Sections[sectionname].Keys) {
				        key = k;
				        sw.WriteLine("{0}={1}", key, Sections[sectionname][key]);
			        }
			        sw.WriteLine();
		        }
	        }
        }

    }

}
