/*
 * Keeps the installation media of one package: each media is a child of the package's "Medias"
 * entry, named by its GUID string, with its creation parameters stored under "CrParams". Creating
 * or opening a media builds a StdVFSIOImage over one of two stores: an embedded "Media" sub-entry,
 * or an external archive database opened through the cached factory. The image is wrapped in an
 * InstallationMedia and registered in a running-media table keyed by index entry; the media
 * removes itself from that table when it unloads. Before an external archive is opened, a search
 * runs through several locations and rewrites the creation parameters to point at the first
 * archive whose stored MediaGuid matches. The plugins are called at the start and end of most
 * steps, with the end calls placed in finally blocks so they run even when a step throws.
 */
#region Using directives

using DaldeVia.Data;
using DaldeVia.Data.IO;
using DaldeVia.Data.Models;
using DaldeVia.Data.Implementations.Luna;
using DaldeVia.Extentions;
using DaldeVia.IO.Utils;
using DaldeVia.IO.Utils.VFS;
using DaldeVia.Deployment.Driver.Native;
using DaldeVia.Deployment.Package;
using DaldeVia.Deployment.Driver;
using DaldeVia.Deployment.Installers.DreamPlugins;
using DaldeVia.Deployment.Media.Plugins;
using DaldeVia.Deployment.DreamFromTheWeb;

using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Reflection;

#endregion

namespace DaldeVia.Deployment.Media
{
    /// <summary>
    /// The base type holds the plugins walked by ExecuteForEachPlugins; PluginsGuid, at the end of
    /// the class, gives the identifier of this plugin kind.
    /// </summary>
    public class InstallationMediasManager : DreamPluggableObject<IInstallationMediasManager_Plugin>
    {
        /// <summary>
        /// Last resort of PrimaryFindCircle, raised only for an external archive after every
        /// earlier location failed.
        /// </summary>
        public event MissingMediaFileHandler OnMissingMediaFile;
        /// <summary>
        /// Child names under this entry are media GUID strings; each child holds "CrParams" and,
        /// for embedded archives, a "Media" sub-entry.
        /// </summary>
        protected virtual IDataEntry MediasIdx { get { return mediasIdx; } }
        public virtual InstallationPackage Parent => package;
        /// <summary>
        /// OpenMedia hands back an entry from here instead of reopening it; RedirectMedia adds
        /// entries and removes them again when their media unloads.
        /// </summary>
        protected virtual Dictionary<IDataEntry, InstallationMedia> RunningMedias { get { return runningMedias; } }

        /// <summary>
        /// Rebuilt by the MediasCacheDirectory setter; every external archive database is opened
        /// inside this factory's context.
        /// </summary>
        protected virtual IDatabaseFactory CurrentMediasFactory { get; set; }

        public virtual string MediasCacheDirectory
        {
            get
            {
                return mediasCacheDirectory;
            }
            set
            {
                // The folder is created when missing, so the setter also works for a cache folder
                // that does not exist yet.
                if (string.IsNullOrEmpty(value))
                    throw new ArgumentNullException("value");
                if (!Directory.Exists(value))
                    Directory.CreateDirectory(value);



                // Raises an IOException when the folder still does not exist after the creation
                // attempt.
                if (!Directory.Exists(value))
                    throw new IOException(string.Format("Dossier de cache non valide : {0}", value));

                mediasCacheDirectory = value;
                // The factory is replaced on every assignment, even when the same folder is
                // assigned again.
                CurrentMediasFactory = LunaDatabaseFactory.CreateCachedFactory(value);
            }
        }

        private IDataEntry mediasIdx;
        private InstallationPackage package;
        private Dictionary<IDataEntry, InstallationMedia> runningMedias = new Dictionary<IDataEntry, InstallationMedia>();
        /// <summary>
        /// The constructor assigns this same value again through the setter, which is what creates
        /// CurrentMediasFactory.
        /// </summary>
        protected string mediasCacheDirectory = TemporaryStream.CacheDirectoryName;
        /// <summary>
        /// One downloader per manager; DownloadMediaHandler attaches to its events, and the web
        /// step of PrimaryFindCircle uses it.
        /// </summary>
        private WebDownloader downloader = new WebDownloader();

        /// <summary>
        /// The cache folder is set first so CurrentMediasFactory exists. A null package is rejected
        /// before AdditionnalsEntry is read. Plugins load last, so their Load sees a manager that
        /// is ready.
        /// </summary>
        public InstallationMediasManager(InstallationPackage package, DreamPluginsEngine plugins)
        {
            MediasCacheDirectory = TemporaryStream.CacheDirectoryName;
            this.package = package;
            ArgumentsHelper.CheckNullArg(package, "package");
            mediasIdx = package.AdditionnalsEntry.Child("Medias");
            LoadPluginsEngine(plugins);
        }

        public virtual void LoadPluginsEngine(DreamPluginsEngine plugins)
        {
            // With a null engine nothing new is loaded, but Load is still called on any plugins
            // the manager already holds.
            if (plugins != null) LoadFromEngine(plugins);
            ExecuteForEachPlugins(delegate(IInstallationMediasManager_Plugin actual)
            {
                actual.Load(this);
            });

        }

        public virtual bool MediaExists(Guid MediaId)
        {
            // Guid.Empty is never a valid media and is reported missing without an index lookup.
            return MediaId != Guid.Empty && MediasIdx.ChildExists(MediaId.ToString());
        }

        public virtual Guid[] Medias
        {
            get
            {
                // Child names that do not parse as a GUID are dropped by the empty catch instead
                // of failing the whole list.
                List<Guid> rs = new List<Guid>();
                foreach (string s in MediasIdx.ChildNames)
                    try
                    {
                        rs.Add(new Guid(s));
                    }
                    catch
                    {
                    }

                return rs.ToArray();
            }
        }

        public virtual void DeleteMediaReference(Guid MediaGuid)
        {
            // Only the index entry is deleted; an external archive file is not removed here, and
            // an unknown or empty GUID is ignored.
            if (MediaExists(MediaGuid))
                MediasIdx.Child(MediaGuid.ToString()).Delete();
        }

        public virtual InstallationMedia CreateMedia(MediaCreationParams creationParams)
        {
            Guid newGuid = Guid.Empty;
            // Draws new GUIDs until one is non-empty and not already present in the index.
            while (newGuid == Guid.Empty || MediaExists(newGuid))
                newGuid = Guid.NewGuid();

            return CreateMedia(newGuid, creationParams);
        }

        public virtual InstallationMedia CreateMedia(Guid newGuid, MediaCreationParams creationParams)
        {
            // The start call to plugins comes before the argument checks, so plugins also see
            // requests that are rejected; the end call sits in the outer finally.
            ExecuteForEachPlugins(delegate(IInstallationMediasManager_Plugin actual)
            {
                actual.CreateMedia_Begin(newGuid, creationParams);
            });
            try
            {
                ArgumentsHelper.CheckNullArg(creationParams, "creationParams");

                if (newGuid == Guid.Empty)
                    throw new ArgumentNullException("newGuid");

                if (MediaExists(newGuid))
                    throw new MediaAlreadyExistsException(newGuid.ToString());

                // If files are not embedded, a MediaDirectory is required; if the archive is not
                // embedded, an ArchiveFile is required.
                if (!creationParams.EmbedFilesInArchive)
                    ArgumentsHelper.CheckNullString(creationParams.MediaDirectory, "creationParams.MediaDirectory");
                if (!creationParams.EmbedArchive)
                    ArgumentsHelper.CheckNullString(creationParams.ArchiveFile, "creationParams.ArchiveFile");

                StdVFSIOImage main_directory = null;
                // If anything throws before idx_entry_finalized is set, the inner finally deletes
                // this entry, so a failed creation leaves no index record behind.
                IDataEntry idx_entry = MediasIdx.Child(newGuid.ToString());
                bool idx_entry_finalized = false;
                try
                {
                    IDataEntry embedded_database = null;
                    IDatabase root_database = null;
                    if (creationParams.EmbedArchive)
                    {
                        // The embedded archive lives inside the package index itself, under the
                        // media's "Media" sub-entry.
                        embedded_database = idx_entry.Child("Media");
                        main_directory = new StdVFSIOImage(embedded_database, creationParams.MediaDirectory);
                    }
                    else
                    {
                        // The archive database is opened inside the cache factory's context, like
                        // every external database in this class.
                        DatabasesManager.Manager.ExecuteInFactoryContext(CurrentMediasFactory, delegate()
                        {
                            root_database = DatabasesManager.Manager.GetDatabaseRef(creationParams.ArchiveFile, true, false);
                        });
                        // This stamp is what PrimaryFindCircleTestResult compares later to accept
                        // an archive found in another location.
                        root_database.RootKey["MediaGuid"].setValue<Guid>(newGuid);
                        main_directory = new StdVFSIOImage(root_database, creationParams.MediaDirectory);
                        // Closing the image also closes this database, so the media owns it from
                        // here on.
                        main_directory.CloseOwnedDatabaseOnClose = true;
                    }
                    // Files live outside the archive exactly when EmbedFilesInArchive is false.
                    main_directory.CreateFileAsExternal = !creationParams.EmbedFilesInArchive;
                    InstallationMedia media = new InstallationMedia(this, idx_entry, main_directory);
                    media.MediaName = creationParams.MediaName;

                    // OpenMedia reads these parameters back and throws InvalidMediaException when
                    // they are missing.
                    idx_entry["CrParams"].setValue(creationParams);

                    // Set before RedirectMedia, so the index entry is kept even if registration or
                    // a plugin throws after this point.
                    idx_entry_finalized = true;
                    return RedirectMedia(idx_entry, media);
                }
                finally
                {
                    if (!idx_entry_finalized)
                        idx_entry.Delete();
                }
            }
            finally
            {
                ExecuteForEachPlugins(delegate(IInstallationMediasManager_Plugin actual)
                {
                    actual.CreateMedia_End(newGuid, creationParams);
                });
            }
        }

        /// <summary>
        /// Registers the media, replacing any earlier media for the same entry. The unload handler
        /// checks the key first, so it does no harm when Unload or OpenMedia already removed the
        /// entry.
        /// </summary>
        protected virtual InstallationMedia RedirectMedia(IDataEntry idx_entry, InstallationMedia media)
        {
            runningMedias[idx_entry] = media;
            media.OnUnload += delegate(object sender, EventArgs e)
            {
                if (runningMedias.ContainsKey(idx_entry))
                    runningMedias.Remove(idx_entry);
            };
            ExecuteForEachPlugins(delegate(IInstallationMediasManager_Plugin actual)
            {
                actual.RedirectMedia(idx_entry, media);
            });
            return media;
        }

        /// <summary>
        /// Same as OpenMedia: returns the running media when it can be reused, otherwise opens it
        /// again.
        /// </summary>
        public virtual InstallationMedia this[Guid MediaGuid, bool ReadOnly]
        {
            get
            {
                return OpenMedia(MediaGuid, ReadOnly);
            }
        }

        /// <summary>
        /// A null reference is rejected before any plugin is called. The media is opened or reused,
        /// the element is retrieved from it, and plugins then see the result.
        /// </summary>
        public virtual IVFSElement OpenReference(MediaFileReference reference, bool ReadOnly)
        {
            IVFSElement element;
            if (reference == null)
                throw new ArgumentNullException("reference");
            ExecuteForEachPlugins(delegate(IInstallationMediasManager_Plugin actual)
            {
                actual.OpenReference(reference, ReadOnly);
            });

            InstallationMedia media = OpenMedia(reference.Media, ReadOnly);
            element = media.RetrieveElement(reference);

            ExecuteForEachPlugins(delegate(IInstallationMediasManager_Plugin actual)
            {
                actual.OpenReference_Result(reference, ReadOnly, element);
            });
            return element;
        }

        /// <summary>
        /// An unknown or empty GUID raises MediaNotFoundException; a missing "CrParams" raises
        /// InvalidMediaException.
        /// </summary>
        public virtual InstallationMedia OpenMedia(Guid MediaGuid, bool ReadOnly)
        {
            if (!MediaExists(MediaGuid))
                throw new MediaNotFoundException(MediaGuid.ToString());
            IDataEntry idx_entry = MediasIdx.Child(MediaGuid.ToString());
            MediaCreationParams c_param = idx_entry["CrParams"].getValue<MediaCreationParams>();
            if (c_param == null)
                throw new InvalidMediaException(MediaGuid.ToString());
            return OpenMedia(MediaGuid, idx_entry, c_param, ReadOnly);
        }

        protected virtual InstallationMedia OpenMedia(Guid MediaGuid, IDataEntry idx_entry, MediaCreationParams c_param, bool ReadOnly)
        {
            InstallationMedia rs;
            ExecuteForEachPlugins(delegate(IInstallationMediasManager_Plugin actual)
            {
                actual.OpenMedia_Begin(MediaGuid, ReadOnly);
            });
            try
            {
                if (MediaGuid == Guid.Empty)
                    throw new ArgumentNullException("MediaGuid");
                ArgumentsHelper.CheckNullArg(idx_entry, "idx_entry");
                ArgumentsHelper.CheckNullArg(c_param, "c_param");
                // A running media is returned as it is, except when write access is asked for and
                // the media was opened read-only. For example, after OpenMedia(g, true), a call to
                // OpenMedia(g, false) unloads it and reopens it; a read-only request on a writable
                // media returns the writable one.
                if (RunningMedias.ContainsKey(idx_entry))
                {
                    rs = RunningMedias[idx_entry];
                    if (!ReadOnly && rs.MainDirectory.Meta.ReadOnly)
                    {
                        rs.Unload(); //Recyclage du média dans un contexte différent
                        // The unload handler may already have removed the key; Dictionary.Remove
                        // then just returns false.
                        RunningMedias.Remove(idx_entry);
                    }
                    else return RunningMedias[idx_entry];
                }

                DreamFromTheWeb.VFSWebHandler web_handler = null;

                // The search may rewrite c_param.ArchiveFile and c_param.MediaDirectory before the
                // open below uses them.
                HandleOpenMediaParam(MediaGuid, c_param, idx_entry);

                StdVFSIOImage main_directory = null;
                try
                {
                    if (c_param.EmbedArchive)
                    {
                        ExecuteForEachPlugins(delegate(IInstallationMediasManager_Plugin actual)
                        {
                            actual.OpenMedia_BeforeLoadInternal(MediaGuid, ReadOnly, idx_entry.Child("Media"));
                        });
                        main_directory = new StdVFSIOImage(idx_entry.Child("Media"), c_param.MediaDirectory);
                    }
                    else
                    {

                        IDatabase database = null;
                        // ReadOnly is passed on to the database. A failure in either branch is
                        // traced and raised again as MediaNotFoundException, with the first error
                        // kept as the inner exception.
                        DatabasesManager.Manager.ExecuteInFactoryContext(CurrentMediasFactory, delegate()
                        {
                            database = DatabasesManager.Manager.GetDatabaseRef(c_param.ArchiveFile, false, ReadOnly, ReadOnly);
                        });
                        ExecuteForEachPlugins(delegate(IInstallationMediasManager_Plugin actual)
                        {
                            actual.OpenMedia_BeforeLoadExternal(MediaGuid, ReadOnly, database);
                        });
                        main_directory = new StdVFSIOImage(database, c_param.MediaDirectory);
                        main_directory.CloseOwnedDatabaseOnClose = true;
                    }

                }
                catch (Exception e)
                {
                    Utils.TraceException(e, true);
                    throw new MediaNotFoundException(MediaGuid.ToString(), e);
                }

                main_directory.CreateFileAsExternal = !c_param.EmbedFilesInArchive;
                // Records the archive path that worked, which PrimaryFindCircle tries on a later
                // open. The rewritten c_param itself is not written back to "CrParams".
                if (!idx_entry.ReadOnly && !c_param.EmbedArchive)
                {
                    idx_entry["MediaLastPath"].Value = c_param.ArchiveFile;
                }

                if (c_param.EnableDreamFromTheWeb)
                    if (c_param.WebUrl != null && c_param.WebUrl != "")
                    {
                        web_handler = new VFSWebHandler(main_directory, Downloader);
                    }
                

                // The end call to plugins in the finally runs on every exit, including the early
                // return of a reused media.
                return RedirectMedia(idx_entry, new InstallationMedia(this, idx_entry, main_directory));
            }
            finally
            {
                ExecuteForEachPlugins(delegate(IInstallationMediasManager_Plugin actual)
                {
                    actual.OpenMedia_End(MediaGuid, ReadOnly);
                });
            }
        }


        public event HandleOpenMediaParamEventHandler OnHandleOpenMediaParam;
        /// <summary>
        /// Plugins run first, then the location search, then the event, which receives the
        /// parameters after the search may have changed them.
        /// </summary>
        protected virtual void HandleOpenMediaParam(Guid MediaGuid, MediaCreationParams c_param, IDataEntry idx_entry)
        {
            ExecuteForEachPlugins(delegate(IInstallationMediasManager_Plugin actual)
            {
                actual.HandleOpenMediaParam(MediaGuid, c_param, idx_entry);
            });

            if (AutomaticFindMedia)
                PrimaryFindCircle(MediaGuid, c_param, idx_entry);


            if (OnHandleOpenMediaParam != null)
                OnHandleOpenMediaParam(this, MediaGuid, c_param);
        }

        /// <summary>
        /// A subclass can return false here to skip the location search and open the stored path
        /// directly.
        /// </summary>
        protected virtual bool AutomaticFindMedia { get { return true; } }
        /// <summary>
        /// A candidate passes only if the file exists, opens as a database and stores a MediaGuid
        /// equal to the one requested; mediaDir is not checked, only passed to plugins. Any failure
        /// while opening is traced and counts as a miss. The result variable mirrors the return
        /// value for the end call.
        /// </summary>
        protected virtual bool PrimaryFindCircleTestResult(string archiveFile, string mediaDir, Guid MediaGuid, MediaCreationParams c_param)
        {
            bool result = false;
            ExecuteForEachPlugins(delegate(IInstallationMediasManager_Plugin actual)
            {
                actual.PrimaryFindCircleTestResult_Begin(archiveFile, mediaDir, MediaGuid, c_param);
            });
            try
            {
                if (File.Exists(archiveFile))
                {
                    try
                    {
                        IDatabase db = null;
                        DatabasesManager.Manager.ExecuteInFactoryContext(CurrentMediasFactory, delegate()
                        {
                            db = DatabasesManager.Manager.GetDatabaseRef(archiveFile, false, true, true);
                        });
                        ExecuteForEachPlugins(delegate(IInstallationMediasManager_Plugin actual)
                        {
                            actual.PrimaryFindCircleTestResult_BeforeDbTest(archiveFile, mediaDir, MediaGuid, c_param, db);
                        });
                        using (db)
                            if (db.RootKey.FieldExists("MediaGuid"))
                            {
                                Guid guid = db.RootKey["MediaGuid"].getValue<Guid>();
                                if (guid == MediaGuid)
                                {
                                    result = true;
                                    return true;
                                }
                                result = false;
                                return false;
                            }
                            else
                                result = false;
                        return false;
                    }
                    catch (Exception e)
                    {
                        Utils.TraceException(e, true);
                        result = false;
                        return false;
                    }
                }
                else result = false;
                return false;
            }
            finally
            {
                ExecuteForEachPlugins(delegate(IInstallationMediasManager_Plugin actual)
                {
                    actual.PrimaryFindCircleTestResult_End(archiveFile, mediaDir, MediaGuid, c_param, result);
                });
            }
        }

        /// <summary>
        /// These four switches come from the parent package unless a subclass overrides them.
        /// </summary>
        protected virtual bool EnableCDCheck { get { return Parent.EnableCDCheck; } }
        protected virtual bool EnablePrimaryFind_SearchDrives { get { return Parent.EnablePrimaryFind_SearchDrives; } }
        protected virtual bool PrimaryFind_OnlyCDs { get { return Parent.PrimaryFind_OnlyCDs; } }
        protected virtual bool PromptUserForMissingFile { get { return Parent.PromptUserForMissingFile; } }

        public event MissingCDPromptHandler OnMissingCDPrompt;
        private IWebDownloaderHandler downloadMediaHandler = null;
        /// <summary>
        /// Reçoit le début, la progression et la fin des téléchargements de médias ; null pour aucun.
        /// </summary>
        public virtual IWebDownloaderHandler DownloadMediaHandler
        {
            get { return downloadMediaHandler; }
            set
            {
                // The old handler's three methods are detached before the new ones attach, so
                // assigning again never subscribes twice, and assigning null detaches everything.
                if (downloadMediaHandler != null)
                {
                    Downloader.OnDownloadStart -= downloadMediaHandler.OnDownloadStart;
                    Downloader.OnDownloadProgress -= downloadMediaHandler.OnDownloadProgress;
                    Downloader.OnDownloadFinished -= downloadMediaHandler.OnDownloadFinished;
                }
                downloadMediaHandler = value;
                if (value != null)
                {
                    Downloader.OnDownloadStart += value.OnDownloadStart;
                    Downloader.OnDownloadProgress += value.OnDownloadProgress;
                    Downloader.OnDownloadFinished += value.OnDownloadFinished;
                }
            }
        }

        public virtual WebDownloader Downloader
        {
            get
            {
                return downloader;
            }
        }

        /// <summary>
        /// Does nothing beyond the plugin calls for an embedded archive. When every location fails,
        /// c_param is left unchanged and OpenMedia tries the stored path.
        /// </summary>
        protected virtual void PrimaryFindCircle(Guid MediaGuid, MediaCreationParams c_param, IDataEntry idx_entry)
        {
            ExecuteForEachPlugins(delegate(IInstallationMediasManager_Plugin actual)
            {
                actual.PrimaryFindCircle_Begin(MediaGuid, c_param, idx_entry);
            });
            try
            {
                if (!c_param.EmbedArchive)
                {

                    // When files are external, holds the media folder relative to the archive's
                    // folder, so it can be re-rooted at each location; it stays empty when files
                    // are embedded.
                    string relative_mediadir_template = "";
                    if (!c_param.EmbedFilesInArchive)
                        relative_mediadir_template = DSPathParser.BuildRelativePath(Path.GetDirectoryName(c_param.ArchiveFile), c_param.MediaDirectory, false, true);

                    // Search order: package folder, working folder, program folder, last
                    // known path, web download, drives, then the OnMissingMediaFile handler. The
                    // first hit returns and leaves c_param pointing at it.
                    if (package.PackageLoadedFile != null)
                        if (package.PackageLoadedFile != "")
                        {
                            // A path that GetDirectoryName cannot handle is swallowed, and the
                            // package folder is skipped.
                            string pkg_dir = null;
                            try
                            {
                                pkg_dir = Path.GetDirectoryName(package.PackageLoadedFile);
                            }
                            catch
                            {
                            }
                            if (pkg_dir != null)
                                if (pkg_dir != "" && Directory.Exists(pkg_dir))
                                {
                                    // Only the file name of the stored archive is kept. For
                                    // example, with pkg_dir D:\pkg and ArchiveFile C:\old\m.db,
                                    // the candidate is D:\pkg\m.db.
                                    if (PFCirlceResult(pkg_dir + Path.DirectorySeparatorChar + Path.GetFileName(c_param.ArchiveFile),
                                        pkg_dir + Path.DirectorySeparatorChar + relative_mediadir_template, MediaGuid, c_param)) return;
                                }
                        }
                    if (PFCirlceResult(Environment.CurrentDirectory + Path.DirectorySeparatorChar + Path.GetFileName(c_param.ArchiveFile),
                        Environment.CurrentDirectory + Path.DirectorySeparatorChar + relative_mediadir_template, MediaGuid, c_param)) return;
                    // Falls back to the executing assembly when the process has no entry assembly.
                    string binroot = Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location);
                    if (PFCirlceResult(binroot + Path.DirectorySeparatorChar + Path.GetFileName(c_param.ArchiveFile),
                          binroot + Path.DirectorySeparatorChar + relative_mediadir_template, MediaGuid, c_param)) return;

                    // MediaLastPath holds a full archive path written by an earlier open; the
                    // media folder is re-rooted at that archive's folder.
                    if (idx_entry.FieldExists("MediaLastPath") && !idx_entry["MediaLastPath"].IsNullValue)
                    {
                        if (PFCirlceResult(idx_entry["MediaLastPath"].Value,
                            Path.Combine(Path.GetDirectoryName(idx_entry["MediaLastPath"].Value), relative_mediadir_template),
                            MediaGuid, c_param)) return;
                    }

                    if (c_param.EnableDreamFromTheWeb)
                    {
                        if (c_param.WebUrl != null && c_param.WebUrl != "")
                        {
                            string download_target = "";
                            // For an ArchiveFile ending in a.db, the request is WebUrl followed by
                            // /a.db. A successful download is accepted without the MediaGuid
                            // check, and MediaDirectory becomes WebUrl followed by / and
                            // MediaName.
                            if (Downloader.DownloadMediaFile(c_param.WebUrl + "/" + Path.GetFileName(c_param.ArchiveFile), out download_target))
                            {
                                c_param.ArchiveFile = download_target;
                                c_param.MediaDirectory = c_param.WebUrl + "/" + c_param.MediaName;
                                return;
                            }
                        }
                    }

                    if (EnablePrimaryFind_SearchDrives)
                    {
                        DriveInfo[] info = PlatformProvider_Loader.CurrentProvider.GetAccessibleDrives();
                        // A missing "CDGuid" reads as Guid.Empty, and info_cd may then be null,
                        // which turns off the disc-name check and the prompt.
                        InstallationCDDescriptor info_cd = Parent.InstallationCDs.GetDescriptorForGuid(DatabaseUtils.SafeGetValue<Guid>(idx_entry["CDGuid"], Guid.Empty));
                        bool corrupted_disk = false;
                        bool retry = true;

                        while (retry)
                        {
                            retry = false;
                            foreach (DriveInfo drive in info)
                            {
                                // Skips drives excluded by the only-CD option, drives with no root
                                // or of unknown type, and drives that are not ready or report zero
                                // size.
                                if (PrimaryFind_OnlyCDs && drive.DriveType != DriveType.CDRom) continue;
                                if (drive.DriveType == DriveType.NoRootDirectory || drive.DriveType == DriveType.Unknown) continue;
                                if (drive.IsReady)
                                {
                                    if (drive.TotalSize > 0)
                                    {
                                        if (EnableCDCheck)
                                        {
                                            // With CD checking on, only CD-ROM drives holding
                                            // Data.cd at their root are searched. When the
                                            // descriptor is known, a disc whose name or GUID
                                            // differs is marked as a wrong disc and skipped.
                                            if (drive.DriveType != DriveType.CDRom) continue;
                                            if (!File.Exists(Path.Combine(drive.RootDirectory.FullName, "Data.cd"))) continue;
                                            if (info_cd != null)
                                                using (InstallationCDDescriptorFile cdf = new InstallationCDDescriptorFile(Path.Combine(drive.RootDirectory.FullName, "Data.cd"), true))
                                                    if (cdf.Descriptor.CDName != info_cd.CDName || cdf.Descriptor.CDGuid != info_cd.CDGuid)
                                                    {
                                                        corrupted_disk = true;
                                                        continue;
                                                    }
                                        }
                                        if (PFCirlceResult(Path.Combine(drive.RootDirectory.FullName, Path.GetFileName(c_param.ArchiveFile)),
                                          Path.Combine(drive.RootDirectory.FullName, relative_mediadir_template), MediaGuid, c_param))
                                        {
                                            // After a hit with CD checking on, every running media
                                            // whose MediaCDGuid differs from this media's CD is
                                            // unloaded.
                                            if (EnableCDCheck)
                                            {
                                                Guid cdguid = DatabaseUtils.SafeGetValue<Guid>(idx_entry["CDGuid"], Guid.Empty);
                                                List<InstallationMedia> mediasToUnload = new List<InstallationMedia>();
                                                foreach (InstallationMedia media in this.RunningMedias.Values)
                                                    if (media.MediaCDGuid != cdguid)
                                                        mediasToUnload.Add(media);
                                                foreach (InstallationMedia media in mediasToUnload)
                                                    media.Unload();
                                            }
                                            return;
                                        }
                                    }
                                }
                                else
                                {
                                    // A CD drive that is not ready also counts as a wrong disc, so
                                    // the prompt below can ask for one.
                                    if (drive.DriveType == DriveType.CDRom) corrupted_disk = true;
                                }
                            }
                            // Prompts only when a wrong or unready disc was seen, the descriptor
                            // is known and a handler is attached.
                            if (corrupted_disk)
                                if (info_cd != null)
                                    if (OnMissingCDPrompt != null)
                                    {
                                        // Starts as Retry; the handler's choice comes back through
                                        // ref. Cancel or Abort throws InvalidCDException, Retry
                                        // scans again over the same drive list captured before the
                                        // loop, and Ignore or any other value goes on to
                                        // OnMissingMediaFile.
                                        DialogResult rs = DialogResult.Retry;
                                        OnMissingCDPrompt(info_cd, ref rs);
                                        switch (rs)
                                        {
                                            case DialogResult.Cancel:
                                            case DialogResult.Abort:
                                                throw new InvalidCDException(info_cd.CDName);
                                            case DialogResult.Retry:
                                                retry = true;
                                                break;
                                            case DialogResult.Ignore:
                                            default:
                                                break;
                                        }
                                    }
                        }
                    }
                    if (OnMissingMediaFile != null)
                    {
                        bool success = false;
                        string currentFile = c_param.ArchiveFile;
                        // The handler may change the file and media folder through the ref
                        // arguments; they are tested only when it sets success to true, that is
                        // when it found the file.
                        OnMissingMediaFile(idx_entry["Name"].Value, idx_entry["Description"].Value, ref currentFile, ref relative_mediadir_template, MediaGuid, PromptUserForMissingFile, ref success);
                        if (success)
                        {
                            // The file the handler returns must pass the same MediaGuid test as
                            // every other location.
                            if (PFCirlceResult(currentFile, relative_mediadir_template, MediaGuid, c_param)) return;
                        }
                    }
                }
            }
            finally
            {
                ExecuteForEachPlugins(delegate(IInstallationMediasManager_Plugin actual)
                {
                    actual.PrimaryFindCircle_End(MediaGuid, c_param, idx_entry);
                });
            }
        }
        /// <summary>
        /// Wraps the test. On success it writes the file and media folder into c_param, which is
        /// how the search result reaches OpenMedia.
        /// </summary>
        private bool PFCirlceResult(string file, string relative_mediadir_template, Guid MediaGuid, MediaCreationParams c_param)
        {
            ExecuteForEachPlugins(delegate(IInstallationMediasManager_Plugin actual)
            {
                actual.PFCirlceResult_Begin(file, relative_mediadir_template, MediaGuid, c_param);
            });
            bool result = false;
            try
            {
                if (PrimaryFindCircleTestResult(file, relative_mediadir_template, MediaGuid, c_param))
                {
                    c_param.ArchiveFile = file;
                    c_param.MediaDirectory = relative_mediadir_template;
                    result = true;
                    return true;
                }
                result = false;
                return false;
            }
            finally
            {
                ExecuteForEachPlugins(delegate(IInstallationMediasManager_Plugin actual)
                {
                    actual.PFCirlceResult_End(file, relative_mediadir_template, MediaGuid, c_param, result);
                });
            }
        }

        /// <summary>
        /// Plugins are notified even for a null media; Unload fires OnUnload, which removes the
        /// media from the running table.
        /// </summary>
        public virtual void CloseMedia(InstallationMedia media)
        {
            ExecuteForEachPlugins(delegate(IInstallationMediasManager_Plugin actual)
            {
                actual.CloseMedia(media);
            });
            if (media != null)
                media.Unload();
        }

        public virtual void Unload()
        {
            ExecuteForEachPlugins(delegate(IInstallationMediasManager_Plugin actual)
            {
                actual.Unload_Begin();
            });
            // Copied first because each Unload removes its media from runningMedias through the
            // OnUnload handler, which would break a loop over the dictionary itself.
            List<InstallationMedia> col = new List<InstallationMedia>();
            col.AddRange(runningMedias.Values);
            for (int i = 0; i < col.Count; i++)
                CloseMedia(col[i]);
            // Clears any entries that were not removed by the unload handlers.
            runningMedias.Clear();
            ExecuteForEachPlugins(delegate(IInstallationMediasManager_Plugin actual)
            {
                actual.Unload_End();
            });
        }
        /// <summary>
        /// Signature of OnHandleOpenMediaParam, raised after the search with the parameters that
        /// will be used to open the media.
        /// </summary>
        public delegate void HandleOpenMediaParamEventHandler(InstallationMediasManager sender, Guid MediaGuid, MediaCreationParams MediaParam);
        /// <summary>
        /// A fixed identifier for this manager's plugin kind; each get builds a new Guid with the
        /// same value.
        /// </summary>
        public static Guid InstallationMediasManager_PluginGuid
        {
            get
            {
                return new Guid("{62E6866C-C1A3-44f6-B698-F1FBF702E37A}");
            }
        }
        /// <summary>
        /// Hands the fixed identifier to the base class to pick the matching plugins.
        /// </summary>
        public override Guid PluginsGuid
        {
            get
            {
                return InstallationMediasManager_PluginGuid;
            }
        }
    }
}
