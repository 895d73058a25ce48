/*
 * Sequencer step that creates one virtual directory on disk and installs each of its files through
 * the provider, recording them in the component's files descriptor. It advances the shared
 * progress index by one for the directory and one per file.
 */
namespace DaldeVia.Deployment.Sequencers.Standards
{
	using System;
	using DaldeVia.Deployment.Installers;
	using DaldeVia.Deployment.Listers;
	using DaldeVia.IO.Utils.VFS;

	public class InstallDirectorySequencerStep: BaseSequencerStep
	{
		private IVFSDirectory stepDirectory = null;
		private PackageInstallerProvider stepProvider = null;
		private ListersComponentFilesDescriptors stepFilesDescriptor = null;

		public InstallDirectorySequencerStep(IVFSDirectory stepDirectory, PackageInstallerProvider stepProvider, ListersComponentFilesDescriptors stepFilesDescriptor)
		{
			this.stepDirectory = stepDirectory;
			this.stepProvider = stepProvider;
			this.stepFilesDescriptor = stepFilesDescriptor;
			
			ArgumentsHelper.CheckNullArg(stepProvider, "stepProvider");
			ArgumentsHelper.CheckNullArg(stepDirectory, "stepDirectory");
			ArgumentsHelper.CheckNullArg(stepFilesDescriptor, "stepFilesDescriptor");

			this.messageCaption = this.StepProvider.GlobalizationService.GetString("InstallingDirectory");
			this.messageDescription = this.stepDirectory.Name;
		}
		
		public virtual IVFSDirectory StepDirectory
		{
			get
			{
				return this.stepDirectory;
			}
		}

		public virtual PackageInstallerProvider StepProvider
		{
			get
			{
				return this.stepProvider;
			}
		}

		public virtual ListersComponentFilesDescriptors StepFilesDescriptor
		{
			get
			{
				return this.stepFilesDescriptor;
			}
		}

		public override int SequenceCount
		{
			get
			{
				// One unit for the directory plus one per file; DefaultSequencer adds this into
				// its total, so it must match the increments in OnBeginExecuteStep.
				return this.StepDirectory.FileNames.Length+1;
			}
		}

		protected override void OnBeginExecuteStep(ISequencerCallBack callBack, ref int index, int maxIndex)
		{
			// A callback already cancelled skips the whole step and leaves index unchanged.
			if (!callBack.Cancelled)
			{
				this.StepProvider.CreateDirectory(this.StepFilesDescriptor, this.StepDirectory);

				index = index+1;
				callBack.OnMoveIndex(index, maxIndex);

				string[] fileNames = this.StepDirectory.FileNames;
				IVFSFile fil;
				for(int i=0;i<fileNames.Length;i++)
				{
					// Cancellation is checked before each file, so index counts only the files
					// that were installed.
					if (callBack.Cancelled)
					{
						break;
					}
					fil = this.StepDirectory.GetFile(fileNames[i], FileOpenMode.Read);
					callBack.OnEnterStep(this.StepProvider.GlobalizationService.GetString("InstallingFile"), fil.Name, index, maxIndex);

					this.StepProvider.InstallFile(this.StepFilesDescriptor, fil);

					index = index+1;
					// Reports the index the file entered at. Example: starting at 10 with two
					// files, the directory moves index to 11, the first file enters at 11 and
					// leaves at 11 with index 12, the second leaves at 12 with index 13, three
					// units in all.
					callBack.OnLeaveStep(index-1, maxIndex);
				}
			}
		}

		protected override void OnFinishExecuteStep(ISequencerCallBack callBack, int orignal_index, ref int index, int maxIndex)
		{
		}
	}
}
