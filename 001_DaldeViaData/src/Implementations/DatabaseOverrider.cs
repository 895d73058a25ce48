/*
 * Wraps another IDatabase and passes each property and method straight through to it, so a
 * subclass can change chosen behaviour by overriding only the virtual members it needs. The
 * constructor hooks the five events of the wrapped database and re-raises each one from this
 * object. Listeners attached to the wrapper therefore hear commits, closing and unresolved
 * external segment lookups that happen inside the inner store. For the two segment lookup events,
 * whatever the wrapper's own handlers return is handed back to the inner store as its result.
 * Being a MarshalByRefObject, an instance is reached across application domain boundaries through
 * a proxy instead of being copied.
 */
using System;
using DaldeVia;
using DaldeVia.Data.Segments;

namespace DaldeVia.Data.Implementations
{
    public class DatabaseOverrider : MarshalByRefObject, IDatabase
    {
        #region Constructor

        /// <summary>
        /// The wrapped database, read afresh by every forwarding member on each call.
        /// </summary>
        private IDatabase target;

        public DatabaseOverrider(IDatabase target)
        {
            this.target = target;
            ArgumentsHelper.CheckNullArg(target, "target");
            // Subscribing to the inner events, rather than forwarding event add and remove to the
            // target, routes every notification through the virtual Raise methods, where a
            // subclass can intercept or suppress it.
            target.OnPreUnresolvedExternalSegmentLoad += target_OnPreUnresolvedExternalSegmentLoad;
            target.OnUnresolvedExternalSegmentLoad += target_OnUnresolvedExternalSegmentLoad;
            target.OnClosed += target_OnClosed;
            target.OnBeforeCommit += target_OnBeforeCommit;
            target.OnAfterCommit += target_OnAfterCommit;
        }

        #endregion

        #region Commit

        public event EventHandler OnBeforeCommit;

        public event EventHandler OnAfterCommit;

        /// <summary>
        /// Commit notifications are re-sent with this wrapper as sender, so listeners see the
        /// wrapper rather than the inner database.
        /// </summary>
        protected virtual void RaiseOnBeforeCommit()
        {
            if (OnBeforeCommit != null)
                OnBeforeCommit(this, EventArgs.Empty);
        }

        protected virtual void RaiseOnAfterCommit()
        {
            if (OnAfterCommit != null)
                OnAfterCommit(this, EventArgs.Empty);
        }

        protected virtual void target_OnAfterCommit(object sender, EventArgs e)
        {
            RaiseOnAfterCommit();
        }

        protected virtual void target_OnBeforeCommit(object sender, EventArgs e)
        {
            RaiseOnBeforeCommit();
        }

        /// <summary>
        /// Unlike the commit events, closing passes the inner database's own sender and arguments
        /// through unchanged.
        /// </summary>
        protected virtual void target_OnClosed(object sender, EventArgs e)
        {
            RaiseOnClosed(sender, e);
        }

        public event EventHandler OnClosed;

        protected virtual void RaiseOnClosed(object sender, EventArgs e)
        {
            if (OnClosed != null)
                OnClosed(sender, e);
        }

        #endregion

        #region External System

        /// <summary>
        /// Private bridge that sends the inner store's lookup request to the overridable raise
        /// method and returns that method's answer as the inner store's result.
        /// </summary>
        private IDatabaseSegment target_OnUnresolvedExternalSegmentLoad(string defaultFileName, Guid segmentGuid, string segmentDescription)
        {
            return RaiseOnUnresolvedExternalSegmentLoad(defaultFileName, segmentGuid, segmentDescription);
        }

        /// <summary>
        /// With no handler attached this returns null; with several, the multicast delegate returns
        /// only the last handler's segment, so answers from earlier handlers are discarded.
        /// </summary>
        protected virtual IDatabaseSegment RaiseOnUnresolvedExternalSegmentLoad(string defaultFileName, Guid segmentGuid, string segmentDescription)
        {
            if (OnUnresolvedExternalSegmentLoad != null)
            {
                return OnUnresolvedExternalSegmentLoad(defaultFileName, segmentGuid, segmentDescription);
            }
            return null;
        }

        /// <summary>
        /// Same bridge for the Pre lookup event; the null and last-handler rules above apply here
        /// too.
        /// </summary>
        private IDatabaseSegment target_OnPreUnresolvedExternalSegmentLoad(string defaultFileName, Guid segmentGuid, string segmentDescription)
        {
            return RaiseOnPreUnresolvedExternalSegmentLoad(defaultFileName, segmentGuid, segmentDescription);
        }

        protected virtual IDatabaseSegment RaiseOnPreUnresolvedExternalSegmentLoad(string defaultFileName, Guid segmentGuid, string segmentDescription)
        {
            if (OnPreUnresolvedExternalSegmentLoad != null)
            {
                return OnPreUnresolvedExternalSegmentLoad(defaultFileName, segmentGuid, segmentDescription);
            }
            return null;
        }

        #endregion

        #region IDatabase Members

        /// <summary>
        /// Assigning a new target redirects every forwarding call, but the subscriptions made in
        /// the constructor stay on the original object, so events raised by the new target do not
        /// reach this wrapper's listeners.
        /// </summary>
        protected virtual IDatabase Target
        {
            get { return target; }
            set { target = value; }
        }

        /// <summary>
        /// Each member from here on reads the current target at call time, so a subclass that
        /// replaces Target changes what all of them return.
        /// </summary>
        public virtual IDataSource DataSource
        {
            get { return target.DataSource; }
        }

        public virtual DateTime CreationDate
        {
            get { return target.CreationDate; }
        }

        public virtual DateTime LastSavedDate
        {
            get { return target.LastSavedDate; }
        }

        public virtual long Actual_Source_Size
        {
            get { return target.Actual_Source_Size; }
        }

        public virtual DataStringEncoding DataSource_StringEncoding
        {
            get
            {
                return target.DataSource_StringEncoding;
            }
            set
            {
                target.DataSource_StringEncoding = value;
            }
        }

        public virtual bool SupportReadSourceComplete
        {
            get { return target.SupportReadSourceComplete; }
        }

        public virtual void ReadSourceComplete()
        {
            target.ReadSourceComplete();
        }

        public virtual DatabaseValueTypeManager ValueTypesManager
        {
            get { return target.ValueTypesManager; }
        }

        public virtual IDataEntry InternalRootKey
        {
            get { return target.InternalRootKey; }
        }

        public virtual IDataEntry RootKey
        {
            get { return target.RootKey; }
        }

        public virtual IStreamObject DatabaseBlob
        {
            get { return target.DatabaseBlob; }
        }

        /// <summary>
        /// Any commit events the inner store raises during this call come back through the handlers
        /// hooked in the constructor and are re-raised from this wrapper.
        /// </summary>
        public virtual void Commit(IStreamObject Output)
        {
            target.Commit(Output);
        }

        public virtual void Commit(string FileName, bool CanOverwrite)
        {
            target.Commit(FileName, CanOverwrite);
        }

        public virtual void SetReadOnly()
        {
            target.SetReadOnly();
        }

        public virtual void Close()
        {
            target.Close();
        }

        public virtual bool Closed
        {
            get { return target.Closed; }
        }

        #endregion

        #region Registerd Segments

        /// <summary>
        /// Getter and setter both act on the inner store, so setting the factory here changes it
        /// for the wrapped database itself and for any other wrapper around it.
        /// </summary>
        public virtual IDatabaseFactory DefaultSegmentFactory
        {
            get
            {
                return target.DefaultSegmentFactory;
            }
            set
            {
                target.DefaultSegmentFactory = value;
            }
        }

        public virtual System.Guid[] RegisteredSegments
        {
            get { return target.RegisteredSegments; }
        }

        public virtual bool IsRegisteredSegment(Guid guid)
        {
            return target.IsRegisteredSegment(guid);
        }

        public virtual string GetRegisteredDescription(Guid guid)
        {
            return target.GetRegisteredDescription(guid);
        }

        public virtual string GetRegisteredOriginalPath(Guid guid)
        {
            return target.GetRegisteredOriginalPath(guid);
        }

        public virtual void AddSegment(IDatabaseSegment segment)
        {
            target.AddSegment(segment);
        }

        /// <summary>
        /// Both overloads pass their flags through as given; all loading and failure handling is
        /// left to the inner store.
        /// </summary>
        public virtual IDatabaseSegment GetSegment(Guid guid, bool canLoad)
        {
            return target.GetSegment(guid, canLoad);
        }

        public virtual IDatabaseSegment GetSegment(Guid guid, bool canLoad, bool allowFail)
        {
            return target.GetSegment(guid, canLoad, allowFail);
        }

        public virtual void DeleteSegment(Guid guid)
        {
            target.DeleteSegment(guid);
        }

        /// <summary>
        /// Declared on the wrapper rather than forwarded, so handlers added here are reached only
        /// through the bridge methods above and are never attached to the inner store directly.
        /// </summary>
        public event UnresolvedExternalSegmentLoad OnUnresolvedExternalSegmentLoad;

        public event UnresolvedExternalSegmentLoad OnPreUnresolvedExternalSegmentLoad;

        /// <summary>
        /// Loading is delegated entirely; if the inner store raises an unresolved lookup during
        /// this call, this wrapper's handlers can answer it.
        /// </summary>
        public virtual IDatabaseSegment LoadSegment(string path, Guid guid)
        {
            return target.LoadSegment(path, guid);
        }

        public virtual IDatabaseSegment LoadSegment(string path, Guid guid, string description)
        {
            return target.LoadSegment(path, guid, description);
        }

        public virtual IDatabaseSegment LoadSegment(string path, Guid guid, string description, bool allowFail)
        {
            return target.LoadSegment(path, guid, description, allowFail);
        }

        public virtual void UnloadSegment(IDatabaseSegment segment)
        {
            target.UnloadSegment(segment);
        }

        public virtual void UnloadSegment(IDatabaseSegment segment, bool commit)
        {
            target.UnloadSegment(segment, commit);
        }

        #endregion

        public virtual bool ReadOnly
        {
            get { return target.ReadOnly; }
        }

        /// <summary>
        /// Calls the parameterless Commit of the inner store, which it has as an IDatabase.
        /// </summary>
        public virtual void Commit()
        {
            target.Commit();
        }

        /// <summary>
        /// Disposal goes to the inner store, so the wrapped database is disposed together with the
        /// wrapper.
        /// </summary>
        public virtual void Dispose()
        {
            target.Dispose();
        }

        /// <summary>
        /// Both hard-link switches live on the inner store; the wrapper keeps no copy of its own.
        /// </summary>
        public virtual bool DisableExternalHardLinks
        {
            get
            {
                return target.DisableExternalHardLinks;
            }
            set
            {
                target.DisableExternalHardLinks = value;
            }
        }

        public virtual bool DisableAssemblyHardLinks
        {
            get
            {
                return target.DisableAssemblyHardLinks;
            }
            set
            {
                target.DisableAssemblyHardLinks = value;
            }
        }
    }
}
