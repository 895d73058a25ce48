/*
 * Carries download progress for DownloadProgressHandler: either byte counts from which a whole
 * percentage is derived, or a state text, optionally paired with a caller-given percentage.
 */
using System;

namespace DaldeVia.Deployment.DreamFromTheWeb
{
	public class DownloadEventArgs : EventArgs
	{
		private int percentDone;
		private string downloadState;
		private long totalFileSize;
		private long currentFileSize;
        public long TotalFileSize
        {
            get { return totalFileSize;}
            set {totalFileSize = value;}
        }
        public long CurrentFileSize
        {
            get { return currentFileSize; }
            set { currentFileSize = value; }
        }
		public DownloadEventArgs(long totalFileSize, long currentFileSize)
		{
			this.totalFileSize = totalFileSize;
			this.currentFileSize = currentFileSize; 
			// The percentage is computed once, here: a total of 2048 with 512 current gives 25,
			// and fractions truncate. With a total of 0 or less it stays 0, and the size setters
			// do not recompute it.
			if (totalFileSize > 0)
				percentDone = (int)( (double)currentFileSize / totalFileSize * 100 );
		}
		public DownloadEventArgs(string state)
		{
			downloadState = state;
		}
		public DownloadEventArgs(int percentDone, string state)
		{
			this.percentDone = percentDone;
			downloadState = state;	
		}
		public int PercentDone
		{
			get { return percentDone; }
		}
		public string DownloadState
		{
			get { return downloadState; }
		}
	}
}
