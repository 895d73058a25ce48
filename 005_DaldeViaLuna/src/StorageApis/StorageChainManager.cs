/*
 * Manages singly linked chains of fixed-size blocks on top of StorageKernel's raw block reads and
 * writes and StorageBitmapManager's free-block tracking. Each block starts with an 8-byte
 * next-block number, with 0 ending the chain, and the remaining blockSize - 8 bytes carry payload,
 * so the offsets given to the read, write, copy and string methods count payload bytes only.
 * Reads, writes, chain-to-chain copies, stream transfers and length-prefixed strings walk the
 * chain through Chain_GetNext. Allocation, expansion, resizing, trimming, release and
 * defragmentation relink blocks through Chain_SetNext and take blocks from or return them to the
 * bitmap. The chain operations hold the reentrant chains_lock, and the shared MiniBuffer and
 * UtilsBuffer scratch arrays are locked while in use.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using DaldeVia.Luna.Helpers;
using DaldeVia.Luna.Extenso;
using DaldeVia.Luna.Interfaces.Streams;

namespace DaldeVia.Luna.StorageApis
{
    public class StorageChainManager : IStorageChainManager, IExtensoAllocator, IOrderedCommitObject
    {

        #region Constructeur, propriétés, champs

        /// <summary>
        /// Both dependencies are required, and a null one raises ArgumentNullException. MiniBuffer
        /// is sized to one block for next-pointer reads and updates; UtilsBuffer is sized to
        /// sixteen blocks for chain copies and stream transfers.
        /// </summary>
        public StorageChainManager(StorageKernel kernel, StorageBitmapManager bitmapManager)
        {
            this.kernel = kernel;
            this.bitmapManager = bitmapManager;
            if (kernel == null) throw new ArgumentNullException("kernel");
            if (bitmapManager == null) throw new ArgumentNullException("bitmapManager");
            miniBuffer = new byte[StorageKernel.blockSize];
            utilsBuffer = new byte[StorageKernel.blockSize * blockSizeBlockMultiple];
        }

        private StorageKernel kernel = null;
        private StorageBitmapManager bitmapManager = null;
        /// <summary>
        /// Guards every chain walk and relink. It is a Monitor lock, so a method that already holds
        /// it can call the others, such as Chain_Write calling Chain_GetNext and Chain_SetNext,
        /// without deadlocking. It is protected, so subclasses share the same lock.
        /// </summary>
        protected Object chains_lock = new Object();
        private byte[] miniBuffer = null;
        private byte[] utilsBuffer = null;

        public const int blockSizeBlockMultiple = 16;
        /// <summary>
        /// Payload bytes per block, since the first 8 bytes of each block hold the next block
        /// number. With a block size of 512 this would be 504, the figure used in the examples
        /// below.
        /// </summary>
        public readonly static UInt16 addresseableBlockSpace = (UInt16)(StorageKernel.blockSize - 8);

        public static UInt16 AddresseableBlockSpace { get { return addresseableBlockSpace; } }
        public virtual StorageKernel Kernel { get { return kernel; } }
        public virtual StorageBitmapManager Bitmap { get { return bitmapManager; } }
        protected virtual Byte[] MiniBuffer { get { return miniBuffer; } }
        protected virtual Byte[] UtilsBuffer { get { return utilsBuffer; } }

        /// <summary>
        /// Change counter bumped on each Chain_Defrag call; it is read and written only under
        /// chains_lock.
        /// </summary>
        private UInt64 defragId = 0;

        #endregion

        #region StorageChainManager

        /// <summary>
        /// Throws when blockId falls on a bitmap block, so the methods that call it refuse to write
        /// next pointers or payload into the bitmap's own storage.
        /// </summary>
        public virtual void Chain_CheckInvalidBlock(UInt64 blockId)
        {
            if (Bitmap.Bitmap_IsBitmapBlock(blockId))
                throw new StorageChainManagerFaultException("Le block spécifié est un bitmap");
        }

        public virtual UInt16 MaxChainedblockSize
        {
            get
            {
                return (UInt16)(StorageKernel.blockSize - 8);
            }
        }

        /// <summary>
        /// Rewrites only the 8-byte header. The whole block is read into MiniBuffer, its first 8
        /// bytes are replaced with nextBlock, and the block is written back with its payload
        /// intact. Passing 0 makes blockId the end of its chain.
        /// </summary>
        protected virtual void Chain_SetNext(UInt64 blockId, UInt64 nextBlock)
        {
            // Only a direct self-link is rejected here; a cycle running through other blocks is
            // not checked.
            if (blockId == nextBlock) throw new ArgumentException("blockId == nextBlock (référence circulaire)");
            Chain_CheckInvalidBlock(blockId);
            lock (chains_lock)
            {
                lock (MiniBuffer)
                {
                    Kernel.Block_Low_Read(blockId, MiniBuffer, 0, StorageKernel.blockSize, 0);
                    BitConvertionHelper.WriteUInt64(MiniBuffer, 0, nextBlock);
                    Kernel.Block_Low_Write(blockId, MiniBuffer, 0, StorageKernel.blockSize, 0);
                }
            }
        }

        public virtual UInt64 Stat_Chain_GetNext(UInt64 blockId)
        {
            return Chain_GetNext(blockId);
        }

        /// <summary>
        /// Reads the whole block into MiniBuffer and returns its first 8 bytes; a result of 0 means
        /// blockId is the last block of its chain.
        /// </summary>
        protected virtual UInt64 Chain_GetNext(UInt64 blockId)
        {
            Chain_CheckInvalidBlock(blockId);
            lock (chains_lock)
            {
                lock (MiniBuffer)
                {
                    Kernel.Block_Low_Read(blockId, MiniBuffer, 0, StorageKernel.blockSize, 0);
                    return BitConvertionHelper.ReadUInt64(MiniBuffer, 0);
                }
            }
        }

        public virtual Boolean Chain_Seek_Closer(ref UInt64 blockStart, ref UInt64 start, Boolean nullOnReadOutOfLength)
        {
            UInt64 dummy = 0;
            return Chain_Seek_Closer(ref blockStart, ref start, nullOnReadOutOfLength, out dummy);
        }

        /// <summary>
        /// Moves blockStart along the chain, subtracting one block's payload from start per step,
        /// until start fits in the current block; blocksPassed counts the steps. Running into block
        /// 0 returns false. At the chain's end, nullOnReadOutOfLength clears blockStart and returns
        /// false; otherwise it returns true with blockStart on the last block and start still
        /// beyond it.
        /// </summary>
        public virtual Boolean Chain_Seek_Closer(ref UInt64 blockStart, ref UInt64 start, Boolean nullOnReadOutOfLength, out UInt64 blocksPassed)
        {
            lock (chains_lock)
            {
                UInt64 next = 0;
                blocksPassed = 0;
                // The comparison is strict, so a start exactly equal to the payload size stays in
                // the current block. With 504-byte payloads, start 1100 steps twice and ends at
                // 92, with blocksPassed 2.
                while (start > addresseableBlockSpace)
                {
                    if (blockStart == 0)
                        return false;
                    next = Chain_GetNext(blockStart);
                    if (next == 0)
                    {
                        if (nullOnReadOutOfLength)
                        {
                            blockStart = 0;
                            return false;
                        }
                        else
                        {
                            return true;
                        }
                    }
                    ++blocksPassed;
                    blockStart = next;
                    start -= AddresseableBlockSpace;
                    if (blockStart == 0)
                        return false;
                }
                return true;
            }

        }

        public virtual int Chain_Write(UInt64 blockId, [In]Byte[] buffer, int offset, int count, UInt64 start, bool autoExtend)
        {
            return Chain_Write(ref blockId, buffer, offset, count, start, autoExtend);
        }

        /// <summary>
        /// Appends blocks whenever the chain runs out (autoExtend true).
        /// </summary>
        public virtual int Chain_Write(UInt64 blockId, [In]Byte[] buffer, int offset, int count, UInt64 start)
        {
            return Chain_Write(blockId, buffer, offset, count, start, true);
        }

        /// <summary>
        /// Writes count bytes from buffer block by block, starting at payload offset start, and
        /// returns the number of bytes written. blockId is passed by reference and ends on the last
        /// block visited. If the chain ends before count is spent, autoExtend appends blocks;
        /// otherwise the loop stops and a partial count is returned.
        /// </summary>
        public virtual int Chain_Write(ref UInt64 blockId, [In]Byte[] buffer, int offset, int count, UInt64 start, bool autoExtend)
        {
            Chain_CheckInvalidBlock(blockId);
            lock (chains_lock)
            {
                UInt64 nextBlock = 0;
                UInt64 dummyPage;

                int currentCount = 0;
                int writeCount = 0;

                while (count > 0)
                {
                    Chain_CheckInvalidBlock(blockId);
                    // The kernel call gets start + 8 so the write skips the header. When start
                    // lies beyond this block's payload, nothing is written here and the pass only
                    // moves on to the next block.
                    writeCount = start + 8 >= StorageKernel.blockSize ? 0 : Kernel.Block_Low_Write(blockId, buffer, offset, count, start + 8);
                    currentCount += writeCount;
                    offset += writeCount;
                    count -= writeCount;

                    // Uses up this block's share of start, so writes in every later block begin at
                    // payload byte 0. With 504-byte payloads, start 1100 becomes 596, then 92; the
                    // third block is written from byte 92, and start is 0 after that.
                    if (start != 0)
                    {
                        if (start <= (UInt64)(StorageKernel.blockSize - 8))
                            start = 0;
                        else
                            start -= (UInt64)(StorageKernel.blockSize - 8);
                    }

                    if (count > 0)
                    {
                        nextBlock = Chain_GetNext(blockId);
                        if (nextBlock == 0)
                        {
                            if (!autoExtend)
                            {
                                break;
                            }
                            // The new block is taken from the bitmap, preferring the current
                            // block's page to keep the chain local; a result of 0 means no block
                            // could be had.
                            nextBlock = Bitmap.Bitmap_GetOrCreateFreeBlock(Kernel.Page_GetPageForBlock(blockId, out dummyPage));
                            if (nextBlock == 0)
                                throw new StorageChainManagerFaultException("Impossible d'allouer un nouveau block pour Chain_Write");
                            // The new block's header is cleared before it is linked, so leftover
                            // bytes in it are never followed as a next pointer.
                            Chain_SetNext(nextBlock, 0);
                            Chain_SetNext(blockId, nextBlock);
                        }
                        blockId = nextBlock;
                    }
                }

                return currentCount;
            }

        }

        public virtual int Chain_Read(UInt64 blockId, [In, Out]Byte[] buffer, int offset, int count, UInt64 start)
        {
            return Chain_Read(ref blockId, buffer, offset, count, start);
        }

        /// <summary>
        /// Reads up to count bytes starting at payload offset start and returns how many were read.
        /// A result below count means the chain ended first. blockId ends on the last block
        /// visited.
        /// </summary>
        public virtual int Chain_Read(ref UInt64 blockId, [In, Out]Byte[] buffer, int offset, int count, UInt64 start)
        {
            Chain_CheckInvalidBlock(blockId);
            lock (chains_lock)
            {
                UInt64 nextBlock = 0;
                int readen = 0;
                int readCount = 0;

                while (count > 0)
                {
                    // Blocks that lie wholly before start are skipped without reading, using the
                    // same offset handling as Chain_Write.
                    readCount = start + 8 >= StorageKernel.blockSize ? 0 : Kernel.Block_Low_Read(blockId, buffer, offset, count, start + 8);
                    readen += readCount;
                    offset += readCount;
                    count -= readCount;
                    if (start != 0)
                    {
                        if (start <= (UInt64)(StorageKernel.blockSize - 8))
                            start = 0;
                        else
                            start -= (UInt64)(StorageKernel.blockSize - 8);
                    }

                    if (count > 0)
                    {
                        nextBlock = Chain_GetNext(blockId);
                        // Reaching the chain's end is not an error; the partial count is returned.
                        if (nextBlock == 0)
                        {                            
                            break;
                        }
                        blockId = nextBlock;
                        Chain_CheckInvalidBlock(blockId);
                    }
                }

                return readen;
            }
        }

        public virtual void Chain_Defrag(UInt64 blockId)
        {
            Chain_Defrag(blockId, false);
        }

        public virtual UInt64 DefragId
        {
            get
            {
                lock (chains_lock)
                {
                    return defragId;
                }
            }
        }

        protected virtual void IncDefragId()
        {
            lock (chains_lock)
            {
                // The check runs before the increment, so the counter never overflows. From
                // MaxValue - 2 it goes to MaxValue - 1 and then wraps to 0, so MaxValue itself is
                // never stored.
                if (defragId + 1 == UInt64.MaxValue)
                    defragId = 0;
                else
                    ++defragId;
            }
        }

        /// <summary>
        /// Walks the chain from blockId and tries to move each following block nearer its
        /// predecessor: it copies the block into a free one, relinks and frees the old block.
        /// Without prefereBegining, only links that cross pages are handled, using a free block in
        /// the current page. With it, every link is handled, using the first free block found
        /// between minUsedPage and the next block's page, and only if that block's number is lower.
        /// The head block never moves, so the chain keeps its id.
        /// </summary>
        public virtual void Chain_Defrag(UInt64 blockId, Boolean prefereBegining)
        {
            Chain_CheckInvalidBlock(blockId);

            // Bumped before the walk and outside chains_lock, because IncDefragId takes the lock
            // itself.
            IncDefragId();
            lock (chains_lock)
            {
                UInt64 next = Chain_GetNext(blockId);
                UInt64 currentPage = 0;
                UInt64 nextPage = 0;
                UInt64 minUsedPage = 0;
                UInt64 target = 0;
                UInt64 realTarget = 0;

                while (next != 0)
                {
                    currentPage = Kernel.Page_GetPageForBlock(blockId);
                    nextPage = Kernel.Page_GetPageForBlock(next);

                    // Si nextPage est dans la meme pages que blockId, mais que l'on privilégie le debut
                    if ( prefereBegining || nextPage != currentPage)
                    {
                        // Essayer de libérer un bloc
                        // 1) Dans la meme page dans le meme groupe (linéairement, à partir du début)
                        target = 0;
                        if (!prefereBegining)
                        {
                            target = Bitmap.Bitmap_GetFirstFreeBlockInPage(currentPage);
                        }
                        if (target != 0) // Si un block libre a été trouvé dans cette page
                        {
                            // The order is copy, relink, then free. The predecessor points at
                            // target before the old block goes back to the bitmap, and the walk
                            // then continues from target's own next pointer.
                            Kernel.Block_Low_Copy(next, target);
                            Chain_SetNext(blockId, target);
                            Bitmap.Bitmap_SetFreeBlock(next, true);
                            blockId = target;
                            next = Chain_GetNext(blockId);
                        } // si aucun block libre n'a été trouvé dans la page
                        else
                        {
                            // Est-ce que l'option était de privilégier le début ?
                            if (!prefereBegining) // Si non on laisse... mais on avance pour ne pas rester bloqué
                            {
                                // No free block was found in this page, so the block stays where
                                // it is and the walk still advances.
                                blockId = next;
                                next = Chain_GetNext(blockId);
                            }
                            else // Option activée, recherche dans les pages précédentes
                            {
                                if( nextPage > minUsedPage  )
                                {
                                    // Rechercher le premier block libre entre les deux positions
                                    // case ou il n'y a rien retourne 0 si minUsedPage = nextPage-1
                                    // Il recherche le premier block libre dans un interval de blocks
                                    // Si minUsedPage vide le resultat sera toujours le premier block libre le plus potentiel
                                    target = Bitmap.Bitmap_LinearGetRealFirstFreeBlock(minUsedPage, nextPage);

                                    // minUsedPage moves to the page of the block just found, or to
                                    // nextPage when none was found, so the next search starts
                                    // where this one left off.
                                    if (target == 0)
                                        minUsedPage = nextPage;
                                    else
                                        minUsedPage = Kernel.Page_GetPageForBlock(target);
                                }
                                else
                                {
                                    target = 0;
                                }

                                // Si un block libre a été trouvé avant
                                if (target > 0 && target < next)
                                {                                    
                                    Kernel.Block_Low_Copy(next, target);
                                    Chain_SetNext(blockId, target);
                                    Bitmap.Bitmap_SetFreeBlock(next, true);
                                    blockId = target;
                                    next = Chain_GetNext(blockId);
                                }
                                else // Sinon ben on libere la place qu'on avait reserve et on continue normalement
                                {
                                    // Reached when nothing lower than next was found. A nonzero
                                    // target is a higher free block returned by the search, and it
                                    // is handed back to the bitmap as free.
                                    if (target != 0)
                                    {
                                        Bitmap.Bitmap_SetFreeBlock(target, true);
                                    }
                                    // On continue
                                    blockId = next;
                                    next = Chain_GetNext(blockId);
                                }
                            }
                        }
                    }
                    else // la next est dans la meme page que l
                    {
                        // On passe au suivant
                        blockId = next;
                        next = Chain_GetNext(blockId);
                    }
                }
            }
        }

        public virtual UInt64 Chain_Alloc(UInt64 originalBlockCount)
        {
            return Chain_Alloc(0, originalBlockCount);
        }

        /// <summary>
        /// Allocates the head in preferedPage (0 from the one-argument overload) and clears its
        /// header. It then appends originalBlockCount - 1 blocks and returns the head's number; a
        /// request for 3 gives the head plus two linked blocks.
        /// </summary>
        public virtual UInt64 Chain_Alloc(UInt64 preferedPage, UInt64 originalBlockCount)
        {
            lock (chains_lock)
            {
                if (originalBlockCount < 1) throw new ArgumentOutOfRangeException("originalBlockCount < 1");
                UInt64 result = Bitmap.Bitmap_GetOrCreateFreeBlock(preferedPage);
                Chain_SetNext(result, 0);
                if (originalBlockCount > 1)
                {
                    Chain_Expand(result, originalBlockCount - 1);
                }

                return result;
            }
        }

        /// <summary>
        /// Walks to the current tail first, then appends blocksToAllocate blocks one at a time.
        /// Each new block prefers the page of the block before it and has its header cleared before
        /// it is linked. A count of 0 leaves the chain unchanged.
        /// </summary>
        public virtual void Chain_Expand(UInt64 blockId, UInt64 blocksToAllocate)
        {
            Chain_CheckInvalidBlock(blockId);

            lock (chains_lock)
            {
                // On se met à la fin
                UInt64 next = 0;
                do
                {
                    next = Chain_GetNext(blockId);
                    if (next != 0)
                        blockId = next;
                    else
                        break;
                } while (true);
                UInt64 newBlockId = 0;
                for (UInt64 i = 0; i < blocksToAllocate; i++)
                {
                    newBlockId = Bitmap.Bitmap_GetOrCreateFreeBlock(Kernel.Page_GetPageForBlock(blockId));
                    Chain_SetNext(newBlockId, 0);
                    Chain_SetNext(blockId, newBlockId);
                    blockId = newBlockId;
                }
            }
        }

        /// <summary>
        /// Makes the chain exactly newBlockCount blocks long, appending blocks when it is shorter
        /// and releasing the tail when it is longer. The counter drops once per pass. For chain
        /// A-B-C-D-E and count 3, the walk steps to B, then C, and ends with next = D; C's link is
        /// cut and D and E are released.
        /// </summary>
        public virtual void Chain_AdjustCount(UInt64 blockId, UInt64 newBlockCount)
        {
            if (newBlockCount < 1) throw new ArgumentException("newBlockCount < 1");
            Chain_CheckInvalidBlock(blockId);

            lock (chains_lock)
            {
                UInt64 next = 0;

                while (newBlockCount != 0)
                {
                    --newBlockCount;
                    next = Chain_GetNext(blockId);
                    if (next == 0)
                    {
                        // The chain already has exactly the requested length.
                        if (newBlockCount == 0)
                        {
                            return; // il manque rien
                        }

                        // On en manque encore, on les ajoute
                        next = Bitmap.Bitmap_GetOrCreateFreeBlock(Kernel.Page_GetPageForBlock(blockId));
                        Chain_SetNext(next, 0);
                        Chain_SetNext(blockId, next);
                        blockId = next;
                    }
                    else
                    {
                        // On the final pass blockId stays on the block that must end the chain,
                        // and next keeps the first surplus block.
                        if (newBlockCount != 0)
                        {
                            blockId = next;
                        }
                    }
                }

                // Il y a eu surplus ?
                if (next != 0)
                {
                    // The link is cut before the release, so the kept tail no longer points into
                    // freed blocks.
                    Chain_SetNext(blockId, 0);
                    Chain_Release(next);
                }
            }
        }
        
        // Le block chainé spécifié par chainId va être, à la fin de cette opération, constitué de chainId bloquotes au lieu de chainId + blocksToFree blocks
        public virtual void Chain_Trim(UInt64 blockId, UInt64 blocksToFree)
        {
            // Removes the last blocksToFree blocks and keeps the rest; asking for 0 does nothing,
            // and at least one block must remain. With 5 blocks and blocksToFree 2, newBlocksCount
            // is 3. The walk stops on block 3, whose link is cleared, and then blocks 4 and 5 are
            // cleared and freed.
            if (blocksToFree < 1) return;

            lock (chains_lock)
            {                
                UInt64 blocksCount = Chain_Count(blockId);
                if (blocksCount < 1) throw new StorageKernelFaultException("Block invalide");
                // blocksToFree may be at most blocksCount - 1, so on a one-block chain any nonzero
                // value throws.
                if (blocksToFree > blocksCount - 1) throw new ArgumentOutOfRangeException("blocksToFree >= blockCount - 1");

                UInt64 newBlocksCount = blocksCount - blocksToFree;

                // Se mettre juste un block avant la fin de chainId
                for (UInt64 i = 0; i < newBlocksCount - 1; ++i)
                {
                    blockId = Chain_GetNext(blockId);
                }

                // Supprimer les block suivants
                UInt64 next = 0;
                // Runs blocksToFree + 1 passes. Pass 0 cuts the new tail's link without freeing
                // that block, and each later pass clears and frees one removed block.
                for (UInt64 i = 0; i <= blocksToFree; ++i)
                {
                    next = Chain_GetNext(blockId);
                    Chain_SetNext(blockId, 0);
                    if (i != 0) Bitmap.Bitmap_SetFreeBlock(blockId, true);
                    // Si on arrive a la fin des block supprimés et que la chaine n'a pas été plus longue que le paramètre, on sort de la boucle
                    if ((i + 1) > blocksToFree)
                    {
                        // On the last pass the freed block must be the old tail. A next pointer
                        // left there means the count and the walk disagree, and this is raised as
                        // a fault.
                        if (next != 0)
                        {
                            throw new StorageChainManagerFaultException("Le Trim du block chainé a rencontré une condition illégale. La suppression ne s'est pas déroulée à partir du dernier block");
                        }
                        break;
                    }
                    // sinon, on continue a nous déplacer vers la prochaine position
                    else
                    {
                        blockId = next;
                    }
                }
            }
        }


        /// <summary>
        /// Frees each block from blockId to the chain's end, clearing its header before freeing it
        /// so a released block carries no link. Starting mid-chain releases only the rest, and the
        /// predecessor's link is left as it was.
        /// </summary>
        public virtual void Chain_Release(UInt64 blockId)
        {
            Chain_CheckInvalidBlock(blockId);

            lock (chains_lock)
            {
                UInt64 next = 0;
                for (; blockId != 0; blockId = next)
                {
                    next = Chain_GetNext(blockId);
                    Chain_SetNext(blockId, 0);
                    Bitmap.Bitmap_SetFreeBlock(blockId, true);
                }
            }
        }

        /// <summary>
        /// Counts blocks by following next pointers until a 0 pointer.
        /// </summary>
        public virtual UInt64 Chain_Count(UInt64 blockStart)
        {
            Chain_CheckInvalidBlock(blockStart);
            lock (chains_lock)
            {
                UInt64 count = 0;
                for (; blockStart != 0; blockStart = Chain_GetNext(blockStart))
                {
                    ++count;
                }
                return count;
            }
        }

        /// <summary>
        /// Returns payload capacity (block count times blockSize - 8), not the number of bytes in
        /// use. A 3-block chain with 504-byte payloads reports 1512.
        /// </summary>
        public virtual UInt64 Chain_Length(UInt64 blockStart)
        {
            Chain_CheckInvalidBlock(blockStart);
            lock (chains_lock)
            {
                UInt64 count = 0;
                for (; blockStart != 0; blockStart = Chain_GetNext(blockStart))
                {
                    count += (UInt64)(StorageKernel.blockSize - 8);
                }

                return count;
            }
        }
        /// <summary>
        /// Copies count bytes from srcOffset in the source chain to dstOffset in the destination
        /// chain, in chunks of at most UtilsBuffer.Length bytes, extending the destination as
        /// needed. It stops early when the source yields nothing more and returns the bytes read
        /// from the source. Each chunk's read starts again at the source head and skips forward to
        /// srcOffset.
        /// </summary>
        public virtual UInt64 Chain_Copy(UInt64 srcBlockStart, UInt64 dstBlockStart, UInt64 srcOffset, UInt64 dstOffset, UInt64 count)
        {
            Chain_CheckInvalidBlock(srcBlockStart);
            Chain_CheckInvalidBlock(dstBlockStart);

            lock (chains_lock)
            {
                UInt64 lastRead = 0;
                UInt64 totalRead = 0;
                int toRead = 0;
                lock (UtilsBuffer)
                {
                    
                    while (count != 0)
                    {
                        toRead = UtilsBuffer.Length;
                        if ((UInt64)toRead > count) toRead = (Int32)count;
                        lastRead = (UInt64)Chain_Read(srcBlockStart, UtilsBuffer, 0, toRead, srcOffset);
                        if (lastRead == 0)
                        {
                            break;
                        }
                        Chain_Write(dstBlockStart, UtilsBuffer, 0, (Int32)lastRead, dstOffset, true);
                        totalRead += lastRead;
                        dstOffset += lastRead;
                        srcOffset += lastRead;
                        count -= lastRead;
                    }
                }
                return totalRead;
            }
        }

        /// <summary>
        /// Streams up to length bytes into target one block at a time, starting at payload offset
        /// start, and returns the bytes written to the stream. It stops at the chain's end or when
        /// length is spent. With 504-byte payloads and start 1000, the first block is skipped
        /// (start becomes 496), the second yields 8 bytes, and later blocks are read from byte 0.
        /// </summary>
        protected virtual long LLT_Chain_Read(UInt64 blockId, IDSBasicStream target, long length, UInt64 start)
        {
            Chain_CheckInvalidBlock(blockId);
            if (target == null) throw new ArgumentNullException("target");
            if (length <= 0) return 0;
            lock (chains_lock)
            {
                Int64 totalRead = 0;
                int read = 0;
                int toRead = 0;
                while (blockId > 0 && length > 0)
                {
                    if (start >= AddresseableBlockSpace)
                    {
                        read = 0;
                        start -= AddresseableBlockSpace;
                    }
                    else
                    {
                        lock (UtilsBuffer)
                        {
                            // toRead never goes past what remains of this block's payload, so the
                            // Chain_Read call stays within blockId.
                            toRead = (int)(AddresseableBlockSpace - start);
                            if (toRead > length) toRead = (int)length;
                            read = Chain_Read(blockId, UtilsBuffer, 0, toRead, start);
                            target.Write(UtilsBuffer, 0, read);
                        }

                        start = 0;
                        totalRead += read;
                        length -= read;
                    }

                    // Steps only while more bytes are needed, so a finished transfer does not read
                    // one more header.
                    if (length > 0) blockId = Chain_GetNext(blockId);
                }

                return totalRead;
            }
        }

        /// <summary>
        /// Reads length bytes from source and writes them into the chain from payload offset start,
        /// extending the chain where it ends, and returns the bytes written. It throws
        /// StorageKernelFaultException if the source yields nothing before length is spent, or if
        /// no block can be added.
        /// </summary>
        protected virtual long LLT_Chain_Write(UInt64 blockId, IDSBasicStream source, long length, UInt64 start)
        {
            Chain_CheckInvalidBlock(blockId);
            if (source == null) throw new ArgumentNullException("source");
            if (length <= 0) return 0;
            lock (chains_lock)
            {
                Int64 totalWrite = 0;
                int read = 0;
                int written = 0;
                // storedNext counts bytes read into UtilsBuffer but not yet written, and the
                // unwritten part begins at read - storedNext. restart is the payload offset inside
                // the current block.
                int storedNext = 0;
                UInt64 restart = start;
                UInt64 nextBlock = 0;

                lock (UtilsBuffer)
                {
                    while (length > 0)
                    {
                        if (storedNext <= 0)
                        {
                            read = source.Read(UtilsBuffer, 0, (int)Math.Min(UtilsBuffer.Length, length));
                            storedNext =read;
                            if (read < 1) throw new StorageKernelFaultException("Impossible de lire à partir de source");
                        }

                        // restart has passed this block's payload, so the write moves to the next
                        // block. If the chain ends here, length / payload + 1 blocks are appended
                        // first; with 504-byte payloads and 1000 bytes left, that is two blocks.
                        if (restart >= AddresseableBlockSpace)
                        {
                            nextBlock = Chain_GetNext(blockId);
                            if (nextBlock == 0)
                            {
                                Chain_Expand(blockId, (UInt64)length / AddresseableBlockSpace + 1);
                                nextBlock = Chain_GetNext(blockId);
                                if (nextBlock == 0)
                                    throw new StorageKernelFaultException("Impossible d'allouer l'espace requis pour l'écriture dans le storage");
                            }
                            blockId = nextBlock;
                            restart -= AddresseableBlockSpace;
                        }
                        else
                        {
                            // autoExtend is off, so at the chain's end the write stops at the
                            // block boundary and the next pass extends the chain. If a block
                            // already follows, up to one payload may spill into it; restart then
                            // exceeds the payload size, and the branch above corrects it by one
                            // step.
                            written = Chain_Write(blockId, UtilsBuffer, read - storedNext, Math.Min(AddresseableBlockSpace, storedNext), restart, false);
                            restart += (UInt64)written;
                            storedNext -= written;
                            length -= written;
                            totalWrite += written;
                        }
                    }
                }

                return totalWrite;
            }
        }

        /// <summary>
        /// Copies count bytes from source into the chain at targetBlock, from payload offset start;
        /// the byte count is discarded.
        /// </summary>
        public virtual void Utils_ReadToChain(IDSBasicStream source, UInt64 targetBlock, UInt64 start, long count)
        {
            LLT_Chain_Write(targetBlock, source, count, start);
        }

        /// <summary>
        /// Copies count bytes of the chain at sourceBlock, from payload offset start, into target;
        /// the byte count is discarded.
        /// </summary>
        public virtual void Utils_WriteFromChain(UInt64 sourceBlock, IDSBasicStream target, UInt64 start, long count)
        {
            LLT_Chain_Read(sourceBlock, target, count, start);
        }

        /// <summary>
        /// Two nulls are equal and one null is not; otherwise the strings are compared ordinally,
        /// ignoring case.
        /// </summary>
        public virtual Boolean StringEqual(String a, String b)
        {
            if (a == null) return b == null;
            if (b == null) return false;
            return a.Equals(b, StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region Utils

        /// <summary>
        /// Upper bound, in encoded bytes, on a stored string (PageSize times blockSize); it is
        /// checked on both read and write.
        /// </summary>
        public static UInt64 MaxStringLength
        {
            get
            {
                return (ulong)(StorageKernel.PageSize * StorageKernel.blockSize);
            }
        }

        private System.Text.Encoding textEncoding = System.Text.Encoding.UTF8;
        /// <summary>
        /// Reads must use the encoding the strings were written with, so changing this changes how
        /// strings already stored are decoded.
        /// </summary>
        public virtual System.Text.Encoding Utils_StandardTextEncoding { get { return textEncoding; } set { textEncoding = value; } }
        /// <summary>
        /// A string is stored at payload offset start as a 4-byte length (the encoded byte count,
        /// not characters) followed by the encoded bytes. A zero length returns an empty string. A
        /// length above MaxStringLength, or a short read of the header or body, throws
        /// ChainStringInvalidDataException.
        /// </summary>
        public virtual String Utils_Chain_ReadString(UInt64 blockStart, UInt64 start)
        {
            Chain_CheckInvalidBlock(blockStart);
            lock (chains_lock)
            {
                UInt32 size = 0;
                lock (MiniBuffer)
                {
                    Byte[] header = new Byte[4];
                    if( Chain_Read(blockStart, header, 0, 4, start) < 4)
                        throw new ChainStringInvalidDataException("Impossible de lire la chaine à partir du block spécifié");
                    size = BitConvertionHelper.ReadUInt32(header, 0);
                }
                if (size < 1) return "";

                if (size > MaxStringLength)
                {
                    throw new ChainStringInvalidDataException(String.Format("La chaine contient {0} caractères alors qu'elle ne peut avoir qu'au plus {1} caractères", size, MaxStringLength));
                }

                Byte[] buffer = new Byte[size];
                int readen = 0;
                if ((readen = Chain_Read(blockStart, buffer, 0, buffer.Length, start + 4)) != size)
                    throw new ChainStringInvalidDataException(String.Format("Une erreur est survenue pendant la lecture de la chaine. Le block est trop court ou les données ne sont pas valides. {0} octets obtenus, {1} attendus", readen, size));
                return Utils_StandardTextEncoding.GetString(buffer);
            }
        }

        /// <summary>
        /// Writes the length header and then the encoded bytes at payload offset start, extending
        /// the chain as needed; null is stored as an empty string. With autoTrim, the chain is then
        /// resized to (start + bytes + 4) / payload + 1 blocks, and any blocks beyond that are
        /// released with their contents. For start 0, 10 bytes and 504-byte payloads, that is one
        /// block.
        /// </summary>
        public virtual void Utils_Chain_WriteString(UInt64 blockStart, UInt64 start, String value, Boolean autoTrim)
        {
            Chain_CheckInvalidBlock(blockStart);
            if (value == null) value = "";
            lock (chains_lock)
            {
                var itemValue = Utils_StandardTextEncoding.GetBytes(value);
                if (itemValue.Length > (int)MaxStringLength) throw new ChainStringInvalidDataException(String.Format("La chaine contient {0} caractères alors qu'elle ne peut avoir qu'au plus {1} caractères", itemValue.Length, MaxStringLength));
                UInt64 endCaret = start + (UInt64)itemValue.Length + 4;
                UInt64 maxBlockNeeded = (endCaret / AddresseableBlockSpace) + 1;
                lock (MiniBuffer)
                {
                    Byte[] header = new Byte[4];
                    BitConvertionHelper.WriteUInt32(header, 0, (UInt32)itemValue.Length);
                    Chain_Write(blockStart, header, 0, 4, start);
                }
                Chain_Write(blockStart, itemValue, 0, itemValue.Length, start+4);
                if (autoTrim)
                {
                    Chain_AdjustCount(blockStart, maxBlockNeeded);
                }
            }
        }

        #endregion

        #region Extenso

        /// <summary>
        /// Hands out a free block from the bitmap without clearing its header, unlike Chain_Alloc.
        /// </summary>
        public UInt64 Allocator_AllocateBlock(ulong preferedPage)
        {
            return Bitmap.Bitmap_GetOrCreateFreeBlock(preferedPage);
        }

        public void Allocator_DisposeGarbage()
        {
            
        }

        public void Allocator_FreeBlock(ulong block)
        {
            Bitmap.Bitmap_SetFreeBlock(block, true);
        }

        public void Allocator_FreeChain(ulong index)
        {
            Chain_Release(index);
        }

        /// <summary>
        /// Runs the bitmap's commit while holding chains_lock, so no chain operation relinks or
        /// frees blocks during the commit; a null method is ignored.
        /// </summary>
        public virtual void ExecuteCommitMethod(CommitContextMethod commitMethod)
        {
            if (commitMethod != null)
            {
                lock (chains_lock)
                {
                    Bitmap.ExecuteCommitMethod(commitMethod);
                }
            }
        }
        #endregion
    }
}
