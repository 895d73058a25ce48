/*
 * Compressible stream whose stored, compressed form lives in an external stream object linked to a
 * database entry and field. The constructor wraps that target as the source and restores the
 * compression method saved in the entry's LastCompression value. Flush runs the base flush and
 * then Store, which records the current method back into the entry and rewrites the whole target
 * with the compressed content. Close closes the target too when it is still open, and Load is
 * unsupported.
 */
using System;

using DS = DaldeVia;

namespace DaldeVia.IO.Utils.VFS.Utils
{
    public class ExternalCompressibleStream: DS.Data.IO.Compression.CompressibleStream
    {
        DS.Data.IDataField field;
        DS.Data.IDataEntry entry;
        DS.Data.IStreamObject flush_target;
        public virtual DS.Data.IDataField Field
        {
            get { return this.field; }
        }
        public virtual DS.Data.IDataEntry Entry
        {
            get { return this.entry; }
        }
        protected virtual DS.Data.IStreamObject FlushTarget
        {
            get { return this.flush_target; }
        }

        public ExternalCompressibleStream(DS.Data.IStreamObject target, DS.Data.IDataEntry entry, DS.Data.IDataField field)
            : base(null, false)
        {
            SourceStream  = new DS.Data.IO.UncloseableStream(target);
            IsCache = false;
            System.ArgumentsHelper.CheckNullArg(target, "target");
            this.field = field;
            this.entry = entry;
            this.flush_target = target;
            System.ArgumentsHelper.CheckNullArg(field, "field");
            System.ArgumentsHelper.CheckNullArg(entry, "entry");
            this.method = DS.Data.DatabaseUtils.SafeGetValue(entry["LastCompression"], default(DS.Data.CompressionMethod));
        }
        /// <summary>
        /// Content comes only from the target given to the constructor, so loading from another
        /// source is rejected.
        /// </summary>
        public override long Load(DS.Data.IStreamObject source)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// The base flush runs first, so Store then compresses the current content into the target.
        /// </summary>
        public override void Flush()
        {
            base.Flush();
            this.Store(this.FlushTarget);
        }
        public override void Close()
        {
            base.Close();
            if (this.FlushTarget != null && this.FlushTarget.Closed == false)
            {
                this.FlushTarget.Close();
            }
        }
        DS.Data.CompressionMethod method;
        public override DaldeVia.Data.CompressionMethod CompressionMethod
        {
            // Once the content is decompressed, reading resyncs with the field, so a method changed
            // on the field directly wins at the next store; until then the stored one is used.
            get { if (IsCache && this.field.BlobStreamCompressionMethod != this.method) CompressionMethod = this.field.BlobStreamCompressionMethod; return this.method; }
            // Setting the method updates the base stream, the field's blob method and the cached
            // value in one step.
            set { base.CompressionMethod = this.field.BlobStreamCompressionMethod = this.method = value; }
        }
        /// <summary>
        /// Truncating the target first means a shorter compressed result leaves no stale trailing
        /// bytes. The caller's position is restored even if compression throws, and the method
        /// returns -1 instead of a byte count.
        /// </summary>
        public override long Store(DS.Data.IStreamObject targetStream)
        {
            //Caching data
            this.MoveToCache();
            //Sauvegarde du type de compression dans la base de données
            this.method = this.CompressionMethod;
            this.entry["LastCompression"].setValue(this.CompressionMethod);
            long old = this.Position;
            try
            {
                //Cible de sortie
                this.Position = 0;
                targetStream.SetLength(0);
                DS.Data.CompressManager.CompressCustom(this, output: targetStream, size: this.Length, method: this.CompressionMethod);
                targetStream.Flush();
            }
            finally
            {
                Position = old;
            }
            return -1;
        }
    }
}
