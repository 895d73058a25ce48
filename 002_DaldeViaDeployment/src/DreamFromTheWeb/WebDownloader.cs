using System;
using System.Collections.Generic;
using System.IO;
using DaldeVia.IO.Utils;
using DaldeVia.Data.IO;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using DaldeVia.Data;
using DaldeVia.Deployment.Driver.Native;
using System.Threading;

namespace DaldeVia.Deployment.DreamFromTheWeb
{
    /// <summary>
    /// Downloads one media file at a time into a temp file while the caller waits. Every temp path
    /// is recorded so that DeleteTemporaryFiles or the finalizer can remove it.
    /// </summary>
    public class WebDownloader
    {
        /// <summary>
        /// A handler may set cancel to true to stop the download. The wait loop in GenericDownload
        /// sees the request within a few milliseconds.
        /// </summary>
        public delegate void DownloadProgress(string url,long pos, long count,ref bool cancel);
        public delegate void DownloadStart(string url, string temporary_file);
        public delegate void DownloadFinished(string url);
        public delegate void DownloadError(Exception ex);

        protected enum DownloadMode
        {
            Unknown=0,
            HTTP=1,
            FTP=2,
        }

        public event DownloadStart OnDownloadStart;
        public event DownloadProgress OnDownloadProgress;
        public event DownloadFinished OnDownloadFinished;
        public event DownloadError OnDownloadError;

        protected virtual List<string> TemporaryFiles { get { return temporaryFiles; } }

        private List<string> temporaryFiles=new List<string>(); //Temporary files that we will delete 

        FileDownloader webClient = null;
        private bool need_cancel = false;
        private bool downloading = false;
        private bool inDownload = false;
        private string last_url = null;
        private Exception last_exception = null;
        private readonly object sync_root = new object();
        private readonly object download_lock = new object();
        /// <summary>
        /// Bumped once per GenericDownload. A background worker clears the downloading flag only if
        /// its generation is still current, so a worker left over from a cancelled download cannot
        /// end the wait of a newer one.
        /// </summary>
        private int download_generation = 0;

        public WebDownloader()
        {
            webClient = new FileDownloader();
            webClient.DownloadComplete += new EventHandler(webClient_DownloadComplete);
            webClient.ProgressChanged += new DownloadProgressHandler(webClient_ProgressChanged);
        }

        /// <summary>
        /// Delete all temporary files used by this downloader object
        /// </summary>
        ~WebDownloader()
        {
            DeleteTemporaryFiles();
        }

        /// <summary>
        /// Get the web client object used to download from the web
        /// </summary>
        public virtual FileDownloader WebClient
        {
            get { return webClient; }
        }

        private void webClient_ProgressChanged(object sender, DownloadEventArgs e)
        {
            if (OnDownloadProgress != null)
            {
                // Works on a copy and writes back only true. A handler that leaves cancel false
                // cannot clear a request already made, so a cancel holds until GenericDownload
                // resets it.
                bool need_cancel = this.need_cancel;
                OnDownloadProgress(last_url, e.CurrentFileSize, e.TotalFileSize, ref need_cancel);
                if (need_cancel)
                {
                    this.need_cancel = true;
                }
            }
        }

        void webClient_DownloadComplete(object sender, EventArgs e)
        {
            if (OnDownloadFinished != null) OnDownloadFinished(last_url);
        }

        /// <summary>
        /// Get the last exception catched during the last download
        /// </summary>
        public virtual Exception LastException
        {
            get { return last_exception; }
            protected set { last_exception = value; }
        }

        /// <summary>
        /// Get a flag value that indicates if the object is currently downloading some
        /// file from the web
        /// </summary>
        public virtual bool Downloading
        {
            get { return downloading; }
        }

        /// <summary>
        /// Get a flag value that indicates if the object is actually downloading some file from the web
        /// (if the method has been called but the download has not started yet this propert will be false while
        /// Downloading is true)
        /// </summary>
        public virtual bool InDownload
        {
            get { return inDownload; }
        }

        /// <summary>
        /// Get last url used with this object
        /// </summary>
        public virtual string LastUrl
        {
            get { return last_url; }
        }

        /// <summary>
        /// Detect which download mode we need to use with the given URL
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        protected virtual DownloadMode DetectDownloadMode(string url)
        {
            // Null, empty, relative or unparsable input gives Unknown, which DownloadMediaFile
            // then tries as a local path.
            if(url==null || url=="") return DownloadMode.Unknown;
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return DownloadMode.Unknown;

            // The scheme match ignores case; https and every other scheme give Unknown.
            if (u.Scheme.Equals(Uri.UriSchemeFtp, StringComparison.OrdinalIgnoreCase))
            {
                return DownloadMode.FTP;
            }
            else if (u.Scheme.Equals(Uri.UriSchemeHttp,StringComparison.OrdinalIgnoreCase))//Don't support https now
            {
                return DownloadMode.HTTP;
            }

            return DownloadMode.Unknown;
        }

        /// <summary>
        /// Download a DSD file from the web
        /// </summary>
        /// <param name="url">Url to the file we want to download</param>
        /// <param name="temporary_file_path">The path to the file where the method has downloaded the file</param>
        /// <returns>True on success</returns>
        public virtual bool DownloadMediaFile(string url, out string temporary_file_path)
        {
            // The lock makes other threads wait. The lock is reentrant, so a nested call on the
            // same thread (e.g. from an event handler) would get through it; the inDownload check
            // rejects that call instead.
            lock (sync_root)
            {
                if (inDownload) throw new InvalidOperationException(string.Format("Un téléchargement à partir de {0} est déjà en cours", LastUrl));
                // The finally clears inDownload on every exit, including the local-file return,
                // exceptions and cancellation.
                try
                {
                    inDownload = true;

                    //Detect mode
                    DownloadMode mode = DetectDownloadMode(url);

                    if (mode == DownloadMode.Unknown)
                    {
                        //Maybe this file exist
                        if (File.Exists(url))
                        {
                            temporary_file_path = url;
                            return true;
                        }
                        throw new NotSupportedException(string.Format("protocol non supporté pour {0}", url));
                    }

                    // Set before any event is raised, so progress and finished handlers report
                    // this url.
                    last_url = url;

                    temporary_file_path = TemporaryStream.GenerateTempFileName(Path.Combine(TemporaryStream.TempDirectoryName, "DreamFromTheWeb"));
                    // Registered before the download starts, so the file is still removed when the
                    // download fails or is cancelled.
                    TemporaryFiles.Add(temporary_file_path);//Delete this file at the exit of this application

                    if (OnDownloadStart != null) OnDownloadStart(url, temporary_file_path);

                    switch (mode)
                    {
                        case DownloadMode.HTTP:
                            return DownloadHTTP(url, temporary_file_path);
                        case DownloadMode.FTP:
                            return DownloadFTP(url, temporary_file_path);
                        default:
                            throw new NotSupportedException(mode.ToString());
                    }
                }
                finally { inDownload = false; }
            }
        }

        /// <summary>
        /// Download the given FTP file to the given target path
        /// </summary>
        /// <remarks>
        /// The path url must start by ftp://
        /// </remarks>
        /// <param name="url">Target ftp file url</param>
        /// <param name="temporary_file_path">The local file path</param>
        /// <returns>True on success</returns>
        protected virtual bool DownloadFTP(string url, string temporary_file_path)
        {
            return GenericDownload(url, temporary_file_path);
        }

        /// <summary>
        /// Download the given HTTP file to the given target path
        /// </summary>
        /// <param name="url">Target web file url</param>
        /// <param name="temporary_file_path">Target local file path</param>
        /// <returns>True on success</returns>
        protected virtual bool DownloadHTTP(string url, string temporary_file_path)
        {
            return GenericDownload(url, temporary_file_path);
        }

        /// <summary>
        /// Get the last size of the downloaded file
        /// </summary>
        protected long LastDownloadSize
        {
            get { return last_download_size; }
            set { last_download_size = value; }
        }

        long last_download_size = 0;
        /// <summary>
        /// Called when the downloader time out
        /// </summary>
        /// <param name="dummy"></param>
        protected virtual void OnTimeOut(Object dummy)
        {
        }

        /// <summary>
        /// Generic download method
        /// </summary>
        /// <param name="url"></param>
        /// <param name="temporary_file_path"></param>
        /// <returns></returns>
        protected virtual bool GenericDownload(string url, string temporary_file_path)
        {
            // Runs WebClient.Download on a pool thread through BeginInvoke and polls the
            // downloading flag every 2 ms. Returns true only when Download returned true and
            // nothing was thrown.
            bool success = false;
            int generation;
            lock (download_lock) { generation = ++download_generation; }
            //Accomplish the donwloading in the back ground and wait for it
            MethodInvoker del = delegate
            {
                try
                {
                    success = WebClient.Download(url, Path.GetDirectoryName(temporary_file_path), Path.GetFileName(temporary_file_path));
                }
                catch (Exception ex)
                {
                    success = false;
                    // An exception on the worker thread would otherwise be lost. It is kept here
                    // and raised as OnDownloadError once the wait ends.
                    LastException = ex;
                }
                finally
                {
                    lock (download_lock)
                    {
                        if (generation == download_generation) downloading = false;
                    }
                }
            };
            // Reset before the worker starts, so state left by the previous download cannot fail
            // or end this one. downloading must be true before BeginInvoke, or the wait loop could
            // exit at once.
            LastException = null;
            need_cancel = false;
            downloading = true;
            success = false;

            del.BeginInvoke(null, null);//This call is asynchronous, once Downloading become false the download has finished

            //Wait for the end of the download
            while (Downloading)
            {
                Thread.Sleep(2);
                //Need cancel ?
                if (need_cancel)
                {
                    // The wait ends by throwing. The worker keeps going until Cancel takes effect,
                    // and because of the generation check its result is never used.
                    downloading = false;
                    WebClient.Cancel();
                    throw new DeploymentCancelledEventException(url);
                }
            }

            if (LastException != null)
            {
                if (OnDownloadError != null)
                {
                    OnDownloadError(LastException);
                }
            }

            return (success && LastException == null);
        }

        /// <summary>
        /// Delete temporary files backuped by this downloader object
        /// </summary>
        public virtual void DeleteTemporaryFiles()
        {
            // The fallback is built once and handed to DeleteFile for use if deleting fails. It
            // reads TemporaryFiles[0] at the time it runs, which is still the current file because
            // RemoveAt comes after. Each entry leaves the list whether deletion succeeded or was
            // passed to a deletion process.
            Driver.Processors.IOProcessor.OnFailVoidMethod onPanic = null;
            lock (sync_root)
            {
                while (TemporaryFiles.Count > 0)
                {
                    string file = TemporaryFiles[0];
                    if (onPanic == null) onPanic = delegate
                    {
                        IO.Utils.DeletionUtils.CreateDeletionProcess(new string[] { TemporaryFiles[0] }, new string[0]);
                    };
                    Driver.Processors.IOProcessor.DeleteFile(file, onPanic);
                    TemporaryFiles.RemoveAt(0);
                }
            }
        }
    }
}
