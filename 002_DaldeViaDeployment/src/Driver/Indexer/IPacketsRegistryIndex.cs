/*
 * Describes a registry of installed products keyed by product Guid. For each product it holds a
 * registration ID, an index file path, a backup Guid and a long timestamp, with enumeration and
 * unregistration. Lookups taking throwOnFail let the caller choose between an exception and a
 * non-throwing result.
 */
using System;
using DaldeVia.Data;
using DaldeVia.Data.Models;

namespace DaldeVia.Deployment.Driver.Indexer
{
    public interface IPacketsRegistryIndex
    {
        String Get_ProductIndexDir();
        bool Is_ProductInstalled(Guid product);
        void RegisterProduct(Guid product, Guid registrationID, string package_index, bool delete_index_on_uninstall, bool can_replace);
        string Get_ProductIndex(Guid product);
        Guid Get_ProductRegistrationID(Guid product, bool throwOnFail);
        Guid[] Enum_Products();
        /// <summary>
        /// Hands back the product's index path through index_file, a string of the kind
        /// Product_Delete_Index accepts.
        /// </summary>
        void UnRegisterProduct(Guid product,bool forceKeepIndex,out String index_file);
        void Product_Delete_Index(string index_file);
        Guid Get_ProductBackup(Guid product, bool throwOnFail);
        void Set_ProductBackup(Guid product, Guid backup);
        long Get_ProductTimeStamp(Guid product);
        void Set_ProductTimeStamp(Guid product, long newValue);
        RunningDatabaseManager RunningDatabases { get; }
        string GenerateProductIndexForGuid(Guid guid, bool canReplace,IDatabase template, out IDatabase GeneratedDatabase);
    }
}
