/*
 * Adapts an existing Stream to the IDSStream interface by forwarding reads, writes, seeks and
 * capability flags to the wrapped target. On top of that it adds a change flag, an optional cached
 * length and optional ownership of the target. Write and SetLength set the flag and refresh the
 * cached length, and Commit flushes, clears the flag and refreshes the length again. Close
 * detaches the target, which is what makes Closed report true; encryption, compression and the
 * copy methods are reported as unsupported.
 */
using System;
using System.IO;
using DaldeVia.Luna.Interfaces.Streams;

namespace DaldeVia.Luna.BaseTypes
{
    public class CLRStreamWrapper : Stream, IDSStream
    {
        /// <summary>
        /// When true, Close also closes the wrapped stream; the one-argument constructor passes
        /// true.
        /// </summary>
        bool canCloseTarget = false;
        public virtual bool CanCloseTarget
        {
          get { return canCloseTarget; }
          set { canCloseTarget = value; }
        }

        /// <summary>
        /// Derived from the target reference, which only Close clears.
        /// </summary>
        public virtual bool Closed
        {
          get { return Target == null; }
        }
        public override void Close()
        {
          // A second Close skips the target entirely and only reaches the base Close.
          if (!Closed)
          {
            if (CanCloseTarget) Target.Close();
            // Dropping the reference here is what turns Closed to true.
            target = null;
          }
          base.Close();
        }

      

        Stream target = null;
        public virtual Stream Target
        {
          get { return target; }
        }


        public CLRStreamWrapper(Stream target) : this(target, true) { }
        public CLRStreamWrapper(Stream target, bool canCloseTarget) : this(target, canCloseTarget, false) { }

        /// <summary>
        /// Fixed in the constructor; the two shorter constructors pass false, so Length reads the
        /// target live unless caching is requested.
        /// </summary>
        bool canCacheLength = false;
        public virtual bool CanCacheLength
        {
          get { return canCacheLength; }
        }

        /// <summary>
        /// Filled from Target.Length at construction and after every Write, SetLength and Commit;
        /// only Length reads it, and only while CanCacheLength is true.
        /// </summary>
        protected long cachedLength = 0;


        public CLRStreamWrapper(Stream target, bool canCloseTarget, bool canCacheLength)
        {
          this.target = target;
          this.canCloseTarget = canCloseTarget;
          this.canCacheLength = canCacheLength;
          if (target == null) throw new ArgumentNullException("target");
          // The target's length is read once here even when caching is off, so the target must
          // support Length at construction.
          cachedLength = Target.Length;
        }

        public override bool CanRead
        {
            get { return Target.CanRead; }
        }

        public override bool CanSeek
        {
            get { return Target.CanSeek; }
        }

        public override bool CanWrite
        {
            get { return Target.CanWrite; }
        }

        public override void Flush()
        {
            Target.Flush();
        }

        public override long Length
        {
            // With caching on, growth of the target made outside this wrapper is not seen until
            // the next Write, SetLength or Commit.
            get { return CanCacheLength ? cachedLength : Target.Length; }
        }

        public override long Position
        {
            get
            {
                return Target.Position;
            }
            set
            {
                Target.Position = value;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return Target.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return Target.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
          changed = true;
          Target.SetLength(value);
          cachedLength = Target.Length;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
          changed = true;
          Target.Write(buffer, offset, count);

          cachedLength = Target.Length;
        }
        





        #region IDSStream Members

          /// <summary>
          /// Bytes left before the end: Length 100 and Position 40 give 60; it is zero once
          /// Position reaches or passes Length.
          /// </summary>
          public virtual long Readable { get { return Eof ? 0 : Length - Position; } }

          public virtual long CopyTo(IDSBasicStream target, long count)
          {
            throw new NotSupportedException("The method or operation is not implemented.");
          }

          public virtual void CopyFrom(IDSBasicStream source, long count)
          {
            throw new NotSupportedException("The method or operation is not implemented.");
          }

          public virtual bool ReadOnly
          {
            get { return !Target.CanWrite; }
          }

          public virtual bool Eof
          {
            get { return Position >= Length; }
          }

          public virtual bool SupportEncryption
          {
            get { return false; }
          }

          public virtual bool SupportCompression
          {
            get { return false; }
          }

          public virtual byte CompressionMethod
          {
            get { return 0; }
            // Zero means no compression, so assigning 0 is accepted and any other value throws.
            set { if (value != 0) throw new NotSupportedException("The method or operation is not implemented."); }
          }

          public virtual string Password
          {
            get { return ""; }
            set { throw new NotSupportedException("The method or operation is not implemented."); }
          }

          #endregion

        #region IDSCommitableObject Members


          /// <summary>
          /// Set by Write and SetLength, cleared only by Commit, and exposed through Changed.
          /// </summary>
          bool changed = false;

          public virtual void Commit()
          {
            // Flushing first lets the length refreshed below reflect the written data.
            Flush();
            changed = false;
            cachedLength = Target.Length;
          }

          public virtual bool Changed
          {
            get { return changed; }
          }

        #endregion

        
    }
}
