/*
 * Represents one file of a StdVFSIOImage as a data entry. Its "Data" field holds the content,
 * either inside the database or in an external file, and its tags hold a title, object and author.
 * OpenData caches the last stream it returned in last and hands it back when it still suits the
 * requested access. Size, SetExternal and Delete share that cache and close it before the storage
 * place changes. SetExternal moves existing content between internal and external storage by
 * copying through two streams.
 */
using System;
using System.Collections.Generic;
using DaldeVia.Data;
using System.IO;
using DaldeVia.Data.IO;
using DaldeVia.Luna.Interfaces.Streams;
using DaldeVia.Luna.BaseTypes;
using System.Runtime.CompilerServices;

namespace DaldeVia.IO.Utils.VFS
{
    public class StdVFSFile : StdVFSElement, IVFSFile
    {
        /// <summary>
        /// The stream most recently returned by OpenData. It may already be closed, which OpenData
        /// checks before reusing it.
        /// </summary>
        private IStreamObject last = null;
        /// <summary>
        /// While this is true, OpenData does not close a read-only cached stream when a writable
        /// one is requested; SetExternal sets it during its copy.
        /// </summary>
        private bool lock_auto_close = false;

        internal void __init()
        {
            elementType = ElementType.VFS_File;
        }
        

        public StdVFSFile(StdVFSIOImage parent, StdVFSDirectory parentElem, IDataEntry key)
            : base(parent, parentElem, key)
        { }

        internal override void ObjectDestroy()
        {
            base.ObjectDestroy();
            tclose_last();
        }

        /// <summary>
        /// The cached stream is also closed on finalization, through the error-swallowing
        /// tclose_last.
        /// </summary>
        ~StdVFSFile() { tclose_last(); }

        public virtual Int64 Size
        {
            get
            {
                IStreamObject prev = last;
                IStreamObject obj = OpenData(true);
                try
                {
                    return obj.Length;
                }
                finally
                {
                    // Only a stream opened here is released; a caller's cached stream stays open.
                    if (obj != prev) obj.Dispose();
                }
            }
        }

        public virtual Boolean IsExternal
        {
            get
            {
                IDataField fld = Key["Data"];
                // Once the Data field is defined, its own flag decides; before that, the image's
                // CreateFileAsExternal default applies.
                if (MiniIOLayer.is_defined(fld))
                    return MiniIOLayer.is_external(fld);
                else
                    return Parent.CreateFileAsExternal;
            }
        }

        public virtual void SetExternal(Boolean newState)
        {
            if (newState == IsExternal) return;

            

            // An empty file has nothing to copy, so only the storage flag changes.
            if (Size < 1)
            {
                // The cached stream still points at the old storage place, so it is closed and
                // the next OpenData opens the new one.
                tclose_last();
                MiniIOLayer.set_external(Key["Data"], newState);
            }
            else
            {
                //On change cet etat (recopie du contenu du fichier ouvert)

                lock_auto_close = true;
                try
                {
                    tclose_last();

                    IStreamObject objSrc = OpenData(true);


                    //Change mode
                    MiniIOLayer.set_external(Key["Data"], newState);
                    // Dropping the cached source stream makes the next OpenData open a writable
                    // stream in the new storage place rather than return objSrc.
                    last = null;


                    IStreamObject objDst = OpenData(false);

                    // The destination is sized to the source first, then both streams are rewound
                    // so the whole content is copied; a 4096-byte file gives a 4096-byte copy.
                    objDst.SetLength(objSrc.Length);
                    objDst.Position = objSrc.Position = 0;

                    MTBufferUtils.CopyStreams(objSrc, objDst, objSrc.Length);
                    objDst.Flush();
                    objSrc.Close();
                }
                finally
                {
                    lock_auto_close = false;
                }
            }
        }

        private void tclose_last()
        {
            // Errors from Close are swallowed so that cleanup paths such as the finalizer don't
            // throw.
            if (last == null) return;

            try
            {
                last.Close();
            }
            catch { }
        }

        public virtual Boolean SupportCompression
        {
            get { return true; }
        }
        public virtual CompressionMethod CompressionMethod
        {
            get
            {
                return Key["Data"].BlobStreamCompressionMethod;
            }
            set
            {
                Key["Data"].BlobStreamCompressionMethod = value;
            }
        }

        public virtual IStreamObject OpenData(bool ReadOnly)
        {
            if (last != null)
            {
                try
                {
                    // A closed cached stream is forgotten. A readable one serves read-only
                    // requests, and a read-write one serves either kind.
                    if (last.Closed)
                    {
                        last = null;
                    }
                    else if (ReadOnly)
                    {
                        if (last.CanRead) return last;
                    }
                    else
                    {

                        // For a write request, a read-only cached stream is closed, unless
                        // SetExternal holds lock_auto_close, and a new stream is opened below.
                        if (last.CanRead && last.CanWrite)
                        {
                            return last;
                        }
                        else if (last.CanRead && !lock_auto_close)
                            last.Close();
                    }

                }
                catch { }
            }

            IDataField f = Key["Data"];
            // A first access fixes the storage place from the image's default. A read-only request
            // on such a file gets StreamUtils.Null without creating data, while a write request
            // creates the data with OpenOrCreate.
            if (!MiniIOLayer.is_defined(f))
            {
                MiniIOLayer.set_external(f, Parent.CreateFileAsExternal);

                if (ReadOnly)
                    return last = StreamUtils.Null;
                else
                    return last = Parent.IOLayer.automatic_get_data(Parent.external_dir, Parent.DataIO, Key, f, System.IO.FileMode.OpenOrCreate);
            }
            else
            {
                return last = Parent.IOLayer.automatic_get_data(Parent.external_dir, Parent.DataIO, Key, f, ReadOnly ? System.IO.FileMode.Open : System.IO.FileMode.OpenOrCreate);
            }
        }

        public virtual string Description_Title
        {
            get { return Key.Property("Tags")["Title"].Value; }
            set { Key.Property("Tags")["Title"].Value = value; }
        }

        public virtual string Description_Object
        {
            get { return Key.Property("Tags")["Obj"].Value; }
            set { Key.Property("Tags")["Obj"].Value = value; }
        }

        public virtual string Description_Author
        {
            get { return Key.Property("Tags")["Author"].Value; }
            set { Key.Property("Tags")["Author"].Value = value; }
        }

        private EventHandler _OnDelete;

        public event EventHandler OnDelete
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _OnDelete += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _OnDelete -= value; }
        }

        public override void Delete()
        {
            // Subscribers are told before anything is removed; the file is then dropped from its
            // parent directory's runningFiles, keyed by the real entry.
            if (_OnDelete != null) _OnDelete(this, EventArgs.Empty);
            if (ParentElement != null)
            {
                (ParentElement as StdVFSDirectory).runningFiles.Remove(Key.RealEntry);
            }

            if (IsExternal)
            {
                // An external file's content lives outside the database, so the cached stream is
                // closed and the external file deleted before base.Delete runs.
                if (last != null && !last.Closed) last.Close();
                string f;
                MiniIOLayer.get_external_path(Parent.external_dir, Parent.DataIO, Key, out f);
                MiniIOLayer.delete_external(Parent.external_dir, f);
            }

            base.Delete();
        }
    }
}
