using System;
using System.IO;
using System.Net;

namespace DaldeVia.Deployment.DreamFromTheWeb
{
    /// <summary>
    /// Downloads one file through WebRequest (http, ftp) into a local folder. Download blocks the
    /// calling thread and raises its events on that thread; Cancel may be called from any other
    /// thread and makes the running Download return false.
    /// </summary>
    public class FileDownloader
    {
        /// <summary>
        /// Size of the blocks read from the response; one ProgressChanged is raised per block.
        /// </summary>
        private const int BlockSize = 32 * 1024;

        /// <summary>
        /// Time allowed, in milliseconds, for the server to answer and for each block to arrive,
        /// so a silent server ends in a WebException instead of a hang.
        /// </summary>
        private const int TimeoutMilliseconds = 30000;

        private readonly object sync_root = new object();
        private WebRequest request = null;
        private volatile bool canceled = false;

        /// <summary>
        /// Raised once the whole file has been written, before Download returns true.
        /// </summary>
        public event EventHandler DownloadComplete;

        /// <summary>
        /// Raised when the answer arrives and after each block, with the expected size (-1 when the
        /// server does not give it) and the number of bytes written so far.
        /// </summary>
        public event DownloadProgressHandler ProgressChanged;

        public FileDownloader()
        {
        }

        /// <summary>
        /// Downloads url into dir/fileName, replacing any file of that name. Returns true when the
        /// file is complete, false when Cancel stopped it; any failure (bad address, refused
        /// connection, server error, time-out, short answer) throws.
        /// </summary>
        public bool Download(string url, string dir, string fileName)
        {
            if (url == null) throw new ArgumentNullException("url");
            if (dir == null) throw new ArgumentNullException("dir");
            if (fileName == null) throw new ArgumentNullException("fileName");

            canceled = false;
            WebRequest req = WebRequest.Create(url);
            req.Timeout = TimeoutMilliseconds;
            if (req is HttpWebRequest)
            {
                ((HttpWebRequest)req).ReadWriteTimeout = TimeoutMilliseconds;
            }
            else if (req is FtpWebRequest)
            {
                ((FtpWebRequest)req).Method = WebRequestMethods.Ftp.DownloadFile;
                ((FtpWebRequest)req).ReadWriteTimeout = TimeoutMilliseconds;
            }
            lock (sync_root)
            {
                request = req;
            }

            try
            {
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                using (WebResponse response = req.GetResponse())
                using (Stream input = response.GetResponseStream())
                using (FileStream output = new FileStream(Path.Combine(dir, fileName), FileMode.Create, FileAccess.Write))
                {
                    long total = response.ContentLength;
                    long current = 0;
                    byte[] buffer = new byte[BlockSize];
                    int read;
                    OnProgressChanged(new DownloadEventArgs(total, current));
                    while (!canceled && (read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        current += read;
                        OnProgressChanged(new DownloadEventArgs(total, current));
                    }
                    if (canceled) return false;
                    if (total >= 0 && current < total)
                        throw new WebException(string.Format("Téléchargement incomplet de {0} : {1} octets reçus sur {2}", url, current, total));
                }
            }
            catch (Exception) when (canceled)
            {
                // Cancel aborted the request, which makes the pending call throw.
                return false;
            }
            finally
            {
                lock (sync_root)
                {
                    if (request == req) request = null;
                }
            }

            OnDownloadComplete();
            return true;
        }

        /// <summary>
        /// Stops the running download, if any: the request is aborted so a blocked read ends at
        /// once, and Download returns false.
        /// </summary>
        public void Cancel()
        {
            canceled = true;
            lock (sync_root)
            {
                if (request != null) request.Abort();
            }
        }

        protected virtual void OnProgressChanged(DownloadEventArgs e)
        {
            if (ProgressChanged != null) ProgressChanged(this, e);
        }

        protected virtual void OnDownloadComplete()
        {
            if (DownloadComplete != null) DownloadComplete(this, EventArgs.Empty);
        }
    }
}
