/*
 * Checks installs whose only file, a.txt, is stored in an installation media rather than in the
 * package. The media is tried as an embedded archive, as an external archive file, as a missing
 * archive, and as an archive served over HTTP by a local server. Make builds the package and
 * media, and Setup runs a silent setup while QuietFailures records the failure messages for this
 * product. AssertInstalled expects no failures, the file's content and an index entry. Dispose
 * closes the HTTP server if one was started and uninstalls a product left installed, then removes
 * the registry key and the temp directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DaldeVia.Deployment.Driver;
using DaldeVia.Deployment.Driver.Indexer;
using DaldeVia.Deployment.Listers;
using DaldeVia.Deployment.Media;
using DaldeVia.Deployment.Package;
using DaldeVia.IO.Utils.VFS;
using DaldeVia.Tests.Maintenance;
using DaldeVia.Tests.Setup;
using Microsoft.Win32;
using StdSetupUtils;
using Xunit;

namespace DaldeVia.Tests.Media
{
    [Collection("Setup runs")]
    public class MediaTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "media-" + Guid.NewGuid().ToString("N"));
        private readonly string name = "Media" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly Guid product = Guid.NewGuid();
        /// <summary>
        /// Set only by Serve; it stays null in the tests that don't download.
        /// </summary>
        private HttpListener server;

        /// <summary>
        /// Because this method is named File, this class writes System.IO.File members out in full.
        /// </summary>
        private string File(string path) { return Path.Combine(dir, path); }

        public void Dispose()
        {
            if (server != null) server.Close();
            if (LocalProductIndexEntry.IsProductInstalled(product))
                TestPackages.Uninstall(product);
            Registry.CurrentUser.DeleteSubKeyTree("Software/" + name, false);
            Directory.Delete(dir, true);
        }

        /// <summary>A package whose a.txt is stored in a media made with the given parameters.</summary>
        private string Make(MediaCreationParams media)
        {
            string file = File(name + ".pkg");
            // No files are listed, so a.txt can come only from the media.
            InstallationPackage package = TestPackages.Make(file, name, product, new DoubleVersion(1, 0, 0, 0), File("target"));
            // A missing archive then fails the install instead of opening the missing media dialog
            package.PromptUserForMissingFile = false;
            InstallationMediasManager medias = new InstallationMediasManager(package, null);
            InstallationMedia m = medias.CreateMedia(media);
            IVFSFile data = m.MainDirectory.GetFile("a.txt", FileOpenMode.Create);
            // The content is written into the media's own a.txt.
            byte[] text = Encoding.UTF8.GetBytes("from the media");
            ((Stream)data.OpenData(false)).Write(text, 0, text.Length);
            IVFSFile a = package.PackageComponents.FindComponent(package.PackageComponents.RootComponentGuid).InternalDirectory.GetFile("Application/a.txt", FileOpenMode.Create);
            // The package's a.txt gets the media reference for that data instead of content. "$s"
            // gets the byte length: 14 for "from the media".
            new ListersComponentFilesUtils().AssignElementData(a, m.RetrieveReference(data));
            a.Meta["$s"].setValue<long>(text.Length);
            // The media is flushed and closed before the package is committed.
            m.Flush();
            medias.CloseMedia(m);
            package.Commit(file);
            package.Close();
            return file;
        }

        private List<string> Setup(string file)
        {
            List<string> failures = QuietFailures.Watch(product);
            // Forget runs in finally, so the watch is removed even if the setup throws.
            try { StdSetupStarter.StartSetup(null, new[] { "/silent" }, file, name); } finally { QuietFailures.Forget(product); }
            return failures;
        }

        private void AssertInstalled(List<string> failures)
        {
            Assert.Empty(failures);
            Assert.Equal("from the media", System.IO.File.ReadAllText(File("target/a.txt")));
            Assert.True(LocalProductIndexEntry.IsProductInstalled(product));
        }

        [Fact]
        public void EmbeddedMediaInstalls()
        {
            // The archive is embedded, so the package file alone carries the data.
            AssertInstalled(Setup(Make(new MediaCreationParams { MediaName = "Disk1", EmbedArchive = true })));
        }

        [Fact]
        public void ExternalArchiveBesideThePackageInstalls()
        {
            // The archive is written to Disk1.dat in the same directory as the package.
            AssertInstalled(Setup(Make(new MediaCreationParams { MediaName = "Disk1", ArchiveFile = File("Disk1.dat") })));
        }

        [Fact]
        public void MissingArchiveWithoutPromptsFailsAndRollsBack()
        {
            string file = Make(new MediaCreationParams { MediaName = "Disk1", ArchiveFile = File("Disk1.dat") });
            // Moving the archive away leaves it missing. With prompts off, the setup fails and
            // rolls back instead of asking for the media.
            System.IO.File.Move(File("Disk1.dat"), File("moved.dat"));
            List<string> failures = Setup(file);
            Assert.NotEmpty(failures);
            Assert.False(System.IO.File.Exists(File("target/a.txt")));
            Assert.Null(Registry.CurrentUser.OpenSubKey("Software/" + name));
            Assert.False(LocalProductIndexEntry.IsProductInstalled(product));
        }

        /// <summary>Serves the files of dir/web on 127.0.0.1 and returns its address.</summary>
        private string Serve()
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
            // The listener is then stopped so HttpListener can bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            server = new HttpListener();
            // An HttpListener prefix must end with a slash.
            server.Prefixes.Add(url + "/");
            server.Start();
            new Thread(delegate()
            {
                try
                {
                    while (true)
                    {
                        // GetContext blocks until a request arrives. The URL path maps under
                        // dir/web, so /Disk1.dat serves web/Disk1.dat, and a path with no file
                        // there gets 404.
                        HttpListenerContext context = server.GetContext();
                        string path = File("web/" + context.Request.Url.AbsolutePath.TrimStart('/'));
                        if (System.IO.File.Exists(path))
                            using (FileStream data = System.IO.File.OpenRead(path)) data.CopyTo(context.Response.OutputStream);
                        else context.Response.StatusCode = 404;
                        context.Response.Close();
                    }
                }
                catch (Exception) { } // the listener closed by Dispose
            }) { IsBackground = true }.Start();
            return url;
        }

        [Fact]
        public void ArchiveNotFoundLocallyIsDownloaded()
        {
            // The server starts before the archive is moved into web, so the local Disk1.dat is
            // missing at install time and the archive has to be downloaded.
            string file = Make(new MediaCreationParams { MediaName = "Disk1", ArchiveFile = File("Disk1.dat"), EnableDreamFromTheWeb = true, WebUrl = Serve() });
            Directory.CreateDirectory(File("web"));
            System.IO.File.Move(File("Disk1.dat"), File("web/Disk1.dat"));
            AssertInstalled(Setup(file));
        }

        [Fact]
        public void DownloadOfAMissingUrlGivesTheEngineError()
        {
            // Appending /none sends requests under web/none, where no file exists, so the server
            // answers 404.
            string file = Make(new MediaCreationParams { MediaName = "Disk1", ArchiveFile = File("Disk1.dat"), EnableDreamFromTheWeb = true, WebUrl = Serve() + "/none" });
            System.IO.File.Delete(File("Disk1.dat"));
            List<string> failures = Setup(file);
            // Exactly one failure is recorded, and its message carries the 404.
            Assert.Single(failures, f => f.Contains("404"));
            Assert.False(LocalProductIndexEntry.IsProductInstalled(product));
        }
    }
}
