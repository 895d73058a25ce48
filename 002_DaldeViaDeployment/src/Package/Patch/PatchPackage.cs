/*
 * Stores a patch as a generic object database. A Patch node under the root holds a Properties node
 * for the patch name and description and a Sequences node wrapped in a PatchSequenceList. Every
 * constructor ends with InitObjects, so these handles exist before any property is used.
 * FindPatchSequence selects the sequence whose old product information matches a given installed
 * version.
 */
using System;
using System.Collections.Generic;

using DaldeVia.Data;
using DaldeVia.Data.Collections;
using DaldeVia.Windows;
using DaldeVia.Data.Models;
using DaldeVia.Data.Implementations.Luna;
using DaldeVia.Deployment.Driver;
using System.Reflection;

using System.IO;
using DaldeVia.IO;

namespace DaldeVia.Deployment.Package.Patch
{
    public class PatchPackage : GenericObjectDatabase
    {
        /// <summary>
        /// Without arguments, a new database is created from the Luna factory.
        /// </summary>
        public PatchPackage()
            : this(LunaDatabaseFactory.Factory.Create())
        {

        }

        private IDataEntry patchDatas = null;
        private IDataEntry patchProperties = null;
        private PatchSequenceList patchSequences = null;

        public PatchPackage(IDatabase database)
            : base(database)
        {
            InitObjects();
        }

        public PatchPackage(IStreamObject Source, bool CloseOnFinish)
            : base(Source, CloseOnFinish)
        {
            InitObjects();
        }


        public PatchPackage(string FileName, bool ReadOnly)
            : base(FileName, ReadOnly)
        {
            InitObjects();
        }

        /// <summary>
        /// Resolves the Patch, Properties and Sequences entries once and keeps them, so later
        /// accessors return the same handles.
        /// </summary>
        private void InitObjects()
        {
            patchDatas             = RootKey.Child("Patch");
            patchProperties        = patchDatas.Child("Properties");
            patchSequences         = new PatchSequenceList(patchDatas.Child("Sequences"));
        }

        public virtual IDataEntry PatchDatas
        {
            get { return patchDatas; }
        }

        public virtual IDataEntry PatchProperties
        {
            get { return patchProperties; }
        }

        /// <summary>
        /// Read and written through the Properties entry by key; this object keeps no copy of the
        /// value.
        /// </summary>
        public virtual string PatchGlobalName
        {
            get { return PatchProperties["PatchGlobalName"].Value; }
            set { PatchProperties["PatchGlobalName"].Value = value;  }
        }

        public virtual string PatchGlobalDescription
        {
            get { return PatchProperties["PatchGlobalDescription"].Value; }
            set { PatchProperties["PatchGlobalDescription"].Value = value; }
        }

        public virtual PatchSequenceList PatchSequences
        {
            get { return patchSequences; }
        }

        /// <summary>
        /// Matches on version equality and exact double equality of the minor version. With
        /// throwOnError false, zero matches or several matches both return null. For example, two
        /// sequences from 1.0|2 throw AmbiguousMatchException only when throwing.
        /// </summary>
        public virtual PatchSequence FindPatchSequence(DoubleVersion productVersion, double productMinorVersion , bool throwOnError)
        {
            // Collects every match instead of stopping at the first one, so duplicates can be
            // counted.
            List<PatchSequence> pl = new List<PatchSequence>();
            foreach (PatchSequence ps in PatchSequences.Values)
            {
                if (ps.OldProductInfo.ProductVersion.Equals(productVersion) && ps.OldProductInfo.ProductMinorVersion == productMinorVersion)
                {
                    pl.Add(ps);
                }
            }

            // When throwing is requested, these checks leave exactly one match, which the code
            // below returns.
            if (throwOnError)
            {
                if (pl.Count < 1)
                    throw new PatchSequenceNotFoundException(string.Format("Aucun résultat pour le produit {0}|{1}", productVersion, productMinorVersion));

                if (pl.Count > 1)
                    throw new AmbiguousMatchException(string.Format("Plusieurs sequences trouvées pour le produit {0}|{1}", productVersion, productMinorVersion));
            }

            if (pl.Count == 1)
                return pl[0];

            return null;
        }

    }
}
