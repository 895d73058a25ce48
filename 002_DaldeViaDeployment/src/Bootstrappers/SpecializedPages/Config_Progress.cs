/*
 * Applies a change of component selection to an installed package. StartPage compares each
 * component's runtime selection with its installed state and fills an uninstall list and an
 * install list. DoInstallWork then has one sequencer generate uninstall schemas first and install
 * schemas second, execute them, and commit the package index and the backup. If anything throws,
 * the sequencer's rollback runs and the page ends with an Error result instead of moving to the
 * next page. Icons are refreshed in both cases, and the page cannot be cancelled.
 */
namespace DaldeVia.Deployment.Bootstrappers.SpecializedPages
{
    using System;
    using System.Collections.Generic;

    using DaldeVia.IO.Utils.BackupStorage;

    using DaldeVia.Deployment.Package;
    using DaldeVia.Deployment.Sequencers;
    using DaldeVia.Deployment.Wizards;

    public class Config_Progress : Install_ProgressPage
	{
		/// <summary>
		/// Filled in tree order, with a parent placed before its children. Both lists are cleared
		/// at each StartPage, so a second visit does not keep entries from the first.
		/// </summary>
		private List<PackageComponent> components_to_install = new List<PackageComponent>();
		private List<PackageComponent> components_to_uninstall = new List<PackageComponent>();
		
		/// <summary>
		/// Created anew in each DoInstallWork run. The catch block reads it to reach the rollback
		/// manager.
		/// </summary>
		private DefaultSequencer sequencer = null;
		
		public Config_Progress(StandardBootstrapper boostrapper, BackupEntry backup, SchemaMode mode) : 
			base(boostrapper, backup, mode) {}
		
		/// <summary>
		/// Collects only components whose selection differs from their installed state, walking
		/// down into newly installed ones and into installed ones that stay selected.
		/// </summary>
		private void ParseComponents(PackageComponent component)
		{
			PackageComponent childComponent;
			foreach (Guid componentGuid in component.ChildComponents)
			{
				childComponent = this.bootstrapper.Package.PackageComponents.FindComponent(componentGuid);
				
				// Cases: installed and deselected goes to uninstall. Not installed and selected
				// goes to install. Installed and selected is only walked. Not installed and not
				// selected is skipped together with its whole subtree.
				if (childComponent.Installed && !childComponent.ComponentRuntimeSelected)
				{
					components_to_uninstall.Add(childComponent);
				}
				else if (!childComponent.Installed && childComponent.ComponentRuntimeSelected)
				{
					components_to_install.Add(childComponent);
					// A component being removed is not walked into, so its
					// children are not examined.
					ParseComponents(childComponent);
				}
				else if (childComponent.Installed && childComponent.ComponentRuntimeSelected)
				{
					ParseComponents(childComponent);
				}
			}
		}
		
		public override bool StartPage()
		{
			components_to_install.Clear();
			components_to_uninstall.Clear();
			
			ParseComponents(bootstrapper.Package.PackageComponents.FindComponent(
				bootstrapper.Package.PackageComponents.RootComponentGuid));
			
			return base.StartPage();
		}
		
		/// <summary>
		/// Always false, so this page never offers cancellation while it runs.
		/// </summary>
		public override bool CanCancel
		{
			get 
			{ 
				return false;
			}
		}
		
		protected override void DoInstallWork()
		{
			bool rollBackDone = false;
			try
			{
				sequencer = new DefaultSequencer(bootstrapper.InstallerProvider, this.backup);
				
				bootstrapper.OnEnterStep(bootstrapper.GlobalizationService.GetString("Configuration_GeneratingActions"), "", 0, 0);

				// Removal schemas are generated before addition schemas, so the sequencer orders
				// uninstalls ahead of installs.
				foreach (PackageComponent component in components_to_uninstall)
				{
					sequencer.GenerateComponentUninstallSchemas(component);
				}
				
				foreach (PackageComponent component in components_to_install)
				{
					sequencer.GenerateComponentInstallSchemas(component);
				}
				
				// Added after every component's schemas, so the scheduled commit is the last thing
				// sequenced.
				sequencer.AddSheduleCommitSequence();
				
				bootstrapper.InstallerForm.BtnStateUpdate(this);
				
				// The bootstrapper is passed as the ISequencerCallBack that receives step,
				// progress and error notifications.
				sequencer.ExecuteShemas(bootstrapper);
		
				// Reached only when every schema ran without throwing. The package is committed
				// against its local product index entry, and the backup is committed after it.
				bootstrapper.Package.Commit(Driver.Indexer.LocalProductIndexEntry.FindProductIndex(bootstrapper.Package.ProductGuid));
				this.backup.Commit();
			}
			catch (Exception ex)
			{
				Utils.TraceException(ex, true);
				// A DeploymentCancelledEventException, or any subclass, is traced but not reported
				// to the user. It still leads to rollback.
				if (typeof(DeploymentCancelledEventException).IsAssignableFrom(
						ex.GetType()))
				{
					
				}
				else
				{
					ReportErrorFromAsync(ex);
				}
				

				try
				{
					// Set before the rollback is attempted, so the page ends as Error whether or
					// not the rollback itself throws.
					rollBackDone = true;
					
					sequencer.RollBackManager.ExecuteRollBack(bootstrapper);
				}
				catch(Exception ex2)
				{
					Utils.TraceException(ex2, true);
					
					ReportErrorFromAsync(ex2);
				}
			}
			
			// Runs after success and after failure alike.
			Driver.Native.PlatformProvider_Loader.CurrentProvider.UpdateExplorerIcons();
			
			PageResult = (rollBackDone ? WizardPageResult.Error 
				: WizardPageResult.NextPage);
			
			// Set last, after PageResult, so the result is already final when the page is marked
			// finished.
			ProtectedFinished = true;
		}
	}
}
