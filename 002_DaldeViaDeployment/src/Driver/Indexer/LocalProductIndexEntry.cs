namespace DaldeVia.Deployment.Driver.Indexer
{
    using DaldeVia.Data.Implementations.Luna;
    using System;
    using DaldeVia.Data;

    /// <summary>
    /// Provides an access to a local product index
    /// </summary>
    public class LocalProductIndexEntry : MarshalByRefObject, IDisposable
    {
        private Guid guid;
        private IDatabase database;
        private IDataEntry rootEntry;

        /// <summary>
        /// The product / packet globally unique identifier
        /// </summary>
        public virtual Guid ProductGuid
        {
            get
            {
                return guid;
            }
        }

        /// <summary>
        /// The associated luna database
        /// </summary>
        public IDatabase Database
        {
            get
            {
                return database;
            }
        }

        

        /// <summary>
        /// Get the timestamp for a product
        /// </summary>
        /// <param name="guid">the product globally unique identifier</param>
        /// <returns>a DateTime object that describres the timestamp of the product</returns>
        public static DateTime GetProductTimeStamp(Guid guid)
        {
            // Stored as ticks only, so DateTime.Kind is not kept: a UTC value reads back as
            // Unspecified.
            return new DateTime(PacketsRegistryIndex.CurrentRuntimeIndex.Get_ProductTimeStamp(guid));
        }

        /// <summary>
        /// Set the timestamp of a product
        /// </summary>
        /// <param name="product">the product globally unique identifier</param>
        /// <param name="value">the timestamp to set</param>
        public static void SetProductTimeStamp(Guid product, DateTime value)
        {
            PacketsRegistryIndex.CurrentRuntimeIndex.Set_ProductTimeStamp(product, value.Ticks);
        }

        public static bool IsProductInstalled(Guid guid)
        {
            return PacketsRegistryIndex.CurrentRuntimeIndex.Is_ProductInstalled(guid);
        }

        /// <summary>
        /// Checks if a backup for the given product exists
        /// </summary>
        /// <param name="product">the globally unique indentifier of the product</param>
        /// <returns>true if the backup exists false otherwise</returns>
        public static Boolean BackupExists(Guid product)
        {
            // Guid.Empty from the registry index means there is no backup.
            return PacketsRegistryIndex.CurrentRuntimeIndex.Get_ProductBackup(product, false) != Guid.Empty;
        }




        /// <summary>
        /// Gets the backup for the given package
        /// </summary>
        /// <param name="product">the package identifier</param>
        /// <returns>the globally unique identifier of the backup</returns>
        public static Guid GetBackupForPackage(Guid product)
        {
            return PacketsRegistryIndex.CurrentRuntimeIndex.Get_ProductBackup(product, true);
        }

        public static void SetBackupForPackage(Guid product, Guid backup)
        {
            PacketsRegistryIndex.CurrentRuntimeIndex.Set_ProductBackup(product, backup);
        }

        /// <summary>
        /// A GUID used when a product is registered under the Add/Remove - Programs control panel applet
        /// </summary>
        public static Guid GetProductRegistrationID(Guid product)
        {
            return PacketsRegistryIndex.CurrentRuntimeIndex.Get_ProductRegistrationID(product, false);
        }

        /// <summary>
        /// Get the file associated with this index entry
        /// </summary>
        public virtual string IndexFile
        {
            get
            {
                return index;
            }
        }

        /// <summary>
        /// The registration ID for this product
        /// </summary>
        public virtual Guid RegistrationID
        {
            get
            {
                return GetProductRegistrationID(ProductGuid);
            }
        }

        /// <summary>
        /// The name of the product this entry describes
        /// </summary>
        public virtual string ProductName
        {
            get
            {
                // Read at the database root key, not under RootEntry ("Product/Data").
                return Database.RootKey["ProductName"].Value;
            }
            set
            {
                Database.RootKey["ProductName"].Value = value;
            }
        }

        /// <summary>
        /// The version value of the product
        /// </summary>
        public static DoubleVersion ReadProductVersion(Guid product)
        {
            if (!IsProductInstalled(product))
            {
                throw new ProductNotFoundException(product.ToString());
            }
            String index = PacketsRegistryIndex.CurrentRuntimeIndex.Get_ProductIndex(product);
            // The database opened here is disposed as soon as the version has been read.
            using (IDatabase db = LunaDatabaseFactory.Factory.LoadFile(index, DatabaseOpenFileMode.DatabaseOpenExisting, true))
            {
                return ReadProductVersion(db);
            }
        }

        protected static DoubleVersion ReadProductVersion(IDatabase Database)
        {
            if (Database.RootKey.ChildExists("Package/Properties"))
            {
                IDataEntry prop = Database.RootKey.Child("Package/Properties");
                if (prop.FieldExists("Version"))
                {
                    return DatabaseUtils.SafeGetValue<DoubleVersion>(prop["Version"], new DoubleVersion(0, 0, 0, 0));
                }
            }
            return new DoubleVersion(0, 0, 0, 0);
        }

        

        

        /// <summary>
        /// Create a new instance of the LocalPacketIndexEntry Class
        /// </summary>
        /// <param name="guid">the product/packet globally unique identifier</param>
        /// <param name="registrationID">the registration id for Add-Remove - Programs</param>
        /// <param name="canCreate">if disabled and the product is not already installed a ProductNotFoundException is thrown</param>
        /// <param name="template">if canCreate == true, a template might be supplied so the product index is not created empty. If so, the <see>RootEntry</see> property will be equivalent to template.RootKey</param>
        /// <exception cref="ArgumentNullException">thrown when guid == Guid.Empty or registrationID == Guid.Empty and canCreate == true.</exception>
        /// <exception cref="ArgumentException">thrown when template != null and canCreate == false</exception>
        /// <exception cref="ProductNotFoundException">thrown when canCreate == false and the product is not found</exception>
        public LocalProductIndexEntry(Guid guid, Guid registrationID, Boolean canCreate, IDatabase template)
            : this(guid, registrationID, canCreate, template, false)
        {
        }

        private String index = null;
        /// <summary>
        /// Create a new instance of the LocalPacketIndexEntry Class
        /// </summary>
        /// <param name="guid">the product/packet globally unique identifier</param>
        /// <param name="registrationID">the registration id for Add-Remove - Programs</param>
        /// <param name="canCreate">if disabled and the product is not already installed a ProductNotFoundException is thrown</param>
        /// <param name="template">if canCreate == true, a template might be supplied so the product index is not created empty. If so, the <see>RootEntry</see> property will be equivalent to template.RootKey</param>
        /// <exception cref="ArgumentNullException">thrown when guid == Guid.Empty or registrationID == Guid.Empty and canCreate == true.</exception>
        /// <exception cref="ArgumentException">thrown when template != null and canCreate == false</exception>
        /// <exception cref="ProductNotFoundException">thrown when canCreate == false and the product is not found</exception>
        /// <param name="canSkipFullLoad">set to true if load time is important and that only LastWriteTime property is accessed</param>
        public LocalProductIndexEntry(Guid guid, Guid registrationID, Boolean canCreate, IDatabase template, Boolean canSkipFullLoad)
        {
            // Skipping the full load forbids creation. A product that is not installed then throws
            // ProductNotFoundException, and a non-null template throws ArgumentException.
            if (canSkipFullLoad)
                canCreate = false;
            // Cleared so the check below can tell whether index generation already supplied the
            // database.
            database = null;
            this.guid = guid;
            if (guid == Guid.Empty)
                throw new ArgumentNullException("guid");
            if (template != null && !canCreate)
                throw new ArgumentException("Combinaison invalide : template != null et canCreate == false");

            if (!PacketsRegistryIndex.CurrentRuntimeIndex.Is_ProductInstalled(guid))
            {
                // registrationID is checked only when a new entry is created. For an installed
                // product it is ignored.
                if (!canCreate)
                    throw new ProductNotFoundException(String.Format("Produit non installé : {0}", guid));
                else if (registrationID == Guid.Empty)
                    throw new ArgumentNullException("registrationID");
                else
                {
                    // The index is generated first, which also outputs its database. The returned
                    // path is stored in index before the product is registered under it.
                    PacketsRegistryIndex.CurrentRuntimeIndex.RegisterProduct(guid, registrationID,
                        index = PacketsRegistryIndex.CurrentRuntimeIndex.GenerateProductIndexForGuid(guid, true, template, out database), true, false);
                }
            }
            else
            {
                index = PacketsRegistryIndex.CurrentRuntimeIndex.Get_ProductIndex(guid);
            }
            if (database == null)
            {
                // Used for an installed product, or when generation gave no database.
                // canSkipFullLoad is forwarded only here.
                database = PacketsRegistryIndex.CurrentRuntimeIndex.RunningDatabases.GetDatabaseRef(index, true, canSkipFullLoad);
            }
            // Product data lives under "Product/Data". The name and version are read from other
            // keys of the same database.
            this.rootEntry = database.RootKey.Child("Product/Data");
        }

        /// <summary>
        /// Merge a luna database to this index entry. Keys and values having the same name will be overwritten.
        /// </summary>
        /// <param name="Db">the database to merge</param>
        public virtual void MergeDatabase(IDatabase Db)
        {
            DatabaseUtils.Merge(Db, this.Database, true, true, true, true, true, false);
        }

        /// <summary>
        /// Get all products installed on the computer
        /// </summary>
        /// <returns>an array containing all the globally unique identifier for products has determined in their index files.</returns>
        public static Guid[] FindInstalledProducts()
        {
            return PacketsRegistryIndex.CurrentRuntimeIndex.Enum_Products();
        }

        /// <summary>
        /// Fetch the /..../Index/../*.db2 file that corresponds to a product
        /// </summary>
        /// <param name="product">the product globally unique identifier</param>
        /// <returns>a file path</returns>
        public static String FindProductIndex(Guid product)
        {
            return PacketsRegistryIndex.CurrentRuntimeIndex.Get_ProductIndex(product);
        }

        private Boolean disposed = false;

        public virtual void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose the finalizer does not run, so Unload is not called a
            // second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the first call does anything. disposed is set even when disposing is false.
        /// </summary>
        private void Dispose(Boolean disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Unload();
                }
            }
            disposed = true;
        }

        ~LocalProductIndexEntry()
        {
            Unload();
        }

        /// <summary>
        /// Get the root entry of the underlying luna database
        /// </summary>
        public virtual IDataEntry RootEntry
        {
            get
            {
                return rootEntry;
            }
        }

        /// <summary>
        /// Release resources used by the <see>LocalProductIndexEntry</see>, added for convenience.
        /// </summary>
        public virtual void Unload()
        {
            // Repeated calls do nothing once the database is null. Afterwards CheckLoaded makes
            // Commit, Uninstall and Version throw ObjectDisposedException.
            if (database != null)
            {
                database.Close();
                rootEntry = null;
                database = null;
            }
        }

        protected virtual void CheckLoaded()
        {
            if (this.database == null)
                throw new ObjectDisposedException("LocalPacketIndexEntry");
        }

        /// <summary>
        /// Uninstall this product
        /// </summary>
        public virtual void Uninstall()
        {
            // An entry that is already unloaded throws before anything changes. The database is
            // closed before the product is unregistered, and the entry cannot be used afterwards.
            CheckLoaded();
            Unload();
            string filename;
            PacketsRegistryIndex.CurrentRuntimeIndex.UnRegisterProduct(guid, false, out filename);
        }

        /// <summary>
        /// Commits the changes made to the underlying luna database
        /// </summary>
        public virtual void Commit()
        {
            CheckLoaded();
            Utils._sTraceMessage(String.Format("Enregistrement dans un LocalProductIndexEntry vers {0}", this.index));
            // Every commit traces the full call stack along with the target path.
            Utils._sTraceMessage(Environment.StackTrace);
            // Writes to the index path fixed in the constructor.
            database.Commit(index, true);
        }

        /// <summary>
        /// Gets the version of this product
        /// </summary>
        public virtual DoubleVersion Version
        {
            get
            {
                CheckLoaded();
                // Reads this entry's open database rather than reopening the index file as the
                // static overload does.
                return ReadProductVersion(this.Database);
            }
        }

        
    }
}
