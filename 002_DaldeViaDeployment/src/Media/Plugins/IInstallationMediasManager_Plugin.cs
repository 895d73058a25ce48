/*
 * Plugin contract for InstallationMediasManager. Load hands over the manager; the remaining
 * members are notifications around creating, opening, closing and unloading media, opening
 * references, redirecting media, and the primary search steps, most of them as _Begin/_End pairs.
 * No member has a ref or out parameter, so an implementation can act only on the objects it
 * receives, such as the index entry, the database or the media.
 */
using System;
using DaldeVia.Deployment.Installers.DreamWorker.PluginsInterfaces;
using DaldeVia.Data;
using DaldeVia.IO.Utils.VFS;

namespace DaldeVia.Deployment.Media.Plugins
{
    public interface IInstallationMediasManager_Plugin : IDaldeVia_Plugin
    {
        void Load(InstallationMediasManager owner);
        void CreateMedia_Begin(Guid newGuid, MediaCreationParams creationParams);
        void CreateMedia_End(Guid newGuid, MediaCreationParams creationParams);

        void RedirectMedia(IDataEntry idx_entry, InstallationMedia media);

        void OpenReference(MediaFileReference reference, bool ReadOnly);
        /// <summary>
        /// Receives the IVFSElement obtained for the reference, in addition to the arguments of
        /// OpenReference.
        /// </summary>
        void OpenReference_Result(MediaFileReference reference, bool ReadOnly, IVFSElement element);


        void OpenMedia_Begin(Guid MediaGuid, bool ReadOnly);

        void OpenMedia_End(Guid MediaGuid, bool ReadOnly);

        void HandleOpenMediaParam(
            Guid MediaGuid,
            MediaCreationParams c_param,
            IDataEntry idx_entry);

        void PrimaryFindCircleTestResult_Begin(
            string archiveFile, string mediaDir, Guid MediaGuid,
            MediaCreationParams c_param);

        /// <summary>
        /// The _End variants of this test hook and of PFCirlceResult add a bool result, which their
        /// _Begin counterparts do not receive.
        /// </summary>
        void PrimaryFindCircleTestResult_End(
            string archiveFile, string mediaDir, Guid MediaGuid,
            MediaCreationParams c_param, bool result);

        void PrimaryFindCircle_Begin(
            Guid MediaGuid,
            MediaCreationParams c_param,
            IDataEntry idx_entry);

        void PrimaryFindCircle_End(Guid MediaGuid,
            MediaCreationParams c_param,
            IDataEntry idx_entry);

        void PFCirlceResult_Begin(string @file, string relative_mediadir_template, Guid MediaGuid, MediaCreationParams c_param);

        void PFCirlceResult_End(string @file, string relative_mediadir_template, Guid MediaGuid, MediaCreationParams c_param, bool result);

        void CloseMedia(InstallationMedia media);

        void Unload_Begin();

        void Unload_End();

        /// <summary>
        /// Receives the IDatabase in addition to the same arguments as
        /// PrimaryFindCircleTestResult_Begin.
        /// </summary>
        void PrimaryFindCircleTestResult_BeforeDbTest(string archiveFile, string mediaDir, Guid MediaGuid, MediaCreationParams c_param, IDatabase db);

        /// <summary>
        /// The two OpenMedia_BeforeLoad hooks differ in what they receive: an IDataEntry key for
        /// the internal case and an IDatabase for the external one.
        /// </summary>
        void OpenMedia_BeforeLoadInternal(Guid MediaGuid, bool ReadOnly, IDataEntry key);

        void OpenMedia_BeforeLoadExternal(Guid MediaGuid, bool ReadOnly, IDatabase database);
    }

}
