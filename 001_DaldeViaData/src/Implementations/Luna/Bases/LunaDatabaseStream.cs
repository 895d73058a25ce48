/*
 * Wraps a single element of a Luna file system as a stream, holding the file system, the stream
 * type and the element number it was built with. A zero element number doubles as the closed flag:
 * Close clears it, but only when closing was allowed at construction, and Read and Write then
 * throw. ReadFrom and WriteTo copy against the start of this stream under a lock and put the
 * caller's position back afterwards. Layer functions, Store and Load are not supported.
 */
using System;
using System.Collections.Generic;
using DaldeVia.Luna.FS;
using DaldeVia.Luna.Interfaces.Streams;
using DaldeVia.Data.Models;
using DaldeVia.Luna.Interfaces.DbObjects;

namespace DaldeVia.Data.Implementations.Luna.Bases
{
    public class LunaDatabaseStream : LunaStream, IStreamObject, IStreamLayerable  {
        private ILunaFS fs;
        private LunaStreamType streamType;

        public virtual bool CanClose {
            get { return canClose; }
            internal set { canClose = value; }
        }

        /// <summary>
        /// Defaults to false, so Close is a no-op unless the constructor or an internal caller
        /// enables it.
        /// </summary>
        private bool canClose = false;

        public LunaDatabaseStream(ILunaFS fs, LunaStreamType streamType, UInt64 element, bool canClose):base() {
            this.fs = fs;
            this.streamType = streamType;
            this.lunaElement = element;
            this.canClose = canClose;
            // The fields are assigned before the argument checks, so a failed check still leaves
            // them set on the partly built object.
            fs.CheckNullArg("fs");
            fs.Chain_CheckInvalidBlock(element);
        }

        public override DaldeVia.Luna.FS.ILunaFS FS {
            get { return this.fs; }
        }

        /// <summary>
        /// Zero marks the stream as closed; see Closed.
        /// </summary>
        private UInt64 lunaElement = 0;

        public override ulong LunaElement {
            get { return this.lunaElement; }
        }

        public override LunaStreamType StreamType {
            get { return this.streamType; }
        }

        /// <summary>
        /// Copies from source's current position into this stream at offset 0; for example, a
        /// source of length 100 at position 40 with count 80 copies 60, and a negative remainder
        /// clamps to 0.
        /// </summary>
        public virtual long ReadFrom(IStreamObject source, long count) {
            lock (this) {
                Int64 oldpos = this.Position;
                try {
                    this.Position = 0;
                    count = Math.Min(Math.Max(0, source.Length - source.Position), count);
                    this.CopyFrom(source, count);
                } finally {
                    this.Position = oldpos;
                }
                return count;
            }
        }

        /// <summary>
        /// Copies from the start of this stream into target, capped at this stream's length: length
        /// 50 with count 200 copies 50.
        /// </summary>
        public Int64 WriteTo(IStreamObject target, Int64 count) {
            lock (this) {
                Int64 oldpos = this.Position;
                try {
                    this.Position = 0;
                    count = Math.Min(count, this.Length);
                    this.CopyTo(target, count);
                } finally {
                    this.Position = oldpos;
                }
                return count;
            }
        }

        public override bool Closed {
            get { return this.LunaElement == 0; }
        }

        /// <summary>
        /// Only the first permitted call clears the element and file system and calls base.Close;
        /// later calls do nothing.
        /// </summary>
        public override void Close() {
            if (this.CanClose) {
                if (!(this.Closed)) {
                    this.lunaElement = 0;
                    this.fs = null;
                    base.Close();
                }
            }
        }

        public override int Read(byte[] buffer, int offset, int count) {
            if (this.Closed)
                throw new ObjectDisposedException("LunaDatabaseStream");
            return base.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count) {
            if (this.Closed)
                throw new ObjectDisposedException("LunaDatabaseStream");
            base.Write(buffer, offset, count);
        }

        public virtual bool SupportLayerFunctions {
            get {
                return false;
            }
        }

        public virtual StorableMethodRef RebuildMethod {
            get {
                return null;
            }
        }

        /// <summary>
        /// Store and Load always throw, consistent with SupportLayerFunctions returning false.
        /// </summary>
        public virtual long Store(IStreamObject target) {
            throw new NotSupportedException("The method or operation is not implemented.");
        }

        public virtual long Load(IStreamObject source) {
            throw new NotSupportedException("The method or operation is not implemented.");
        }

    }
}
