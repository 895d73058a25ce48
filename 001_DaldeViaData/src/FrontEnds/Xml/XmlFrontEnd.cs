/*
 * Converts a database to and from an XML document rooted at DSDatabase, and keeps binary content
 * out of the XML in a caller-supplied dictionary of named streams. Import reads the root's
 * children in order: property elements, one blobs element that declares which named streams must
 * exist, then one root key. That key is parsed recursively into fields, property keys and child
 * keys, and referenced streams are copied into field streams. Export builds the same shape,
 * copying each non-empty field stream into the dictionary under a generated name and listing it
 * under blobs. The blobs field, the blobs_info node, the blobs_id counter and the static default
 * compression are shared by these steps.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using DaldeVia.Data.FrontEnds;
using DaldeVia.Data.Collections;
using System.IO;
using DaldeVia.Data.IO;
using DaldeVia.Data.Buffer;
using DaldeVia.Data.Implementations.Luna;
using DaldeVia.Luna.BaseTypes;

namespace DaldeVia.Data.FrontEnds.Xml
{
    /// <summary>
    /// Represente le front end de la base de donné, elle permet de générer
    /// des sources xml d'une base de donné, cela peut s'avérer plus rapide dans les cas
    /// ou le DreamSource front end a une gestion performante de l'espace pour les blocs
    /// </summary>
    /// <example>
    /// ex de fichier :
    /// <code>
    /// <?xml version="1.0" encoding="UTF-8"?>
    /// <DSDatabase>
    ///     <property name="data.source.type" value="DaldeVia.Data.DataSources.DreamSource.DreamSource"/>
    ///     <property name="original.string.encoding" value="asci"/>
    ///     <property name="blob.string.encoding" value="unicode"/>
    ///     <blobs>
    ///         <blob name="stream.db" ref="#0"/>
    ///     </blobs>
    ///     <key name="aname" value="avalue" reserved="" value_blob="#0" reserved_blob="#1">
    ///         <field name="afield" value="avalue" reserved="" value_blob="#0" reserved_blob="#1" />
    ///         <fields>
    ///             <field name="afield1" value="avalue" reserved="" value_blob="#0" reserved_blob="#1" />
    ///             <field name="afield2" value="avalue" reserved="" value_blob="#0" reserved_blob="#1" />
    ///         </fields>
    ///         <properties>
    ///             <key name="aname5" value="avalue" reserved="" value_blob="#0" reserved_blob="#1">
    ///                 <field name="afield3" value="avalue" reserved="" value_blob="#0" reserved_blob="#1" />
    ///                 <fields>
    ///                     <field name="afield4" value="avalue" reserved="" value_blob="#0" reserved_blob="#1" />
    ///                 </fields>
    ///                 <properties />
    ///                 <childs />
    ///             </key>
    ///         </properties>
    ///         <childs>
    ///             <key name="aname4" value="avalue" reserved="" value_blob="#0" reserved_blob="#1">
    ///                 <field name="afield31" value="avalue" reserved="" value_blob="#0" reserved_blob="#1" />
    ///                 <field name="afield41" value="avalue" reserved="" value_blob="#0" reserved_blob="#1" />
    ///                 <fields />
    ///                 <properties>
    ///                      <key name="aname6" value="avalue" reserved="" value_blob="#0" reserved_blob="#1">
    ///                          <field name="afield33" value="avalue" reserved="" value_blob="#0" reserved_blob="#1" />
    ///                          <fields>
    ///                              <field name="afield44" value="avalue" reserved="" value_blob="#0" reserved_blob="#1" />
    ///                          </fields>
    ///                          <properties />
    ///                      </key>
    ///                 </properties>
    ///             </key>
    ///             <key name="aname42" value="avalue" reserved="" value_blob="#0" reserved_blob="#1">
    ///                 <field name="afield311" value="avalue" reserved="" value_blob="#0" reserved_blob="#1" />
    ///                 <field name="afield441" value="avalue" reserved="" value_blob="#0" reserved_blob="#1" />
    ///                 <fields />
    ///                 <properties />
    ///             </key>
    ///         </childs>
    ///     </key>
    /// </DSDatabase>
    /// </code>
    /// </example>
    [Serializable]
    public class XmlFrontEnd : IFrontEnd
    {
        /// <summary>
        /// Représente le noeud contenant les infos sur les blobs
        /// </summary>
        private XmlNode blobs_info;

        /// <summary>
        /// Compeur de blobs pour la génération
        /// </summary>
        private int blobs_id = 0;

        /// <summary>
        /// Default compression given to every field parsed on import. Import(XmlDocument) resets it
        /// to None, and a default.compression property replaces it. Being static, it is shared by
        /// every instance.
        /// </summary>
        private static CompressionMethod d_compression = CompressionMethod.None;

        /// <summary>
        /// Auteur du frontal
        /// </summary>
        public string Author
        {
            get
            {
                return "Alex Morel";

            }
        }

        /// <summary>
        /// Blobs nécessaire à ou utilisé par la base
        /// </summary>
        private Dictionary<string, IStreamObject> blobs;

        /// <summary>
        /// Description :
        /// Xml Front end for DS
        /// </summary>
        public string Description
        {
            get
            {
                return "Xml Front End for DaldeVia Database";

            }
        }

        /// <summary>
        /// Converti
        /// </summary>
        /// <param name="FileName">the file to convert</param>
        /// <returns>the database</returns>
        public IDatabase Import(string FileName, Dictionary<string, IStreamObject> blobs, Dictionary<NotCaseSensitiveString, object> properties)
        {
            using (FileStream str = new FileStream(FileName, FileMode.Open, FileAccess.Read))
            {

                // Loading through this reader means the text is decoded with the platform default
                // encoding chosen here, not with the encoding named in the XML declaration.
                StreamReader strm = new StreamReader(str, System.Text.Encoding.Default);
                XmlDocument document = new XmlDocument();
                // With no resolver, Load fetches no external DTDs or entities.
                document.XmlResolver = null;
                document.Load(strm);

                return Import(document, blobs, properties);
            }
        }

        /// <summary>
        /// Extention de fichier standard utilisée par le frontal
        /// <seealso cref="IFrontEnd" />
        /// </summary>
        public string DefaultFileExtention
        {
            get { return "xdsd"; }
        }

        private Dictionary<NotCaseSensitiveString, object> defaultProperties = new Dictionary<NotCaseSensitiveString, object>();

        public Dictionary<NotCaseSensitiveString, object> DefaultProperties
        {
            get { return defaultProperties; }
        }

        /// <summary>
        /// Imports from the current position to the end; with Position 100 and Length 1000 this
        /// passes offset 100 and length 900.
        /// </summary>
        public IDatabase Import(IStreamObject Source, Dictionary<string, IStreamObject> blobs, Dictionary<NotCaseSensitiveString, object> properties)
        {
            return Import(Source, blobs, Source.Position, Source.Length - Source.Position, properties);
        }

        public IDatabase Import(IStreamObject Source, Dictionary<string, IStreamObject> blobs, long offset, long length, Dictionary<NotCaseSensitiveString, object> properties)
        {
            // Seeks only when the source is not already at the offset; the range check below then
            // measures from there.
            if (Source.Position != offset) { Source.Position = offset; };

            // With Length 1000, offset 100 and length 950, only 900 bytes remain after the offset,
            // so the call throws before any parsing.
            if (Source.Length - Source.Position < length)
            {
                throw new IndexOutOfRangeException(
                    string.Format("length is to big : {0} but stream readable data length is {1}", length, Source.Length - Source.Position));
            }



            IStreamObject alternative_view;
            // Parsing reads through a read-only view built over the requested range of the source,
            // and the view is rewound to its own position 0 before Load.
            alternative_view = CustomBufferedStream.ReadOnlyStream(Source, offset, length, false);
            alternative_view.Position = 0;

            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            document.Load(new StreamObjectContainer(alternative_view));
            return Import(document, blobs, properties);

        }

        /// <summary>
        /// Converti une base en une source xml
        /// </summary>
        /// <param name="Data">La base à convertir</param>
        /// <param name="FileName">fichier de sortie du convertisseur</param>
        public void Export(IDatabase Data, Dictionary<string, IStreamObject> blobs, string FileName, bool CanOverwrite, Dictionary<NotCaseSensitiveString, object> properties)
        {
            // The document is built fully before the file is opened, so a failure while building
            // leaves an existing file untouched.
            if (File.Exists(FileName) && !CanOverwrite)
                throw new IOException(string.Format("Le fichier {0} existe déjà", FileName));

            XmlDocument document = new XmlDocument();

            Export(document, Data, blobs, properties);

            // FileMode.Create truncates an existing file, which is why the overwrite check above
            // must run first.
            using (FileStream str = new FileStream(FileName, FileMode.Create))
            {
                StreamWriter strm = new StreamWriter(str, System.Text.Encoding.Default);
                document.Save(strm);
                // The writer is not disposed, so this flush pushes its buffered text into the file
                // stream before the using block closes it.
                strm.Flush();
            }
        }

        /// <summary>
        /// Writes the XML from offset and reports the bytes used; if writing starts at 50 and ends
        /// at 1250, length is 1200.
        /// </summary>
        public void Export(IDatabase Data, Dictionary<string, IStreamObject> blobs, IStreamObject Output, long offset, out long length, Dictionary<NotCaseSensitiveString, object> properties)
        {
            XmlDocument document = new XmlDocument();

            Export(document, Data, blobs, properties);

            if (Output.Position != offset) { Output.Position = offset; };
            long initial = Output.Position;
            document.Save(new StreamObjectContainer(Output));
            length = Output.Position - initial;
        }

        /// <summary>
        /// Compares element names case-insensitively and returns the node, so callers can check and
        /// use it in one expression.
        /// </summary>
        private static XmlNode ExigeName(XmlNode node, string name)
        {
            if (!node.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                throw new XmlException(string.Format("Le nom attendu était {0} mais un élement de nom {1} a été rencontré\nElement : \n{2}", name, node.Name, node.OuterXml));
            return node;
        }

        private static string AttributeValue(XmlNode node, string attribute)
        {
            return AttributeValue(node, attribute, true);
        }

        /// <summary>
        /// Attribute names are matched exactly, unlike element names, which this class upper-cases.
        /// A missing attribute gives null when not required and throws when required; a present but
        /// empty attribute gives an empty string.
        /// </summary>
        private static string AttributeValue(XmlNode node, string attribute, bool exige)
        {
            XmlAttribute attrib = node.Attributes[attribute];
            if (attrib == null)
            {
                if (!exige) return null;
                throw new ArgumentException(string.Format("La node ne comporte pas l'attribut {0}\nElement :\n{1}", attribute, node.OuterXml));
            }

            return attrib.Value;
        }

        /// <summary>
        /// Records a name within one scope, such as the fields of one key; a second occurrence of a
        /// name throws before anything else is recorded.
        /// </summary>
        private void RedefinitionCheckAdd(XmlNode node, Dictionary<NotCaseSensitiveString, bool> t, string n)
        {
            if (t.ContainsKey((NotCaseSensitiveString)n)) throw new InvalidOperationException(string.Format("Un élément nommé {0} est déjà défini\nElement :\n{1}", n, node.OuterXml));
            t[(NotCaseSensitiveString)n] = true;
        }


        /// <summary>
        /// Replaces the target's content with the whole named blob. The target is truncated and
        /// both streams are rewound first, so the copy never appends or starts mid-stream.
        /// </summary>
        private void BlobRead(XmlNode ch, IStreamObject stream, string value_b)
        {
            if (!blobs.ContainsKey(value_b)) throw new FileNotFoundException(
                string.Format("Le blob {0} est introuable\nElement :\n{1}", value_b, ch.OuterXml));
            stream.SetLength(0);
            stream.Position = 0;
            blobs[value_b].Position = 0;
            MTBufferUtils.CopyStreams(blobs[value_b], stream, blobs[value_b].Length);
        }

        /// <summary>
        /// Lists blob declarations without validating them: it scans the node's direct children for
        /// the first BLOBS element and returns one entry per BLOB child. Other children are skipped
        /// instead of rejected. Without a blobs section the result is empty. original.name falls
        /// back to name, and file stays null when absent.
        /// </summary>
        public static BlobXmlEntry[] GetBlobsEnum(XmlNode first_node)
        {
            List<BlobXmlEntry> entries = new List<BlobXmlEntry>();
            foreach (XmlNode ch in first_node.ChildNodes)
            {

                switch (ch.Name.ToUpper())
                {
                    case "BLOBS":
                        foreach (XmlNode childNode in ch.ChildNodes)
                        {
                            switch (childNode.Name.ToUpper())
                            {
                                case "BLOB":
                                    break;
                                default:
                                    continue;
                            }

                            string name = AttributeValue(childNode, "name");
                            string original_name = AttributeValue(childNode, "original.name", false);

                            if (original_name == null) original_name = name;

                            entries.Add(
                                new BlobXmlEntry(
                                    xml_name: name,
                                    original_name: original_name,
                                    file_name_att: AttributeValue(childNode, "file", false)
                                )
                            );
                        }
                        return entries.ToArray();
                    default:
                        continue;
                }
            }

            return entries.ToArray();
        }


        public IDatabase Import(System.Xml.XmlDocument document, Dictionary<string, IStreamObject> blobs, Dictionary<NotCaseSensitiveString, object> properties)
        {
            // Resetting here keeps a default.compression value from an earlier import out of this
            // one.
            d_compression = CompressionMethod.None;
            IDatabase database = LunaDatabaseFactory.Factory.Create();
            foreach (System.Xml.XmlNode x_node in document.ChildNodes)
            {
                // The XML declaration node is named xml and is skipped. The first other top-level
                // node is then parsed as the database root, and the loop stops after it.
                if (x_node.Name.ToLower() == "xml") continue;
                ParseDSDatabaseNode(document, blobs, database, x_node);
                break;
            }
            return database;
        }

        /// <summary>
        /// Handles the root's children in document order, and that order is enforced. Blobs must
        /// come before key, and every property must come before key. defined_nodes allows at most
        /// one blobs and one key element. The caller's blob dictionary is stored in the field so
        /// BlobRead can reach it while keys are parsed.
        /// </summary>
        private void ParseDSDatabaseNode(XmlDocument document, Dictionary<string, IStreamObject> blobs, IDatabase database, XmlNode x_node)
        {
            XmlNode root = ExigeName(x_node, "DSDatabase");

            Dictionary<NotCaseSensitiveString, bool> defined_nodes = new Dictionary<NotCaseSensitiveString, bool>();
            Dictionary<NotCaseSensitiveString, bool> defined_blobs = new Dictionary<NotCaseSensitiveString, bool>();


            this.blobs = blobs;

            bool blob_defined = false;
            bool key_defined = false;

            foreach (XmlNode node in root.ChildNodes)
            {
                switch (node.Name.ToUpper())
                {
                    case "BLOBS":
                        blob_defined = ImportBlobs(blobs, node, defined_nodes, defined_blobs, blob_defined);
                        // A blob declared as db.blob, the name Export gives the database's own
                        // blob, is copied into DatabaseBlob as soon as the blobs section is
                        // validated.
                        if (defined_blobs.ContainsKey((NotCaseSensitiveString)"db.blob")) BlobRead(node, database.DatabaseBlob, "db.blob");
                        break;
                    case "KEY":
                        key_defined = ImportKeys(database, node, defined_nodes, blob_defined, key_defined);
                        break;
                    case "PROPERTY":
                        ImportProperties(database, node, key_defined);
                        break;
                    case "#COMMENT":
                        break;
                    default:
                        UnknownNode(node);
                        break;
                }
            }
        }

        /// <summary>
        /// Property names are upper-cased, so their case does not matter. An empty name, an unknown
        /// name or a property after the root key throws. A formatter value must name a concrete
        /// type implementing IStreamTreeFormatter, which is created through its parameterless
        /// constructor. Encoding and compression values are parsed as enum names, ignoring case.
        /// </summary>
        private static void ImportProperties(IDatabase database, XmlNode node, bool key_defined)
        {
            if(key_defined) throw new InvalidOperationException(
                string.Format("Incohérence de la définition. La propriété est déclarée après key, et ne sera doonc jamais utilisée\nElement : \n{0}", node.OuterXml)
            );
            string p_name = AttributeValue(node, "name").ToUpper();
            switch (p_name)
            {
                case "":
                    throw new ArgumentException(string.Format("Une propriété ayant un nom nul a été rencontrée\nElement :\n{0}", node.OuterXml));
                case "FORMATTER":
                    Type formatter_t = Type.GetType(AttributeValue(node, "value"), true);
                    if (!typeof(IStreamTreeFormatter).IsAssignableFrom(formatter_t) || formatter_t.IsAbstract)
                        throw new ArgumentException(string.Format("Le type {0} n'est pas un formateur valide\nElement :\n{1}", formatter_t.FullName, node.OuterXml));
                    database.DataSource.Formatter = (IStreamTreeFormatter)formatter_t.GetConstructor(new Type[] { }).Invoke(new object[] { });
                    break;
                case "ORIGINAL.STRING.ENCODING":
                    database.DataSource_StringEncoding =
                        (DataStringEncoding)Enum.Parse(
                        typeof(DataStringEncoding), AttributeValue(node, "value"), true);
                    break;
                case "DEFAULT.COMPRESSION":
                    // Because properties must precede the key, this default reaches every field
                    // parsed afterwards.
                    d_compression = (CompressionMethod)Enum.Parse(typeof(CompressionMethod), AttributeValue(node, "value"), true);
                    break;
                case "#COMMENT":
                    break;
                default:
                    throw new ArgumentException(string.Format("Propriété non reconnue {0}", node.Attributes["name"].Value));
            }
        }

        /// <summary>
        /// Requires the blobs section to have been seen and allows one root key. The key's content
        /// fills database.RootKey, and the element's own name attribute is not read.
        /// </summary>
        private bool ImportKeys(IDatabase database, XmlNode node, Dictionary<NotCaseSensitiveString, bool> defined_nodes, bool blob_defined, bool key_defined)
        {
            if (!blob_defined) Blob_Definition_Error();
            RedefinitionCheckAdd(node, defined_nodes, "key ( root element )");
            key_defined = true;
            ParseKey(node, database.RootKey);
            return key_defined;
        }

        /// <summary>
        /// Only validates declarations; nothing is copied here. Each BLOB child needs a name that
        /// is unique in this section and present in the caller's dictionary. original.name is used
        /// only in the error text. Comments are skipped, and any other element throws.
        /// </summary>
        private bool ImportBlobs(Dictionary<string, IStreamObject> blobs, XmlNode node, Dictionary<NotCaseSensitiveString, bool> defined_nodes, Dictionary<NotCaseSensitiveString, bool> defined_blobs, bool blob_defined)
        {
            blob_defined = true;
            RedefinitionCheckAdd(node, defined_nodes, "blobs");

            foreach (XmlNode blobn in node.ChildNodes)
            {
                switch (blobn.Name.ToUpper())
                {
                    case "BLOB":
                        break;
                    case "#COMMENT":
                        continue;
                    default:
                        UnknownNode(blobn);
                        continue;
                }
                var name = AttributeValue(blobn, "name");

                RedefinitionCheckAdd(blobn, defined_blobs, name);
                string original_name = AttributeValue(blobn, "original.name", false);
                if (original_name == null) original_name = name;
                if (!blobs.ContainsKey(name)) throw new FileNotFoundException(string.Format("Le Blob {0} avec l'id {1} est introuvable", original_name, name));
            }
            return blob_defined;
        }

        private void Blob_Definition_Error()
        {
            throw new InvalidOperationException("La première node à être définie doit êtres blobs. S'il n'y en a aucun, utilisez <blobs />");
        }

        /// <summary>
        /// Recursively fills one entry, with nesting depth following the XML. A direct FIELD
        /// element is the entry's single default value field. Fields under FIELDS, keys under
        /// PROPERTIES and keys under CHILDS are each obtained from the entry by their name
        /// attribute. Duplicates throw, with each kind checked separately, so a field and a child
        /// may share a name. Sections may repeat, and names are still checked across the repeats.
        /// </summary>
        private void ParseKey(XmlNode node, IDataEntry iDataEntry)
        {
            Dictionary<NotCaseSensitiveString, bool> iDataEntry_child_definition = new Dictionary<NotCaseSensitiveString, bool>();
            Dictionary<NotCaseSensitiveString, bool> properties_key_def = new Dictionary<NotCaseSensitiveString, bool>();
            Dictionary<NotCaseSensitiveString, bool> fields_field_def = new Dictionary<NotCaseSensitiveString, bool>();
            Dictionary<NotCaseSensitiveString, bool> property_key_def = new Dictionary<NotCaseSensitiveString, bool>();

            bool field_def = false;

            foreach (XmlNode node_n in node.ChildNodes)
            {
                string T_UPPER;
                string ID;

                switch ((T_UPPER = node_n.Name.ToUpper()))
                {
                    case "FIELD":
                        if (field_def)
                            throw new InvalidOperationException(string.Format("Le field par défaut a déjà été défini\nElement :\n{0}", node.OuterXml));
                        field_def = true;
                        ParseField(node_n, iDataEntry.ValueField);
                        break;
                    case "FIELDS":
                        foreach (XmlNode ch in node_n.ChildNodes)
                        {
                            switch ((T_UPPER = ch.Name.ToUpper()))
                            {
                                case "FIELD":
                                    ID = AttributeValue(ch, "name");
                                    RedefinitionCheckAdd(ch, fields_field_def, ID);
                                    ParseField(ch, iDataEntry[ID]);
                                    break;
                                case "#COMMENT":
                                    break;
                                default:
                                    UnknownNode(ch);
                                    break;
                            }
                        }
                        break;
                    case "PROPERTIES":
                        foreach (XmlNode ch in node_n.ChildNodes)
                        {
                            switch ((T_UPPER = ch.Name.ToUpper()))
                            {
                                case "KEY":
                                    ID = AttributeValue(ch, "name");
                                    RedefinitionCheckAdd(ch, property_key_def, ID);
                                    ParseKey(ch, iDataEntry.Property(ID));
                                    break;
                                case "#COMMENT":
                                    break;
                                default:
                                    UnknownNode(ch);
                                    break;
                            }
                        }
                        break;
                    case "CHILDS":
                        foreach (XmlNode ch in node_n.ChildNodes)
                        {
                            switch ((T_UPPER = ch.Name.ToUpper()))
                            {
                                case "KEY":
                                    ID = AttributeValue(ch, "name");
                                    RedefinitionCheckAdd(ch, iDataEntry_child_definition, ID);
                                    ParseKey(ch, iDataEntry.Child(ID));
                                    break;
                                case "#COMMENT":
                                    break;
                                default:
                                    UnknownNode(ch);
                                    break;
                            }
                        }
                        break;
                    case "#COMMENT":
                        break;
                    default:
                        UnknownNode(node_n);
                        break;
                }
            }
        }



        /// <summary>
        /// An empty or missing value gives the default; anything else must read true or false,
        /// ignoring case, or bool.Parse throws.
        /// </summary>
        private bool SafeParseBool(string p, bool defaultValue)
        {
            return (p == null || p == "") ? defaultValue : bool.Parse(p);
        }

        /// <summary>
        /// All three compression methods are set before any content is assigned: first the current
        /// default, then any per-stream attribute. Inline value wins over value.blob, and an empty
        /// value still counts as inline. With value="42" and cast="System.Int32", ChangeType yields
        /// the integer 42, which is stored with its type. Reserved takes no cast. data.blob is read
        /// independently of both.
        /// </summary>
        private void ParseField(XmlNode ch, IDataField iDataField)
        {
            iDataField.ValueStreamCompressionMethod =
                iDataField.BlobStreamCompressionMethod =
                iDataField.ReservedStreamCompressionMethod =
                d_compression;


            iDataField.ValueStreamCompressionMethod = ParseCompressionMethod(AttributeValue(ch, "value.compression", false), iDataField.ValueStreamCompressionMethod);

            iDataField.ReservedStreamCompressionMethod = ParseCompressionMethod(AttributeValue(ch, "reserved.compression", false), iDataField.ReservedStreamCompressionMethod);

            iDataField.BlobStreamCompressionMethod = ParseCompressionMethod(AttributeValue(ch, "blob.compression", false), iDataField.BlobStreamCompressionMethod);


            string p_cast_t = AttributeValue(ch, "cast", false);
            Type cast_t = null;

            if (p_cast_t != null && p_cast_t != "")
            {
                try
                {
                    // Type.GetType finds types outside the core library and the calling assembly
                    // only when the cast name is assembly-qualified.
                    cast_t = Type.GetType(p_cast_t, true);
                }
                catch (Exception ex)
                {
                    throw new XmlException(string.Format("Impossible de créer un cast à la node {0} pour le type {1}", ch.OuterXml, p_cast_t), ex);
                }
            }
            string p1 = AttributeValue(ch, "value", false);
            string p2 = AttributeValue(ch, "reserved", false);
            string p1_c = AttributeValue(ch, "value.blob", false);
            string p2_c = AttributeValue(ch, "reserved.blob", false);

            if (p1 != null)
            {
                if (cast_t != null)
                {
                    object d = null;
                    try
                    {
                        d = Convert.ChangeType(p1, cast_t);
                    }
                    catch (Exception ex)
                    {
                        throw new XmlException(string.Format("Impossible de convertir {0} en type {1} dans la node {2}", p1, p_cast_t, ch.OuterXml), ex);
                    }
                    iDataField.setValueObject(d, cast_t);
                }
                else iDataField.Value = p1;
            }
            else if (p1_c != null) BlobRead(ch, iDataField.ValueStream, p1_c);

            if (p2 != null)
                iDataField.Reserved = p2;
            else if (p2_c != null) BlobRead(ch, iDataField.ReservedStream, p2_c);

            string p_block_t = AttributeValue(ch, "data.blob", false);
            if (p_block_t != null) BlobRead(ch, iDataField.BlobStream, p_block_t);
        }

        /// <summary>
        /// Returns def for a missing or empty attribute; otherwise the enum name is parsed ignoring
        /// case, so gzip gives GZIP, and an unknown name throws.
        /// </summary>
        private CompressionMethod ParseCompressionMethod(string p, CompressionMethod def)
        {
            return (p == null || p == "") ? def : (CompressionMethod)Enum.Parse(typeof(CompressionMethod), p, true);
        }

        /// <summary>
        /// Makes the format strict: any unexpected element or text node throws. Indentation does
        /// not reach here because XmlDocument drops insignificant whitespace by default.
        /// </summary>
        private static void UnknownNode(XmlNode node)
        {
            throw new ArgumentException(string.Format("Type de node incorecte : {0}\nElement :\n{1}", node.Name, node.OuterXml));
        }

        private void AppendComment(XmlNode node, string value)
        {
            node.AppendChild(node.OwnerDocument.CreateComment(value));
        }
        private XmlNode AppendElement(XmlNode node, string name)
        {
            return node.AppendChild(node.OwnerDocument.CreateElement(name));
        }

        private XmlAttribute AppendAttribute(XmlNode node, string name)
        {
            return node.Attributes.Append(node.OwnerDocument.CreateAttribute(name));
        }

        /// <summary>
        /// Returns the new element's attribute, not the element, so the caller can set its value
        /// directly.
        /// </summary>
        private XmlAttribute AppendShortElement(XmlNode node, string id, string attribute)
        {
            var ch = AppendElement(node, id);
            return AppendAttribute(ch, attribute);
        }

        /// <summary>
        /// Names blobs with the counter in hex plus a readable suffix; with blobs_id 9 and suffix
        /// users_age.value the name is 0xa__users_age.value. The counter advances only when a blob
        /// is actually written, and Export does not reset it, so a reused instance keeps counting.
        /// </summary>
        private XmlNode AppendBlobHex(string p, string ref_hlp, IStreamObject stream, string blob_s_name)
        {

            string s_id = "0x" + (blobs_id + 1).ToString("x") + "__" + blob_s_name;

            XmlNode result = AppendBlob(s_id, ref_hlp, stream);
            if (result != null)
            {
                AppendAttribute(result, "original.name").Value = p;
                blobs_id++;
            }
            return result;
        }

        /// <summary>
        /// An empty stream gives null and adds nothing. Otherwise the stream is rewound and copied
        /// whole into a new buffer stored in the caller's dictionary, replacing any entry of that
        /// name. A blob element is added under blobs_info, followed by a comment giving the size
        /// and the field reference. blobs_info must already exist, so Export creates it first.
        /// </summary>
        private XmlNode AppendBlob(string p, string ref_hlp, IStreamObject stream)
        {
            if (stream.Length > 0)
            {
                stream.Position = 0;
                blobs[p] = new DataPtr(IOBuffer.DefaultBuffer);
                MTBufferUtils.CopyStreams(stream, blobs[p], stream.Length);
                var v = AppendElement(blobs_info, "blob");
                AppendAttribute(v, "name").Value = p;
                AppendComment(blobs_info, string.Format("original size : {0} bytes, ref : {1}", stream.Length, ref_hlp));
                return v;
            }
            return null;
        }

        private void AppendAttributeBlob(XmlNode node, string p, string ref_hlp, IStreamObject stream, string blob_s_name)
        {
            var xmlN = AppendBlobHex(p, ref_hlp, stream, blob_s_name);
            // An empty stream leaves no attribute, so on import that stream is not touched.
            if (xmlN != null) AppendAttribute(node, p).Value = xmlN.Attributes["name"].Value;
        }

        /// <summary>
        /// The element order written here matches Import's rules: the property, then blobs, then
        /// the root key. Blob entries are appended to blobs_info while keys are exported, and that
        /// element is already placed before key. The GZIP comment is informational only; no
        /// default.compression property is written, so import keeps None and each field's own
        /// compression attributes apply. The document must not already have a root element.
        /// </summary>
        public void Export(XmlDocument document, IDatabase Data, Dictionary<string, IStreamObject> blobs, Dictionary<NotCaseSensitiveString, object> properties)
        {
            this.blobs = blobs;

            XmlElement root = document.CreateElement("DSDatabase");
            document.AppendChild(root);
            AppendComment(root, "DSDatabase generated document");
            AppendComment(root, "Author : " + Author);
            AppendComment(root, "Description : " + Description);
            AppendComment(root, "Original DB Size : " + StringIO.GetFormattedSizeText(Data.Actual_Source_Size));
            var ch = AppendElement(root, "property");
            AppendAttribute(ch, "name").Value = "original.string.encoding";
            AppendAttribute(ch, "value").Value = Data.DataSource_StringEncoding.ToString();
            AppendComment(root, "default compression method = " + CompressionMethod.GZIP.ToString());
            // Blobs

            blobs_info = AppendElement(root, "blobs");

            // db.blob is the fixed name that ParseDSDatabaseNode looks for to restore
            // DatabaseBlob.
            AppendBlob("db.blob", "", Data.DatabaseBlob);
            ExportKey(root, Data.RootKey, properties);

        }

        /// <summary>
        /// Writes each key with its default field as a direct field element, then fields,
        /// properties and childs sections. These sections are always emitted, even when empty,
        /// mirroring ParseKey. Property and child keys recurse. The name written on the default
        /// field is not read back by ParseField.
        /// </summary>
        private void ExportKey(XmlNode root, IDataEntry iDataEntry, Dictionary<NotCaseSensitiveString, object> properties)
        {
            XmlNode entry_node = AppendElement(root, "key");
            AppendAttribute(entry_node, "name").Value = iDataEntry.Name;

            ExportField(entry_node, iDataEntry.ValueField, iDataEntry);

            XmlNode fields_node = AppendElement(entry_node, "fields");
            foreach (string s in iDataEntry.FieldNames)
            {
                ExportField(fields_node, iDataEntry[s], iDataEntry);
            }

            XmlNode properties_node = AppendElement(entry_node, "properties");
            foreach (string child in iDataEntry.PropertyNames)
            {
                ExportKey(properties_node, iDataEntry.Property(child), properties);
            }


            XmlNode childs_node = AppendElement(entry_node, "childs");
            foreach (string child in iDataEntry.ChildNames)
            {
                ExportKey(childs_node, iDataEntry.Child(child), properties);
            }


        }

        private void ExportField(XmlNode current, IDataField iDataField, IDataEntry owner)
        {
            XmlNode node = AppendElement(current, "field");
            AppendAttribute(node, "name").Value = iDataField.Name;

            // Identifies the field in blob comments; an owner named X with field f gives X[f].
            string ref_hlp = string.Format("{0}[{1}]", owner.FullName, iDataField.Name);

            string value = null;
            string reserved = null;

            // A failure to produce the text is ignored, so the field is exported from its stream
            // instead.
            try
            {
                value = iDataField.Value;
            }
            catch
            {

            }

            try
            {
                reserved = iDataField.Reserved;
            }
            catch
            {

            }

            // Text equal to the byte array type name is treated as no text, so that content goes
            // out as a blob.
            if (value == typeof(System.Byte[]).ToString()) value = null;
            if (reserved == typeof(System.Byte[]).ToString()) reserved = null;

            // An entry users with field age gives users_age, suffixed .value, .reserved or .blob
            // per stream.
            string blob_s_name = owner.Name + "_" + iDataField.Name;

            if (value != null) AppendAttribute(node, "value").Value = value; else AppendAttributeBlob(node, "value.blob", ref_hlp, iDataField.ValueStream, blob_s_name + ".value");
            if (reserved != null) AppendAttribute(node, "reserved").Value = reserved; else
                AppendAttributeBlob(node, "reserved.blob", ref_hlp, iDataField.ReservedStream, blob_s_name + ".reserved");

            AppendAttributeBlob(node, "data.blob", ref_hlp, iDataField.BlobStream, blob_s_name + ".blob");

            // Only methods other than None are written, since an import without a
            // default.compression property falls back to None.
            if (iDataField.ValueStreamCompressionMethod != CompressionMethod.None) AppendAttribute(node, "value.compression").Value = iDataField.ValueStreamCompressionMethod.ToString();

            if (iDataField.ReservedStreamCompressionMethod != CompressionMethod.None) AppendAttribute(node, "reserved.compression").Value = iDataField.ReservedStreamCompressionMethod.ToString();

            if (iDataField.BlobStreamCompressionMethod != CompressionMethod.None) AppendAttribute(node, "blob.compression").Value = iDataField.BlobStreamCompressionMethod.ToString();
        }

        /// <summary>
        /// Défini un descripteur d'un blob dans le fichier xml
        /// </summary>
        public struct BlobXmlEntry
        {
            /// <summary>
            /// Holds one declaration read by GetBlobsEnum: the name used in the XML, the original
            /// name, which defaults to that name, and the file attribute, which is null when
            /// absent.
            /// </summary>
            public BlobXmlEntry(string xml_name,
                string original_name, string file_name_att)
            {
                this.xml_name = xml_name;
                this.original_name = original_name;
                this.file_name_att = file_name_att;
            }

            public readonly string xml_name;
            public readonly string original_name;
            public readonly string file_name_att;

        }
    }
}
