/*
 * Receives notifications as a sequencer builds and runs its schemas, plus events for single files
 * and directories and a catch-all extended event. Most hooks come in Before/After pairs around the
 * same action, and each pair has the same parameters, so one handler can compare state before and
 * after.
 */
namespace DaldeVia.Deployment.Installers.Interfaces
{
    using DaldeVia.Deployment.Listers;
    using DaldeVia.Deployment.Package;
    using DaldeVia.Deployment.Sequencers;
    using DaldeVia.IO.Utils.VFS;

    public interface IInstallerEventsHandler
    {
        /// <summary>
        /// Takes the same mode and param pair that ISequencer.CreateSchemas accepts.
        /// </summary>
        void OnAfterCreateSchemas(ISequencer sequencer, SchemaMode mode, object param);
        /// <summary>
        /// Directory events carry both the target path string and the virtual file system directory
        /// it maps to.
        /// </summary>
        void OnAfterDirectoryEvent(InstallHandler_DirectoryEvent eventCode, string TargetDirectoryName, ListersComponentFilesDescriptors descriptor, IVFSDirectory directory);
        /// <summary>
        /// Receives the same callback type that ISequencer.ExecuteShemas takes, so a handler can
        /// report progress or errors through it.
        /// </summary>
        void OnAfterExecuteSchemas(ISequencer sequencer, ISequencerCallBack callBack);
        void OnAfterExecuteStep(ISequencer sequencer, ISequencerStep step);
        /// <summary>
        /// File events carry the target path and the virtual file system file, along with the
        /// component file descriptors.
        /// </summary>
        void OnAfterFileEvent(InstallHandler_FileEvent eventCode, string TargetFileName, ListersComponentFilesDescriptors descriptor, IVFSFile file);
        void OnAfterGenerateComponentSchemas(ISequencer sequencer, PackageComponent component);
        void OnAfterGenerateDirectorySchemas(ISequencer sequencer, PackageComponent packageComponent, IVFSDirectory directory);
        void OnBeforeCreateSchemas(ISequencer sequencer, SchemaMode mode, object param);
        void OnBeforeDirectoryEvent(InstallHandler_DirectoryEvent eventCode, string TargetDirectoryName, ListersComponentFilesDescriptors descriptor, IVFSDirectory directory);
        void OnBeforeExecuteSchemas(ISequencer sequencer, ISequencerCallBack callBack);
        void OnBeforeExecuteStep(ISequencer sequencer, ISequencerStep step);
        void OnBeforeFileEvent(InstallHandler_FileEvent eventCode, string TargetFileName, ListersComponentFilesDescriptors descriptor, IVFSFile file);
        void OnBeforeGenerateComponentSchemas(ISequencer sequencer, PackageComponent component);
        void OnBeforeGenerateDirectorySchemas(ISequencer sequencer, PackageComponent packageComponent, IVFSDirectory directory);
        /// <summary>
        /// Only the sequencer is passed, with no step or callback.
        /// </summary>
        void OnCancelled(ISequencer sequencer);
        /// <summary>
        /// The parameters arrive as an untyped array, so a handler must interpret them according to
        /// eventCode.
        /// </summary>
        void OnExtendedEvent(InstallerHandler_ExtendedEvent eventCode, object[] parameters);
    }
}
