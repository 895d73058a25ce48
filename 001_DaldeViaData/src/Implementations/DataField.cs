/*
 * Represents one named field of a data entry, holding three byte streams (value, reserved and
 * blob) that live in slots of the stream tree given at construction. Each stream is created
 * lazily: an existing stream in its slot is reused, otherwise an empty, uncompressed
 * EncryptedStream is created and stored there. Keys that pass the parent's CanWrite get a cached
 * writable wrapper, and other keys get a cached read-only view. Typed values go through a
 * DatabaseValueType<T> taken from the parent database or the system manager, and strings use the
 * database's string encoding. Locking, read-only state and delete permission all come from the
 * parent entry.
 */
using System;
using System.ComponentModel;
using System.Reflection;


using DaldeVia.Luna.Interfaces;
using DaldeVia.Luna.Interfaces.Streams;
using DaldeVia.Data.Interfaces;
using DaldeVia.Data.Interfaces.Standards;
using DaldeVia.Data.IO;
using DaldeVia.Data.Buffer;
using DaldeVia.Data.Utils;
using DaldeVia.Data.Utils.BaseObjects;
using DaldeVia.Data.Utils.Expressions;
using DaldeVia.Data.IO.Compression;
using DaldeVia.Data.Collections;
using DaldeVia.Data.IO.Encryption;

namespace DaldeVia.Data.Implementations
{
    [Serializable]
    public class DataField : IDataField
    {
        /// <summary>
        /// Read-only view over the writable value wrapper. It is built on first use and reused
        /// until SetPassword or Delete clears _readOnlyData, and getValueStream hands it to keys
        /// that fail CanWrite.
        /// </summary>
        protected virtual IStreamObject ReadOnlyData
        {
            get
            {
                if (_readOnlyData == null)
                    _readOnlyData = internalGetReadOnlyStream(publicValueStream);
                return _readOnlyData;
            }
        }

        /// <summary>
        /// Caches a view of the reserved stream in the same way as ReadOnlyData. It is rebuilt
        /// after SetPassword or Delete resets _readOnlyReserved.
        /// </summary>
        protected virtual IStreamObject ReadOnlyReserved
        {
            get
            {
                if (_readOnlyReserved == null)
                    _readOnlyReserved = internalGetReadOnlyStream(publicReservedStream);
                return _readOnlyReserved;
            }
        }
        /// <summary>
        /// Caches a view of the blob stream in the same way, and is cleared by SetPassword and
        /// Delete.
        /// </summary>
        protected virtual IStreamObject ReadOnlyBlob
        {
            get
            {
                if (_readOnlyBlob == null)
                    _readOnlyBlob = internalGetReadOnlyStream(publicBlobStream);
                return _readOnlyBlob;
            }
        }
        /// <summary>
        /// Builds a read-only view spanning src from offset 0 to its current Length, and copies
        /// src's current Position onto it so the view starts where the source stood. Both values
        /// are read while holding src's monitor.
        /// </summary>
        private static IStreamObject internalGetReadOnlyStream(IStreamObject src)
        {
            lock (src)
            {
                IStreamObject o = CustomBufferedStream.ReadOnlyStream(src, 0, src.Length, false);
                o.Position = src.Position; ;
                return o;
            }
        }

        #region RaiseEvents
        public event EventHandler OnValueChanged;
        public event EventHandler OnReservedChanged;

        protected virtual void RaiseOnValueChanged()
        {
            if (OnValueChanged != null)
                OnValueChanged(this, EventArgs.Empty);
        }

        protected virtual void RaiseOnReservedChanged()
        {
            if (OnReservedChanged != null)
                OnReservedChanged(this, EventArgs.Empty);
        }
        #endregion

        #region setValueObject, getValueObject
        /// <summary>
        /// Dispatches by reflection to the generic setValue&lt;T&gt;(T) when the type is known only
        /// at run time. The one-parameter filter excludes
        /// setValue&lt;T&gt;(DatabaseValueType&lt;T&gt;, T), which takes two parameters. The first
        /// public match is closed over value_type and invoked. Example: setValueObject(42,
        /// typeof(int)) ends up in setValue&lt;int&gt;(42). If no method matches,
        /// InvalidOperationException is thrown.
        /// </summary>
        public virtual void setValueObject(object value, Type value_type)
        {
            MethodInfo[] mis = this.GetType().GetMethods();
            for (int i = 0; i < mis.Length; i++)
            {
                if (mis[i].Name == "setValue" &&
                    (mis[i].GetParameters().Length == 1) &&
                    (mis[i].IsGenericMethod))
                {
                    var mi = mis[i].MakeGenericMethod(new Type[] { value_type });
                    mi.Invoke(this, new object[] { value });
                    return;
                }
            }
            throw new InvalidOperationException("DataField.setValue failed");
        }

        /// <summary>
        /// Reflection counterpart for reads. The zero-parameter filter picks getValue&lt;T&gt;()
        /// and skips the overloads that take a DatabaseValueType&lt;T&gt;, and the result comes
        /// back boxed.
        /// </summary>
        public virtual object getValueObject(Type value_type)
        {
            MethodInfo[] mis = this.GetType().GetMethods();
            for (int i = 0; i < mis.Length; i++)
            {
                if (mis[i].Name == "getValue" &&
                    (mis[i].GetParameters().Length == 0) &&
                    (mis[i].IsGenericMethod))
                {
                    var mi = mis[i].MakeGenericMethod(new Type[] { value_type });
                    return mi.Invoke(this, new object[] { });
                }
            }
            throw new InvalidOperationException("DataField.getValue failed");
        }
        #endregion

        #region IDataField Members
        /// <summary>
        /// Throws when the parent refuses the key: ReadOnlyException if the parent is read-only,
        /// otherwise ObjectLockedException. Members that change the field call this before changing
        /// anything.
        /// </summary>
        private void WriteAccessChecker(object key)
        {
            if (!parent.CanWrite(key))
            {
                if (ReadOnly)
                    throw new ReadOnlyException();
                else
                    throw new ObjectLockedException();
            }
        }

        public virtual bool ReadOnly { get { return parent.ReadOnly; } }

        /// <summary>
        /// The getter returns null for an empty value stream instead of decoding it; otherwise it
        /// decodes from offset 0 without moving the stream's position. The setter passes a null
        /// key, so it succeeds only if the parent accepts writes for a null key.
        /// </summary>
        public virtual string Value
        {
            get
            {
                if (IsNullValue) return null;
                IStreamObject buf = ValueStream;
                return internalGetValueString(buf);
            }
            set
            {
                setValueKeyObject(null, value);
            }
        }
        /// <summary>
        /// Checks access, rewrites the whole value stream as a string, and raises OnValueChanged
        /// only after the write has finished.
        /// </summary>
        public virtual void setValueKeyObject(object key, string newValue)
        {
            this.WriteAccessChecker(key);
            IStreamObject buf = ValueStream;
            internalWriteStringValue(newValue, buf);
            RaiseOnValueChanged();
        }
        /// <summary>
        /// Uses Unicode unless the field has a parent database, in which case that database's
        /// DataSource_StringEncoding is used. The stream is truncated first, so a null string
        /// leaves it at length 0; IsNullValue then becomes true and Value reads back null.
        /// </summary>
        private void internalWriteStringValue(string newValue, IStreamObject obj)
        {
            lock (this)
            {
                DataStringEncoding mode = DataStringEncoding.Unicode;

                if (parent.ParentDatabase != null)
                    mode = parent.ParentDatabase.DataSource_StringEncoding;

                obj.SetLength(0);

                if (newValue != null)
                    obj.DatabaseWriteString(mode, newValue);
            }
        }
        /// <summary>
        /// Passes a null key; see setValueKey&lt;T&gt;.
        /// </summary>
        public virtual void setValue<T>(T value)
        {
            this.setValueKey<T>(null, value);
        }
        /// <summary>
        /// Access is checked before the writer is resolved, so a refused key fails with the access
        /// exception rather than the unsupported-type one. Unlike the string setters, this path
        /// raises no OnValueChanged.
        /// </summary>
        public virtual void setValueKey<T>(object key, T value)
        {
            this.WriteAccessChecker(key);
            DatabaseValueType<T> writer = this.internalConstructValueTypeWr<T>();
            this.setValueKey<T>(key, writer, value);
        }
        /// <summary>
        /// Prefers the parent database's ValueTypesManager and falls back to
        /// DatabaseValueTypeManager.SystemManager when there is no database. A type with no
        /// description yields ArgumentException.
        /// </summary>
        private DatabaseValueType<T> internalConstructValueTypeWr<T>()
        {
            DatabaseValueType<T> writer = null;

            if (ParentDatabase != null)
                writer = ParentDatabase.ValueTypesManager.GetTypeDescription<T>();
            else
                writer = DatabaseValueTypeManager.SystemManager.GetTypeDescription<T>();

            if (writer == null)
                throw new ArgumentException(string.Format("Type non supporté : {0}", typeof(T).ToString()));

            return writer;
        }
        public virtual void setValue<T>(DatabaseValueType<T> TypeWriter, T value)
        {
            setValueKey<T>(null, TypeWriter, value);
        }
        /// <summary>
        /// Under the field's lock, truncates and rewinds the value stream so the serialized value
        /// replaces the previous content rather than being appended to it.
        /// </summary>
        public virtual void setValueKey<T>(object key, DatabaseValueType<T> TypeWriter, T value)
        {
            lock (this)
            {
                WriteAccessChecker(key);

                ValueStream.SetLength(0);
                ValueStream.Position = 0;
                TypeWriter.ToStream(ValueStream, value);
            }
        }
        public virtual T getValue<T>()
        {
            //NOTE : do not refuse to get the value of an encrypted stream because numbers are not always crypted

            return getValueDefault<T>(default(T));
        }
        /// <summary>
        /// The empty check comes before the reader lookup, so an empty field returns defaultValue
        /// even for a type with no description. Example: getValueDefault&lt;int&gt;(5) on a
        /// zero-length value stream returns 5 without consulting any manager.
        /// </summary>
        public virtual T getValueDefault<T>(T defaultValue)
        {
            if (IsNullValue) return defaultValue;

            DatabaseValueType<T> reader = null;

            if (ParentDatabase != null)
                reader = ParentDatabase.ValueTypesManager.GetTypeDescription<T>();
            else
                reader = DatabaseValueTypeManager.SystemManager.GetTypeDescription<T>();

            if (reader == null)
                throw new ArgumentException(string.Format("Type non supporté : {0}", typeof(T).FullName));

            return getValue<T>(reader, defaultValue);
        }
        public virtual T getValue<T>(DatabaseValueType<T> TypeReader)
        {
            return getValue<T>(TypeReader, default(T));
        }
        /// <summary>
        /// Reads from offset 0 under the field's lock, and restores the previous position in
        /// finally so it survives even when FromStream throws.
        /// </summary>
        public virtual T getValue<T>(DatabaseValueType<T> TypeReader, T defaultValue)
        {
            lock (this)
            {
                if (IsNullValue) return defaultValue;

                long pos_sav = ValueStream.Position;

                ValueStream.Position = 0;

                try
                {
                    return TypeReader.FromStream(ValueStream);
                }
                finally
                {
                    ValueStream.Position = pos_sav;
                }
            }
        }

        public virtual IStreamObject ValueStream { get { return getValueStream(null); } }
        /// <summary>
        /// Binds lazily to the VALUE slot of data_key.AdditionnalRaw. An existing entry is reused
        /// and must be a CompressibleStream, or the cast throws. Otherwise a new EncryptedStream
        /// with no compression is created and stored in the slot, so later lookups find the same
        /// object.
        /// </summary>
        protected CompressibleStream iValueStream
        {
            get
            {
                if (_iValueStream == null)
                {
                    if ((data_key.AdditionnalRawCount > 0) &&
                        (data_key.AdditionnalRaw.ContainsKey(VALUE)))
                    {
                        _iValueStream = (CompressibleStream)data_key.AdditionnalRaw[VALUE];
                    }
                    else
                    {
                        _iValueStream = new EncryptedStream(null);
                        data_key.AdditionnalRaw[VALUE] = _iValueStream;
                        _iValueStream.CompressionMethod = CompressionMethod.None;
                    }
                }
                return _iValueStream;
            }
        }
        /// <summary>
        /// Reading or setting this property creates the value stream if it does not exist yet.
        /// </summary>
        public virtual CompressionMethod ValueStreamCompressionMethod
        {
            get { return iValueStream.CompressionMethod; }
            set { iValueStream.CompressionMethod = value; }
        }
        /// <summary>
        /// Cached wrapper around iValueStream that is handed to writers. SetPassword clears it so
        /// it is rebuilt over the replacement stream.
        /// </summary>
        protected UncloseableStream publicValueStream
        {
            get
            {
                if (_publicValueStream == null)
                {
                    _publicValueStream = new UncloseableStream(iValueStream);
                }
                return _publicValueStream;
            }
        }
        /// <summary>
        /// The key decides the view: keys accepted by CanWrite get the shared writable wrapper, and
        /// all others get the cached read-only view.
        /// </summary>
        public virtual IStreamObject getValueStream(object key)
        {
            if (CanWrite(key))
            {
                return publicValueStream;
            }
            else
            {
                return ReadOnlyData;
            }
        }
        public virtual long ValueStreamLength { get { return ValueStream.Length; } }
        /// <summary>
        /// A field counts as null exactly when its value stream holds no bytes.
        /// </summary>
        public virtual bool IsNullValue { get { return ValueStreamLength <= 0; } }

        /// <summary>
        /// Mirrors Value over the reserved stream, with the same null-for-empty rule; the setter
        /// raises OnReservedChanged.
        /// </summary>
        public virtual string Reserved
        {
            get
            {
                if (IsNullReserved) return null;
                IStreamObject buf = ReservedStream;
                return internalGetValueString(buf);
            }
            set
            {
                setReservedKeyObject(null, value);
            }
        }
        /// <summary>
        /// Shared by Value and Reserved. Reads a string from offset 0 and puts the position back
        /// afterwards, even if the read throws.
        /// </summary>
        private string internalGetValueString(IStreamObject obj)
        {
            lock (this)
            {
                long oldpos = obj.Position;
                obj.Position = 0;

                try
                {
                    return obj.DatabaseReadString();
                }
                finally
                {
                    obj.Position = oldpos;
                }
            }
        }
        public virtual void setReservedKeyObject(object key, string newReserved)
        {
            this.WriteAccessChecker(key);
            IStreamObject buf = ReservedStream;
            internalWriteStringValue(newReserved, buf);
            RaiseOnReservedChanged();
        }
        public virtual void setReserved<T>(T value)
        {
            this.setReservedKey<T>(null, value);
        }
        /// <summary>
        /// Follows the same order as setValueKey&lt;T&gt;: access check, writer lookup, then the
        /// locked write. No event is raised.
        /// </summary>
        public virtual void setReservedKey<T>(object key, T value)
        {
            this.WriteAccessChecker(key);
            DatabaseValueType<T> writer = this.internalConstructValueTypeWr<T>();
            this.setReservedKey<T>(key, writer, value);
        }
        public virtual void setReserved<T>(DatabaseValueType<T> TypeWriter, T value)
        {
            setReservedKey<T>(null, TypeWriter, value);
        }
        public virtual void setReservedKey<T>(object key, DatabaseValueType<T> TypeWriter, T value)
        {
            lock (this)
            {
                WriteAccessChecker(key);

                ReservedStream.SetLength(0);
                ReservedStream.Position = 0;
                TypeWriter.ToStream(ReservedStream, value);
            }
        }
        public virtual T getReserved<T>()
        {
            return getReservedDefault<T>(default(T));
        }
        /// <summary>
        /// An empty reserved stream returns defaultValue before any reader lookup, as in
        /// getValueDefault&lt;T&gt;.
        /// </summary>
        public virtual T getReservedDefault<T>(T defaultValue)
        {
            if (IsNullReserved) return defaultValue;

            DatabaseValueType<T> reader = null;

            if (ParentDatabase != null)
                reader = ParentDatabase.ValueTypesManager.GetTypeDescription<T>();
            else
                reader = DatabaseValueTypeManager.SystemManager.GetTypeDescription<T>();

            if (reader == null)
                throw new ArgumentException(string.Format("Type non supporté : {0}", typeof(T).FullName));

            return getReserved<T>(reader, defaultValue);
        }
        public virtual T getReserved<T>(DatabaseValueType<T> TypeReader)
        {
            return getReserved<T>(TypeReader, default(T));
        }
        /// <summary>
        /// The position is saved and restored around the read exactly as in getValue&lt;T&gt;.
        /// </summary>
        public virtual T getReserved<T>(DatabaseValueType<T> TypeReader, T defaultValue)
        {
            lock (this)
            {
                if (IsNullReserved) return defaultValue;

                long oldpos = ReservedStream.Position;

                ReservedStream.Position = 0;

                try
                {
                    return TypeReader.FromStream(ReservedStream);
                }
                finally
                {
                    ReservedStream.Position = oldpos;
                }
            }
        }

        public virtual IStreamObject ReservedStream { get { return getReservedStream(null); } }
        /// <summary>
        /// Binds lazily to the RESERVED slot in the same way iValueStream binds to VALUE.
        /// </summary>
        protected CompressibleStream iReservedStream
        {
            get
            {
                if (_iReservedStream == null)
                {
                    if ((data_key.AdditionnalRawCount > 0) &&
                        (data_key.AdditionnalRaw.ContainsKey(RESERVED)))
                    {
                        _iReservedStream = (CompressibleStream)data_key.AdditionnalRaw[RESERVED];
                    }
                    else
                    {
                        _iReservedStream = new EncryptedStream(null);
                        data_key.AdditionnalRaw[RESERVED] = _iReservedStream;
                        _iReservedStream.CompressionMethod = CompressionMethod.None;
                    }
                }
                return _iReservedStream;
            }
        }
        public virtual CompressionMethod ReservedStreamCompressionMethod
        {
            get { return iReservedStream.CompressionMethod; }
            set { iReservedStream.CompressionMethod = value; }
        }
        protected UncloseableStream publicReservedStream
        {
            get
            {
                if (_publicReservedStream == null)
                {
                    _publicReservedStream = new UncloseableStream(iReservedStream);
                }
                return _publicReservedStream;
            }
        }
        public virtual IStreamObject getReservedStream(object key)
        {
            if (CanWrite(key))
            {
                return publicReservedStream;
            }
            else
            {
                return ReadOnlyReserved;
            }
        }
        public virtual long ReservedStreamLength { get { return ReservedStream.Length; } }
        /// <summary>
        /// Null means a zero-length reserved stream, independent of the value stream.
        /// </summary>
        public virtual bool IsNullReserved { get { return ReservedStreamLength <= 0; } }

        public virtual IStreamObject BlobStream { get { return getBlobStream(null); } }
        /// <summary>
        /// Binds lazily to the BLOB slot in the same way. This class offers the blob only as a
        /// stream, with no typed or string accessors.
        /// </summary>
        protected CompressibleStream iBlobStream
        {
            get
            {
                if (_iBlobStream == null)
                {
                    if ((data_key.AdditionnalRawCount > 0) &&
                        (data_key.AdditionnalRaw.ContainsKey(BLOB)))
                    {
                        _iBlobStream = (CompressibleStream)data_key.AdditionnalRaw[BLOB];
                    }
                    else
                    {
                        _iBlobStream = new EncryptedStream(null);
                        data_key.AdditionnalRaw[BLOB] = _iBlobStream;
                        _iBlobStream.CompressionMethod = CompressionMethod.None;
                    }
                }
                return _iBlobStream;
            }
        }
        protected UncloseableStream publicBlobStream
        {
            get
            {
                if (_publicBlobStream == null)
                {
                    _publicBlobStream = new UncloseableStream(iBlobStream);
                }
                return _publicBlobStream;
            }
        }
        public virtual CompressionMethod BlobStreamCompressionMethod
        {
            get { return iBlobStream.CompressionMethod; }
            set { iBlobStream.CompressionMethod = value; }
        }
        /// <summary>
        /// Blob access makes the same choice between the writable wrapper and the read-only view as
        /// getValueStream.
        /// </summary>
        public virtual IStreamObject getBlobStream(object key)
        {
            if (CanWrite(key))
            {
                return publicBlobStream;
            }
            else
            {
                return ReadOnlyBlob;
            }
        }
        public virtual long BlobStreamLength { get { return BlobStream.Length; } }
        public virtual bool IsNullBlob { get { return BlobStreamLength <= 0; } }
        #endregion

        #region INamableObject Members
        public event EventHandler OnNameChanged;
        protected virtual void RaiseOnNameChanged()
        {
            if (OnNameChanged != null)
                OnNameChanged(this, EventArgs.Empty);
        }

        public virtual string Name
        {
            get { return data_key.Name; }
            set
            {
                setName(null, value);
            }
        }
        #endregion

        #region IParentComitable Members
        /// <summary>
        /// Under the field's lock, checks access, renames the stream-tree entry, then raises
        /// OnNameChanged.
        /// </summary>
        public virtual void setName(object key, string newName)
        {
            lock (this)
            {
                WriteAccessChecker(key);
                data_key.Name = newName;
                RaiseOnNameChanged();
            }
        }

        public event EventHandler OnParentCommited;
        protected virtual void RaiseOnParentCommited()
        {
            if (OnParentCommited != null)
                OnParentCommited(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raises OnParentCommited before handing the commit to the parent, and returns the
        /// parent's result.
        /// </summary>
        public virtual bool CommitParent()
        {
            lock (this)
            {
                RaiseOnParentCommited();
                return parent.CommitParent();
            }
        }
        #endregion

        #region IDatabaseDeletable Members

        public event EventHandler OnBeforeDelete;
        public virtual void RaiseOnBeforeDelete()
        {
            if (OnBeforeDelete != null)
                OnBeforeDelete(this, EventArgs.Empty);
        }

        public event EventHandler OnAfterDelete;
        public virtual void RaiseOnAfterDelete()
        {
            if (OnAfterDelete != null)
                OnAfterDelete(this, EventArgs.Empty);
        }

        public virtual bool CanDelete { get { return CanDeleteKey(null); } }
        /// <summary>
        /// Every condition must hold: not deleted, deletable per the constructor flag, accepted by
        /// the parent, and the key writable. Deleted is tested first, so after Delete this returns
        /// false without touching the cleared parent.
        /// </summary>
        public virtual bool CanDeleteKey(object key) { return !Deleted && canDelete && parent.CanDeleteField(this) && CanWrite(key); }
        public virtual void Delete() { Delete(null); }
        /// <summary>
        /// Order matters: OnBeforeDelete fires while the field is still whole. Then the tree entry
        /// is deleted, and the tree reference, the cached read-only views and the parent are
        /// dropped, which makes Deleted true before OnAfterDelete fires. Afterwards, members that
        /// read parent or data_key cannot be used, including a second Delete.
        /// </summary>
        public virtual void Delete(object key)
        {
            lock (this)
            {
                WriteAccessChecker(key);

                // CanDeleteKey checks the key that was passed in, which WriteAccessChecker has
                // already accepted above.
                if (!CanDeleteKey(key)) ExceptionsHelper.ThrowCannotDeleteError();

                RaiseOnBeforeDelete();

                data_key.Delete();
                data_key = null;

                _readOnlyBlob = null;
                _readOnlyData = null;
                _readOnlyReserved = null;

                parent = null;

                RaiseOnAfterDelete();
            }
        }
        /// <summary>
        /// Becomes true once Delete has cleared either reference.
        /// </summary>
        public virtual bool Deleted { get { return parent == null || data_key == null; } }
        #endregion

        #region IDatabaseElement Members
        public virtual bool HaveParent { get { return true; } }
        /// <summary>
        /// Comes from the parent entry and may be null; the value-type and string-encoding lookups
        /// then fall back to system defaults.
        /// </summary>
        public virtual IDatabase ParentDatabase { get { return parent.ParentDatabase; } }
        #endregion

        #region ILockable Members
        /// <summary>
        /// The field keeps no lock state of its own; every locking member forwards to the parent
        /// entry.
        /// </summary>
        public virtual bool Locked { get { return parent.Locked; } }
        public virtual object LockObject { get { return parent.LockObject; } }
        public virtual void Lock(object key) { parent.Lock(key); }
        public virtual void UnLock(object key) { parent.UnLock(key); }
        public virtual bool SafeUnLock(object key) { return parent.SafeUnLock(key); }
        public virtual bool CanWrite(object key) { return parent.CanWrite(key); }
        #endregion

        /// <summary>
        /// True if any of the three streams is an EncryptedStream with a password. Evaluating it
        /// creates and stores any stream that is not yet in the tree.
        /// </summary>
        public virtual bool HavePassword
        {
            get
            {
                return testPassword(iValueStream) || testPassword(iReservedStream) || testPassword(iBlobStream);
            }
        }
        private bool testPassword(CompressibleStream iValueStream)
        {
            if (iValueStream is EncryptedStream)
            {
                return ((EncryptedStream)iValueStream).HavePassword;
            }
            else return false;
        }
        /// <summary>
        /// For each stream, applies the password, stores the result back in its slot and drops the
        /// writable wrapper so it is rebuilt. The read-only views are dropped last for the same
        /// reason. This needs a live field, since data_key is used directly.
        /// </summary>
        public virtual void SetPassword(string password)
        {
            lock (this)
            {
                _iValueStream = ApplyPassword(iValueStream, password);
                data_key.AdditionnalRaw[VALUE] = _iValueStream;
                _publicValueStream = null;
                _iReservedStream = ApplyPassword(iReservedStream, password);
                data_key.AdditionnalRaw[RESERVED] = _iReservedStream;
                _publicReservedStream = null;
                _iBlobStream = ApplyPassword(iBlobStream, password);
                data_key.AdditionnalRaw[BLOB] = _iBlobStream;
                _publicBlobStream = null;
                _readOnlyData = null;
                _readOnlyReserved = null;
                _readOnlyBlob = null;
            }
        }
        /// <summary>
        /// An existing EncryptedStream keeps its identity and only receives the new password. Any
        /// other CompressibleStream is copied in full into a new EncryptedStream on the default IO
        /// buffer, its position is carried over, and the old stream is closed.
        /// </summary>
        private CompressibleStream ApplyPassword(CompressibleStream iStream, string password)
        {
            EncryptedStream result = iStream as EncryptedStream;
            if (result == null)
            {
                // The caller stores the new stream in the tree slot and drops the public wrapper
                // and read-only views so that they are rebuilt over the new stream.
                result = new EncryptedStream(new DataPtr(IOBuffer.DefaultBuffer));
                long pos = iStream.Position;
                MemBuffer.SysCopyStream(iStream, result, iStream.Length);
                result.Position = pos;
                iStream.Close();
            }
            result.ActualPassword = password;
            return result;
        }

        #region General
        /// <summary>
        /// Parent entry that supplies access checks, locking, read-only state and the database;
        /// Delete sets it to null.
        /// </summary>
        private IDataEntry parent;
        /// <summary>
        /// [Property] - [ReadOnly] - Advanced
        /// <para>the parent data entry that contains this <b>DataField</b></para>
        /// </summary>
        public virtual IDataEntry Parent { get { return parent; } }

        /// <summary>
        /// Stream-tree node whose Name and AdditionnalRaw slots hold the field's name and its three
        /// streams; Delete clears it.
        /// </summary>
        private IStreamTree data_key;
        /// <summary>
        /// [Property] - [ReadOnly] - Advanced
        /// <para>Specialized method, the view of the file that contains this field</para>
        /// </summary>
        protected virtual IStreamTree DataKey { get { return data_key; } }

        #endregion

        #region Construct

        /// <summary>
        /// Set at construction. When false, CanDeleteKey is always false and Delete fails.
        /// </summary>
        private bool canDelete = false;

        /// <summary>
        /// [Construct] - Advanced
        /// <para>Constructs a DataField 
        /// The StreamTree view of the stream that contains the content of the <see cref="IDataField"/> linked with the DataEntry using the <paramref name="parent"/> parameters.
        /// </para>
        /// </summary>
        /// <param name="data_key">The streamtree view of the content of the DataField</param>
        /// <param name="parent">The DataEntry parent of the DataField</param>
        /// <param name="canDelete">True if the DataField can be deleted</param>
        public DataField(IStreamTree data_key, IDataEntry parent, bool canDelete)
        {
            this.canDelete = canDelete;

            this.data_key = data_key;
            this.parent = parent;

            System.ArgumentsHelper.CheckNullArg(data_key, "data_key");
            System.ArgumentsHelper.CheckNullArg(parent, "parent");
        }
        #endregion

        #region ValueStream
        //Note : real data streams here
        //---------------------------------
        private CompressibleStream _iValueStream = null;
        private UncloseableStream _publicValueStream = null;

        private CompressibleStream _iReservedStream = null;
        private UncloseableStream _publicReservedStream = null;

        private CompressibleStream _iBlobStream = null;
        private UncloseableStream _publicBlobStream = null;

        /// <summary>
        /// Cached read-only views, built lazily by the ReadOnly properties from the writable
        /// wrappers.
        /// </summary>
        private IStreamObject _readOnlyData = null;
        private IStreamObject _readOnlyReserved = null;
        private IStreamObject _readOnlyBlob = null;


        /// <summary>
        /// Slot keys into data_key.AdditionnalRaw for the blob, reserved and value streams. They
        /// must stay distinct, since each stream is found and replaced by its key.
        /// </summary>
        private const int BLOB = 1;
        private const int RESERVED = 2;
        private const int VALUE = 3;
        #endregion
    }
}
