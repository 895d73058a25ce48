/*
 * Acts as the top-level rollback handler for one run. It listens to installer events, creates a
 * RollBackHandler for a PackageComponent the first time an event names that component, and
 * forwards each event to that handler. Events that carry no component, such as schema creation,
 * execution and steps, go only to the handlers that exist at that moment. ExecuteRollBack rolls
 * back every component handler, then runs the instance-level rollback delegates, then the
 * provider's scheduled install task; each failure is reported to the callback and the rest
 * continue. Events raised by the handlers are re-raised through this object's own events.
 */
namespace DaldeVia.Deployment.Installers
{
	using System;
	using System.Collections.Generic;
	
	using IO.Utils.VFS;
	using IO.Utils.BackupStorage;
	
	using Sequencers;
	using Interfaces;
	
	using Sequencers.Standards;
	
	using Package;
	using Listers;
	using Handlers;
	
	using Data;
	
	public class RollBackHandlersManager : BaseInstallerEventHandler, IRollBackHandler
	{
		/// <summary>
		/// Passed into every RollBackHandler this manager creates.
		/// </summary>
		private BackupEntry backup = null;
		
		/// <summary>
		/// These delegates run after all component rollbacks, in list order. Each one that succeeds
		/// advances the progress index by one.
		/// </summary>
		private List<DelegateInvokerStep.DelegateInvokerMethod> instanceRollBackActions = 
			new List<DelegateInvokerStep.DelegateInvokerMethod>();
		
		/// <summary>
		/// Holds one handler per component. LoadRollBackForComponent reuses the entry for a
		/// component that is already present instead of creating a second one.
		/// </summary>
		private Dictionary<PackageComponent, IRollBackHandler> generatedComponentsRollBacks = 
			new Dictionary<PackageComponent, IRollBackHandler>();
		
		public RollBackHandlersManager(PackageInstallerProvider provider, BackupEntry backup) : base(provider)
		{
			this.backup = backup;
			ArgumentsHelper.CheckNullArg(provider, "provider");
			ArgumentsHelper.CheckNullArg(backup, "backup");
		}
		
		/// <summary>
		/// Forwards the file name to every component handler created so far. If no handler exists
		/// yet, the name is not recorded anywhere.
		/// </summary>
		public virtual void AddFileToDelete(string TargetFileName)
		{
			foreach (IRollBackHandler handler in this.GeneratedComponentsRollBacks.Values)
			{
				handler.AddFileToDelete(TargetFileName);
			}
		}

		public virtual BackupEntry Backup 
		{ 
			get 
			{
				return backup;
			}
		}

		public virtual List<DelegateInvokerStep.DelegateInvokerMethod> InstanceRollBackActions 
		{ 
			get 
			{
				return instanceRollBackActions;
			}
		}

		public virtual bool ExecuteRollBack(ISequencerCallBack callBack)
		{
			// Component handlers run first. The result of each handler's ExecuteRollBack does not
			// change what happens next. An exception is traced and reported, and the remaining
			// handlers still run.
			foreach (IRollBackHandler handler in this.GeneratedComponentsRollBacks.Values)
			{
				try
				{
					if (!handler.ExecuteRollBack(callBack))
					{
					}
				}
				catch(Exception ex)
				{
					Utils.TraceException(ex, true);
					callBack.OnReportError("Erreur pendant le rollBack", ex.ToString(), ex);
				}
			}

			int index, maxIndex;
			// Progress continues from the callback's current index. Example: at 10 of 20, three
			// successful actions report 11, 12 and 13. A failing action is reported and does not
			// advance the index.
			callBack.GetCurrentIndex(out index, out maxIndex);
			
			foreach (DelegateInvokerStep.DelegateInvokerMethod rollBackAction 
				in this.InstanceRollBackActions)
			{
				try
				{
					rollBackAction(callBack);
					
					// Move Index
					index++;
					callBack.OnMoveIndex(index, maxIndex);
				}
				catch(Exception ex)
				{
					Utils.TraceException(ex, true);
					callBack.OnReportError("Erreur pendant le rollBack", ex.ToString(), ex);
				}
			}
			
			try
			{
				// Runs last, whatever happened before it, and any exception it throws is reported
				// like the others.
				this.InstallerProvider.SheduledInstallTask.Execute(callBack);
			}
			catch(Exception ex)
			{
				Utils.TraceException(ex, true);
				callBack.OnReportError("Erreur pendant le rollBack", ex.ToString(), ex);
			}
			// Returns true whenever it gets here, whatever the individual handlers returned.
			return true;
		}
		
		/// <summary>
		/// Subscribes this manager's Raise methods to the handler's five events, so subscribers of
		/// this manager hear every registered handler. Registering the same handler twice would
		/// relay each of its events twice.
		/// </summary>
		public virtual void AddRegisteredRollBackHandler(IRollBackHandler handler)
		{
			ArgumentsHelper.CheckNullArg(handler, "handler");
			
			handler.OnAfterRollBackExecute 
				+= new RollBackExecuteEvent(RaiseOnAfterRollBackExecute);
			handler.OnBeforeDeleteFile 
				+= new RollBackBackupCreateEvent(RaiseOnBeforeDeleteFile);

			handler.OnBeforeReplaceFile
				+= new RollBackBackupCreateEvent(RaiseOnBeforeReplaceFile);

			handler.OnBeforeRollBackExecute
				+= new RollBackExecuteEvent(RaiseOnBeforeRollBackExecute);
			
			handler.OnRollBackSilentError
				+= new RollBackErrorEvent(RaiseOnRollBackSilentError);

		}
		public event RollBackExecuteEvent OnAfterRollBackExecute;
		
		/// <summary>
		/// Relays the handler's event. Because cancel is passed by ref, a value set by a subscriber
		/// reaches the handler that raised the event.
		/// </summary>
		protected virtual void RaiseOnAfterRollBackExecute(int progress, 
			int max, IDataEntry key, bool success, ref bool cancel)
		{
			if (OnAfterRollBackExecute != null) OnAfterRollBackExecute(
				progress, max, key, success, ref cancel);
		}
		public event RollBackBackupCreateEvent OnBeforeDeleteFile;
		
		/// <summary>
		/// cancelBackup is passed by ref, so a value set by a subscriber reaches the handler that
		/// raised the event.
		/// </summary>
		protected virtual void RaiseOnBeforeDeleteFile(
			string TargetFileName, IVFSFile file, ref bool cancelBackup)
		{
			if (OnBeforeDeleteFile!=null) OnBeforeDeleteFile(
				TargetFileName, file, ref cancelBackup);
		}
		public event RollBackBackupCreateEvent OnBeforeReplaceFile;
		
		protected virtual void RaiseOnBeforeReplaceFile(
			string TargetFileName, IVFSFile file, ref bool cancelBackup)
		{
			if (OnBeforeReplaceFile!=null) OnBeforeReplaceFile(
				TargetFileName, file, ref cancelBackup);
		}
		public event RollBackExecuteEvent OnBeforeRollBackExecute;
		
		protected virtual void RaiseOnBeforeRollBackExecute(int progress, 
			int max, IDataEntry key, bool success, ref bool cancel)
		{
			if (OnBeforeRollBackExecute != null) OnBeforeRollBackExecute(
				progress, max, key, success, ref cancel);
		}
		public event RollBackErrorEvent OnRollBackSilentError;
		
		protected virtual void RaiseOnRollBackSilentError(Exception ex)
		{
			if (OnRollBackSilentError != null) OnRollBackSilentError(ex);
		}
		/// <summary>
		/// Total rollback steps are the instance actions plus each component handler's StepCount.
		/// Example: 2 actions and handlers with 5 and 3 steps give 10.
		/// </summary>
		public virtual int StepCount 
		{ 
			get 
			{
				int cnt = InstanceRollBackActions.Count;
				
				foreach (IRollBackHandler handler in this.GeneratedComponentsRollBacks.Values)
				{
					cnt += handler.StepCount;
				}
				
				return cnt;
			}
		}
		
				
		public virtual Dictionary<PackageComponent, IRollBackHandler> GeneratedComponentsRollBacks
		{ 
			get 
			{
				return generatedComponentsRollBacks;
			}
		}
		
		/// <summary>
		/// Creates a handler only on first request. Its data list is built on the component's
		/// ElementsKey child "RollBack", and the handler is stored and registered for event
		/// relaying before it is returned.
		/// </summary>
		public virtual IRollBackHandler LoadRollBackForComponent(PackageComponent component)
		{
			if (GeneratedComponentsRollBacks.ContainsKey(component)) 
				return GeneratedComponentsRollBacks[component];
			else
			{
				RollBackHandler rollBackHandler = new RollBackHandler(
					InstallerProvider, Backup, 
					new DaldeVia.Data.Collections.DataEntryList(
						component.ElementsKey.Child("RollBack")), component);
				
				GeneratedComponentsRollBacks[component] = rollBackHandler;
				AddRegisteredRollBackHandler(rollBackHandler);
				return rollBackHandler;
			}
		}

		public override void OnAfterCreateSchemas(
			ISequencer sequencer, SchemaMode mode, object param)
		{
			// Schema creation carries no component, so only handlers that already exist receive
			// it.
			foreach (IRollBackHandler handler in this.GeneratedComponentsRollBacks.Values)
			{
				handler.OnAfterCreateSchemas(sequencer, mode, param);
			}
		}

		public override void OnAfterDirectoryEvent(DaldeVia.Deployment.Installers.Interfaces.InstallHandler_DirectoryEvent eventCode, string TargetDirectoryName, DaldeVia.Deployment.Listers.ListersComponentFilesDescriptors descriptor, DaldeVia.IO.Utils.VFS.IVFSDirectory directory)
		{
			// The descriptor's component selects the handler that records this directory event,
			// creating it if needed.
			this.LoadRollBackForComponent(descriptor.Component).OnAfterDirectoryEvent(eventCode, 
			                                                                     TargetDirectoryName, descriptor, directory);
		}

		public override void OnAfterExecuteSchemas(ISequencer sequencer, ISequencerCallBack callBack)
		{
			// Sent only to handlers created so far.
			foreach (IRollBackHandler handler in this.GeneratedComponentsRollBacks.Values)
			{
				handler.OnAfterExecuteSchemas(sequencer, callBack);
			}
		}

		public override void OnAfterExecuteStep(ISequencer sequencer, ISequencerStep step)
		{
			foreach (IRollBackHandler handler in this.GeneratedComponentsRollBacks.Values)
			{
				handler.OnAfterExecuteStep(sequencer, step);
			}
		}

		public override void OnAfterFileEvent(InstallHandler_FileEvent eventCode, string TargetFileName, DaldeVia.Deployment.Listers.ListersComponentFilesDescriptors descriptor, DaldeVia.IO.Utils.VFS.IVFSFile file)
		{
			// The descriptor's component selects the handler that records this file event,
			// creating it if needed.
			this.LoadRollBackForComponent(descriptor.Component).OnAfterFileEvent(eventCode, 
			                                                                     TargetFileName, descriptor, file);
		}

		public override void OnAfterGenerateComponentSchemas(ISequencer sequencer, PackageComponent component)
		{
			// This is usually the first event that creates a component's handler during
			// generation.
			this.LoadRollBackForComponent(component).OnAfterGenerateComponentSchemas(sequencer, 
			                                                                     component);
		}

		public override void OnAfterGenerateDirectorySchemas(ISequencer sequencer, Package.PackageComponent packageComponent, DaldeVia.IO.Utils.VFS.IVFSDirectory directory)
		{
			this.LoadRollBackForComponent(packageComponent).OnAfterGenerateDirectorySchemas(sequencer, 
			                                                                     packageComponent, directory);
		}

		public override void OnBeforeCreateSchemas(ISequencer sequencer, SchemaMode mode, object param)
		{
			// Sent only to handlers that exist before schema creation starts. On a fresh manager
			// that set is empty.
			foreach (IRollBackHandler handler in this.GeneratedComponentsRollBacks.Values)
			{
				handler.OnBeforeCreateSchemas(sequencer, mode, param);
			}
		}

		public override void OnBeforeDirectoryEvent(InstallHandler_DirectoryEvent eventCode, string TargetDirectoryName, DaldeVia.Deployment.Listers.ListersComponentFilesDescriptors descriptor, DaldeVia.IO.Utils.VFS.IVFSDirectory directory)
		{
			this.LoadRollBackForComponent(descriptor.Component).OnBeforeDirectoryEvent(eventCode, 
			                                                                     TargetDirectoryName, descriptor, directory);
		}

		public override void OnBeforeExecuteSchemas(ISequencer sequencer, ISequencerCallBack callBack)
		{
			foreach (IRollBackHandler handler in this.GeneratedComponentsRollBacks.Values)
			{
				handler.OnBeforeExecuteSchemas(sequencer, callBack);
			}
		}

		public override void OnBeforeExecuteStep(ISequencer sequencer, ISequencerStep step)
		{
			foreach (IRollBackHandler handler in this.GeneratedComponentsRollBacks.Values)
			{
				handler.OnBeforeExecuteStep(sequencer, step);
			}
		}

		public override void OnBeforeFileEvent(InstallHandler_FileEvent eventCode, string TargetFileName, DaldeVia.Deployment.Listers.ListersComponentFilesDescriptors descriptor, DaldeVia.IO.Utils.VFS.IVFSFile file)
		{
			this.LoadRollBackForComponent(descriptor.Component).OnBeforeFileEvent(eventCode, 
			                                                                     TargetFileName, descriptor, file);
		}

		public override void OnBeforeGenerateComponentSchemas(ISequencer sequencer, PackageComponent component)
		{
			this.LoadRollBackForComponent(component).OnBeforeGenerateComponentSchemas(sequencer, 
			                                                                     component);
		}

		public override void OnBeforeGenerateDirectorySchemas(ISequencer sequencer, Package.PackageComponent packageComponent, DaldeVia.IO.Utils.VFS.IVFSDirectory directory)
		{
			this.LoadRollBackForComponent(packageComponent).OnBeforeGenerateDirectorySchemas(sequencer, 
			                                                                     packageComponent, directory);
		}

		/// <summary>
		/// For OnRegistryAction, parameters[0] must be the PackageComponent. Loading its handler
		/// first ensures the broadcast below reaches it. Other event codes create no handler.
		/// </summary>
		public override void OnExtendedEvent(InstallerHandler_ExtendedEvent eventCode, object[] parameters)
		{
			PackageComponent component = null;
			
			switch (eventCode)
			{
				case InstallerHandler_ExtendedEvent.OnRegistryAction: 
					component = (PackageComponent)parameters[0];
					LoadRollBackForComponent(component);
					break;				
			}
			// Pass to gloal
			foreach (IRollBackHandler rollBack in this.GeneratedComponentsRollBacks.Values)
			{
				rollBack.OnExtendedEvent(eventCode, parameters);
			}
		}
	}
}
