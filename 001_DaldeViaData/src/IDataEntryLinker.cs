using DaldeVia.Data.Segments;

namespace DaldeVia.Data
{
  public interface IDataEntryLinker
  {
    /// <summary>
    /// Indicate if the entry should be deleted when the target get's invalid
    /// </summary>
    bool DeleteKeyOnDeleteLink { get; set; }

    /// <summary>
    /// Key overload of the DeleteKeyOnDeleteLink setter, for use when the entry is locked.
    /// </summary>
    void setDeleteKetOnDeleteLink(object key, bool newVal);

    /// <summary>
    /// Path of the entry this one links to; the linked members follow it unless
    /// DisableHardLinkRedirect is set.
    /// </summary>
    string HardLinkTarget { get; set; }

    void setHardLinkTarget(object key, string newVal);

    /// <summary>
    /// Referrers are tracked by path string, so the target can notify the entries that link to it.
    /// </summary>
    void AddReferrer(string targetEntry);

    void RemoveReferrer(string targetEntry);

    /// <summary>
    /// Called on the linking side when its target is deleted or renamed.
    /// </summary>
    void HandleReferenceEvent(IDataEntry sender, RefererEventCode eventCode, object[] param);

    /// <summary>
    /// Called on the target side when one of its referrers is deleted or renamed.
    /// </summary>
    void HandleRefererEvent(IDataEntry sender, ReferenceEventCode eventCode, object[] param);

    void DeleteHardLink();

    void DeleteHardLink(object key);

    /// <summary>
    /// The entry that calls resolve to: the target of a hard link, or this entry when the redirect
    /// is disabled.
    /// </summary>
    IDataEntry RealEntry { get; }

    /// <summary>
    /// Return the linked taget entry (same as RealEntry but it will not provide find at runtime since the hard link path. [Get the reference value stored in the target] 
    /// Can return a non existant field scheme
    /// </summary>
    IDataEntry HardLinkTargetEntry { get; }

    /// <summary>
    /// Indicate if an entry is a link to a the real entry
    /// </summary>
    bool IsHardLink { get; }

    /// <summary>
    /// Use to disable target searching during RealEntry lookup (RealEntry will return the linker entry insread of the target entry
    /// </summary>
    bool DisableHardLinkRedirect { get; set; }

    /// <summary>
    /// Key overload of the DisableHardLinkRedirect setter, for locked entries.
    /// </summary>
    void setDisableHardLinkRedirect(object key, bool newVal);

    /// <summary>
    /// Indicate the current HardLinkRedirectState (but is not writable, use this if you don't want the real state to be modified)
    /// </summary>
    bool RuntimeDisableHardLinkRedirect { get; set; }

    /// <summary>
    /// Indicate if a private flag is set indicate that the target is under modification
    /// Used to prevent an infinite loop in the referer's referer messaging 
    /// </summary>
    bool IsAccessingHardLink { get; }

    /// <summary>
    /// Indicate if the IDataEntry's HardLinkTargetEntry is really pointing to it
    /// </summary>
    bool IsHardLinkValid { get; }

    /// <summary>
    /// How many entries are referencing the entry as HardLink
    /// </summary>
    int HardLinkRefCount { get; }

    /// <summary>
    /// If the target is in a external database
    /// </summary>
    bool IsHardLinkExternal { get; }

    /// <summary>
    /// If the target is from a loaded external database
    /// </summary>
    bool IsExternalLoaded { get; }

    /// <summary>
    /// The database segment this entry belongs to.
    /// </summary>
    IDatabaseSegment OwnerSegment { get;}
  }
}
