/*
 * Manages a run of fixed-size blocks inside a stream: at Start sits a 4-byte header holding the
 * count of blocks in use (Length), followed by the blocks themselves. Block 0 and any further
 * blocks chained from it form a bitmap, each keeping the index of the next bitmap block in its
 * first 4 bytes (0 ends the chain) and room for (BlockSize - 4) * 8 block flags in the rest,
 * handled through BlockBitmapUtils. Allocation first asks the bitmap for a free block and
 * otherwise appends one at index Length, growing the stream as needed. ReadBlock and WriteBlock
 * lock Target, and two shared scratch buffers serve block copies and bitmap walks.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using DaldeVia.Luna;

namespace DaldeVia.Data.DataSources.DreamSource
{
    public class FragmentedStorer
    {
        #region NullBytes

        /// <summary>
        /// Zero source for ClearBlock, which writes it in chunks of its length until a block is
        /// filled.
        /// </summary>
        protected static readonly byte[] nullBytes = new byte[512];

        #endregion
        #region BlockSize

        private ushort blockSize = 0;

        public virtual ushort BlockSize
        {
            get
            {
                return this.blockSize;
            }
            // Changing the size reallocates both scratch buffers so MoveBlock and SwapBlock still
            // copy a full block; data already in the stream is not re-laid out.
            set
            {
                lock (this.Buffers)
                {
                    this.blockSize = value;
                    this.buffers =
                        new byte[][] 
                        { 
                            new byte[this.BlockSize], 
                            new byte[this.BlockSize] 
                        };
                }
            }
        }

        #endregion
        #region MiniHeadSize

        /// <summary>
        /// Size in bytes of the block-count header that precedes the blocks.
        /// </summary>
        public static byte MiniHeadSize
        {
            get
            {
                return 4;
            }
        }

        #endregion
        #region Start

        private long file_start = 0;

        public virtual long Start
        {
            get
            {
                return this.file_start;
            }
        }

        #endregion
        #region MaxLength

        private uint maxLength = 0;

        public virtual uint MaxLength
        {
            get
            {
                return this.maxLength;
            }
            set
            {
                this.maxLength = value;
            }
        }

        #endregion
        #region Target

        private Stream target = null;
        public virtual Stream Target
        {
            get
            {
                return this.target;
            }
        }

        #endregion
        #region MoveStart

        /// <summary>
        /// Points the storer at a header located elsewhere in the stream; the header must already
        /// fit inside the stream, and the cached Length is dropped so the next read fetches the
        /// count stored at the new position.
        /// </summary>
        public virtual void MoveStart(long newStart)
        {
            if (this.file_start == newStart)
                return;

            if (newStart + MiniHeadSize > this.Target.Length)
                throw new InvalidOperationException("newStart + MiniHeadSize > Target.Length");

            this.file_start = newStart;
            this.cacheLength = ulong.MaxValue;
        }

        #endregion
        #region Buffers

        /// <summary>
        /// Buffers[0] is used for single-block copies and bitmap chain reads; Buffers[1] holds the
        /// destination block during SwapBlock.
        /// </summary>
        private byte[][] buffers = null;

        protected virtual byte[][] Buffers
        {
            get
            {
                return buffers;
            }
        }

        #endregion
        #region Length

        /// <summary>
        /// ulong.MaxValue marks the cache as invalid, since no stored 32-bit count can exceed
        /// uint.MaxValue.
        /// </summary>
        protected ulong cacheLength = ulong.MaxValue;

        /// <summary>
        /// Number of blocks in use as recorded in the header, not the number the stream has room
        /// for; read from the stream once, then served from cacheLength.
        /// </summary>
        public virtual uint Length
        {
            get
            {
                if (this.cacheLength > uint.MaxValue)
                    lock (this.Target)
                    {
                        this.Target.Position = this.Start;
                        this.cacheLength = ReadLengthFromStart(this.Target, false);
                    }

                return (uint)this.cacheLength;
            }
        }

        public static void WriteLengthToStart(Stream Target, uint newLength)
        {
            StringIO.WriteUInt32(Target, newLength);
        }

        /// <summary>
        /// Reads the 32-bit header at the current position and throws InvalidDataException if the
        /// position did not move, as when the stream has no bytes left; with seekBack the position
        /// returns to the start of the header.
        /// </summary>
        public static uint ReadLengthFromStart(Stream Target, bool seekBack)
        {
            var pos = Target.Position;
            try
            {
                return StringIO.ReadUInt32(Target);
            }
            finally
            {
                if (pos == Target.Position)
                    throw new InvalidDataException("Read Error");

                if (seekBack)
                    Target.Position -= 4;
            }
        }

        /// <summary>
        /// Updates the cache and the stored header together so the two stay in step.
        /// </summary>
        protected virtual void SetLength(uint newLength)
        {
            this.cacheLength = newLength;
            this.Target.Position = this.Start;
            WriteLengthToStart(this.Target, newLength);
        }

        /// <summary>
        /// Only grows: each appended block is flagged used in the bitmap, then the stream is
        /// extended to hold the last block. Example: Length 3 and newLength 5 append blocks 3 and
        /// 4, then allocate through block 4.
        /// </summary>
        public virtual void SetBlockCount(uint newLength)
        {
            lock (this.Target)
            {
                if (newLength < this.Length)
                    throw new NotSupportedException("newLength < Length");

                while (this.Length < newLength)
                {
                    this.NewBlockDirect();
                }
                if (newLength > 0)
                    this.Allocate(newLength - 1);
            }
        }

        #endregion
        /// <summary>
        /// Byte offset of block 0, just past the header; block n begins at BlocksStart + n *
        /// BlockSize.
        /// </summary>
        protected virtual long BlocksStart
        {
            get
            {
                return this.Start + MiniHeadSize;
            }
        }

        /// <summary>
        /// A block must hold at least the 4-byte next-bitmap pointer, hence the minimum of 4. The
        /// bitmap helper is told how many block flags fit in one bitmap block.
        /// </summary>
        public FragmentedStorer(Stream target, long start, uint maxLength, ushort blockSize)
        {
            this.blockSize = blockSize;
            file_start = start;
            this.maxLength = maxLength;
            this.target = target;

            if (blockSize < 4)
                throw new ArgumentOutOfRangeException("blockSize < 4");

            if (start < 0)
                throw new ArgumentOutOfRangeException("start < 0");
            if (maxLength < 1)
                throw new ArgumentOutOfRangeException("length < 1");

            if (target == null)
                throw new ArgumentNullException("target");
            buffers = new byte[][] { new byte[this.BlockSize], new byte[this.BlockSize] };
            this.bitmapUtils = new Utils.BlockBitmapUtils(target, 1);

            this.BitmapUtils.BitmapSectionSize = this.BitmapBlocsAddressesCount;
        }

        /// <summary>
        /// Extends the stream, never shrinks it, so the given block lies wholly inside. Example:
        /// Start 0 and BlockSize 512 mean block 2 needs 4 + 3 * 512 = 1540 bytes.
        /// </summary>
        public virtual void Allocate(uint bloc)
        {
            if (bloc < 0)
                return;

            this.CheckBlock(bloc);

            lock (this.Target)
                if (this.BlockOutOfAllocation(bloc))
                    this.Target.SetLength(this.BlocksStart + bloc * this.BlockSize + this.BlockSize);
        }

        /// <summary>
        /// True once the stream is long enough to contain block MaxLength - 1.
        /// </summary>
        public virtual bool FullyAllocated
        {
            get
            {
                return !this.BlockOutOfAllocation(this.MaxLength - 1);
            }
        }

        public virtual void ForceCompleteAllocation()
        {
            this.Allocate(this.MaxLength - 1);
        }

        protected virtual void CheckBlock(uint bloc)
        {
            if (bloc < 0 || bloc >= MaxLength)
                throw new ArgumentOutOfRangeException("bloc");
        }

        /// <summary>
        /// True when the stream ends before the last byte of the block.
        /// </summary>
        protected virtual bool BlockOutOfAllocation(uint bloc)
         {
            lock (this.Target)
                return this.BlocksStart + (bloc + 1) * this.BlockSize > this.Target.Length;
        }

        /// <summary>
        /// Reads within one block from byte start. The count is cut at the block end, and 0 is
        /// returned when start is past the block or the block lies beyond the stream.
        /// </summary>
        public virtual int ReadBlock(uint bloc, [In, Out] byte[] buffer, int offset, int count, int start)
        {
            this.CheckBlock(bloc);
            if (start >= this.BlockSize)
                return 0;
            if (this.BlockOutOfAllocation(bloc))
                return 0;
            count = Math.Min(this.BlockSize - start, count);
            lock (this.Target)
            {
                this.LocateTarget(bloc, start);
                return this.Target.Read(buffer, offset, count);
            }
        }

        protected virtual void LocateTarget(uint bloc, int start)
        {
            this.Target.Position = this.BlocksStart + bloc * this.BlockSize + start;
        }

        /// <summary>
        /// Continues into following blocks, at most MaxExtend of them and never past MaxLength;
        /// start applies only to the first block. Example: BlockSize 512, start 500 and count 100
        /// read 12 bytes from bloc and 88 from bloc + 1.
        /// </summary>
        public virtual int ReadBlockEx(uint bloc, [In, Out] byte[] buffer, int offset, int count, int start, int MaxExtend)
        {
            MaxExtend = (int)Math.Min(MaxLength - bloc, MaxExtend);
            
            int read = 0;
            int total = 0;
            while (MaxExtend > 0 && count > 0)
            {
                read = this.ReadBlock(bloc, buffer, offset, count, start);
                start = 0;
                offset += read;
                count -= read;
                total += read;
                bloc++;
                MaxExtend--;
            }
            return total;
        }

        /// <summary>
        /// Unlike ReadBlock, grows the stream first so the block exists, then writes up to the
        /// block end and reports how many bytes that was.
        /// </summary>
        public virtual int WriteBlock(uint bloc, [In, Out] byte[] buffer, int offset, int count, int start)
        {
            this.CheckBlock(bloc);
            if (start >= this.BlockSize)
                return 0;

            this.Allocate(bloc);
            count = Math.Min(this.BlockSize - start, count);
            lock (this.Target)
            {
                this.LocateTarget(bloc, start);
                this.Target.Write(buffer, offset, count);
            }
            return count;
        }

        /// <summary>
        /// Spreads a write over consecutive blocks by the same rules as ReadBlockEx.
        /// </summary>
        public virtual int WriteBlockEx(uint bloc, [In, Out] byte[] buffer, int offset, int count, int start, int MaxExtend)
        {
            MaxExtend = (int)Math.Min((uint)MaxLength - bloc, MaxExtend);
            
            int write = 0;
            int total = 0;
            while (count > 0 && MaxExtend > 0)
            {
                write = this.WriteBlock(bloc, buffer, offset, count, start);
                start = 0;
                total += write;
                offset += write;
                count -= write;
                bloc++;
                MaxExtend--;
            }
            return total;
        }

        /// <summary>
        /// Copies a whole block through Buffers[0]; the lock keeps other copies from using the
        /// buffer at the same time.
        /// </summary>
        public virtual void MoveBlock(uint src, uint dst)
        {
            this.CheckBlock(src);
            this.CheckBlock(dst);
            lock (this.Buffers)
            {
                this.ReadBlock(src, this.Buffers[0], 0, this.BlockSize, 0);
                this.WriteBlock(dst, this.Buffers[0], 0, this.BlockSize, 0);
            }
        }

        /// <summary>
        /// The destination is saved in Buffers[1] first because MoveBlock reuses Buffers[0]; the
        /// nested lock on Buffers is allowed since Monitor locks are reentrant.
        /// </summary>
        public virtual void SwapBlock(uint src, uint dst)
        {
            this.CheckBlock(src);
            this.CheckBlock(dst);
            lock (this.Buffers)
            {
                this.ReadBlock(dst, this.Buffers[1], 0, this.BlockSize, 0);
                this.MoveBlock(src, dst);
                this.WriteBlock(src, this.Buffers[1], 0, this.BlockSize, 0);
            }
        }

        /// <summary>
        /// Zeroes the block in 512-byte chunks, stopping at the first short write. Example:
        /// BlockSize 1000 takes writes of 512 then 488 bytes; BlockSize 512 takes one write of 512,
        /// and the next call returns 0 because start equals BlockSize.
        /// </summary>
        public virtual void ClearBlock(uint dst)
        {
            this.CheckBlock(dst);
            int actual = 0;
            while (this.WriteBlock(dst, nullBytes, 0, nullBytes.Length, actual) >= nullBytes.Length)
                actual += nullBytes.Length;
        }

        private Utils.BlockBitmapUtils bitmapUtils;
        protected virtual Utils.BlockBitmapUtils BitmapUtils
        {
            get
            {
                return this.bitmapUtils;
            }
        }

        /// <summary>
        /// Formats a block as an empty bitmap whose next-bitmap pointer is nextBloc.
        /// </summary>
        protected virtual void basicCreateBitmap(uint blocId, uint nextBloc)
        {
            lock (this)
            {
                var nextBlocBytes = BitConverter.GetBytes(nextBloc);
                this.ClearBlock(blocId);
                this.WriteBlock(blocId, nextBlocBytes, 0, nextBlocBytes.Length, 0);
            }
        }

        /// <summary>
        /// Blocks described by one bitmap block, one flag per bit in the bytes after the pointer.
        /// Example: BlockSize 512 gives 508 * 8 = 4064.
        /// </summary>
        public virtual ushort BitmapBlocsAddressesCount
        {
            get
            {
                return (ushort)((this.BlockSize - 4) * 8);
            }
        }

        /// <summary>
        /// Only blocks below Length can be flagged. LocateBitmapForBloc leaves Target at the flag
        /// area of the covering bitmap block and returns the first block index it covers, so the
        /// helper receives a section-relative index. Example: with 4064 per section, block 5000 is
        /// index 936 of the second bitmap.
        /// </summary>
        protected virtual void setFreeBlock(uint blocId, bool isFree)
        {
            this.CheckBlock(blocId);
            if (blocId >= this.Length)
                throw new ArgumentOutOfRangeException("blockId >= Length");
            uint bloc;
            lock (this)
            {
                bloc = this.LocateBitmapForBloc(blocId);
                this.BitmapUtils.SetFreeBlock(this.Target.Position, (ushort)(blocId - bloc), isFree);
            }
        }

        /// <summary>
        /// Follows bitmapNumber links of the chain from block 0 and leaves Target at byte 4 of the
        /// bitmap block reached; returns false when the chain ends first. The
        /// LocateBitmapForBloc(0) call makes sure block 0 exists as a bitmap.
        /// </summary>
        protected virtual bool LocateBitmapBloc(uint bitmapNumber)
        {
            this.LocateBitmapForBloc(0);
            this.Target.Position = this.BlocksStart;
            uint nextBloc = 0;
            int read = 0;
            while (bitmapNumber != 0)
            {
                lock (this.Buffers)
                {
                    if ((read = this.ReadBlock(nextBloc, this.Buffers[0], 0, this.BlockSize, 0)) != this.BlockSize)
                        throw new InvalidDataException(string.Format("Read Error in setFreeBlock. {0} got, {1} expected", read, this.BlockSize));

                    nextBloc = BitConverter.ToUInt32(this.Buffers[0], 0);
                }
                bitmapNumber--;

                if (nextBloc == 0)
                    return false;
            }
            this.LocateTarget(nextBloc, 4);
            return true;
        }

        /// <summary>
        /// Walks the chain one bitmap block per section, appending a bitmap block wherever the
        /// chain ends, so the covering bitmap exists on return. An empty storer gets its first
        /// bitmap at block 0. Returns the first block index covered by the bitmap found.
        /// </summary>
        protected virtual uint LocateBitmapForBloc(uint blocId)
        {
            this.CheckBlock(blocId);

            if (blocId == 0)
                this.Allocate(0);

            if (this.Length == 0)
            {
                this.AllocateBitmapBloc(0);
            }

            if (blocId >= this.Length)
                throw new ArgumentOutOfRangeException("blockId >= Length");
            uint nextBloc = 0;
            uint blocBitamps = 0;

            // blocBitamps counts the blocks covered by the bitmap blocks passed so far.
            while ((blocBitamps) + this.BitmapBlocsAddressesCount <= blocId) {
                uint allocated;
                uint previous = nextBloc;
                lock (this.Buffers)
                {
                    if (this.ReadBlock(nextBloc, this.Buffers[0], 0, this.BlockSize, 0) != this.BlockSize)
                        throw new InvalidDataException("Read Error in setFreeBlock");

                    nextBloc = BitConverter.ToUInt32(this.Buffers[0], 0);

                    if (nextBloc == 0)
                    {
                        allocated = this.AllocateBitmapBloc(previous);
                        nextBloc = allocated;
                    }

                    blocBitamps += this.BitmapBlocsAddressesCount;
                }
            }

            this.LocateTarget(nextBloc, 4);
            return blocBitamps;
        }

        /// <summary>
        /// Takes the block at index Length, links it from the pointer of previousBitmap, clears it,
        /// and flags it used unless it is block 0. For block 0 previousBitmap is itself, so the 0
        /// written there is wiped by the clear.
        /// </summary>
        protected virtual uint AllocateBitmapBloc(uint previousBitmap)
        {
            var bloc = this.Length;
            this.CheckBlock(bloc);

            this.SetLength(bloc + 1);
            var bblocBytes = BitConverter.GetBytes(bloc);
            this.WriteBlock(previousBitmap, bblocBytes, 0, bblocBytes.Length, 0);
            this.ClearBlock(bloc);
            if (bloc != 0)
                this.setFreeBlock(bloc, false);
            return bloc;
        }

        /// <summary>
        /// Scans bitmap sections in chain order and turns the first free flag into a global index:
        /// section s with local index i gives i + s * BitmapBlocsAddressesCount. 0 is returned when
        /// nothing is found and when the index is at or past Length or MaxLength.
        /// </summary>
        protected virtual uint GetFirstFreeBloc(bool useIt)
        {
            lock (this)
            {
                this.LocateBitmapForBloc(0);

            uint blocBitmaps = 0;
            ushort bloc = 0;
            long pos = 0;
            lock (this.Target)
            {
                this.Target.Position = this.BlocksStart;

                while (this.LocateBitmapBloc(blocBitmaps))
                {
                    pos = this.Target.Position;
                    if (this.BitmapUtils.GetFirstFreeBlock(pos, out bloc))
                    {
                        if (useIt)
                        {
                            this.BitmapUtils.SetFreeBlock(pos, bloc, false);
                        }
                        uint ret = bloc + blocBitmaps * this.BitmapBlocsAddressesCount;
                        if (ret >= this.Length || ret >= this.MaxLength)
                        {
                            return 0;
                        }
                        return ret;
                    }
                    blocBitmaps++;
                }
                return 0;
            }
            }
        }

        /// <summary>
        /// MaxLength less one block per full bitmap section. Example: MaxLength 10000 with 4064 per
        /// section gives 10000 - 2 = 9998.
        /// </summary>
        public virtual uint AccessiblesBlocCount
        {
            get
            {
                return this.MaxLength - this.MaxLength / this.BitmapBlocsAddressesCount;
            }
        }

        public virtual bool CanAllocate
        {
            get
            {
                return this.Length < (this.AccessiblesBlocCount - 1);
            }
        }

        /// <summary>
        /// Returns a zeroed block, reusing a free one when the bitmap has any and appending
        /// otherwise; false when neither is possible.
        /// </summary>
        public virtual bool GetOrCreateFreeBloc(out uint bloc)
        {
            uint alloc;
            if (this.GetOrCreateFreeBlocNoClear(out alloc))
            {
                bloc = alloc;
                this.ClearBlock(bloc);
                return true;
            }
            bloc = 0;
            return false;
        }

        protected virtual bool GetOrCreateFreeBlocNoClear(out uint bloc)
        {
            bloc = this.GetFirstFreeBloc(true);
            if (bloc != 0)
                return true;
            lock (this)
            {
                if (this.CanAllocate)
                {
                    bloc = this.NewBlockDirect();
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Appends the block at index Length. The header count is raised first so setFreeBlock
        /// accepts the index, then the block is flagged used and the stream grown to hold it.
        /// </summary>
        protected virtual uint NewBlockDirect()
        {
            var bloc = this.Length;
            this.CheckBlock(bloc);
            this.SetLength(this.Length + 1);
            this.setFreeBlock(bloc, false);
            this.Allocate(bloc);
            return bloc;
        }

        /// <summary>
        /// Marks the block free in the bitmap; its bytes stay in the stream until it is reused, and
        /// GetOrCreateFreeBloc clears them then.
        /// </summary>
        public virtual void FreeBlock(uint blockId)
        {
            this.setFreeBlock(blockId, true);
        }
    }
}
