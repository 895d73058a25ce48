/*
 * Adds optional password encryption to CompressibleStream's stored form by prefixing a flag byte.
 * A flag of 1 means the rest is encrypted through PwdTdsCryptoStream, and 0 means it is stored
 * exactly as the base class writes it. AcomplishStore writes that flag and AcomplishLoad reads it,
 * while ShouldParse peeks at it on the source. Instances are rebuilt through a static factory that
 * StorableMethodRef names.
 */
using System.Security.Cryptography;
using System.Security;
using DaldeVia.Data.IO.Compression;

namespace DaldeVia.Data.IO.Encryption
{
    using Buffer;
    using Luna.Interfaces.Streams;

    using Data.Models;

    public class EncryptedStream:CompressibleStream
    {
        PwdTdsCryptoStream encrypted = null;
        string actualPassword = "";
        /// <summary>
        /// A null or empty password means content is stored unencrypted (see HavePassword).
        /// </summary>
        public virtual string ActualPassword
        {
            get
            {
                return actualPassword;
            }
            set
            {
                actualPassword = value;
                if (!IsCache)
                    AccessStreamRead();
            }
        }
        public EncryptedStream(IStreamObject obj) : base(obj) { }
        public EncryptedStream(IStreamObject obj, bool checkNull) : base(obj, checkNull) { }
        /// <summary>
        /// One byte: the encryption flag that AcomplishStore writes ahead of the payload.
        /// </summary>
        protected override long NonParseMargin
        {
            get
            {
                return 1;
            }
        }
        protected override bool ShouldParse
        {
            get
            {

                if (SourceStream == null) return base.ShouldParse;
                else
                {
                    // Peeks at the flag at offset 0, and the finally block restores the caller's
                    // position, including on the early return.
                    long oldpos=SourceStream.Position;
                    try
                    {
                        SourceStream.Position = 0;
                        if (SourceStream.ReadByte() == 1)
                        {
                            return true;
                        }
                        return base.ShouldParse;
                    }
                    finally
                    {
                        SourceStream.Position = oldpos;
                    }
                }

            }
        }
        public virtual bool HavePassword
        {
            get
            {
                return ActualPassword != null && ActualPassword != "" ;
            }
        }
        protected override long AcomplishStore(IStreamObject srcStream, IStreamObject targetStream)
        {
            // The flag is written in the clear so that AcomplishLoad and ShouldParse can read it
            // before any key is applied.
            targetStream.WriteByte(HavePassword ? (byte)1 : (byte)0);
            if (HavePassword)
            {
                long startPos = targetStream.Position;
                using (encrypted = new PwdTdsCryptoStream(new StreamObjectContainer(targetStream), CryptoStreamMode.Write, actualPassword))
                {
                    // The base class writes its possibly compressed form through the cipher.
                    // FlushFinalBlock must follow so that the last padded block reaches
                    // targetStream before it is measured.
                    base.AcomplishStore(srcStream, new StreamCounterOverrider(encrypted));
                    encrypted.FlushFinalBlock();
                    
                }
                // The length is taken on targetStream, so it counts ciphertext including padding.
                // For example, 32 encrypted bytes return 33 once the flag is added.
                long len = targetStream.Position - startPos;
                return len + 1;
            }
            else return base.AcomplishStore(srcStream, targetStream) + 1;
        }
        public override void AcomplishLoad(IStreamObject sourceStream)
        {
            // An empty source returns without calling the base loader.
            if (sourceStream.Length < 1) return;
            if (sourceStream.ReadByte() == 1)
            {
                // Encrypted content is fully decrypted into a temporary DataPtr first, and the
                // base loader then parses that plaintext from position 0.
                using (DataPtr buffer = new DataPtr(IOBuffer.DefaultBuffer))
                using (encrypted = new PwdTdsCryptoStream(new StreamObjectContainer(sourceStream), CryptoStreamMode.Read, actualPassword))
                {
                    // SystemBuffer is a shared static buffer, so it stays locked for the whole
                    // loop. Each pass reads up to GMEM_BLOCK_SIZE decrypted bytes and appends them
                    // to buffer until a read returns 0.
                    lock (MemBuffer.SystemBuffer)
                    {
                        while (MemBuffer.SystemBuffer.Read(encrypted, MemBuffer.SystemBuffer.GMEM_BLOCK_SIZE, false) > 0)
                        {
                            MemBuffer.SystemBuffer.Write(buffer, false);
                        }
                    }
                    buffer.Position = 0;
                    base.AcomplishLoad(buffer);
                }
            }
            else base.AcomplishLoad(sourceStream);
        }
        protected static IStreamHolder RebuildMethodImpl()
        {
          return new EncryptedStream((IStreamObject)null, false);
        }

        static StorableMethodRef _rebuildMethod = null;

        /// <summary>
        /// Built once and cached in a static field shared by every EncryptedStream. It refers to
        /// RebuildMethodImpl by name, so renaming that method breaks rebuilding.
        /// </summary>
        protected override StorableMethodRef _RebuildMethod
        {
            get
            {
                if (_rebuildMethod == null)
                {
                    _rebuildMethod = new StorableMethodRef();
                    _rebuildMethod.CanAccessPrivateMethods = true;
                    _rebuildMethod.IsConstructor = false;
                    _rebuildMethod.MethodName = "RebuildMethodImpl";
                    _rebuildMethod.TargetClassType = typeof(EncryptedStream);
                }
                return _rebuildMethod;
            }
        }
        public override StorableMethodRef RebuildMethod
        {
            get
            {
                return _RebuildMethod;
            }
        }
    }
}
