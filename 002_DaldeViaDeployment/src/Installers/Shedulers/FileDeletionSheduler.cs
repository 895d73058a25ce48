/*
 * A scheduled installer task that deletes one file. Its ordering key is the depth of the file's
 * path. When deletion fails, Execute hands the path to DeletionUtils instead of throwing.
 * CompareTo only orders the task against DirectoryDeletionShedulerTask instances, putting the task
 * with the larger depth first. Deriving from MarshalByRefObject lets other application domains use
 * the task by reference.
 */
namespace DaldeVia.Deployment.Installers.Shedulers {
    using System;
    
    using System.IO;
    
    using DaldeVia.IO.Utils;
    
    public class FileDeletionSheduler : MarshalByRefObject, SheduledInstallerTask, IComparable<SheduledInstallerTask> {

        
        private FileInfo inf = null;
        
        private int task_index = 0;
        
        private string taskTitle = "";
        
        /// <summary>
        /// Depth counts the non-empty path segments. For example, C:\a\b.txt splits into C:, a and
        /// b.txt, giving 3. The check for a null inf runs before FullName is read.
        /// </summary>
        public FileDeletionSheduler(FileInfo inf, PackageInstallerProvider provider) {
            this.inf = inf;
            System.ArgumentsHelper.CheckNullArg(inf, "inf");
            this.task_index = inf.FullName.Split(new char[] {
                        Path.DirectorySeparatorChar}, StringSplitOptions.RemoveEmptyEntries).Length;
            this.taskTitle = provider.GlobalizationService.GetString("DeletingFile");
        }
        
        public virtual FileInfo Info {
            get {
                return this.inf;
            }
        }
        
        public virtual int TaskIndex {
            get {
                return this.task_index;
            }
        }
        
        public virtual string TaskTitle {
            get {
                return this.taskTitle;
            }
        }
        
        public virtual string TaskDescription {
            get {
                return this.inf.FullName;
            }
        }
        
        public override string ToString() {
            return TaskDescription;
        }
        
        public virtual void Execute() {
            // Refreshes the cached state first, so a file removed since the task was created is
            // skipped.
            this.inf.Refresh();
            if (this.inf.Exists) {
                try {
                    // Attributes are reset to Normal before deleting, because a read-only file
                    // cannot be deleted.
                    inf.Attributes = FileAttributes.Normal;
                    inf.Delete();
                }
                catch (Exception e) {
                    Utils.TraceException(e, true);
                    // The path is passed to DeletionUtils.CreateDeletionProcess, with an empty
                    // second list, after DeletionUtils.SuspendForExit.
                    DeletionUtils.SuspendForExit();
                    DeletionUtils.CreateDeletionProcess(new string[] {
                                this.inf.FullName}, new string[0]);
                }
            }
        }
        
        public virtual int CompareTo(SheduledInstallerTask other) {
            if (((other as DirectoryDeletionShedulerTask) != null)) {
                // The comparison is reversed. With this task at depth 5 and a directory task at
                // depth 3, 3.CompareTo(5) is negative, so the deeper task sorts first. Tasks of
                // any other type compare as equal.
                return (other as DirectoryDeletionShedulerTask).TaskIndex.CompareTo(this.TaskIndex);
            }
            return 0;
        }
    }
}
