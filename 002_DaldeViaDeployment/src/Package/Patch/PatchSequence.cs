/*
 * A patch sequence is read from one data entry, and each of its three parts is built from a child
 * entry named after its property. PatchProductInfo holds one product's identity, text and version.
 * Each of its setters stores the value in the field and then calls Save with that property's name.
 * The field is assigned first, so Save always sees the new value.
 */
using System;

using DaldeVia.Data;
using DaldeVia.Data.Models;
using DaldeVia.Deployment.Driver;

namespace DaldeVia.Deployment.Package.Patch
{
    /// <summary>
    /// One way through a patch: the product it applies to (OldProductInfo), the product it gives
    /// (NewProductInfo) and the root section of the items to apply.
    /// </summary>
    public class PatchSequence : CustomDbObject
    {
        private PatchProductInfo oldProductInfo;
        private PatchProductInfo newProductInfo;
        private PatchSection primarySection;

        /// <summary>
        /// The three parts are built only once, here. Each property then returns the same instance,
        /// so every change made through it stays under this sequence's key.
        /// </summary>
        public PatchSequence(IDataEntry key)
            : base(key)
        {
            // Old and new product info share one type but use separate child entries, so writing
            // one never changes the other.
            oldProductInfo = new PatchProductInfo(key.Child("OldProductInfo"));
            newProductInfo = new PatchProductInfo(key.Child("NewProductInfo"));
            // The root section of a sequence cannot be deleted.
            primarySection = new PatchSection(key.Child("PrimarySection"), false);
        }

        public virtual PatchProductInfo OldProductInfo
        {
            get { return oldProductInfo; }
        }

        public virtual PatchProductInfo NewProductInfo
        {
            get { return newProductInfo; }
        }

        public virtual PatchSection PrimarySection
        {
            get { return primarySection; }
        }
    }

    /// <summary>
    /// Product information of a sequence, with the same types as those of InstallationPackage.
    /// Each property is saved in the field of the same name.
    /// </summary>
    public class PatchProductInfo : SerializableDbObjectAttributed
    {
        private Guid productGuid = Guid.Empty;
        private string productName = "";
        private string productDescription = "";
        private string productAuthor = "";
        private string productCompany = "";
        private string productUrl = "";
        private DoubleVersion productVersion = new DoubleVersion(0, 0, 0, 0);
        private double productMinorVersion = 0D;

        public PatchProductInfo(IDataEntry key)
            : base(key)
        {
        }

        protected override bool SerializePropertiesByDefault
        {
            get { return true; }
        }

        public virtual Guid ProductGuid
        {
            get { return productGuid; }
            // Each assignment calls Save on its own. Setting all eight properties therefore makes
            // eight separate Save calls, one per property name.
            set { productGuid = value; this.Save("ProductGuid"); }
        }

        public virtual string ProductName
        {
            get { return productName; }
            set { productName = value; this.Save("ProductName"); }
        }

        public virtual string ProductDescription
        {
            get { return productDescription; }
            set { productDescription = value; this.Save("ProductDescription"); }
        }

        public virtual string ProductAuthor
        {
            get { return productAuthor; }
            set { productAuthor = value; this.Save("ProductAuthor"); }
        }

        public virtual string ProductCompany
        {
            get { return productCompany; }
            set { productCompany = value; this.Save("ProductCompany"); }
        }

        public virtual string ProductUrl
        {
            get { return productUrl; }
            set { productUrl = value; this.Save("ProductUrl"); }
        }

        public virtual DoubleVersion ProductVersion
        {
            get { return productVersion; }
            // Assigning this property replaces the whole version value, and that value is then
            // passed to Save under the name "ProductVersion".
            set { productVersion = value; this.Save("ProductVersion"); }
        }

        public virtual double ProductMinorVersion
        {
            get { return productMinorVersion; }
            set { productMinorVersion = value; this.Save("ProductMinorVersion"); }
        }
    }
}
