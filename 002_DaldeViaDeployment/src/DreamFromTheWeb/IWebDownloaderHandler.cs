/*
 * Callbacks reporting the start, progress and end of a web download, with a way to cancel.
 */
namespace DaldeVia.Deployment.DreamFromTheWeb {

    public interface IWebDownloaderHandler {

        void OnDownloadStart(string url, string temporary_file);

        void OnDownloadProgress(string url, long pos, long count, ref bool cancel);

        void OnDownloadFinished(string url);
    }
}
