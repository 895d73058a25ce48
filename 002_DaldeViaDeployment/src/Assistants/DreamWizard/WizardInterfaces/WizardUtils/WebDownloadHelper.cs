/*
 * Wraps a WebDownloader: it relays the downloader's start, progress, finish and error events to
 * its own subscribers and tracks the state of the current download. The constructor subscribes to
 * the downloader's four events and starts a timer that samples progress once per second. The start
 * handler resets every counter, the progress handler updates sizes and passes a cancel flag both
 * ways, and the finish handler clears the download state. TimeLeft combines these counters into an
 * estimate of the remaining seconds.
 */
using System;
using DaldeVia.Extentions;
using DaldeVia.Deployment;
using DaldeVia.Deployment.DreamFromTheWeb;

namespace DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces.WizardUtils
{
	/// <summary>
	/// Some downloading helpers, simulating a complete helper class
	/// </summary>
	public class WebDownloadHelper : MarshalByRefObject
	{
		public event DaldeVia.Deployment.DreamFromTheWeb.WebDownloader.DownloadStart OnDownloadStart;
		public event DaldeVia.Deployment.DreamFromTheWeb.WebDownloader.DownloadProgress OnDownloadProgress;
		public event DaldeVia.Deployment.DreamFromTheWeb.WebDownloader.DownloadFinished OnDownloadFinished;
		public event DaldeVia.Deployment.DreamFromTheWeb.WebDownloader.DownloadError OnDownloadError;

		
		/// <summary>
		/// Downloader object
		/// </summary>
		public virtual DaldeVia.Deployment.DreamFromTheWeb.WebDownloader Downloader
		{
			get { return downloader; }
		}
		private DaldeVia.Deployment.DreamFromTheWeb.WebDownloader downloader = null;
		
		/// <summary>
		/// Timer used for measuring download speed, size, etc.
		/// </summary>
		protected virtual System.Threading.Timer CountTimer
		{
			get { return countTimer;  }
		}
		private System.Threading.Timer countTimer;

		
		public WebDownloadHelper(DaldeVia.Deployment.DreamFromTheWeb.WebDownloader downloader) 
		{
			this.downloader = downloader;
			ArgumentsHelper.CheckNullArg(downloader, "downloader");
			
			// The first tick fires after 100 ms and then every 1000 ms, so CurrentDownloadSpeed is
			// progress per second. The callback runs on a thread-pool thread, so it reads and
			// writes the counters at the same time as the downloader's event handlers.
			countTimer = new System.Threading.Timer(new System.Threading.TimerCallback(TimerCall), null, 100, 1000);
			
			Downloader.OnDownloadFinished += new DaldeVia.Deployment.DreamFromTheWeb.WebDownloader.DownloadFinished(Downloader_OnDownloadFinished);
			Downloader.OnDownloadProgress += new DaldeVia.Deployment.DreamFromTheWeb.WebDownloader.DownloadProgress(Downloader_OnDownloadProgress);
			Downloader.OnDownloadStart += new DaldeVia.Deployment.DreamFromTheWeb.WebDownloader.DownloadStart(Downloader_OnDownloadStart);
			Downloader.OnDownloadError += new DaldeVia.Deployment.DreamFromTheWeb.WebDownloader.DownloadError(Downloader_OnDownloadError);
		}
		
		/// <summary>
		/// Downloading measures
		/// </summary>
		public virtual int TimeLeft
		{
			get
			{
				try
				{
					// Returns 0 when there is no active download, the size is unknown, the
					// download is complete or the smoothed speed is under 1. For example, size
					// 10000, downloaded 4000 and speed 1500 give 6000 / 1500 = 4 seconds.
					if (!IsInDownload || CurrentDownloadSize < 1 || TotalDownloadedSize >= CurrentDownloadSize || FCurrentDownloadSpeed < 1)
						return 0;
					return (int)((CurrentDownloadSize - TotalDownloadedSize) / FCurrentDownloadSpeed);
				}
				catch
				{
					return 0;
				}
			}
		}
		
		/// <summary>
		/// Downloading measures
		/// </summary>
		public virtual float FCurrentDownloadSpeed
		{
			get { return fCurrentDownloadSpeed; }
			protected set { fCurrentDownloadSpeed = value; }
		}
		private float fCurrentDownloadSpeed = 0;
		
		/// <summary>
		/// Downloading measures
		/// </summary>
		public virtual long CurrentDownloadSpeed
		{
			get { return currentDownloadSpeed; }
			protected set { currentDownloadSpeed = value; }
		}
		private long currentDownloadSpeed = 0;
		
		public virtual long LastSecond_DownloadProgress
		{
			get { return lastSecond_DownloadProgress; }
			protected set { lastSecond_DownloadProgress = value; }
		}
		private long lastSecond_DownloadProgress = 0;
		
		/// <summary>
		/// Downloading measures
		/// </summary>
		public virtual long TotalDownloadedSize
		{
			get { return totalDownloadedSize; }
			protected set { totalDownloadedSize = value; }
		}
		private long totalDownloadedSize = 0;
		
		/// <summary>
		/// Downloading measures
		/// </summary>
		public virtual long CurrentDownloadSize
		{
			get { return currentDownloadSize;	}
			set { currentDownloadSize = value; }
		}
		private long currentDownloadSize = 0;
		
		/// <summary>
		/// Downloading flag to cancel downloaing
		/// </summary>
		public virtual bool Cancel
		{
			get { return cancel; }
			protected set { cancel = value; }
		}
		private bool cancel = false;
		
		/// <summary>
		/// Downloading flag to know if we are actually downloading a file
		/// </summary>
		public virtual bool IsInDownload
		{
			get { return isInDownload;  }
			protected set { isInDownload = value; }
		}
		private bool isInDownload = false;
		
		public virtual void CancelDownload()
		{
			// A cancel is only recorded while a download is active. Calling this when idle clears
			// any pending flag.
			Cancel = IsInDownload;
		}
		
		protected virtual void TimerCall(object obj)
		{
			try
			{
				if (!IsInDownload) {
					CurrentDownloadSpeed = 0;
				}
				else {
					// This is progress since the previous tick. For example, a total of 5000 and a
					// last sample of 3000 give 2000.
					CurrentDownloadSpeed = TotalDownloadedSize - LastSecond_DownloadProgress;
					LastSecond_DownloadProgress = TotalDownloadedSize;
				}
					
				// Exponential moving average that keeps 3/4 of the old value and adds 1/4 of the
				// new one. For example, 1000 and 2000 give 0.25 * (3000 + 2000) = 1250. While idle
				// the new value is 0, so the average decays toward zero.
				FCurrentDownloadSpeed = 0.25f * (3 * FCurrentDownloadSpeed + CurrentDownloadSpeed);
			}
			catch
			{
				// -1 marks a tick that threw.
				CurrentDownloadSpeed = -1;
			}
		}
		
		
		protected virtual void Downloader_OnDownloadError(Exception ex)
		{
			if (OnDownloadError != null)
				OnDownloadError(ex);
		}

		protected virtual void Downloader_OnDownloadStart(string url, string temporary_file)
		{
			Cancel = false;
			// Resets the sample baseline so the first tick of a new download does not subtract the
			// previous download's total.
			CurrentDownloadSpeed = LastSecond_DownloadProgress = CurrentDownloadSize = TotalDownloadedSize = 0;
			FCurrentDownloadSpeed = 0;
			IsInDownload = true;
			
			RaiseOnDownloadStart(url, temporary_file);
		}
		
		protected virtual void RaiseOnDownloadStart(string url, string temporary_file)
		{
			if (OnDownloadStart != null)
				OnDownloadStart(url, temporary_file);
		}
		
		protected virtual void Downloader_OnDownloadProgress(string url, long pos, long count, ref bool cancel)
		{
			// Once a cancel is requested the helper stops counting as downloading, so TimeLeft
			// returns 0 and the timer stops sampling progress.
			IsInDownload = !Cancel;
			TotalDownloadedSize = pos;
			CurrentDownloadSize = count;
			cancel = Cancel;
			
			// Subscribers see the helper's cancel flag and may set it. A true value is kept in
			// Cancel; otherwise the flag is restored from Cancel, so a subscriber cannot clear a
			// pending cancel.
			RaiseOnDownloadProgress(url, pos, count, ref cancel);
			if (cancel)
				Cancel = true;
			else
				cancel = Cancel;
		}
		
		protected virtual void RaiseOnDownloadProgress(string url, long pos, long count, ref bool cancel)
		{
			if (OnDownloadProgress != null)
				OnDownloadProgress(url, pos, count, ref cancel);
		}

		protected virtual void Downloader_OnDownloadFinished(string url)
		{
			// The finish handler resets the flags so the next CancelDownload or TimeLeft call sees
			// an idle helper.
			IsInDownload = false;
			CurrentDownloadSpeed = 0;
			FCurrentDownloadSpeed = 0;
			Cancel = false;
			
			RaiseOnDownloadFinished(url);
		}
		
		protected virtual void RaiseOnDownloadFinished(string url)
		{
			if (OnDownloadFinished != null)
				OnDownloadFinished(url);
		}
	}
}
