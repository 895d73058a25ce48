using System;
using DaldeVia.Data;
using DaldeVia.Deployment.Installers.DreamWorker.PluginsInterfaces;
using DaldeVia.Deployment.Installers.DreamWorker;
using DaldeVia.IO.Utils.VFS;

namespace DaldeVia.Deployment.Media.Plugins
{
    /// <summary>
    /// Base plugin class to be inherited when being implementing common plugins.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Override saly functions that you need to be used along with their base implementation.
    /// Don't call base implementation methods or wrong hooking informatino could screw the entire
    /// framework if you fail to do so.
    /// </para>
    /// </remarks>
    public abstract class BaseInstallationMediasManager_Plugin : MarshalByRefObject, IInstallationMediasManager_Plugin, IDaldeVia_Plugin
    {
        /// <summary>
        /// Owner stays null until Load runs, so a hook that reads Owner before loading sees null.
        /// Every hook body in this class is empty, so a derived plugin gets no action for any event
        /// it does not override. A base call from an override adds no behaviour either.
        /// </summary>
        InstallationMediasManager owner = null;

        /// <summary>
        /// The setter is protected, so only derived plugins can replace the owner. Load writes the
        /// backing field directly and never goes through this property, so an overridden setter is
        /// not called when the plugin is loaded.
        /// </summary>
        public virtual InstallationMediasManager Owner
        { get { return owner; } protected set { owner = value; } }


        /// <summary>
        /// Load the plugin
        /// </summary>
        public void Load(InstallationMediasManager owner)
        {
            // Load is not virtual and does not check its argument. A null owner is stored as is,
            // and calling Load again replaces the previous owner.
            this.owner = owner;
        }

        /// <summary>
        /// Rise at tine when the test started is encountered inside PrimaryFindCircle
        /// before actual test inside db is made.
        /// </summary>
        /// <param name="archiveFile">Archive to test (templated)</param>
        /// <param name="mediaDir">Media location to test (templated)</param>
        /// <param name="MediaGuid">Media guid being tested</param>
        /// <param name="c_param">Creation props(templated)</param>
        /// <param name="db">Database</param>
        /// <remarks>
        /// Media being tested have correct MediaGuid specified, however this
        /// method is risen even if tested yobject is not media at all
        /// </remarks>
        public virtual void PrimaryFindCircleTestResult_BeforeDbTest(string archiveFile, string mediaDir, Guid MediaGuid, MediaCreationParams c_param, IDatabase db)
        {
        }

        /// <summary>
        /// Called when CreateMedia started but befor it will do anything
        /// </summary>
        /// <param name="newGuid">New media guid</param>
        /// <param name="creationParams">Creation params</param>
        public virtual void CreateMedia_Begin(Guid newGuid, MediaCreationParams creationParams)
        {
        }

        /// <summary>
        /// Called after CreateMedia right before the exit
        /// </summary>
        /// <param name="newGuid">The new guid</param>
        /// <param name="creationParams">Creation params used</param>
        public virtual void CreateMedia_End(Guid newGuid, MediaCreationParams creationParams)
        {
        }

        /// <summary>
        /// Called when the backing media for element is preparing to going to be opened,
        /// but before this happend
        /// </summary>
        /// <param name="idx_entry"></param>
        /// <param name="media"></param>
        public virtual void RedirectMedia(IDataEntry idx_entry, InstallationMedia media)
        {
        }

        /// <summary>
        /// Called before any operation for opening element reference is made
        /// </summary>
        /// <param name="reference">Reference to be resolved</param>
        /// <param name="ReadOnly">True if media is to be opened in read-only mode</param>
        public virtual void OpenReference(MediaFileReference reference, bool ReadOnly)
        {
        }
        /// <summary>
        /// Called after any attempt to open element reference has been made.
        /// </summary>
        /// <param name="reference">Reference to be resolved</param>
        /// <param name="ReadOnly">True if media is to be opened in read-only mode</param>
        /// <param name="element">Element located or null if it fail</param>
        public virtual void OpenReference_Result(MediaFileReference reference, bool ReadOnly, IVFSElement element)
        {
        }


        /// <summary>
        /// Called when an attempt to open a media is made but before this happen
        /// </summary>
        /// <param name="MediaGuid"></param>
        /// <param name="ReadOnly"></param>
        public virtual void OpenMedia_Begin(Guid MediaGuid, bool ReadOnly)
        {
        }

        /// <summary>
        /// Called after an attempt to open a media made
        /// </summary>
        /// <param name="MediaGuid"></param>
        /// <param name="ReadOnly"></param>
        public virtual void OpenMedia_End(Guid MediaGuid, bool ReadOnly)
        {
        }

        /// <summary>
        /// Called before a media creation parameters are taken into account
        /// </summary>
        /// <param name="MediaGuid"></param>
        /// <param name="c_param"></param>
        public virtual void HandleOpenMediaParam(Guid MediaGuid, MediaCreationParams c_param, IDataEntry idx_entry)
        {
        }

        /// <summary>
        /// Rise before starting inspecting an archive on a particular media
        /// </summary>
        /// <param name="archiveFile"></param>
        /// <param name="mediaDir"></param>
        public virtual void PrimaryFindCircleTestResult_Begin(string archiveFile, string mediaDir, Guid MediaGuid, MediaCreationParams c_param)
        {
        }
        /// <summary>
        /// Rise if primary find circle evaluation is made for media location and archive file
        /// </summary>
        /// <param name="archiveFile">Archive to test (templated)</param>
        /// <param name="mediaDir">Media location to test (templated)</param>
        /// <param name="c_param">Creation params</param>
        /// <param name="result">The result returned</param>
        public virtual void PrimaryFindCircleTestResult_End(string archiveFile, string mediaDir, Guid MediaGuid, MediaCreationParams c_param, bool result)
        {
        }
        /// <summary>
        /// Risen when first thing before primary find circle is hit
        /// </summary>
        /// <param name="MediaGuid">Guid to find media and create parameters</param>
        /// <param name="c_param">Creation parameters</param>
        /// <param name="idx_entry">Reference entry</param>
        public virtual void PrimaryFindCircle_Begin(Guid MediaGuid, MediaCreationParams c_param, IDataEntry idx_entry)
        {
        }
        /// <summary>
        /// Rise at the end of PrimaryFindCircle result
        /// </summary>
        /// <param name="MediaGuid">Guid to find media and create parameters</param>
        /// <param name="c_param">Creation parameters</param>
        /// <param name="idx_entry">Reference entry</param>
        public virtual void PrimaryFindCircle_End(Guid MediaGuid, MediaCreationParams c_param, IDataEntry idx_entry)
        {
        }
        /// <summary>
        /// Rise if primary find circle evaluation is started for media location and archive file
        /// </summary>
        /// <param name="file">Media location to test (templated)</param>
        /// <param name="relative_mediadir_template">Archive to test (templated)</param>
        /// <param name="MediaGuid">Guid to find media and create parameters</param>
        /// <param name="c_param">Creation parameters</param>
        public virtual void PFCirlceResult_Begin(string file, string relative_mediadir_template, Guid MediaGuid, MediaCreationParams c_param)
        {
        }
        /// <summary>
        /// Rise if primary find circle evaluation is made for media location and archive file
        /// </summary>
        /// <param name="file">Media location to test (templated)</param>
        /// <param name="relative_mediadir_template">Archive to test (templated)</param>
        /// <param name="MediaGuid">Guid to find media and create parameters</param>
        /// <param name="c_param">Creation parameters</param>
        /// <param name="result">The result returned</param>
        public virtual void PFCirlceResult_End(string file, string relative_mediadir_template, Guid MediaGuid, MediaCreationParams c_param, bool result)
        {
        }
        /// <summary>
        /// Risen when the close media is called
        /// </summary>
        /// <param name="media">Media to be closed - never null</param>
        public virtual void CloseMedia(InstallationMedia media)
        {
        }
        /// <summary>
        /// Called before the plugin is to be unloaded, but is expected from plugin to be able to finalize();
        /// </summary>
        public virtual void Unload_Begin()
        {
        }
        /// <summary>
        /// Called before the plugin is to be unloaded, but is expected from plugin to be able to finalize();
        /// </summary>
        public virtual void Unload_End()
        {
        }

        /// <summary>
        /// Called before overriden method is to be called just before internal media opening starts
        /// </summary>
        /// <param name="MediaGuid">The media Guid</param>
        /// <param name="ReadOnly">Read-only param</param>
        /// <param name="key">The idx_entry key to be opened</param>
        public virtual void OpenMedia_BeforeLoadInternal(Guid MediaGuid, bool ReadOnly, IDataEntry key)
        {
        }
        /// <summary>
        /// Called before overriden method is to be called just before external media opening starts
        /// </summary>
        /// <param name="MediaGuid">The media Guid</param>
        /// <param name="ReadOnly">Read-only param</param>
        /// <param name="database">The database being already opened by default logic</param>
        public virtual void OpenMedia_BeforeLoadExternal(Guid MediaGuid, bool ReadOnly, IDatabase database)
        {
        }
    }
}
