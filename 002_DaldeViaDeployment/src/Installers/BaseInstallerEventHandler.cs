/*
 * Implements every IInstallerEventsHandler hook as an empty method and keeps the package installer
 * provider the handler was created for. A derived handler overrides only the events it reacts to.
 * RollBackHandlersManager derives from this class to route schema, file and directory events to
 * rollback handlers, one per component. Because the class is a MarshalByRefObject, an instance can
 * be used by reference across application domains.
 */
namespace DaldeVia.Deployment.Installers
{
	using System;
	
	using DaldeVia.Windows.Themes;
	
	using DaldeVia.IO.Utils.VFS;
	
	using Interfaces;
	using Sequencers;
	
	using Listers;
	
	public class BaseInstallerEventHandler : MarshalByRefObject, IInstallerEventsHandler
	{
		private PackageInstallerProvider provider = null;
		
		/// <summary>
		/// Virtual, so a subclass can return another provider. RollBackHandlersManager reads it to
		/// build each RollBackHandler and to reach the scheduled install task.
		/// </summary>
		public virtual PackageInstallerProvider InstallerProvider 
		{
			get 
			{ 
				return provider;
			}
		}
		
		public BaseInstallerEventHandler(PackageInstallerProvider provider)
		{
			this.provider = provider;
			ArgumentsHelper.CheckNullArg(provider, "provider");
		}
		
		/// <summary>
		/// The hooks come in Before/After pairs: around schema creation, around component and
		/// directory schema generation, around schema execution, around each step, and around each
		/// file or directory event.
		/// </summary>
		public virtual void OnBeforeCreateSchemas(
			ISequencer sequencer, SchemaMode mode, object param) {}

		public virtual void OnAfterCreateSchemas(
			ISequencer sequencer, SchemaMode mode, object param){}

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
		/// The execution hooks receive the callback used for progress and errors; Config_Progress
		/// passes its bootstrapper as that callback.
		/// </summary>
		public virtual void OnBeforeExecuteSchemas(
			ISequencer sequencer, ISequencerCallBack callBack){}

		public virtual void OnAfterExecuteSchemas(
			ISequencer sequencer, ISequencerCallBack callBack){}

		/// <summary>
		/// Directory and file events carry an event code, the target path and the component files
		/// descriptor. RollBackHandlersManager uses descriptor.Component to pick a rollback
		/// handler.
		/// </summary>
		public virtual void OnBeforeDirectoryEvent(
			InstallHandler_DirectoryEvent eventCode, 
			string TargetDirectoryName, ListersComponentFilesDescriptors descriptor, 
			DaldeVia.IO.Utils.VFS.IVFSDirectory directory){}

		public virtual void OnAfterDirectoryEvent(
			InstallHandler_DirectoryEvent eventCode, 
			string TargetDirectoryName, ListersComponentFilesDescriptors descriptor, 
			DaldeVia.IO.Utils.VFS.IVFSDirectory directory){}

		public virtual void OnBeforeFileEvent(
			InstallHandler_FileEvent eventCode, 
			string TargetFileName, ListersComponentFilesDescriptors descriptor, 
			DaldeVia.IO.Utils.VFS.IVFSFile file){}

		public virtual void OnAfterFileEvent(
			InstallHandler_FileEvent eventCode, 
			string TargetFileName, ListersComponentFilesDescriptors descriptor, 
			DaldeVia.IO.Utils.VFS.IVFSFile file){}

		public virtual void OnBeforeExecuteStep(ISequencer sequencer, 
			DaldeVia.Deployment.Sequencers.ISequencerStep step){}

		public virtual void OnAfterExecuteStep(ISequencer sequencer, 
			DaldeVia.Deployment.Sequencers.ISequencerStep step){}

		/// <summary>
		/// parameters is an untyped array whose layout depends on eventCode. For OnRegistryAction,
		/// RollBackHandlersManager reads a PackageComponent at index 0.
		/// </summary>
		public virtual void OnExtendedEvent(InstallerHandler_ExtendedEvent eventCode, object[] parameters){}

		/// <summary>
		/// Virtual like the other hooks, so a subclass can override it to react when the run is
		/// cancelled.
		/// </summary>
		public virtual void OnCancelled(ISequencer sequencer){}
	}
}
