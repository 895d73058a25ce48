using System;
using DaldeVia.Data.Models;
using DaldeVia.Data;
using DaldeVia.Data.Implementations.Luna;
namespace DaldeVia.Deployment.Driver
{
    /// <summary>
    /// Singleton class for DaldeVia Database Management.
    /// </summary>
    public class DatabasesManager : RunningDatabaseManager
    {
        /// <summary>
        /// Separate manager instance from the one this class inherits from; it is not read anywhere
        /// in this class.
        /// </summary>
        private RunningDatabaseManager driver = new RunningDatabaseManager(LunaDatabaseFactory.Factory);
        private static DatabasesManager manager = null;
        /// <summary>
        /// Private so instances come only from Manager; base construction runs first, then legacy
        /// mode is forced off.
        /// </summary>
        private DatabasesManager(): base(LunaDatabaseFactory.Factory)
        {            
            this.LegacyReadOnly = false;
        }

        /// <summary>
        /// Returns singleton instance of DatabasesManager class.
        /// </summary>
        public static DatabasesManager Manager
        {
            get
            {
                // Lazy creation with no lock: two threads reading Manager at once can each build
                // an instance.
                if (manager == null)
                    manager = new DatabasesManager();

                return manager;
            }

        }


        /// <summary>
        /// Always false; setting it to true results in an Exception.
        /// </summary>
        public override bool LegacyReadOnly
        {
            set
            {
                // Only true is rejected; assigning false is accepted and does nothing, since the
                // getter always answers false.
                if (value)
                    throw new System.NotSupportedException("Le gestionnaire ne peut pas être utilisé en mode Legacy pour l'installeur");
            }
            get
            {
                return false;
            }
        }
    }
}
