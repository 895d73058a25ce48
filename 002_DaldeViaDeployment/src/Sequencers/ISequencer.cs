/*
 * Builds a list of steps for a schema mode with CreateSchemas, then runs them with ExecuteShemas.
 * It also gives the steps and listeners access to the generated descriptors, the event listener,
 * the registry handler and the rollback manager.
 */
namespace DaldeVia.Deployment.Sequencers
{
    using DaldeVia.Deployment.Installers;
    using DaldeVia.Deployment.Installers.DreamWorker.Workers.Registry;
    using DaldeVia.Deployment.Installers.Interfaces;
    using DaldeVia.Deployment.Listers;
    using System;
    using System.Collections.Generic;

    public interface ISequencer
    {
        void CreateSchemas(SchemaMode mode, object param);
        /// <summary>
        /// Returns a success flag, and takes the callback that receives progress and cancellation.
        /// </summary>
        bool ExecuteShemas(ISequencerCallBack callBack);

        /// <summary>
        /// Descriptors are keyed by Guid, one entry for each key.
        /// </summary>
        Dictionary<Guid, ListersComponentFilesDescriptors> GeneratedDescriptors { get; }

        IInstallerEventsHandler EventsListenner { get; }

        RegistryInstallationHandler RegistryInstallationHandler { get; }

        PackageInstallerProvider InstallerProvider { get; }

        bool CanCancel { get; }

        int SchemasStepCount { get; }
        RollBackHandlersManager RollBackManager { get; }

        List<ISequencerStep> Schemas { get; }
    }
}
