/*
 * Provides the same set of empty IInstallerEventsHandler hooks as BaseInstallerEventHandler, but
 * without holding or requiring a PackageInstallerProvider. A subclass overrides only the events it
 * needs, and every hook it leaves alone does nothing. As a MarshalByRefObject, an instance can be
 * used by reference across application domains.
 */
namespace DaldeVia.Deployment.Installers.Interfaces
{
    using Sequencers;

    /// <summary>
	/// Base Installer StdEvents Handler.
	/// </summary>
	public class BaseInstallerEventHandlers : System.MarshalByRefObject, IInstallerEventsHandler
	{
	
		/// <summary>
		/// Schema creation hooks receive the SchemaMode and an opaque param; the default ignores
		/// both.
		/// </summary>
		public virtual void OnBeforeCreateSchemas(
			ISequencer sequencer, SchemaMode mode, object param) {}

		public virtual void OnAfterCreateSchemas(
			ISequencer sequencer, SchemaMode mode, object param){}

		/// <summary>
		/// Component and directory generation hooks name the PackageComponent being processed,
		/// which is the key a rollback manager uses to find its per-component handler.
		/// </summary>
		public virtual void OnBeforeGenerateComponentSchemas(
			ISequencer sequencer, Package.PackageComponent component){}

		public virtual void OnAfterGenerateComponentSchemas(
			ISequencer sequencer, Package.PackageComponent component){}

		public virtual void OnBeforeGenerateDirectorySchemas(
			ISequencer sequencer, Package.PackageComponent packageComponent, 
			DaldeVia.IO.Utils.VFS.IVFSDirectory directory){}

		public virtual void OnAfterGenerateDirectorySchemas(
			ISequencer sequencer, Package.PackageComponent packageComponent, 
			DaldeVia.IO.Utils.VFS.IVFSDirectory directory){}

		/// <summary>
		/// The execution hooks receive the callback that reports progress and errors, for example a
		/// bootstrapper.
		/// </summary>
		public virtual void OnBeforeExecuteSchemas(
			ISequencer sequencer, ISequencerCallBack callBack){}

		public virtual void OnAfterExecuteSchemas(
			ISequencer sequencer, ISequencerCallBack callBack){}

		/// <summary>
		/// Directory and file hooks are called in pairs around one event code for one target path,
		/// and they carry the component files descriptor.
		/// </summary>
		public virtual void OnBeforeDirectoryEvent(
			InstallHandler_DirectoryEvent eventCode, 
			string TargetDirectoryName, Listers.ListersComponentFilesDescriptors descriptor, 
			DaldeVia.IO.Utils.VFS.IVFSDirectory directory){}

		public virtual void OnAfterDirectoryEvent(
			InstallHandler_DirectoryEvent eventCode, 
			string TargetDirectoryName, Listers.ListersComponentFilesDescriptors descriptor, 
			DaldeVia.IO.Utils.VFS.IVFSDirectory directory){}

		public virtual void OnBeforeFileEvent(
			InstallHandler_FileEvent eventCode, 
			string TargetFileName, Listers.ListersComponentFilesDescriptors descriptor, 
			DaldeVia.IO.Utils.VFS.IVFSFile file){}

		public virtual void OnAfterFileEvent(
			InstallHandler_FileEvent eventCode, 
			string TargetFileName, Listers.ListersComponentFilesDescriptors descriptor, 
			DaldeVia.IO.Utils.VFS.IVFSFile file){}

		/// <summary>
		/// Step hooks run once before and once after each sequencer step.
		/// </summary>
		public virtual void OnBeforeExecuteStep(ISequencer sequencer, 
			ISequencerStep step){}

		public virtual void OnAfterExecuteStep(ISequencer sequencer, 
			ISequencerStep step){}

		/// <summary>
		/// parameters is positional, and what each slot holds depends on eventCode.
		/// </summary>
		public virtual void OnExtendedEvent(InstallerHandler_ExtendedEvent eventCode, object[] parameters){}

		/// <summary>
		/// Virtual like the other hooks, so a subclass can override it to react when the run is
		/// cancelled.
		/// </summary>
		public virtual void OnCancelled(ISequencer sequencer){}
	}

}
