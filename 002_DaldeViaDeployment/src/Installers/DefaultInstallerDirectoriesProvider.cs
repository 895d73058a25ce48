/*
 * Expands path templates for one installation package by substituting named variables.
 * Caller-registered variables go first, then TargetDir when given, then the uninstaller launcher
 * path and the package's own fields. Registered variables are reached only through the
 * AdditionnalVariables property. A subclass overriding that property therefore changes what
 * FormatPath, AddRegisteredVariable and RemoveRegisteredVariable all see. Deriving from
 * MarshalByRefObject lets another application domain use an instance by reference.
 */
using System;
using System.Collections.Generic;
using D = DaldeVia.Deployment;
using DaldeVia.Data.Collections;
using DaldeVia.Deployment;

namespace DaldeVia.Deployment.Installers
{
    public class DefaultInstallerDirectoriesProvider : MarshalByRefObject, Interfaces.IInstallerDirectoriesProvider
    {
        private Package.InstallationPackage package;


        public virtual Package.InstallationPackage Package
        {
            get { return package; }
        }

        /// <summary>
        /// Keys use invariant case-insensitive comparison, so registering "InstallDir" and then
        /// "installdir" hits one entry and the later value wins.
        /// </summary>
        private Dictionary<string, string> additionnalVariables = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        public DefaultInstallerDirectoriesProvider(Package.InstallationPackage package)
        {
            this.package = package;
            ArgumentsHelper.CheckNullArg(package, "package");
        }
        public virtual string FormatPath(string PathFmt, string TargetDir)
        {
            // ParsePath runs before any substitution, so all the replacements below apply to its
            // result; empty registered names are skipped.
            PathFmt = Utils.ParsePath(PathFmt, null);
            foreach (string key in this.AdditionnalVariables.Keys)
                if (key != null && key != "")
                    Utils.ReplaceElem(ref PathFmt, key, this.AdditionnalVariables[key]);

            // A null TargetDir leaves that placeholder unreplaced. The package values below are
            // substituted on every call, and the uninstaller path is recomputed each time.
            if (TargetDir != null) Utils.ReplaceElem(ref PathFmt, "TargetDir", TargetDir);
            Utils.ReplaceElem(ref PathFmt, "Uninstaller", PackageInstallerProvider.ObtainRuntimeLauncherPath(package.ProductGuid,package.ProductName,package.RegistrationID));
            Utils.ReplaceElem(ref PathFmt, "PackageName", this.Package.PackageName);
            Utils.ReplaceElem(ref PathFmt, "ProductName", this.Package.ProductName);
            Utils.ReplaceElem(ref PathFmt, "ProductAuthor", this.Package.ProductAuthor);
            Utils.ReplaceElem(ref PathFmt, "ProductCompany", this.Package.ProductCompany);
            Utils.ReplaceElem(ref PathFmt, "ProductDescription", this.Package.ProductDescription);
            Utils.ReplaceElem(ref PathFmt, "ProductGuid", this.Package.ProductGuid.ToString());
            Utils.ReplaceElem(ref PathFmt, "ProductUrl", this.Package.ProductUrl);
            Utils.ReplaceElem(ref PathFmt, "ProductVersion", this.Package.ProductVersion.ToString());
            Utils.ReplaceElem(ref PathFmt, "ProductDefaultTarget", this.Package.PackageDefaultTargetDir);
            
            return PathFmt;
        }
        protected virtual Dictionary<string, string> AdditionnalVariables
        {
            get { return additionnalVariables; }
        }
        public virtual void AddRegisteredVariable(string variable, string value)
        {
            if (variable == null) throw new ArgumentNullException("variable");
            // Indexer assignment adds or overwrites, so a duplicate name never throws.
            AdditionnalVariables[variable] = value;
        }

        public virtual void RemoveRegisteredVariable(string variable)
        {
            if (variable == null) throw new ArgumentNullException("variable");
            // Removing a name that was never registered does nothing, because Dictionary.Remove
            // just returns false.
            AdditionnalVariables.Remove(variable);
        }
    }
}
