/*
 * Holds the merge modules of one installation package, keyed by Guid, with keys stored as
 * case-insensitive strings. Each module created here is hooked so that, once it unloads, the
 * collection drops it from its running objects. Unload sets that off for every running module.
 */
using System;
using System.Collections.Generic;

using DaldeVia.Data;
using DaldeVia.Data.Collections;
using DaldeVia.Data.Models;

namespace DaldeVia.Deployment.Package
{
    public class PackageMergeModulesContainer
        : CustomDbObjectCollection<Guid, PackageMergeModule>
    {
        public PackageMergeModulesContainer(IDataEntry key, InstallationPackage parentPackage): base(key)
        {
            ParentPackage = parentPackage;
        }

        public virtual InstallationPackage ParentPackage
        {
            get;
            protected set;
        }

        public virtual void Unload()
        {
            // Running modules are copied out first because each unload can remove entries from
            // RunningObjects, which would break an enumeration in progress.
            List<PackageMergeModule> mods = new List<PackageMergeModule>();
            foreach(PackageMergeModule mod in RunningObjects.Values)
            {
                mods.Add(mod);
            }
            foreach(PackageMergeModule mod in mods)
            {
                mod.Unload();
            }
        }
        protected override NotCaseSensitiveString KeyToString(Guid key)
        {
            return key.ToString();
        }
        protected override Guid StringToKey(NotCaseSensitiveString value)
        {
            // Text not in Guid format makes this throw.
            return new Guid(value);
        }

        protected override PackageMergeModule protectedGetChild(IDataEntry child)
        {
            var mod = new PackageMergeModule(child, ParentPackage);
            // The lambda captures this exact instance, so removal does not depend on the event's
            // sender.
            mod.OnAfterUnload += (sender, e) => this.HandleModuleUnloading(mod);
            return mod;
        }


        protected virtual void HandleModuleUnloading(PackageMergeModule mod)
        {
            // Collects every entry holding this module before removing any, so the enumeration is
            // not changed mid-loop.
            var toRemove = new List<KeyValuePair<IDataEntry, PackageMergeModule>>();
            foreach(var pair in RunningObjects)
            {
                if (pair.Value==mod) toRemove.Add(pair);
            }
            foreach (var entry in toRemove)
            {
                RunningObjects.Remove(entry.Key);
            }
        }

    }
}
