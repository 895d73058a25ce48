/*
 * Supplies file contents for a virtual file system image from the web: it listens for the image's
 * layer-resolve event, downloads the requested media file to a local path and hands back a
 * read-only stream over it, or null when the download fails.
 */
using System;
using DaldeVia.IO.Utils.VFS;
using DaldeVia.Data;

namespace DaldeVia.Deployment.DreamFromTheWeb
{
    public class VFSWebHandler : MarshalByRefObject
    {
        private StdVFSIOImage target;
        private WebDownloader downloader;

        public virtual StdVFSIOImage Target
        {
            get { return target; }
        }

        public virtual WebDownloader Downloader
        {
            get { return downloader; }
        }

        public VFSWebHandler(StdVFSIOImage target, WebDownloader downloader)
        {
            this.downloader = downloader;
            this.target = target;
            ArgumentsHelper.CheckNullArg(target, "target");
            ArgumentsHelper.CheckNullArg(downloader, "downloader");
            // From here on, layer resolutions raised by the target are answered by
            // target_OnIOLayerResolve.
            target.OnIOLayerResolve += new DaldeVia.IO.Utils.VFS.MiniIOLayer.IOLayerResolveEvent(target_OnIOLayerResolve);
        }

        private void target_OnIOLayerResolve(string physical_root, string original_search_path, string relative_file_path, IDataEntry io_root, IDataEntry entry, IDataField field, ref IStreamObject DataFile)
        {
            string local_media_path;
            // Joins root and relative path, then turns all backslashes into slashes, e.g. root
            // "C:\media" with "img\a.png" gives "C:/media/img/a.png".
            string target_path = physical_root + '/' + relative_file_path;
            target_path = target_path.Replace('\\', '/');
            if (!Downloader.DownloadMediaFile(target_path, out local_media_path))
            {
                DataFile = null;
            }
            else
            {
                System.IO.FileStream fs = new System.IO.FileStream(local_media_path, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                DataFile = new DaldeVia.Data.IO.StreamCounterOverrider(fs);
            }
        }
    }
}
