using System;

namespace DaldeVia.Deployment.Media
{
    /// <summary>
    /// Handler for an request for a missing media file
    /// </summary>
    /// <param name="mediaName">The outer name of the media that was requested. (Real Explorer Name should be set by the handler if specified)</param>
    /// <param name="mediaDescription">The media description that was requested.(Real Explorer Description should be set by the handler if specified)</param>
    /// <param name="file">
    /// The @file name that was requested.
    /// The handler should look for that @file
    /// Once found, the hander must give the the file full path childed with the content directory (Normaly the root of the drive) 
    /// of the drive containing the @file, and set it in this variable
    /// </param>
    /// <param name="relative_mediadir_template">
    /// relative media template to substitute to working directory path (***- MDM -***). As it may change when a different media is found.
    /// </param>
    /// <param name="mediaGuid">The requested Validation media Guid, to insert into the new media, that stands for it as a inoffensive key. Can't be <c>Guid.Empty</c></param>
    /// <param name="shouldShowUserDialog">
    /// boolean to specify that we want to display some user interface dialogs to try to locate the missing media
    /// </param>
    /// <param name="success">
    /// Set to false if operation is unsuccessfull, otherwise true
    /// </param>
    public delegate void MissingMediaFileHandler(
        string mediaName, string mediaDescription,
        ref string @file,
        ref string relative_mediadir_template, Guid mediaGuid,
        bool shouldShowUserDialog,
        ref bool success);
}
