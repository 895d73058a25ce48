/*
 * Manages a directory of log files: the directory is resolved once from the platform provider and
 * created on demand, its files can be listed, old ones pruned, and a free name picked for a new
 * log. The count and age limits are static, so they are shared by every caller in the process.
 */
namespace DaldeVia.Deployment.Driver
{
    using System;
    using System.Security.Permissions;
    using System.IO;
    using System.Collections.Generic;
    using DaldeVia.Deployment.Driver.Native;

    public static class LogsManager
    {
        private static string logsDirectory = null;
        

        public static String LogsDirectory
        {
            get
            {
                if(logsDirectory == null)
                {
                    // The path is cached after the first lookup, but the existence check below
                    // runs on every get, so a directory removed later is recreated.
                    logsDirectory = PlatformProvider_Loader.CurrentProvider.GetInstallerSpecialDirectory(InstallerSpecialDirectory.LogsDirectory);
                }
                if (!Directory.Exists(logsDirectory))
                    Directory.CreateDirectory(logsDirectory);
                return logsDirectory;
            }

        }

        private static TimeSpan logsAgeLimit = new TimeSpan(10, 0, 0, 0);
        public static TimeSpan LogsAgeLimit
        {
            get
            {
                return logsAgeLimit;
            }
            set
            {
                logsAgeLimit = value;
            }
        }

        private static Int32 maxLogsCount = 40;
        public static Int32 MaxLogsCount
        {
            get
            {
                return maxLogsCount;
            }
            set
            {
                maxLogsCount = value;
            }
        }

        public static FileInfo[] GetLogs()
        {
            DirectoryInfo logsDir = new DirectoryInfo(LogsDirectory);
            if (logsDir.Exists)
                return logsDir.GetFiles();
            else
                return new FileInfo[0];
        }

        public static void DeleteOldLogs()
        {
            List<FileInfo> logs = new List<FileInfo>();
            logs.AddRange(GetLogs());
            // Sorting by creation time and then reversing puts the newest file first.
            logs.Sort((a, b) => a.CreationTime.CompareTo(b.CreationTime));
            logs.Reverse();
            Boolean limitReached = false;
            FileInfo inf = null;
            for (int i = 0; i < logs.Count; i++)
            {
                inf = logs[i];

                // Once a single file breaks the count or age limit, every older file after it is
                // deleted too. With MaxLogsCount at 40, indices 0 to 40 (41 files) are kept unless
                // too old, and index 41 onward is deleted.
                if (!limitReached && (i > MaxLogsCount || DateTime.Now.Subtract(inf.CreationTime) >= LogsAgeLimit))
                {
                    limitReached = true;
                }

                if (limitReached)
                {
                    try
                    {
                        // Clearing the attributes lets read-only files be deleted; any failure is
                        // ignored and the loop goes on.
                        inf.Attributes = FileAttributes.Normal;
                        inf.Delete();
                    }
                    catch { }
                }
            }
        }

        public static FileInfo NewLog(String AppId)
        {
            String lname = String.Format("{0}-{1}", AppId, DateTime.Now.ToLongDateString());
            DirectoryInfo logsDir = new DirectoryInfo(LogsDirectory);
            if (!logsDir.Exists)
                logsDir.Create();
            int lastsuffix = 0;
            string name = "";
            do
            {
                // The suffix starts at 0 and rises until the name is not on disk, giving
                // "App-<date>0.log", then "App-<date>1.log", and so on.
                name = lname + lastsuffix.ToString() + ".log";
                lastsuffix++;
            }
            while (File.Exists(Path.Combine(logsDir.FullName, name)));

            // The file is not created here; the caller gets only its FileInfo.
            FileInfo file = new FileInfo(Path.Combine(logsDir.FullName, name));

            return file;
        }
    }
}
