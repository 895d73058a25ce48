/*
 * Stores translated UI strings as one LanguageSection of LanguageItem entries per culture and
 * resolves lookups against them. LanguageDataManager keeps these sections under the store's
 * "Language" entry and picks the current section from a culture saved in the store. A lookup tries
 * the current culture's section, then the default culture's, and finally builds a readable
 * fallback text. The manager can also copy Windows Forms control texts into the current section
 * and load them back, using dotted paths built from form and control names.
 */
using System;
using System.Collections.Generic;
using DaldeVia.Data.Collections;
using DaldeVia.Data.IO;
using DaldeVia.Data.Implementations.Luna;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Globalization;
using DaldeVia.Data.Models.Generated;
using System.Reflection;

namespace DaldeVia.Data.Models.Languages
{
    public class LanguageSection : DeletableCustomDbObjectCollection<String, LanguageItem>
    {
        public LanguageSection(IDataEntry entry) : base(entry) { }

        public virtual String CultureName { get { return Key.Name; } }

        /// <summary>
        /// Reset drops any earlier columns and rows first. The table is then rebuilt with string
        /// columns name, value and comment, and gets one row per child in ChildNames order. These
        /// are the same column names MergeDataTable reads, so a generated table can be edited and
        /// merged back.
        /// </summary>
        public virtual void GenerateDataTable(System.Data.DataTable target)
        {
            target.Reset();
            target.Columns.AddRange(new System.Data.DataColumn[]{ new System.Data.DataColumn ("name",typeof(string)) ,
                   new System.Data.DataColumn("value",typeof(string)),new System.Data.DataColumn("comment",typeof(string)) });

            string[] CN = ChildNames; LanguageItem I = null;
            for (int i = 0; i < CN.Length; i++)
            {
                I = this[CN[i]];
                target.Rows.Add(new Object[] { I.Name, I.Value, I.Description });
            }      
        }

        /// <summary>
        /// A appeler la table doit contenir toutes les colonnes des lors:(name,value,comment)
        /// </summary>
        public virtual void MergeDataTable(System.Data.DataTable source)
        {
            LanguageItem I = null;
            System.Data.DataRow R = null;

            // Rows are applied in order, so when two rows share a name the last one wins. Cells
            // are read with "as String", so a DBNull or non-string cell is stored as null.
            for (int i = 0; i < source.Rows.Count; i++)
            {
                R = source.Rows[i];                
                I = this[R["name"] as String];
                I.Value = R["value"] as String;
                I.Description = R["comment"] as String;
            }
        }

        protected override NotCaseSensitiveString KeyToString(string key)
        {
            return key;
        }

        protected override string StringToKey(NotCaseSensitiveString value)
        {
            return (String)value;
        }

        protected override LanguageItem protectedGetChild(IDataEntry child)
        {
            return new LanguageItem(child);
        }
       
        /// <summary>
        /// GetStringArg passes the name itself as the default. If no item has that name, the name
        /// is returned with its placeholders filled, so GetString("Save {0}", 2) returns "Save 2".
        /// </summary>
        public virtual String GetString(String name, params object[] args)
        { return GetStringArg(name,args); }

        public virtual String GetStringArg(string name, object[] args)
        {
            return GetStringParam(name,name,args);
        }
              

        /// <summary>
        /// Returns null only when the item is missing and defaultValue is null, or when the stored
        /// Value is null. An existing item with an empty Value returns "" and never the default.
        /// LanguageDataManager.GetStringArg relies on the null case to detect a miss.
        /// </summary>
        public virtual String GetStringParam(String name, String defaultValue, object[] args)
        {
            LanguageItem I;
            String value = null;
            if (TryGetChild(name, out I)) value = I.Value;
            else value = defaultValue;

            if (value != null)
            {
                value = StringFormatParam(value, args);
            }

            return value;
        }

        public static String StringFormat(String template, params object[] args) { return StringFormatParam(template, args); }
        /// <summary>
        /// Fills placeholders by plain replacement, not String.Format: each "{i}" becomes
        /// args[i].ToString(), and a null argument becomes "". Format specifiers and placeholders
        /// with no matching argument stay in the text. For example, "{0} of {1} ({2})" with args
        /// (3, null) gives "3 of  ({2})".
        /// </summary>
        public static String StringFormatParam(String template, Object[] args)
        {
            if (template == null || template == "" || args == null || args.Length == 0) return template;
            else
            {
                for (int i = 0; i < args.Length; i++)
                {
                    template = template.Replace("{" + i.ToString() + "}", args[i] != null ? args[i].ToString() : "");
                }
                return template;
            }
        }

    
    }
   

    public class LanguageItem : SerializableDbObjectAttributed
    {
        public LanguageItem(IDataEntry entry) : base(entry) { }

        protected override bool SerializePropertiesByDefault { get { return true; } }

        private String value="";
        /// <summary>
        /// Every assignment is written through at once with Save("Value"), and Description works
        /// the same way. A merge of n rows therefore triggers 2n saves.
        /// </summary>
        public virtual String Value
        {
            get { return value; }
            set {
                this.value = value;
                Save("Value");
            }
        }

        private String description="";
        public virtual String Description
        {
            get { return description; }
            set
            {
                description = value;
                Save("Description");
            } }

      
        /// <summary>
        /// Name is the entry key itself, so it is excluded from serialization: reading it returns
        /// Key.Name and assigning it renames the key.
        /// </summary>
        [DSSerializableIgnore]
        public virtual string Name
        {
            get
            {
                return Key.Name;
            }
            set
            {
                Key.Name = value;
            }
        }
    }

    /// <summary>
    /// Builds keys as prefix, then form name, then ".Name" for each nesting level. With prefix
    /// "app", a form "Main" and a panel "top" holding a button "ok", the keys are "app.Main",
    /// "app.Main.top" and "app.Main.top.ok". A null or empty prefix gives "Main", "Main.top" and so
    /// on.
    /// </summary>
    [Obsolete()]
    public class LanguageDataManager : GenericObjectDatabase
    {
        public virtual void LoadFormResources(Form form,string base_id)
        {
            
            base_id=ConfigureBaseId(base_id);
            base_id += form.Name;
            
            form.Text = CurrentSection[base_id].Value;
            foreach(Control C in form.Controls)
            {
                LoadControlResources(C, base_id + "." + C.Name);
            }
        }

        private void LoadControlResources(Control child, String base_id)
        {
            if (base_id == null) base_id = "";
           
            LanguageItem I;
            // The recursion sits inside this branch, so when no item exists for the path, neither
            // this control nor any control nested in it is changed.
            if (CurrentSection.TryGetChild(base_id, out I))
            {
                child.Text = I.Value;
                foreach (Control C in child.Controls)
                {
                    LoadControlResources(C, base_id + "." + C.Name);
                }
            }
        }

        /// <summary>
        /// The form title is written only when no item exists for it yet, so an existing
        /// translation is kept. Control texts are written whenever they are non-empty and replace
        /// existing values.
        /// </summary>
        public virtual void GenerateFormResources(Form form, String base_id)
        {          
            base_id = ConfigureBaseId(base_id);
            base_id += form.Name;

            LanguageItem I;
            if (!CurrentSection.TryGetChild(base_id,out I)) 
            { 
                CurrentSection[base_id].Value = form.Text; 
            }
            foreach (Control C in form.Controls)
            {
                GenerateControlResources(C, base_id + "." + C.Name);
            }
        }

        private void GenerateControlResources(Control control, string base_id)
        {
            if (control.Text != null && control.Text != "")
            {
                CurrentSection[base_id].Value = control.Text;
            }
            foreach (Control C in control.Controls)
            {
                GenerateControlResources(C, base_id + "." + C.Name);
            }
        }

        private static string ConfigureBaseId(string base_id)
        {
            if (base_id == null) base_id = "";
            if (base_id != "") base_id += ".";
            return base_id;
        }

       

        private LanguageSectionsManager sections;

        public virtual LanguageSectionsManager Sections { get { return sections; } }

        public LanguageDataManager(IDatabase database) : base(database) 
        {
            InitSections();
        }
        public LanguageDataManager(String FileName, bool ReadOnly) : base(FileName, ReadOnly) 
        {
            InitSections();
        }
        public LanguageDataManager(IStreamObject Source, bool CloseOnFinish) : base(Source, CloseOnFinish) 
        {
            InitSections();
        }
        
        /// <summary>
        /// Uses the file at the assembly location plus ".lang". If the file is missing and
        /// canCreate is set, a file database is created there. If it is missing without canCreate,
        /// throwOnError throws FileNotFoundException; otherwise the error is traced and an empty
        /// in-memory database is used. An existing file is loaded with ReadComplete: load errors
        /// propagate under throwOnError, or are traced and replaced by an in-memory database.
        /// </summary>
        public LanguageDataManager(Assembly asm, bool canCreate, bool throwOnError)
        {
            String location = asm.Location + ".lang";
            if (!File.Exists(location))
            {
                if (!canCreate)
                {
                    if (throwOnError)
                    {
                        throw new FileNotFoundException(location);
                    }
                    else
                    {
                        Trace.WriteLine(new FileNotFoundException(location).ToString());
                        AssignDatabase(LunaDatabaseFactory.Factory.Create());
                    }
                }
                
                else
                {
                    AssignDatabase(LunaDatabaseFactory.Factory.Create(location));
                }
            }
            else
            {
                if (throwOnError)
                {
                    AssignDatabase(LunaDatabaseFactory.Factory.LoadFile(location,DatabaseOpenFileMode.ReadComplete));
                }
                else
                {
                    try
                    {
                        AssignDatabase(LunaDatabaseFactory.Factory.LoadFile(location,DatabaseOpenFileMode.ReadComplete));
                    }
                    catch (Exception e) 
                    { 
                        Trace.WriteLine(e.ToString());
                        AssignDatabase(LunaDatabaseFactory.Factory.Create());
                    }
                }
            }
            // Runs after a database has been assigned on every path, because InitSections reads
            // BaseKey through RootKey.
            InitSections();
        }

        /// <summary>
        /// Sections live under "Sections", and the two culture settings are the fields
        /// "CurrentFileCulture" and "DefaultCulture" of this entry. Overriding BaseKey moves all of
        /// them together.
        /// </summary>
        protected virtual IDataEntry BaseKey { get { return RootKey.Child("Language"); } }

        private void InitSections()
        {
            sections = new LanguageSectionsManager(BaseKey.Child("Sections"));
            // A store with no CurrentFileCulture yet gets CurrentUICulture, the getter's own
            // fallback; a culture already saved in the file is kept.
            if (BaseKey["CurrentFileCulture"].IsNullValue) CurrentFileCulture = CultureInfo.CurrentUICulture;
        }

       
        public virtual LanguageSection CurrentSection
        {
            get
            {
                return Sections[CurrentFileCulture];
            }
        }

        public virtual CultureInfo CurrentFileCulture
        {
            get { return DatabaseUtils.SafeGetValue<CultureInfo>(BaseKey["CurrentFileCulture"], CultureInfo.CurrentUICulture, true); }
            set { BaseKey["CurrentFileCulture"].setValue(value); }
        }

        public virtual CultureInfo DefaultCulture
        {
            get { return DatabaseUtils.SafeGetValue<CultureInfo>(BaseKey["DefaultCulture"], CultureInfo.CurrentUICulture, true); }
            set { BaseKey["DefaultCulture"].setValue(value); }
        }

        public virtual String GetString(String name, params object[] args)
        { return GetStringArg(name, args); }

        /// <summary>
        /// The current culture's section is asked with a null default so that a miss shows as null.
        /// The default culture's section is asked next with "" as default. If both miss, the result
        /// is built from the name and arguments: name "err.io" with args (5, null, "x") gives
        /// "err.io -&gt; 5 ;  ; x", and with no arguments it gives "err.io".
        /// </summary>
        public virtual String GetStringArg(String name, Object[] args)
        {
            String value = Sections[CurrentFileCulture].GetStringParam(name, null, args);

            if (value == null)
            {
                value = Sections[DefaultCulture].GetStringParam(name, "", args);

                if (value == "" || value == null)
                {
                    #region comptibilité
                    value = name;
                    if (args.Length > 0) value += " -> ";
                    for (int i = 0; i < args.Length; i++)
                    {
                        value += args[i] != null ? args[i].ToString() : "";
                        if (i + 1 < args.Length) value += " ; ";
                    }
                    #endregion
                }
            }

            return value;
        }
    }
    
    public class LanguageSectionsManager : CustomDbObjectCollection<CultureInfo, LanguageSection>
    {
        public LanguageSectionsManager(IDataEntry entry) : base(entry) { }

        const String invariant = "invariant";

        /// <summary>
        /// The invariant culture has an empty Name and is stored under "invariant"; every other
        /// culture is stored by its Name, such as "fr-FR".
        /// </summary>
        protected override NotCaseSensitiveString KeyToString(CultureInfo key)
        {
            System.ArgumentsHelper.CheckNullArg(key, "key");
            if (key.Name == "" || key.Name == null) return invariant; else return key.Name;
        }

        /// <summary>
        /// Null, "" or "invariant" in any letter case map back to InvariantCulture. Any other name
        /// builds a new CultureInfo, which throws for a name the runtime does not recognise.
        /// </summary>
        protected override CultureInfo StringToKey(NotCaseSensitiveString value)
        {
            String v = (String)value;
            if (v == null || v == "" || v.Equals(invariant, StringComparison.OrdinalIgnoreCase))
                return CultureInfo.InvariantCulture;
            else return new CultureInfo(v);
        }
  
 

        protected override LanguageSection  protectedGetChild(IDataEntry child)
        {
            return new LanguageSection(child);
        }
    }
}
