using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using DaldeVia.Luna.Helpers;
using DaldeVia.Luna.Interfaces.Streams;

namespace DaldeVia.Luna.StorageApis2.Driver
{
    [Serializable]
    public class ChainManagerFaultException : Exception {
        public ChainManagerFaultException() { }
        public ChainManagerFaultException(string message) : base(message) { }
        public ChainManagerFaultException(string message, Exception inner) : base(message, inner) { }
        protected ChainManagerFaultException(
		System.Runtime.Serialization.SerializationInfo info, 
		System.Runtime.Serialization.StreamingContext context) 
		: base(info, context) { }
    }

    [Serializable]
    public class ChainStringInvalidDataException : ChainManagerFaultException {
        public ChainStringInvalidDataException() {}
        public ChainStringInvalidDataException(string message) : base(message) {}
        public ChainStringInvalidDataException(string message, Exception inner) : base(message, inner) {}
        protected ChainStringInvalidDataException(
            System.Runtime.Serialization.SerializationInfo info, 
            System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// Gère les chaines de blocks dans un storage donné
    /// </summary>
    public class ChainManager
    {
        /// <summary>
        /// Obtient le nombre d'octets que peut contenir un block d'un storage donné (dépend de la taille des blocks)
        /// </summary>
        public virtual ushort AddresseableBlockSpace { get; protected set; }

        /// <summary>
        /// Obtient le gestionnaire de blocks associé à ce manager
        /// </summary>
        public virtual BlocksManager Blocks { get; protected set; }

        /// <summary>
        /// Obtient le gestionnaire de Bitmaps associé à ce manager
        /// </summary>
        public virtual BitmapManager Bitmap { get; protected set; }



        /// <summary>
        /// Obtient le mini-buffer utilisé pour la manipulation des chaines stockées
        /// </summary>
        protected virtual byte[] MiniBuffer { get; set; }

        /// <summary>
        /// Obtient le buffer utilisé pour les opérations de lecture et d'écriture utilisant les blocks chainés
        /// </summary>
        protected virtual byte[] UtilsBuffer { get; set; }

        /// <summary>
        /// Obtient la taille du buffer utilisé pour les opérations de lecture et d'écriture utilisant les blocks chainés
        /// </summary>

        public static int Default_UtilsBufferSize
        {
            get
            {
                return 16;
            }
        }

        protected object sync = new object();
        
        /// <summary>
        /// Initialise les bases du chain manager (bitmaps et blocs)
        /// </summary>
        /// <param name="blocks"></param>
        /// <param name="bitmapManager"></param>
        public ChainManager(BlocksManager blocks, BitmapManager bitmapManager, int utilsBlocksSize)
        {
            Blocks = blocks;
            Bitmap = bitmapManager;
            // Blocks and Bitmap are assigned before the argument checks, so a failed check can
            // leave them set on a derived instance. The null checks must run before
            // Blocks.BlockSize is read below.
            if (utilsBlocksSize < 1) throw new System.ArgumentOutOfRangeException("utilsBlocksSize < 1");
            if (blocks == null) throw new System.ArgumentNullException("blocks");
            if (bitmapManager == null) throw new System.ArgumentNullException("bitmapManager");
            // Each block reserves its first 8 bytes for the next-block id, so a block of 512 bytes
            // carries 504 data bytes. The cast to ushort assumes BlockSize stays within 8..65543.
            AddresseableBlockSpace = (ushort)(Blocks.BlockSize - 8);
            MiniBuffer = new byte[Blocks.BlockSize];
            // UtilsBuffer bounds each pass of Chain_Copy and LLT_Chain_Write. With 512-byte blocks
            // and utilsBlocksSize 4, each pass moves at most 2048 bytes.
            UtilsBuffer = new byte[Blocks.BlockSize * utilsBlocksSize];
        }


        /// <summary>
        /// Vérifie que le block passé en paramètre n'appartient pas au block de bitmaps
        /// </summary>
        /// <param name="blockId"></param>
        public virtual void Chain_CheckInvalidBlock(ulong blockId)
        {
            // Bitmap blocks hold the allocation map, so every chain operation refuses them.
            // Without this check, linking or freeing one would overwrite the map.
            if (Bitmap.Bitmap_IsBitmapBlock(blockId)) throw new ChainManagerFaultException("Le block spécifié est un bitmap");
        }

        /// <summary>
        /// Obtient la taille maximale d'un chainned block dans le storage
        /// </summary>
        public virtual ushort MaxChainedblockSize {
            get
            {
                return (ushort)(Blocks.BlockSize - 8);
            }
        }


        /// <summary>
        /// Initialise le bloc "next" passé en paramètre
        /// </summary>
        /// <param name="blockId"></param>
        protected virtual void Chain_SetNext(ulong blockId, ulong nextBlock)
        {
            // A block that points to itself would make every walk of the chain loop forever.
            // Longer cycles are not detected here.
            if (blockId == nextBlock) throw new System.ArgumentException("blockId == nextBlock (référence circulaire)");
            Chain_CheckInvalidBlock(blockId);
            lock (sync)
            {
                // The whole block is read and rewritten so that the data bytes after the 8-byte
                // header survive. MiniBuffer is shared, so this must run under the lock.
                Blocks.Block_Low_Read(blockId, MiniBuffer, 0, Blocks.BlockSize, 0);
                // The link occupies bytes 0..7 of the block, and 0 marks the end of the chain.
                BitConvertionHelper.WriteUInt64(MiniBuffer, 0, nextBlock);
                Blocks.Block_Low_Write(blockId, MiniBuffer, 0, Blocks.BlockSize, 0);
            }
        }

        /// <summary>
        /// Obtient le bloc suivant le bloc passé en paramètre, ou 0 si le bloc est le dernier
        /// </summary>
        /// <param name="blockId"></param>
        /// <returns></returns>
        public virtual ulong Stat_Chain_GetNext(ulong blockId)
        {
            return Chain_GetNext(blockId);
        }


        /// <summary>
        /// Obtient le bloc suivant le bloc passé en paramètre, ou 0 si le bloc est le dernier
        /// </summary>
        /// <param name="blockId"></param>
        /// <returns></returns>
        protected virtual ulong Chain_GetNext(ulong blockId)
        {
            Chain_CheckInvalidBlock(blockId);
            lock (sync)
            {
                Blocks.Block_Low_Read(blockId, MiniBuffer, 0, Blocks.BlockSize, 0);

                // A return value of 0 is the only end-of-chain marker, so block id 0 can never be
                // part of a chain.
                return BitConvertionHelper.ReadUInt64(MiniBuffer, 0);
            }
        }


        /// <summary>
        /// A partir de start, obtient le block contenant give_me_length+1 octets depuis start
        /// </summary>
        /// <param name="blockStart"></param>
        /// <param name="start"></param>
        /// <returns></returns>
        public virtual bool Chain_Seek_Closer(ref ulong blockStart, ref ulong start, bool nullOnReadOutOfLength)
        {
            ulong passed = 0;
            return Chain_Seek_Closer(ref blockStart, ref start, nullOnReadOutOfLength, out passed);
        }
        
        /// <summary>
        /// A partir de start, obtient le block contenant give_me_length+1 octets depuis start
        /// </summary>
        /// <param name="blockStart"></param>
        /// <param name="start"></param>
        /// <returns></returns>
        public virtual bool Chain_Seek_Closer(ref ulong blockStart, ref ulong start, bool nullOnReadOutOfLength, out ulong blocksPassed)
        {
            // This advances blockStart by whole data spans until start falls inside the current
            // block, and reduces start each time. With 504-byte spans and start 1100, it moves two
            // blocks forward and leaves start at 92.
            ulong next;
            lock (sync)
            {
                next = 0;
                blocksPassed = 0;
                // The test uses >, so start equal to AddresseableBlockSpace stays in the current
                // block, one past its last data byte.
                while (start > AddresseableBlockSpace)
                {
                    if (blockStart == 0) return false;
                    next = Chain_GetNext(blockStart);
                    if (next == 0)
                    {
                        if (nullOnReadOutOfLength)
                        {
                            blockStart = 0;
                            return false;
                        }
                        // When the chain ends early and nullOnReadOutOfLength is false, the method
                        // returns true with blockStart on the last block and start still beyond
                        // that block's space.
                        return true;
                    }
                    blocksPassed++;
                    blockStart = next;
                    start -= AddresseableBlockSpace;
                    if (blockStart == 0)
                    {
                        return false;
                    }
                }
                return true;
            }
        }
        
        /// <summary>
        /// Ecrit des données dans les chained blocks
        /// </summary>
        /// <param name="blockStart"></param>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <param name="start"></param>
        /// <returns></returns>
        public virtual int Chain_Write(ulong blockId, [In] byte[] buffer, int offset, int count, ulong start, bool autoExtend)
        {
            return Chain_Write(ref blockId, buffer, offset, count, start, autoExtend);
        }

        /// <summary>
        /// Ecrit des données dans les chained blocks
        /// </summary>
        /// <param name="blockStart"></param>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <param name="start"></param>
        /// <returns></returns>
        public virtual int Chain_Write(ulong blockId, [In] byte[] buffer, int offset, int count, ulong start)
        {
            return Chain_Write(blockId, buffer, offset, count, start, true);
        }

        /// <summary>
        /// Ecrit des données dans les chained blocks
        /// </summary>
        /// <param name="blockStart"></param>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <param name="start"></param>
        /// <returns></returns>
        public virtual int Chain_Write(ref ulong blockId, [In] byte[] buffer, int offset, int count, ulong start, bool autoExtend)
        {
            // blockId is passed by ref so the caller gets back the last block written to. The
            // block is checked again on every pass because the loop follows links onto new blocks.
            Chain_CheckInvalidBlock(blockId);
            ulong next, bmp;
            int written_count, wrote;
            lock (sync)
            {
                next = 0;
                bmp = 0;
                written_count = 0;
                wrote = 0;

                while (count > 0)
                {
                    Chain_CheckInvalidBlock(blockId);
                    // start is relative to the data area, so start + 8 is the byte position inside
                    // the block. Offsets past the block only skip it, and this pass writes 0
                    // bytes.
                    if (start + 8 >= Blocks.BlockSize) wrote = 0; // Impossible d'écrire des données dans la section "8ius" du block
                    else
                        wrote = Blocks.Block_Low_Write(blockId, buffer, offset, count, start + 8);

                    written_count += wrote;
                    offset += wrote;
                    count -= wrote;

                    if (start != 0)
                    {
                        // Once the write reaches the data area, later blocks are written from
                        // offset 0. Offsets beyond this block are reduced by one data span so the
                        // seek carries on into the next block.
                        if (start <= (ulong)(Blocks.BlockSize - 8)) start = 0;
                        else start -= (ulong)(Blocks.BlockSize - 8);
                    }

                    if (count > 0)
                    {
                        next = Chain_GetNext(blockId);
                        if (next == 0)
                        {
                            if (!autoExtend)
                            {
                                // Without autoExtend the write stops at the end of the chain, and
                                // the return value is shorter than count.
                                break;
                            }

                            // New blocks are asked for from the page of the current block, to keep
                            // the chain local. A result of 0 means allocation failed.
                            next = Bitmap.Bitmap_GetOrCreateFreeBlock(Blocks.Page_GetPageForBlock(blockId, out bmp));
                            if (next == 0) throw new ChainManagerFaultException("Impossible d'allouer un nouveau block pour Chain_Write");
                            Chain_SetNext(blockId, next);
                            Chain_SetNext(next, 0);
                        }
                        blockId = next;
                    }
                }
                return written_count;
            }
        }


        /// <summary>
        /// Lit des données dans les chained blocks
        /// </summary>
        /// <param name="blockStart"></param>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <param name="start"></param>
        /// <returns></returns>
        public virtual int Chain_Read(ulong blockId, [In, Out]byte[] buffer, int offset, int count, ulong start)
        {
            return Chain_Read(ref blockId, buffer, offset, count, start);
        }


        /// <summary>
        /// Lit des données dans les chained blocks
        /// </summary>
        /// <param name="blockStart"></param>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <param name="start"></param>
        /// <returns></returns>
        public virtual int Chain_Read(ref ulong blockId, [In, Out]byte[] buffer, int offset, int count, ulong start)
        {
            Chain_CheckInvalidBlock(blockId);
            ulong next;
            int read_count, read;
            lock (sync)
            {

                next = 0;
                read_count = 0;
                read = 0;

                while (count > 0)
                {
                    // Reading follows the same offset rule as Chain_Write. An offset past this
                    // block only skips it.
                    if (start + 8 >= Blocks.BlockSize) read = 0; // Impossible de lire des données dans la section "8ius" du block
                    else
                        read = Blocks.Block_Low_Read(blockId, buffer, offset, count, start + 8);

                    read_count += read;
                    offset += read;
                    count -= read;

                    if (start != 0)
                    {
                        if (start <= (ulong)(Blocks.BlockSize - 8)) start = 0;
                        else start -= (ulong)(Blocks.BlockSize - 8);
                    }

                    if (count > 0)
                    {
                        next = Chain_GetNext(blockId);
                        if (next == 0)
                        {
                            // Fin de la chaine alors qu'il reste des données à lire
                            break;
                        }
                        blockId = next;
                        Chain_CheckInvalidBlock(blockId);
                    }
                }
                return read_count;
            }
        }

        /// <summary>
        /// Met en cohérence 
        /// </summary>
        /// <param name="blockId"></param>
        public virtual void Chain_Defrag(ulong blockId)
        {
            Chain_Defrag(blockId, false);
        }


        private ulong defragId = 0;
        /// <summary>
        /// Obtient le numéro de defrag en cours
        /// </summary>
        public virtual ulong DefragId
        {
            get
            {
                lock (sync)
                {
                    return defragId;
                }
            }
        }
        

        /// <summary>
        /// Incrémente le identifiant de défrag
        /// </summary>
        protected virtual void IncDefragId()
        {
            lock (sync)
            {
                // The id wraps to 0 before it reaches ulong.MaxValue, so MaxValue is never used as
                // an id.
                if (defragId + 1 == ulong.MaxValue) defragId = 0;
                else defragId++;
            }
        }

        /// <summary>
        /// Met en cohérence 
        /// </summary>
        /// <param name="blockId"></param>
        public virtual void Chain_Defrag(ulong blockId, bool prefereBegining)
        {
            // Defrag moves every block after the head, and the head itself never moves, so
            // references to blockId stay valid.
            Chain_CheckInvalidBlock(blockId);
            IncDefragId();
                    lock (sync)
                    {

                            ulong next = Chain_GetNext(blockId);
                            ulong oldPage, newPage, best, currentPage, prefereBest;

                            oldPage = 0;
                            newPage = 0;
                            currentPage = 0;
                            best = 0;
                            prefereBest = 0;


                            while (next != 0)
                            {
                                oldPage = Blocks.Page_GetPageForBlock(blockId);
                                newPage = Blocks.Page_GetPageForBlock(next);



                                // In the default mode, only links that cross into another page
                                // cause a move. A following block in the same page is left where
                                // it is.
                                if (prefereBegining || newPage != oldPage)
                                {
                                    best = 0;

                                    if (!prefereBegining)
                                    {
                                        // In the default mode, the block from another page is
                                        // pulled into a free slot in the page of the previous
                                        // block, to make the chain local.
                                        best = Bitmap.Bitmap_GetFirstFreeBlockInPage(oldPage);
                                    }

                                    if (best != 0)
                                    {
                                        // The order matters here. The data and link are copied
                                        // first, then the previous block is pointed at the copy,
                                        // and only then is the old block freed. Freeing it first
                                        // could let it be handed out while still linked.
                                        Blocks.Block_Low_Copy(next, best);
                                        Chain_SetNext(blockId, best);
                                        Bitmap.Bitmap_SetFreeBlock(next, true);
                                        blockId = best;
                                        next = Chain_GetNext(blockId);
                                    }
                                    else
                                    {
                                        if (!prefereBegining)
                                        {
                                            blockId = next;
                                            next = Chain_GetNext(blockId);
                                        }

                                        if (prefereBegining)
                                        {
                                            // currentPage only moves forward, so the scan for free
                                            // slots resumes from where it last ended instead of
                                            // from page 0.
                                            if (newPage > currentPage)
                                            {
                                                prefereBest = Bitmap.Bitmap_LinearGetRealFirstFreeBlock(currentPage, newPage);
                                                if (prefereBest == 0) currentPage = newPage;
                                                else currentPage = Blocks.Page_GetPageForBlock(prefereBest);
                                            }
                                            else
                                            {
                                                prefereBest = 0;
                                            }

                                            // A block is moved only if the free slot lies before
                                            // it, so each move shifts the chain toward the start
                                            // of the store.
                                            if (prefereBest > 0 && prefereBest < next)
                                            {
                                                Blocks.Block_Low_Copy(next, prefereBest);
                                                Chain_SetNext(blockId, prefereBest);
                                                Bitmap.Bitmap_SetFreeBlock(next, true);
                                                blockId = prefereBest;
                                                next = Chain_GetNext(blockId);
                                            }
                                            else
                                            {
                                                if (prefereBest != 0)
                                                {
                                                    // Bitmap_LinearGetRealFirstFreeBlock appears to
                                                    // reserve the slot it returns, since an unused one
                                                    // is explicitly marked free again here.
                                                    Bitmap.Bitmap_SetFreeBlock(prefereBest, true);
                                                }

                                                blockId = next;
                                                next = Chain_GetNext(blockId);
                                            }
                                        }

                                    }
                                }
                                else
                                {
                                    blockId = next;
                                    next = Chain_GetNext(blockId);
                                }
                            }
                    }
        }


        /// <summary>
        /// Alloue le nombre de blocks spécifié et initialise un chain manager débutant par le premier block alloué
        /// </summary>
        /// <param name="originalBlockCount"></param>
        /// <returns>Premier block alloué</returns>
        public virtual ulong Chain_Alloc(ulong originalBlockCount)
        {
            return Chain_Alloc(0, originalBlockCount);
        }


        /// <summary>
        /// Alloue le nombre de blocks spécifié et initialise un chain manager débutant par le premier block alloué
        /// </summary>
        /// <param name="originalBlockCount"></param>
        /// <returns>Premier block alloué</returns>
        public virtual ulong Chain_Alloc(ulong preferedPage, ulong originalBlockCount)
        {
            ulong first;
            lock (sync)
            {
                // A chain always has at least one block, the head, so a count of 0 is refused.
                if (originalBlockCount < 1) throw new System.ArgumentOutOfRangeException("originalBlockCount < 1");
                first = Bitmap.Bitmap_GetOrCreateFreeBlock(preferedPage);
                // The header is cleared so that the new block ends the chain, whatever link bytes
                // it held before.
                Chain_SetNext(first, 0);

                if (originalBlockCount > 1)
                {
                    // The head already counts as one block, so one fewer is appended.
                    Chain_Expand(first, originalBlockCount - 1);
                }
                
                return first;
            }
        }

        /// <summary>
        /// Etend une chaine de block à partir du dernier block trouvé dans la chaine. 
        /// les blocks alloués ne sont pas en cohérence (utilisez Defrag ensuite si l'utilisation est extensive)
        /// </summary>
        /// <param name="blockId"></param>
        /// <param name="blocksToAllocate"></param>
        /// <returns></returns>
        public virtual void Chain_Expand(ulong blockId, ulong blocksToAllocate)
        {
            Chain_CheckInvalidBlock(blockId);
            ulong next, bmp;
            lock (sync)
            {
                next = 0;
                while (true)
                {
                    // This walks to the tail first, so appending always extends the real end and
                    // never cuts an existing chain.
                    next = Chain_GetNext(blockId);
                    if (next != 0) blockId = next;
                    else break;
                }

                bmp = 0;
                for (ulong i = 0; i < blocksToAllocate; i++)
                {
                    // Each new block is taken near the page of the block before it. The result is
                    // not checked for 0 here, unlike in Chain_Write.
                    bmp = Bitmap.Bitmap_GetOrCreateFreeBlock(Blocks.Page_GetPageForBlock(blockId));
                    Chain_SetNext(blockId, bmp);
                    if (bmp != 0) Chain_SetNext(bmp, 0);
                    blockId = bmp;
                }
            }
        }

        /// <summary>
        /// Redimensionne une chaine de blocks en ajoutant/retirant le nombre de blocks spécifié
        /// </summary>
        /// <param name="blockId"></param>
        /// <param name="blocksToAllocate"></param>
        public virtual void Chain_AdjustCount(ulong blockId, ulong newBlockCount)
        {
            // newBlockCount is the total length of the chain including the head. A count below 1
            // would leave no chain at all.
            if (newBlockCount < 1) throw new System.ArgumentException("newBlockCount < 1");
            Chain_CheckInvalidBlock(blockId);
            lock (sync)
            {
                ulong currBlock = 0;
                while (newBlockCount != 0)
                {
                    newBlockCount--;
                    currBlock = Chain_GetNext(blockId);
                    if (currBlock == 0)
                    {
                        // The chain ends exactly at the requested length, so nothing needs to be
                        // grown or cut.
                        if (newBlockCount == 0)
                        {
                            return;
                        }

                        currBlock = Bitmap.Bitmap_GetOrCreateFreeBlock(Blocks.Page_GetPageForBlock(blockId));
                        Chain_SetNext(blockId, currBlock);
                        if (currBlock != 0) Chain_SetNext(currBlock, 0);
                        blockId = currBlock;
                    }
                    else
                    {
                        if (newBlockCount != 0)
                        {
                            // On the last step blockId stays on the block that becomes the new
                            // tail, and currBlock holds the first block beyond it.
                            blockId = currBlock;
                        }
                    }
                }
                // currBlock is not 0 only when the chain was longer than requested. The tail is
                // cut first, then the rest is freed from currBlock onward.
                if (currBlock != 0)
                {
                    Chain_SetNext(blockId, 0);
                    Chain_Release(currBlock);
                }
            }
        }

        /// <summary>
        /// Libère les "blocksToFree" derniers blocs de la chaine passée en paramètre
        /// </summary>
        /// <param name="blockId"></param>
        /// <param name="blocksToFree"></param>
        public virtual void Chain_Trim(ulong blockId, ulong blocksToFree)
        {
            // blocksToFree counts blocks removed from the end. The head can never be freed, so at
            // most blockCount - 1 blocks go. For example, with 5 blocks and blocksToFree 2, 3
            // blocks are kept.
            if (blocksToFree < 1) return;
            lock (sync)
            {
                ulong blockCount, blocksToKeep, i, next;
                blockCount = Chain_Count(blockId);
                if (blockCount < 1) throw new BlocksManagerFaultException("Block invalide");
                if (blocksToFree > blockCount - 1) throw new System.ArgumentOutOfRangeException("blocksToFree >= blockCount - 1");
                blocksToKeep = blockCount - blocksToFree;
                // This leaves blockId on the last block that is kept.
                for (i = 0; i < blocksToKeep - 1; i++)
                {
                    blockId = Chain_GetNext(blockId);
                }
                next = 0;
                for (i = 0; i <= blocksToFree; i++)
                {
                    next = Chain_GetNext(blockId);
                    Chain_SetNext(blockId, 0);
                    // i == 0 is the new tail. Its link is cleared but the block stays allocated,
                    // and each later block is freed.
                    if (i != 0) Bitmap.Bitmap_SetFreeBlock(blockId, true);
                    if (i + 1 > blocksToFree)
                    {
                        // After freeing, the final freed block must have been the real tail. A
                        // non-zero link here means the chain changed during the count.
                        if (next != 0)
                        {
                            throw new ChainManagerFaultException("Le Trim du block chainé a rencontré une condition illégale. La suppression ne s'est pas déroulée à partir du dernier block");
                        }
                    }
                    else
                    {
                        blockId = next;
                    }
                }
            }
        }

        /// <summary>
        /// Libère la chaine de blocks depuis le block spécifié
        /// </summary>
        /// <param name="blockId"></param>
        public virtual void Chain_Release(ulong blockId)
        {
            Chain_CheckInvalidBlock(blockId);
            lock (sync)
            {
                ulong next = 0;
                // Each link is cleared before its block is freed, so a freed block never still
                // points into the chain.
                for (; blockId != 0; blockId = next)
                {
                    next = Chain_GetNext(blockId);
                    Chain_SetNext(blockId, 0);
                    Bitmap.Bitmap_SetFreeBlock(blockId, true);
                }
            }
        }

        /// <summary>
        /// Obtient le nombre de blocks de la chaine à partir du block spécifié
        /// </summary>
        /// <param name="blockStart"></param>
        /// <returns></returns>
        public virtual ulong Chain_Count(ulong blockStart)
        {
            Chain_CheckInvalidBlock(blockStart);
            lock (sync)
            {
                ulong count = 0;
                for (; blockStart != 0; blockStart = Chain_GetNext(blockStart))
                {
                    count++;
                }
                return count;
            }
        }


        /// <summary>
        /// Obtient la taille de la chaine d'octets contenue à partir du block spécifié
        /// </summary>
        /// <param name="blockStart"></param>
        /// <returns></returns>
        public virtual ulong Chain_Length(ulong blockStart)
        {
            // This is the capacity of the chain, not the stored data length. Three blocks of 512
            // bytes give 3 × 504 = 1512.
            Chain_CheckInvalidBlock(blockStart);
            lock (sync)
            {
                ulong count = 0;
                for (; blockStart != 0; blockStart = Chain_GetNext(blockStart))
                {
                    count += Blocks.BlockSize - 8ul;
                }
                return count;
            }
        }

        /// <summary>
        /// Copie count octets de la source dans la destination
        /// </summary>
        /// <param name="srcBlockStart"></param>
        /// <param name="dstBlockStart"></param>
        /// <param name="srcOffset"></param>
        /// <param name="dstOffset"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public virtual ulong Chain_Copy(ulong srcBlockStart, ulong dstBlockStart, ulong srcOffset, ulong dstOffset, ulong count)
        {
            Chain_CheckInvalidBlock(srcBlockStart);
            Chain_CheckInvalidBlock(dstBlockStart);
            ulong ctr,
                real_ctr;
            int rd;
            lock (sync)
            {
                ctr = 0;
                real_ctr = 0;
                rd = 0;
                while (count != 0)
                {
                    rd = UtilsBuffer.Length;
                    // Each pass copies at most one UtilsBuffer. A read of 0 means the source chain
                    // has ended, and the loop stops instead of spinning.
                    if ((ulong)rd > count) rd = (int)count;
                    ctr = (ulong)Chain_Read(srcBlockStart, UtilsBuffer, 0, rd, srcOffset);
                    if (ctr == 0)
                    {
                        break;
                    }
                    // Both chains are walked again from their heads with the moved offsets on
                    // every pass, so the cost grows with the offset. The destination grows as
                    // needed.
                    Chain_Write(dstBlockStart, UtilsBuffer, 0, (int)ctr, dstOffset, true);
                    
                    real_ctr += ctr;
                    dstOffset += ctr;
                    srcOffset += ctr;
                    count -= ctr;
                }

                return real_ctr;
            }
        }

        /// <summary>
        /// [LLT] Copie les données depuis le stockage vers un stream "target", en commençant par le block "blockId" et l'adresse "start". Copie "length" octets
        /// </summary>
        /// <param name="blockId"></param>
        /// <param name="target"></param>
        /// <param name="length"></param>
        /// <param name="start"></param>
        /// <returns>Nombre d'octets copiés (maximum : length) </returns>
        protected virtual long LLT_Chain_Read(ulong blockId, IDSBasicStream target, long length, ulong start)
        {
            Chain_CheckInvalidBlock(blockId);
            if (target == null) throw new ArgumentNullException("target");
            if (!(length > 0)) return 0;

            long ctr;
            int read,
                to_read;
            lock (sync)
            {
                ctr = 0;
                read = 0;
                to_read = 0;







                while (blockId > 0 && length > 0)
                {
                    // Blocks that lie entirely before start are skipped without being read, and
                    // start is reduced by one data span for each.
                    if (start >= AddresseableBlockSpace)
                    {
                        read = 0;
                        start -= AddresseableBlockSpace;
                    }
                    else
                    {
                        // At most the rest of this block is read, so one Chain_Read never crosses
                        // a link. This assumes UtilsBuffer holds at least one data span, which
                        // holds because its length is at least BlockSize.
                        to_read = (int)(AddresseableBlockSpace - start);
                        if (to_read > length) to_read = (int)length;
                        read = Chain_Read(blockId, UtilsBuffer, 0, to_read, start);
                        target.Write(UtilsBuffer, 0, read);
                        start = 0;
                        ctr += read;
                        length -= read;
                    }

                    // The next link is read only while bytes are still needed, so a read that ends
                    // exactly on a block boundary causes no extra lookup.
                    if (length > 0)
                        blockId = Chain_GetNext(blockId);
                }
                return ctr;
            }
        }



        /// <summary>
        /// [LLT] Ecrit les données du stream "source" à partir du block "blockId" et l'adresse "start" avec une longueur de "length"
        /// </summary>
        /// <param name="blockId"></param>
        /// <param name="source"></param>
        /// <param name="length"></param>
        /// <param name="start"></param>
        /// <returns></returns>
        protected virtual long LLT_Chain_Write(ulong blockId, IDSBasicStream source, long length, ulong start)
        {
            Chain_CheckInvalidBlock(blockId);
            
            if (source == null) throw new ArgumentNullException("source");
            if (!(length > 0)) return 0;



            long ctr;
            int
                wrote,
                read,
                toread;
            ulong
                offsetLastRead,
                nextblock;

            lock (sync)
            {
                ctr = 0;
                wrote = 0;
                read = 0;
                toread = 0;
                offsetLastRead = start;
                nextblock = 0;




                while (length > 0)
                {
                    if (toread <= 0)
                    {
                        // A new chunk is taken from the source only after the last one has been
                        // fully written. read - toread is the position of the first unwritten byte
                        // in UtilsBuffer.
                        read = source.Read(UtilsBuffer, 0, Math.Min(UtilsBuffer.Length, (int)length));
                        
                        toread = read;
                        // A source that ends before length bytes are read counts as a failure, not
                        // as a short copy.
                        if (read < 1) throw new BlocksManagerFaultException("Impossible de lire à partir de source");
                    }

                    // When the write position reaches the end of the current block, the loop steps
                    // to the next block, and toward the end of the chain it adds enough blocks for
                    // the rest in one call. For example, 1200 bytes left with 504-byte spans adds
                    // 3 blocks.
                    if (offsetLastRead >= AddresseableBlockSpace)
                    {
                        nextblock = Chain_GetNext(blockId);
                        
                        if (nextblock == 0)
                        {
                            Chain_Expand(blockId, (ulong)length / AddresseableBlockSpace + 1);
                            
                            nextblock = Chain_GetNext(blockId);
                            if (nextblock == 0) throw new BlocksManagerFaultException("Impossible d'allouer l'espace requis pour l'écriture dans le storage");
                        }
                        blockId = nextblock;
                        
                        offsetLastRead -= AddresseableBlockSpace;
                    }
                    else
                    {
                        // autoExtend is false because growth is handled above. The write is capped
                        // at one data span per call.
                        wrote = Chain_Write(blockId, UtilsBuffer, read - toread, Math.Min((int)AddresseableBlockSpace, toread), offsetLastRead, false);
                        offsetLastRead += (ulong)wrote;
                        toread -= wrote;
                        length -= wrote;
                        ctr += wrote;
                    }
                }
                return ctr;
            }
        }

        public virtual void Utils_ReadToChain(IDSBasicStream source, ulong targetBlock, ulong start, long count)
        {
            LLT_Chain_Write(targetBlock, source, count, start);
        }

        public virtual void Utils_WriteFromChain(ulong sourceBlock, IDSBasicStream target, ulong start, long count)
        {
            LLT_Chain_Read(sourceBlock, target, count, start);
        }






        public virtual bool StringEqual(string a, string b)
        {
            if (a == null) return b == null;
            if (b == null) return false;
            // Strings are compared by ordinal value with case ignored, so the result does not
            // depend on culture.
            return a.Equals(b, StringComparison.OrdinalIgnoreCase);
        }





        /// <summary>
        /// Obtient la taille maximale d'une chaine stockée dans les chained blocks
        /// </summary>
        public virtual ulong MaxStringLength { get
        {return (ulong)(Blocks.PageSize*Blocks.BlockSize);
}}
        
        /// <summary>
        /// Readers and writers must use the same encoding. Changing it makes strings already stored
        /// decode differently.
        /// </summary>
        private System.Text.Encoding textEncoding = Encoding.UTF8;
        /// <summary>
        /// Obtient ou définit la méthode d'encodage des chaines ecrites et lues à partir des méthodes WriteString et ReadString.
        /// par défaut : UTF-8
        /// </summary>
        public virtual System.Text.Encoding Utils_StandardTextEncoding { get { return textEncoding; } set { textEncoding = value; } }


        /// <summary>
        /// Lit une chaine à partir d'un endroit donné en utilisant les chained blocks
        /// </summary>
        /// <param name="blockStart"></param>
        /// <param name="start"></param>
        /// <returns></returns>
        public virtual string Utils_Chain_ReadString(ulong blockStart, ulong start)
        {
            Chain_CheckInvalidBlock(blockStart);
            
            uint length = 0;
            byte[] buff;
            int ctr;
            lock (sync)
            {
                length = 0;
                // The format is a 4-byte length, then that many encoded bytes, starting at start.
                byte[] header = new byte[4];
                if (Chain_Read(blockStart, header, 0, 4, start) < 4) throw new ChainStringInvalidDataException("Impossible de lire la chaine à partir du block spécifié");
                length = BitConvertionHelper.ReadUInt32(header, 0);
                
                // A stored length of 0 gives an empty string. Null is written as empty and so also
                // reads back as empty.
                if (length < 1) return "";
                if ((ulong)length > MaxStringLength)
                {
                    throw new ChainStringInvalidDataException(string.Format("La chaine contient {0} caractères alors qu'elle ne peut avoir qu'au plus {1} caractères", length, MaxStringLength));
                }
                buff = new byte[length];
                ctr = 0;
                // A chain that ends before length bytes can be read is reported as bad data rather
                // than returned as a cut-off string.
                if (((ctr = Chain_Read(blockStart, buff, 0, buff.Length, start + 4)) != length))
                {
                    
                    throw new ChainStringInvalidDataException(string.Format("Une erreur est survenue pendant la lecture de la chaine. Le block est trop court ou les données ne sont pas valides. {0} octets obtenus, {1} attendus", ctr, length));
                }
                return Utils_StandardTextEncoding.GetString(buff);
            }
        }

        /// <summary>
        /// Ecrit une chaine dans le storage à partir du block spécifié. La chaine (si sa longueur est supérieure au nombre d'octets disponibles dans le block)
        /// est écrite dans des chained blocks
        /// </summary>
        /// <param name="blockStart"></param>
        /// <param name="start"></param>
        public virtual void Utils_Chain_WriteString(ulong blockStart, ulong start, string value, bool autoTrim)
        {
            Chain_CheckInvalidBlock(blockStart);
            if (value == null) value = "";
            byte[] buff;
            ulong chars_count, next_block_count;
            lock (sync)
            {
                buff = Utils_StandardTextEncoding.GetBytes(value);
                if ((ulong)buff.Length > MaxStringLength) throw new ChainStringInvalidDataException(string.Format("La chaine contient {0} caractères alors qu'elle ne peut avoir qu'au plus {1} caractères", buff.Length, MaxStringLength));

                // next_block_count is the number of blocks needed to hold the header, the text and
                // the offset. For example, start 0 and 1000 bytes give 1004 bytes, and 1004 / 504
                // + 1 = 2 blocks. An exact multiple keeps one extra block.
                chars_count = start + (ulong)buff.Length + 4;
                next_block_count = chars_count / AddresseableBlockSpace + 1;

                byte[] header = new byte[4];
                BitConvertionHelper.WriteUInt32(header, 0, (uint)buff.Length);
                Chain_Write(blockStart, header, 0, 4, start);
                Chain_Write(blockStart, buff, 0, buff.Length, start + 4);

                if (autoTrim)
                {
                    // With autoTrim, blocks left over from a longer earlier string are freed, or
                    // missing ones are added, to match the new size.
                    Chain_AdjustCount(blockStart, next_block_count);
                }
            }
            
        }

        /// <summary>
        /// Lit dans current le next block, déplace ce block et l'initialise avec le next block courant
        /// </summary>
        /// <param name="current"></param>
        /// <param name="new_next"></param>
        public virtual void Repack_Next(ulong current, out ulong new_next)
        {
            Chain_CheckInvalidBlock(current);
            ulong defindlastusedblock, better;
            lock (sync)
            {
                new_next = Chain_GetNext(current);
                if (new_next != 0)
                {
                    defindlastusedblock = Blocks.Page_GetPageForBlock(new_next);
                    // The search for a free slot covers page 0 up to the page of the next block.
                    // The old block is freed once the copy is linked.
                    better = Bitmap.Bitmap_LinearGetRealFirstFreeBlock(0, defindlastusedblock);
                    if (better == 0) return;
                    Blocks.Block_Low_Copy(new_next, better);
                    Chain_SetNext(current, better);
                    Bitmap.Bitmap_SetFreeBlock(new_next, true);
                    new_next = better;
                }
            }
        }

        public virtual void PrepareClosing()
        {
        }

        public virtual void Close()
        {
        }

        public virtual void PrepareCommit()
        {
            
        }
    }
}
