/*
 * Presents a chain of disk block runs as one continuous byte space for reading and writing. Each
 * run is a span of adjacent blocks whose first 18 bytes hold a header: the previous run's block,
 * the next run's block and the run's block count. The remaining bytes are payload. A cursor made
 * of CurrentBlock, CurrentRva and the header fields loaded from CurrentBlock moves along the links
 * with MoveNext and MoveBack, and can jump ahead through a cache of (offset, block) pairs. Writes
 * grow the last run in place through the bitmap when the following blocks are free and otherwise
 * append new runs, while Resize and DeleteAllAfter hand blocks back. One lock object guards all of
 * this state, including the shared header buffer.
 */
namespace DaldeVia.Luna.StorageApis2.Driver.ChainClass
{ 
    using System;
    using DaldeVia.Luna.StorageApis2.Driver;
    using DaldeVia.Luna.Helpers;
    using System.IO;
    using System.Runtime.InteropServices;

    public class ChainClassItem
    {
        /// <summary>
        /// Scratch buffer of head_size bytes, reused by every header read and write. Because it is
        /// shared, Low_GetInformations and Low_SetInformations only touch it while holding sync.
        /// </summary>
        protected byte[] mini_buffer;

        #region Propriétés
        /// <summary>
        /// First block of the chain. It is the only run allowed to have a zero previous link, which
        /// Load_CurrentInformations checks.
        /// </summary>
        private UInt64 _start;
        public virtual UInt64 Start
        {
            get
            {
                return _start;
            }

            protected set
            {
                _start = value;
            }
        }


        private BitmapManager _bitmap;
        /// <summary>
        /// Le manager de bitmap utilisé
        /// </summary>
        public virtual BitmapManager Bitmap
        {
            get
            {
                return _bitmap;
            }

            protected set
            {
                _bitmap = value;
            }
        }

        /// <summary>
        /// Blocks is reached through Bitmap, so it is only usable once Bitmap has been set. The
        /// constructor sets Bitmap before loading any header.
        /// </summary>
        public virtual BlocksManager Blocks
        {
            get
            {
                return Bitmap.Blocks;
            }
        }
        #endregion

        /// <summary>
        /// Single lock for the cursor, the cache and mini_buffer. Public members take it and then
        /// call other members that take it again, which works because Monitor locks are reentrant
        /// for the same thread.
        /// </summary>
        protected object sync = new object();
        /// <summary>
        /// Header layout: an 8-byte previous link at offset 0, an 8-byte next link at offset 8 and
        /// a 2-byte block count at offset 16.
        /// </summary>
        protected readonly int head_size = 18;

        #region Contructeur
        /// <summary>
        /// Crée le ChainClassItem à partir du block
        /// </summary>
        /// <param name="bitmap">manager du bitmap</param>
        /// <param name="block">le block de départ</param>
        public ChainClassItem(BitmapManager bitmap, UInt64 block)
        {
            // The cache is created first, and Bitmap is set before Load_CurrentInformations, since
            // that call reads through Blocks, which goes via Bitmap.
            Cache = new ChainClassCache();

            Start = block;
            Bitmap = bitmap;
            mini_buffer = new byte[head_size];

            CurrentBlock = Start;
            CurrentRva = 0;

            Load_CurrentInformations();

            // A count of zero in the start block's header means the chain has never been set up.
            // The run is made a one-block run with both links zero, and that header is written to
            // disk.
            if (BlockSubCount == 0)
            {
                BlockSubCount = 1;
                Low_SetInformations(CurrentBlock, 0, 0, 1);
            }
        }
        #endregion

        #region Méthodes de bas niveau

        /// <summary>
        /// Lit les informations du block
        /// </summary>
        /// <param name="block">block que l'on doit lire</param>
        /// <param name="previous">lien vers le précédent</param>
        /// <param name="next">lien vers le suivant</param>
        /// <param name="count">nombre de blocs "liés"</param>
        protected virtual void Low_GetInformations(UInt64 block, out UInt64 previous, out UInt64 next, out UInt16 count)
        {
            // Reads the header straight from the block's disk position into mini_buffer, then
            // decodes the three fields at offsets 0, 8 and 16.
            lock (sync)
            {
                Blocks.Raw_Read(Blocks.Block_GetDiskPosition(block), mini_buffer, 0, head_size);

                previous = BitConvertionHelper.ReadUInt64(mini_buffer, 0);
                next = BitConvertionHelper.ReadUInt64(mini_buffer, 8);
                count = BitConvertionHelper.ReadUInt16(mini_buffer, 16);
            }
        }

        /// <summary>
        /// Modified les valeurs "head" d'un block
        /// </summary>
        /// <param name="block">Le block à modifier (cobaye)</param>
        /// <param name="previous">Null, si pas besoin de modifier</param>
        /// <param name="next">Null, si pas besoin de modifier</param>
        /// <param name="count">Null, si pas besoin de modifier</param>
        protected virtual void Low_SetInformations(UInt64 block, UInt64? previous, UInt64? next, UInt16? count)
        {
            // Returns without any disk access when no field is to change.
            if (previous == null && next == null && count == null) return;

            lock (sync)
            {
                // Read-modify-write: the stored header is read first, so fields passed as null
                // keep their stored values when the buffer is written back.
                Blocks.Raw_Read(Blocks.Block_GetDiskPosition(block), mini_buffer, 0, head_size);

                if (previous != null) BitConvertionHelper.WriteUInt64(mini_buffer, 0, previous.Value);
                if (next != null) BitConvertionHelper.WriteUInt64(mini_buffer, 8, next.Value);
                if (count != null) BitConvertionHelper.WriteUInt16(mini_buffer, 16, count.Value);

                Blocks.Raw_Write(Blocks.Block_GetDiskPosition(block), mini_buffer, 0, head_size);
            }
        }

        /// <summary>
        /// Libère le block = la ligne
        /// </summary>
        /// <param name="block">le block de base</param>
        /// <param name="start">le block a partir duquel on commence à libérer</param>
        /// <param name="count">le nombre de blocks a libérer</param>
        protected virtual void Low_FreeBlock(UInt64 block, ushort start, ushort count)
        {
            // Frees the blocks from block+start up to block+start+count-1. For example, block 100,
            // start 2 and count 3 frees blocks 102, 103 and 104. A count of zero frees nothing.
            for (ushort i = start; i < start + count; i++)
            {
                Bitmap.Bitmap_SetFreeBlock(block + i, true);
            }
        }
        #endregion

        #region Méthodes centrales
        private UInt64 _currentBlock;
        /// <summary>
        /// Le numéro du block actuellement sélectionné
        /// </summary>
        public virtual UInt64 CurrentBlock
        {
            get
            {
                return _currentBlock;
            }

            protected set
            {
                _currentBlock = value;
            }
        }

        /// <summary>
        /// Despite its summary, CurrentRva is the byte offset within the whole chain at which the
        /// current run's payload begins. MoveNext adds CurrentLength to it and MoveBack subtracts
        /// it.
        /// </summary>
        private UInt64 _currentRva;
        /// <summary>
        /// Le numéro du block actuellement sélectionné, rapporté à la taille totale
        /// </summary>
        public virtual UInt64 CurrentRva
        {
            get
            {
                return _currentRva;
            }

            protected set
            {
                _currentRva = value;
            }
        }

        private UInt64 _blockNext;
        /// <summary>
        /// Le block actuellement sélectionné le suivant
        /// </summary>
        public virtual UInt64 BlockNext
        {
            get
            {
                return _blockNext;
            }

            protected set
            {
                _blockNext = value;
            }
        }

        private UInt64 _blockPrevious;
        /// <summary>
        /// Le block précédant le block actuellement sélectionné, 0 s'il n'y en a pas
        /// </summary>
        public virtual UInt64 BlockPrevious
        {
            get
            {
                return _blockPrevious;
            }

            protected set
            {
                _blockPrevious = value;
            }
        }

        /// <summary>
        /// Number of adjacent blocks in the current run, mirrored from header offset 16. As a
        /// UInt16 it caps a run at 65535 blocks, which Resize respects.
        /// </summary>
        private UInt16 _blockSubCount;
        /// <summary>
        /// Le nombre de blocks associés à celui-ci
        /// </summary>
        public virtual UInt16 BlockSubCount
        {
            get
            {
                return _blockSubCount;
            }

            protected set
            {
                _blockSubCount = value;
            }
        }

        /// <summary>
        /// Le block actuellement sélectionné est-il le dernier ?
        /// </summary>
        public virtual bool Eof
        {
            get
            {
                lock (sync)
                {
                    // A zero next link marks the last run.
                    return BlockNext == 0;
                }
            }
        }

        /// <summary>
        /// Load the CurrentBlock informations.
        /// </summary>
        protected virtual void Load_CurrentInformations()
        {
            UInt64 previous, next;
            UInt16 count;

            lock (sync)
            {
                // Copies the header of CurrentBlock into BlockNext, BlockPrevious and
                // BlockSubCount, so every move must change CurrentBlock before calling this.
                Low_GetInformations(CurrentBlock, out previous, out next, out count);

                BlockNext = next;
                BlockPrevious = previous;
                BlockSubCount = count;

                // Only Start may have no predecessor. Any other block with a zero previous link
                // means the chain on disk is inconsistent.
                if (BlockPrevious == 0 && CurrentBlock != Start) throw new InvalidDataException("Données non valides, ChainClassItem.Load_CurrentInformations");
            }
        }

        /// <summary>
        /// Le cache
        /// </summary>
        private ChainClassCache _cache;
        /// <summary>
        /// Holds (offset, block) pairs recorded by Cache_SaveCurrent. It is cleared whenever runs
        /// are freed or shrunk.
        /// </summary>
        protected virtual ChainClassCache Cache
        {
            get
            {
                return _cache;
            }

            set
            {
                _cache = value;
            }
        }

        /// <summary>
        /// Déplace le block sélectionné au plus proche de la position souhaitée, en utilisant le cache
        /// </summary>
        /// <param name="position">position dans l'Oa</param>
        protected virtual void Cache_MoveCloser(UInt64 position)
        {           
            lock (sync)
            {
                // The cache is consulted only when the current run does not already cover
                // position. The header is reloaded only when the cache returns a different block,
                // so repeated accesses within one run cost no extra disk reads.
                if (!CurrentBlockContainsPosition(position))
                {
                    UInt64 currentRva, currentBlock;

                    if (Cache.FindCloser(position, out currentRva, out currentBlock))
                    {
                        if (currentBlock != CurrentBlock)
                        {
                            CurrentBlock = currentBlock;
                            CurrentRva = currentRva;

                            Load_CurrentInformations();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reset le cache
        /// </summary>
        protected virtual void Cache_Reset()
        {
            lock (sync)
            {
                Cache.Reset();
            }
        }

        /// <summary>
        /// Sauvegarde CurrentRva et CurrentBlock en cache
        /// </summary>
        protected virtual void Cache_SaveCurrent()
        {           
            lock (sync)
            {
                // Records the cursor's current offset and block so that later Cache_MoveCloser
                // calls can jump here without walking the links.
                Cache.Append(CurrentRva, CurrentBlock);
            }
        }

        /// <summary>
        /// Indique si le block courant contient la position
        /// </summary>
        /// <param name="position"></param>
        /// <returns></returns>
        public virtual bool CurrentBlockContainsPosition(UInt64 position)
        {
            lock (sync)
            {
                // Half-open range: with CurrentRva 0 and CurrentLength 494, positions 0 to 493 are
                // inside and 494 is not.
                return position >= CurrentRva && position < CurrentRva + CurrentLength;
            }        
        }

        /// <summary>
        /// Taille du block courant
        /// </summary>
        public virtual UInt64 CurrentLength
        {
            get
            {
                lock (sync)
                {
                    // Payload bytes of the run. With a block size of 512 and two blocks this is
                    // 1024 - 18 = 1006, because only the first block of a run carries a header.
                    return (ulong)(BlockSubCount * Blocks.BlockSize) - (ulong)head_size;
                }
            }
        }

        /// <summary>
        /// Va au début du block (et recharge les informations)
        /// </summary>
        public virtual void Reset()
        {
            lock (sync)
            {
                CurrentBlock = Start;
                CurrentRva = 0;

                Load_CurrentInformations();
            }        
        }

        /// <summary>
        /// Va au block précédent
        /// </summary>
        public virtual bool MoveBack()
        {          
            lock (sync)
            {
                // Returns false at the start of the chain and leaves the cursor unchanged.
                if (BlockPrevious == 0) return false;

                CurrentBlock = BlockPrevious;
                // The previous run's header must be loaded before subtracting, so that
                // CurrentLength here is the length of the run being moved onto.
                Load_CurrentInformations();

                CurrentRva -= CurrentLength;

                return true;
            }
        }

        /// <summary>
        /// Va au block suivant
        /// </summary>
        /// <param name="canAllocate">Autorise l'allocation de block, auquel cas on v créer et chainer des nouveaux blocs </param>
        public virtual bool MoveNext(bool canAllocate)
        {         
            lock (sync)
            {
                if (BlockNext == 0)
                {
                    if (!canAllocate) return false;

                    // The new block is requested on the same page as the current block. It is
                    // written as a one-block run that points back to the current block. Then the
                    // current header's next link is set to it, leaving that header's previous link
                    // and count untouched.
                    UInt64 block = Bitmap.Bitmap_GetOrCreateFreeBlock(Blocks.Page_GetPageForBlock(CurrentBlock));
                    Low_SetInformations(block, previous: CurrentBlock, next: 0, count: 1);
                    Low_SetInformations(CurrentBlock, previous: null, next: block, count: null);

                    CurrentBlock = block;
                    // CurrentRva is advanced before Load_CurrentInformations, so CurrentLength
                    // still reflects the run being left. Swapping the two steps would add the new
                    // run's length instead.
                    CurrentRva += CurrentLength;

                    Load_CurrentInformations();

                    return true;
                }
                // Following an existing link always succeeds. Only reaching the end of the chain
                // with canAllocate false makes MoveNext return false.
                CurrentBlock = BlockNext;
                CurrentRva += CurrentLength;

                Load_CurrentInformations();
                return true;
            }
        }

        /// <summary>
        /// Va au bon endroit dans la chaine
        /// </summary>
        /// <param name="position">position dans l'Oa</param>
        /// <param name="canAllocate"></param>
        /// <returns></returns>
        public virtual bool MoveToPosition(UInt64 position, bool canAllocate)
        {
            lock (sync)
            {
                // After the cache jump the cursor may lie before or after position, so both
                // directions are handled below.
                Cache_MoveCloser(position);

                // Steps back run by run until CurrentRva is no longer past position.
                if (position < CurrentRva)
                {
                    while (position < CurrentRva) MoveBack();

                    return true;
                }
                else if (position == CurrentRva)
                {
                    return true;
                }

                // Loops while position lies beyond the end of the current run. A position exactly
                // at CurrentRva + CurrentLength stays on the run that ends there: with CurrentRva
                // 0 and length 494, position 494 stays and 495 moves on.
                while (position > CurrentRva && position - CurrentRva > CurrentLength)
                {
                    if (canAllocate && Eof)
                    {
                        // On the last run with allocation allowed, the code first tries to grow
                        // the run in place to cover position - CurrentRva bytes. Only if the
                        // following blocks could not all be taken does MoveNext append a new run.
                        Resize(position - CurrentRva);

                        if (!(position - CurrentRva > CurrentLength))
                        {
                            break;
                        }
                    }

                    if (!MoveNext(canAllocate))
                    {
                        // The cursor is cached even on failure, at the last run reached.
                        Cache_SaveCurrent();
                        return false;
                    }
                }

                Cache_SaveCurrent();
                return true;
            }
        }

        /// <summary>
        /// Supprime tout les blocks après celui là
        /// </summary>
        public virtual void DeleteAllAfter()
        {
            UInt64 next, nextnext;
            UInt16 count;

            lock (sync)
            {
                next = BlockNext;

                if (next == 0) return;

                // When nothing follows, the early return keeps the cache. Otherwise the cache is
                // cleared, because its entries may name blocks that are about to be freed.
                Cache_Reset();
                // The current run is unlinked on disk and in memory before the loop walks through
                // the detached runs and frees them.
                Low_SetInformations(CurrentBlock, previous: null, next: 0, count: null);
                BlockNext = 0;

                for (; next != 0; next = nextnext)
                {
                    // nextnext is read from the header before the run is freed, and the run's own
                    // count tells how many blocks to release.
                    Low_GetInformations(next, out UInt64 previous, out nextnext, out count);
                    Low_FreeBlock(next, 0, count);
                }
            }
        }

        /// <summary>
        /// Redimenssionne ce block en taille (utilisé pour réduire, ou l'espace est vite libéré, ou pour augmenter,
        /// mais la taille allouée peut varier par rapport a celle désirée)
        /// Note: dans ce dernier cas, elle n'est augmentée qu'en cas de nécessité.
        /// </summary>
        /// <param name="desiredLength">Le nombre de bytes désiré</param>
        /// <returns>La longueur actuelle du block</returns>
        public virtual UInt64 Resize(UInt64 desiredLength)
        {
            lock (sync)
            {           
                // Only the last run can change size, because later runs' offsets are sums of the
                // lengths before them.
                if (!Eof) throw new InvalidOperationException("Resize ne peut être appelé que sur le dernier block");

                if (desiredLength == 0)
                {
                    // A length change makes cached offsets past this point stale, so the cache is
                    // cleared.
                    Cache_Reset();

                    // The start run is never freed. A zero length shrinks it to one block and
                    // returns that block's payload length, BlockSize - 18.
                    if (CurrentBlock == Start)
                    {
                        UInt64 count = BlockSubCount;

                        if (count > 1)
                        {
                            Low_SetInformations(CurrentBlock, previous: null, next: null, count: 1);

                            Low_FreeBlock(CurrentBlock, 1, (ushort)(count - 1));
                            BlockSubCount = 1;
                        }

                        return CurrentLength;
                    }
                    else
                    {
                        // Any other run is removed entirely. The cursor steps back, the previous
                        // run takes over this run's next link, the run's blocks are freed, and 0
                        // is returned with the cursor now on the previous run.
                        UInt64 oldblock = CurrentBlock;
                        UInt16 oldcount = BlockSubCount;

                        UInt64 oldnext = BlockNext;

                        MoveBack();

                        Low_SetInformations(CurrentBlock, previous: null, next: oldnext, count: null);
                        BlockNext = oldnext;
                        if (oldnext != 0) Low_SetInformations(oldnext, previous: CurrentBlock, next: null, count: null);
                        Low_FreeBlock(oldblock, 0, oldcount);

                        return 0;

                    }
                }

                // Blocks needed for desiredLength payload bytes plus the header: the floor of the
                // quotient plus one, clamped to the UInt16 count. With a block size of 512, a
                // desiredLength of 1000 gives 1018 / 512 + 1 = 2 blocks (1006 payload bytes),
                // while 1006 gives 1024 / 512 + 1 = 3.
                UInt16 wantedBlockCount = (ushort)Math.Min(ushort.MaxValue, (((ulong)desiredLength + (ulong)head_size) / Blocks.BlockSize) + 1);
                UInt16 resultAllocationCount = BlockSubCount;

                if (wantedBlockCount != resultAllocationCount)
                {
                    if(wantedBlockCount < resultAllocationCount)
                    {
                        // Shrinking clears the cache and stores the new count in memory and in the
                        // header. Then the blocks past it are freed: going from 5 to 2 frees the
                        // blocks at positions 2, 3 and 4 of the run.
                        Cache_Reset();
                        BlockSubCount = wantedBlockCount;
                        Low_SetInformations(CurrentBlock, null, null, wantedBlockCount);
                        Low_FreeBlock(CurrentBlock, wantedBlockCount, (ushort)(resultAllocationCount - wantedBlockCount));
                    }
                    else
                    {
                        UInt64 currentpage = Bitmap.Blocks.Page_GetPageForBlock(CurrentBlock);

                        // Growing can only claim the blocks directly after the run, one at a time.
                        // It stops at the first block on another page or already in use, so the
                        // run may end up shorter than asked.
                        while (resultAllocationCount < wantedBlockCount)
                        {
                            if (Bitmap.Blocks.Page_GetPageForBlock(CurrentBlock + resultAllocationCount) != currentpage) break;
                            if (Bitmap.Bitmap_TryAllocateBlock(CurrentBlock + resultAllocationCount)) resultAllocationCount++; else break;
                        }

                        // The header is only rewritten when at least one block was gained.
                        if (resultAllocationCount != BlockSubCount)
                        {
                            Low_SetInformations(CurrentBlock, null, null, resultAllocationCount);
                            BlockSubCount = resultAllocationCount;
                        }
                    }                   
                }

                // Returns the run's payload length now, which may be below desiredLength after a
                // partial grow.
                return CurrentLength;
            }
        }
        #endregion

        #region Méthodes d'int
        /// <summary>
        /// Rapproche le block sélectionné de la position souhaitée, en utilisant le cache.
        /// </summary>
        /// <param name="desiredPosition">Position souhaitée</param>
        public virtual void PrepareAccess(UInt64 desiredPosition)
        {
            lock (sync)
            {
                // Only brings the cursor closer: the position need not be inside the current run
                // afterwards.
                Cache_MoveCloser(desiredPosition);
            }        
        }

        /// <summary>
        /// Reads up to count bytes into buffer at offset, with start measured from CurrentRva, so
        /// it may be negative or past the current run's end. Returns the number of bytes copied,
        /// which is less than count when the chain ends.
        /// </summary>
        public virtual int Read([In, Out]byte[] buffer, int offset, int count, long start)
        {
            if (count <= 0) return 0;

            lock (sync)
            {
                if (start < 0)
                {
                    // Walks back, adding each earlier run's length, until start falls inside a
                    // run. Returns 0 if the chain's start is reached first.
                    while (start < 0)
                    {
                        if (!MoveBack()) return 0;

                        start += (long)CurrentLength;
                    }

                    Cache_SaveCurrent();
                }
                else if (start >= (long)CurrentLength)
                {
                    while (start >= (long)CurrentLength)
                    {
                        // The length is taken before MoveNext, because MoveNext reloads
                        // BlockSubCount and so changes CurrentLength.
                        ulong csize = CurrentLength;

                        if (!MoveNext(false)) return 0;

                        start -= (long)csize;
                    }
                    
                    Cache_SaveCurrent();
                }

                int origcount = count;
                int csize_ = 0;

                while (count > 0)
                {
                    // Each chunk is the smaller of the bytes remaining and the bytes the run holds
                    // from start. With a 494-byte run, start 100 and count 600, the first chunk is
                    // 394 bytes and the next run supplies 206 from its start.
                    csize_ = (int)Math.Min((ulong)count, CurrentLength - (ulong)start);

                    // head_size is added so that the copy skips the run's header and lands in its
                    // payload.
                    Blocks.Raw_Read((Blocks.Block_GetDiskPosition(CurrentBlock) + (ulong)start + (ulong)head_size), buffer, offset, csize_);

                    count -= csize_;
                    offset += csize_;

                    start = 0;

                    // MoveNext(false) never allocates, so reading past the last run stops with a
                    // short count.
                    if (count > 0 && !MoveNext(false))
                    {
                        break;
                    }
                }

                Cache_SaveCurrent();

                return origcount - count;
            }
        }

        /// <summary>
        /// Writes count bytes from buffer, with start relative to the current run as in Read.
        /// Unlike Read, it extends the chain as needed and throws if a negative start reaches
        /// before the first run.
        /// </summary>
        public virtual void Write([In] byte[] buffer, int offset, int count, long start)
        {
            if (count <= 0) return;

            lock (sync)
            {
                if (start < 0)
                {
                    while (start < 0)
                    {
                        if (!MoveBack()) throw new ArgumentOutOfRangeException("start est plus petit que zéro, mais en dehors de la taille du flux");
                        start += (long)CurrentLength;
                    }
                }
                else if (start >= (long)CurrentLength)
                {
                    while (start >= (long)CurrentLength)
                    {
                        // On the last run the code first tries to grow it in place past start
                        // bytes. When enough blocks are taken, start falls inside the run and the
                        // walk ends.
                        if (Eof)
                        {
                            Resize((ulong)start);

                            if (start < (long)CurrentLength)
                            {
                                break;
                            }
                        }

                        // The length is saved before MoveNext(true), which appends a run when none
                        // follows and then reloads the header.
                        ulong csize = CurrentLength;
                        MoveNext(true);

                        start -= (long)csize;
                    }
                }

                int csize_ = 0;

                while (count > 0)
                {
                    if (Eof)
                    {
                        // On the last run, the run is grown in place toward count bytes before
                        // copying. Whatever still does not fit goes to runs appended by
                        // MoveNext(true) below.
                        if ((ulong)count > CurrentLength)
                        {
                            Resize((ulong)count);
                        }
                    }

                    csize_ = (int)Math.Min((ulong)count, CurrentLength - (ulong)start);

                    // Same addressing as Read: the block's disk position plus start plus the
                    // header size.
                    Blocks.Raw_Write((Blocks.Block_GetDiskPosition(CurrentBlock) + (ulong)start + (ulong)head_size), buffer, offset, csize_);

                    count -= csize_;
                    offset += csize_;

                    start = 0;

                    if (count > 0)
                    {
                        MoveNext(true);
                    }
                }

                // The final position is cached for later calls. Unlike Read, nothing is cached
                // after the positioning walk.
                Cache_SaveCurrent();
            }
        }
        #endregion
    }
}
