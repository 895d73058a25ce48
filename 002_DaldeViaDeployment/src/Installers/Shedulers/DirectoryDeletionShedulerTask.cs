/*
 * Scheduled installer task that deletes one directory and hands the work to a separate deletion
 * process when direct deletion throws. TaskIndex is the depth of the path, and CompareTo orders
 * deeper directories first, so sorted tasks remove subdirectories before their parents.
 */
namespace DaldeVia.Deployment.Installers.Shedulers
{
	using System;
	using System.IO;
	using DaldeVia.IO.Utils;

	public class DirectoryDeletionShedulerTask: MarshalByRefObject, SheduledInstallerTask, IComparable<SheduledInstallerTask>
	{
		public override string ToString()
		{
			return this.TaskDescription;
		}

		public virtual DirectoryInfo Info
		{
			get
			{
				return this.inf;
			}
		}

		public virtual int TaskIndex
		{
			get
			{
				return this.task_index;
			}
		}

		private DirectoryInfo inf = null;
		private int task_index = 0;
		private string taskTitle = "";
		public DirectoryDeletionShedulerTask(DirectoryInfo inf, PackageInstallerProvider provider)
		{
			this.inf = inf;
			ArgumentsHelper.CheckNullArg(inf, "inf");
			// Depth is the count of non-empty path segments: "C:\a\b" splits into "C:", "a" and
			// "b", giving 3.
			this.task_index = inf.FullName.Split(new char[]{Path.DirectorySeparatorChar}, StringSplitOptions.RemoveEmptyEntries).Length;
			this.taskTitle = provider.GlobalizationService.GetString("DeletingDirectory");
		}

		public virtual string TaskTitle
		{
			get { return taskTitle; }
		}

		public virtual string TaskDescription
		{
			get { return this.inf.FullName; }
		}

		public virtual void Execute()
		{
			// Refresh re-reads the directory state, so Exists reflects the disk when the task runs
			// rather than when it was created.
			this.inf.Refresh();
			if (this.inf.Exists)
			{
				try
				{
					// Resetting attributes to Normal clears a read-only flag that would block
					// Delete; Delete without recursion needs an empty directory, which the
					// deepest-first order supports.
					this.inf.Attributes = FileAttributes.Normal;
					this.inf.Delete();
				}
				catch(Exception e)
				{
					Utils.TraceException(e, true);
					// On failure the error is traced and deletion is passed to a separate process
					// given no files and this directory path.
					DeletionUtils.SuspendForExit();
					DeletionUtils.CreateDeletionProcess(new string[0], new string[]{this.inf.FullName});
				}
			}
		}

		public virtual int CompareTo(SheduledInstallerTask other)
		{
			if (other is DirectoryDeletionShedulerTask)
			{
				// Operands are reversed so a greater depth sorts first: with this at depth 5 and
				// other at depth 3, 3.CompareTo(5) is -1, placing this earlier. Tasks of other
				// types compare as equal.
				return (other as DirectoryDeletionShedulerTask).TaskIndex.CompareTo(this.TaskIndex);
			}
			else return 0;
		}
	}
}
