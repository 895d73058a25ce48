/*
 * Wraps a database that describes a transform of a product, exposing its metadata and component
 * tree. The constructor loads the Transform node under the root key once. It keeps the Properties
 * child for the typed accessors, each of which reads or writes straight into that entry, and wraps
 * the Components child in a container. Close releases the database and sets it to null, which is
 * also how Closed is computed. The finalizer calls Close, so a package that was never closed still
 * releases its database.
 */
using System;
using DaldeVia.Data;

namespace DaldeVia.Deployment.Package.Transform
{
    public class TransformPackage : MarshalByRefObject
    {
        #region Builders and destroyers

        public TransformPackage(IDatabase database)
        {
            this.database = database;
            ArgumentsHelper.CheckNullArg(database, "database");

            LoadTransformObjects();
        }

        public virtual IDatabase Database
        {
            get { return database; }
        }

        protected virtual IDataEntry Properties
        {
            get { return properties; }
        }

        /// <summary>
        /// Runs once from the constructor; every later property and Components access reuses the
        /// entries cached here.
        /// </summary>
        private void LoadTransformObjects()
        {
            IDataEntry transformNode = database.RootKey.Child("Transform");
            properties = transformNode.Child("Properties");
            components = new PackageComponentsContainer(transformNode.Child("Components"), null);
        }

        ~TransformPackage()
        {
            Close();
        }

        public virtual void Close()
        {
            // The Closed check stops a second call, or the finalizer after an explicit Close, from
            // closing the database again.
            if (!Closed)
            {
                database.Close();
                database = null;
            }
        }

        public virtual bool Closed
        {
            get { return database == null; }
        }

        public virtual void Commit(String FileName)
        {
            database.Commit(FileName, true);
        }

        public virtual Guid TargetProductGuid
        {
            // Read through SafeGetValue with Guid.Empty as the default; the setter stores the
            // value with setValue.
            get { return DatabaseUtils.SafeGetValue(properties["Guid"], Guid.Empty); }
            set { properties["Guid"].setValue(value); }
        }

        public virtual String TargetProductName
        {
            get { return properties["TargetName"].Value; }
            set { properties["TargetName"].Value = value; }
        }

        public virtual String TransformName
        {
            get { return properties["Name"].Value; }
            set { properties["Name"].Value = value; }
        }

        public virtual String TransformDescription
        {
            get { return properties["Description"].Value; }
            set { properties["Description"].Value = value; }
        }

        public virtual String TransformAuthor
        {
            get { return properties["Author"].Value; }
            set { properties["Author"].Value = value; }
        }

        public virtual String TransformCompany
        {
            get { return properties["Company"].Value; }
            set { properties["Company"].Value = value; }
        }

        public virtual Double ExpectedProductVersion
        {
            // Same pattern as the Guid, with 0 as the default version.
            get { return DatabaseUtils.SafeGetValue(properties["ExpectedVersion"], 0d); }
            set { properties["ExpectedVersion"].setValue(value); }
        }

        public virtual Double ToBeProductVersion
        {
            get { return DatabaseUtils.SafeGetValue(properties["ToBeVersion"], 0d); }
            set { properties["ToBeVersion"].setValue(value); }
        }

        #endregion

        public virtual PackageComponentsContainer Components
        {
            get { return components; }
        }

        private PackageComponentsContainer components = null;
        private IDatabase database;
        private IDataEntry properties;
    }
}
