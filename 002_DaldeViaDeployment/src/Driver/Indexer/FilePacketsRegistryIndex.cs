namespace DaldeVia.Deployment.Driver.Indexer
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using DaldeVia.Data;
    using DaldeVia.Data.Models;

    /// <summary>
    /// Index of the installed products kept in one folder with portable file calls only. Each
    /// product has a registration file "{guid}.product" (lines "Name=Value": Index, RegistrationID,
    /// DeleteIndexOnUninstall, Backup, TimeStamp) and, when GenerateProductIndexForGuid made it,
    /// its index database "{guid}.db2", a copy of the installed package.
    /// </summary>
    public class FilePacketsRegistryIndex : MarshalByRefObject, IPacketsRegistryIndex
    {
        private const string RegistrationExtension = ".product";
        private const string IndexExtension = ".db2";

        private readonly string directory;

        /// <summary>
        /// The folder is created when something is first written into it.
        /// </summary>
        public FilePacketsRegistryIndex(string directory)
        {
            ArgumentsHelper.CheckNullString(directory, "directory");
            this.directory = directory;
        }

        /// <summary>
        /// Created if missing, because callers write the runtime launchers there.
        /// </summary>
        public virtual string Get_ProductIndexDir()
        {
            Directory.CreateDirectory(directory);
            return directory;
        }

        public virtual bool Is_ProductInstalled(Guid product)
        {
            return product != Guid.Empty && File.Exists(RegistrationFile(product));
        }

        /// <summary>
        /// Writes a new registration: a replaced one loses its backup and time stamp.
        /// </summary>
        public virtual void RegisterProduct(Guid product, Guid registrationID, string package_index, bool delete_index_on_uninstall, bool can_replace)
        {
            if (product == Guid.Empty) throw new ArgumentNullException("product");
            ArgumentsHelper.CheckNullString(package_index, "package_index");
            if (!can_replace && Is_ProductInstalled(product))
                throw new ProductAlreadyInstalledException(product.ToString());

            Dictionary<string, string> values = new Dictionary<string, string>();
            values["Index"] = Path.GetFullPath(package_index);
            values["RegistrationID"] = registrationID.ToString();
            values["DeleteIndexOnUninstall"] = delete_index_on_uninstall.ToString();
            Write(product, values);
        }

        public virtual string Get_ProductIndex(Guid product)
        {
            return Read(product, true)["Index"];
        }

        public virtual Guid Get_ProductRegistrationID(Guid product, bool throwOnFail)
        {
            return ReadGuid(product, "RegistrationID", throwOnFail);
        }

        public virtual Guid[] Enum_Products()
        {
            List<Guid> products = new List<Guid>();
            if (Directory.Exists(directory))
            {
                foreach (string file in Directory.GetFiles(directory, "*" + RegistrationExtension))
                {
                    Guid product;
                    if (Guid.TryParse(Path.GetFileNameWithoutExtension(file), out product))
                        products.Add(product);
                }
            }
            return products.ToArray();
        }

        /// <summary>
        /// The index database is deleted too when it was registered so and forceKeepIndex is not
        /// set.
        /// </summary>
        public virtual void UnRegisterProduct(Guid product, bool forceKeepIndex, out string index_file)
        {
            Dictionary<string, string> values = Read(product, true);
            index_file = values["Index"];
            File.Delete(RegistrationFile(product));
            bool deleteIndex;
            if (!forceKeepIndex && values.ContainsKey("DeleteIndexOnUninstall") && bool.TryParse(values["DeleteIndexOnUninstall"], out deleteIndex) && deleteIndex)
                Product_Delete_Index(index_file);
        }

        public virtual void Product_Delete_Index(string index_file)
        {
            if (!string.IsNullOrEmpty(index_file) && File.Exists(index_file))
            {
                File.SetAttributes(index_file, FileAttributes.Normal);
                File.Delete(index_file);
            }
        }

        /// <summary>
        /// A product without a backup gives Guid.Empty, or throws when throwOnFail is set.
        /// </summary>
        public virtual Guid Get_ProductBackup(Guid product, bool throwOnFail)
        {
            return ReadGuid(product, "Backup", throwOnFail);
        }

        public virtual void Set_ProductBackup(Guid product, Guid backup)
        {
            Dictionary<string, string> values = Read(product, true);
            values["Backup"] = backup.ToString();
            Write(product, values);
        }

        /// <summary>
        /// Ticks; 0 when no time stamp was set.
        /// </summary>
        public virtual long Get_ProductTimeStamp(Guid product)
        {
            Dictionary<string, string> values = Read(product, true);
            long stamp;
            if (values.ContainsKey("TimeStamp") && long.TryParse(values["TimeStamp"], NumberStyles.Integer, CultureInfo.InvariantCulture, out stamp))
                return stamp;
            return 0;
        }

        public virtual void Set_ProductTimeStamp(Guid product, long newValue)
        {
            Dictionary<string, string> values = Read(product, true);
            values["TimeStamp"] = newValue.ToString(CultureInfo.InvariantCulture);
            Write(product, values);
        }

        /// <summary>
        /// The installer's shared manager, so an index opened here and by the wizard is one
        /// database.
        /// </summary>
        public virtual RunningDatabaseManager RunningDatabases
        {
            get { return DatabasesManager.Manager; }
        }

        /// <summary>
        /// Creates "{guid}.db2" in the index folder, filled with a copy of template when one is
        /// given, and writes it at once. The database stays open and is returned through
        /// GeneratedDatabase; the product is not registered here.
        /// </summary>
        public virtual string GenerateProductIndexForGuid(Guid guid, bool canReplace, IDatabase template, out IDatabase GeneratedDatabase)
        {
            if (guid == Guid.Empty) throw new ArgumentNullException("guid");
            string file = Path.Combine(Get_ProductIndexDir(), guid.ToString() + IndexExtension);
            if (File.Exists(file))
            {
                if (!canReplace) throw new ProductAlreadyInstalledException(file);
                Product_Delete_Index(file);
            }
            IDatabase database = RunningDatabases.GetDatabase(file, true, false);
            if (template != null)
                DatabaseUtils.Merge(template, database, true, true, true, true, true, false);
            database.Commit(file, true);
            GeneratedDatabase = database;
            return file;
        }

        protected virtual string RegistrationFile(Guid product)
        {
            return Path.Combine(directory, product.ToString() + RegistrationExtension);
        }

        private Guid ReadGuid(Guid product, string name, bool throwOnFail)
        {
            Dictionary<string, string> values = Read(product, throwOnFail);
            Guid value;
            if (values != null && values.ContainsKey(name) && Guid.TryParse(values[name], out value) && value != Guid.Empty)
                return value;
            if (throwOnFail)
                throw new ProductDriverException(string.Format("Aucune valeur {0} pour le produit {1}", name, product));
            return Guid.Empty;
        }

        /// <summary>
        /// A product that is not registered throws ProductNotFoundException, or gives null when
        /// throwOnFail is not set.
        /// </summary>
        private Dictionary<string, string> Read(Guid product, bool throwOnFail)
        {
            if (!Is_ProductInstalled(product))
            {
                if (throwOnFail) throw new ProductNotFoundException(product.ToString());
                return null;
            }
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(RegistrationFile(product), Encoding.UTF8))
            {
                int i = line.IndexOf('=');
                if (i > 0) values[line.Substring(0, i)] = line.Substring(i + 1);
            }
            if (!values.ContainsKey("Index"))
                throw new ProductDriverException(string.Format("Enregistrement du produit {0} invalide", product));
            return values;
        }

        /// <summary>
        /// Written to a temporary file first, then put in place, so a failure leaves the previous
        /// registration whole.
        /// </summary>
        private void Write(Guid product, Dictionary<string, string> values)
        {
            Directory.CreateDirectory(directory);
            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, string> value in values)
                text.Append(value.Key).Append('=').Append(value.Value).Append('\n');
            string file = RegistrationFile(product);
            string temp = file + ".tmp";
            File.WriteAllText(temp, text.ToString(), new UTF8Encoding(false));
            if (File.Exists(file))
                File.Replace(temp, file, null);
            else
                File.Move(temp, file);
        }
    }
}
