/*
 * Wraps an IDatabase as a segment whose data is split between "$Part/System" (internal data,
 * including a Guid identifying the segment) and "$Part/Datas" (user data, exposed as RootKey). A
 * segment created from a file name can open its database lazily. Each accessor calls __delayLoad,
 * which creates the database through the factory on first use and then resolves the two root
 * entries. Unload closes the database only if the OnDelayUnload handlers agree. A reference count
 * lets several users share one segment, and the segment is unloaded when the last reference is
 * released. Segments built from a stream or an existing database have no path, so CanDelay is
 * false and DelayLoad and DelayUnload throw.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using DaldeVia.Data.Implementations.Luna;

namespace DaldeVia.Data.Segments
{
    public class DatabaseSegment : MarshalByRefObject, IDatabaseSegment, IExternalDeleyable, IRefCountedSegment
    {
        protected IDatabase database = null;
        protected IDatabaseFactory factory = null;
        protected string original_path = null;
        protected int refCount = 0;

        private IDataEntry _rootSystem;
        private IDataEntry _rootDatas;
        private DelayUnloadHandler dn;
        public virtual IDatabase SegmentDatabase
        {
            get
            {
                __delayLoad();
                return database;
            }
        }
        public virtual bool ReadOnly { get { return SegmentDatabase.ReadOnly; } }
        public virtual string OriginalPath { get { return original_path; } }

        public DatabaseSegment(string FileName)
            : this(FileName, true)
        {
        }

        public DatabaseSegment(string FileName, bool delay)
            : this(FileName, delay, LunaDatabaseFactory.Factory)
        {
        }

        /// <summary>
        /// With delay set to false, the database is opened here instead of on first access.
        /// </summary>
        public DatabaseSegment(string FileName, bool delay, IDatabaseFactory factory)
        {
            this.factory = factory;
            System.ArgumentsHelper.CheckNullArg(factory, "factory");
            System.ArgumentsHelper.CheckNullString(FileName, "FileName");
            original_path = FileName;
            if (!delay) __delayLoad();
        }

        public DatabaseSegment(IStreamObject source)
            : this(source, LunaDatabaseFactory.Factory)
        {
        }

        public DatabaseSegment(IStreamObject source, IDatabaseFactory factory)
        {
            System.ArgumentsHelper.CheckNullArg(source, "source");
            System.ArgumentsHelper.CheckNullArg(factory, "factory");
            this.factory = factory;
            database = factory.Create(source);
            original_path = null;
            __init();
        }

        /// <summary>
        /// No factory and no path are kept, so this segment cannot use DelayLoad or DelayUnload.
        /// </summary>
        public DatabaseSegment(IDatabase database)
        {
            this.database = database;
            factory = null;
            System.ArgumentsHelper.CheckNullArg(database, "database");
            __init();
        }

        protected virtual void __init()
        {
            // rootSystem is an entry where different informations are stored, not managed by user code, but must not be overwritten/modified
            // rootDatas is the area where user code can save what it wants with no restrictions
            _rootSystem = database.RootKey.Child("$Part/System");
            _rootDatas = database.RootKey.Child("$Part/Datas");
            // And then, create an unique ID to identify this combined datas
            if (_rootSystem["Guid"].IsNullValue) _rootSystem["Guid"].setValue<Guid>(Guid.NewGuid());
        }

        protected virtual void __delayLoad()
        {
            if (database == null)
            {
                database = factory.Create(original_path);
                __init();
            }
        }

        public virtual IDataEntry RootSystem
        {
            get
            {
                __delayLoad();
                return _rootSystem;
            }
        }

        public virtual IDataEntry RootKey
        {
            get
            {
                __delayLoad();
                return _rootDatas;
            }
        }

        public virtual string Description
        {
            get { return RootSystem["Description"].Value; }
            set { RootSystem["Description"].Value = value; }
        }

        public virtual Guid PartGuid
        {
            get { return RootSystem["Guid"].getValue<Guid>(); }
        }

        public virtual bool Loaded { get { return database != null; } }

        /// <summary>
        /// Commit with no arguments requires a path and overwrites the file the segment came from.
        /// </summary>
        public virtual void Commit()
        {
            System.ArgumentsHelper.CheckNullArg(OriginalPath, "OriginalPath");
            Commit(OriginalPath, true);
        }

        public virtual void Commit(string FileName, bool Overwrite)
        {
            Commit(FileName, Overwrite, false);
        }

        /// <summary>
        /// With SetOriginalPath, later parameterless commits and lazy reloads use the new file.
        /// </summary>
        public virtual void Commit(string FileName, bool Overwrite, bool SetOriginalPath)
        {
            SegmentDatabase.Commit(FileName, Overwrite);
            if (SetOriginalPath) original_path = FileName;
        }

        public virtual void Commit(IStreamObject Output)
        {
            SegmentDatabase.Commit(Output);
        }

        /// <summary>
        /// Moves the contents of Key into RootKey/KeyName and clears Key. Key then becomes a hard
        /// link whose target joins "?LINK?:|", this segment's PartGuid and the target's path
        /// relative to RootKey. The target is cleared before the merge so no old data remains, and
        /// an existing key causes a throw unless Overwrite is set.
        /// </summary>
        public virtual void Embed(string KeyName, IDataEntry Key, bool Overwrite)
        {
            System.ArgumentsHelper.CheckNullString(KeyName, "KeyName");
            System.ArgumentsHelper.CheckNullArg(Key, "Key");
            if (!Overwrite && RootKey.ChildExists(KeyName)) throw new InvalidOperationException(string.Format("la clef {0} existe déjà", KeyName));
            IDataEntry target = RootKey.Child(KeyName);
            target.ClearAll();
            DatabaseUtils.Merge(Key, target, true, true, true, true, true, false);
            Key.ClearAll();
            Key.HardLinkTarget = @"?LINK?:|" + PartGuid.ToString() + @"|" + target.FullNameFrom(RootKey, false);
        }

        /// <summary>
        /// The reverse of Embed: any hard link on TargetKey is removed before the data is copied or
        /// moved into it.
        /// </summary>
        public virtual void Export(string KeyName, IDataEntry TargetKey, bool Move)
        {
            System.ArgumentsHelper.CheckNullString(KeyName, "KeyName");
            System.ArgumentsHelper.CheckNullArg(TargetKey, "TargetKey");
            TargetKey.HardLinkTarget = null;
            Copy(KeyName, TargetKey, Move);
        }

        public virtual void Copy(string KeyName, IDataEntry TargetKey, bool Move)
        {
            System.ArgumentsHelper.CheckNullString(KeyName, "KeyName");
            System.ArgumentsHelper.CheckNullArg(TargetKey, "TargetKey");
            IDataEntry from = RootKey.Child(KeyName, false);
            DatabaseUtils.Merge(from, TargetKey, true);
            // With Move, the source key is deleted only after the merge has completed.
            if (Move) from.Delete();
        }

        public virtual void Clear()
        {
            RootKey.ClearAll();
        }

        public event DelayUnloadHandler OnDelayUnload
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { dn += value; }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { dn -= value; }
        }

        /// <summary>
        /// The handlers' return values are ignored here, unlike in Unload.
        /// </summary>
        protected virtual void RaiseOnDelayUnload()
        {
            if (dn != null) dn(this);
        }

        public virtual bool CanDelay { get { return original_path != null; } }
        public virtual void DelayLoad()
        {
            delayError();
            __delayLoad();
        }

        private void delayError()
        {
            if (!CanDelay) throw new InvalidOperationException("the DatabaseSegment was not created with a FileName");
        }

        public virtual void DelayUnload()
        {
            delayError();
            Unload();
        }

        /// <summary>
        /// Nothing happens when the database is not loaded. Because dn is a multicast delegate,
        /// only the last handler's return value decides, and a false leaves the database open and
        /// throws. After unloading, accessors reopen the database through __delayLoad.
        /// </summary>
        public virtual void Unload()
        {
            if (database != null)
            {
                if (dn != null)
                {
                    if (!dn(this))
                    {
                        throw new InvalidOperationException("DelayUnload was refused from one handler of OnDelayUnload");
                    }
                }
                _rootDatas = _rootSystem = null;
                database.Close();
                database = null;
            }
        }


        public virtual void IncreaseRefCount()
        {
            refCount++;
        }

        /// <summary>
        /// A decrement at zero is ignored. Reaching zero with unloadIfNoMore calls DelayUnload,
        /// which throws for segments that have no path.
        /// </summary>
        public virtual void DeCreaseRefCount(bool unloadIfNoMore)
        {
            if (refCount > 0)
            {
                refCount--;
                if (refCount <= 0 && unloadIfNoMore) DelayUnload();
            }
        }

        public virtual int RefCount
        {
            get { return refCount; }
        }
    }
}
