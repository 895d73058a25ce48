/*
 * Allocates and frees blocks by keeping, in each page, a bitmap of used blocks in block 0 and a
 * control record in block 1. Pages that may have free blocks are linked into an on-disk doubly
 * linked list headed by page 0. A control record holds a full flag in byte 0, the previous page id
 * at offset 1 and the next page id at offset 9. Allocation tries a preferred page, then the list,
 * then a new page; freeing clears a bit and relinks the page. A hint page bounds searches from
 * below, and the shared one-block buffers are reloaded from disk before reads under the manager's
 * lock.
 */
using System;
using DaldeVia.Luna.Helpers;

namespace DaldeVia.Luna.StorageApis
{
    public class StorageBitmapManager : IOrderedCommitObject
    {
        #region Champ Globaux
        private StorageKernel kernel = null;
        //Ce qu'on sauvegarde sur le disque
        private byte[] bitmapBuffer = null;
        //ID de la page la plus probable a avoir des zones libres
        private UInt64 presumedFirstFreePage = 0;
        #endregion

        #region Constructeur

        /// <summary>
        /// Both buffers hold exactly one block. A store with no pages gets one, because page 0's
        /// control record heads the free-page list.
        /// </summary>
        public StorageBitmapManager(StorageKernel kernel)
        {
            this.kernel = kernel;
            if (kernel == null) throw new ArgumentNullException("kernel");
            bitmapBuffer = new byte[StorageKernel.BlockSize];
            pageMapBuffer = new byte[StorageKernel.BlockSize];
            if (Kernel.Page_Count < 1)
                Kernel.Page_Extend();
        }

        #endregion

        #region Propriétés globales
        public virtual StorageKernel Kernel
        {
            get { return kernel; }
        }

        /// <summary>
        /// Number of blocks one bitmap block can describe, at eight bits per byte; for example, a
        /// BlockSize of 512 bytes gives 4096.
        /// </summary>
        public virtual UInt16 MaxBlocksPerBitmap
        {
            get { return (UInt16)(StorageKernel.BlockSize * 8); }
        }

        protected virtual byte[] BitmapBuffer
        {
            get { return bitmapBuffer; }
        }
        #endregion

        #region Gestion du bitmap en RAM et sur le disque
        /// <summary>
        /// The bitmap is the first block of the page, at block id pageId * PageSize;
        /// DiskBitmap_Save writes the same buffer back to that address.
        /// </summary>
        protected virtual void DiskBitmap_Load(UInt64 pageId)
        {
            Kernel.Block_Low_Read(pageId * StorageKernel.PageSize, BitmapBuffer, 0,
                StorageKernel.BlockSize, 0);
        }

        protected virtual void DiskBitmap_Save(UInt64 pageId)
        {
            Kernel.Block_Low_Write(pageId * StorageKernel.PageSize, BitmapBuffer, 0, StorageKernel.BlockSize, 0);
        }
        #endregion

        #region Gestion de la pagemap
        #region PageMap Control Buffer
        /// <summary>
        /// Scratch copy of one control record. Each list operation re-reads it before use, because
        /// reading the records of the previous and next pages overwrites it.
        /// </summary>
        private byte[] pageMapBuffer;


        /// <summary>
        /// Lower bound for searches: pages below it are treated as having no free block.
        /// PageMap_DeclareAsFree lowers it, PageMap_DeclareAsFull moves it up by one when the hint
        /// page fills, and Safe_PageTrim keeps it below the last page.
        /// </summary>
        protected virtual UInt64 PresumedFirstFreePage
        {
            get { return presumedFirstFreePage; }
            set { presumedFirstFreePage = value; }
        }

        protected virtual byte[] PageMapBuffer
        {
            get { return pageMapBuffer; }
        }
        #endregion

        #region PageMap DriverFunction

        /// <summary>
        /// Walks the free-page list from the hint and returns the first page whose control record
        /// has a zero full flag, or 0 when the walk runs out. Because 0 also names the head page,
        /// callers then search page 0 and get no block if that page is full.
        /// </summary>
        protected virtual UInt64 PageMap_GetFirstFreeMap()
        {
            UInt64 current;
            lock (this)
            {
                lock (PageMapBuffer)
                {
                    current = PresumedFirstFreePage;
                    // A hint at or past the page count means no page can be returned.
                    if (!(current < Kernel.Page_Count)) return 0;

                    UInt64 next = 0;
                    UInt64 prev = 0;
                    while (true)
                    {
                        Kernel.Block_Low_Read(current * StorageKernel.PageSize + 1, PageMapBuffer, 0, StorageKernel.BlockSize, 0);
                        // A zero flag means the page is linked as having free blocks, so it is
                        // returned without reading its bitmap.
                        if (PageMapBuffer[0] == 0)
                        {
                            return current;
                        }
                        else if (current != 0)
                        {
                            prev = BitConvertionHelper.ReadUInt64(PageMapBuffer, 1);
                            next = BitConvertionHelper.ReadUInt64(PageMapBuffer, 9);

                            // The record's flag is already non-zero here, so this call only
                            // re-reads it and changes nothing; prev and next were captured just
                            // before.
                            PageMap_DeclareAsFull(current);

                            // A page linked only to itself ends the walk. Otherwise the next link
                            // is followed; for example, from page 3 with next 7, the loop reads
                            // page 7's record.
                            if (next == current && prev == current) return 0;
                            if (next != current)
                                current = next;
                            else return 0;
                        }
                        else
                        {
                            // The head's flag is not relied on, so page 0's bitmap is scanned
                            // instead; a full head is passed over by following its next link.
                            if (PageMap_IsAllocatable(current))
                            {
                                return current;
                            }
                            else
                            {
                                prev = BitConvertionHelper.ReadUInt64(PageMapBuffer, 1);
                                next = BitConvertionHelper.ReadUInt64(PageMapBuffer, 9);

                                if (next == current && prev == current) return 0;
                                if (next != current)
                                    current = next;
                                else return 0;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Besides answering, this can flag a fully used page as full on disk and unlink it from
        /// the list.
        /// </summary>
        protected virtual bool PageMap_IsAllocatable(UInt64 pageId)
        {
            lock (this)
            {
                return Internal_ContainsFreeBlockInPage(pageId);
            }
        }


        /// <summary>
        /// Links a page that still has a free block into the list right after page 0 and clears its
        /// full flag. Returns false when the page has no free block or is already linked.
        /// </summary>
        protected virtual bool PageMap_DeclareAsFree(UInt64 pageId)
        {
            lock (this)
            {
                lock (PageMapBuffer)
                {
                    UInt64 prev, next;
                    // Lowering the hint first matters, because the free-block check below answers
                    // false for any page below the hint.
                    if (PresumedFirstFreePage > pageId) PresumedFirstFreePage = pageId;
                    if (PageMap_IsAllocatable(pageId))
                    {
                        // A page whose flag is already zero, and whose previous page's next link
                        // points back at it, is already in the list, so nothing is written.
                        Kernel.Block_Low_Read(pageId * StorageKernel.PageSize + 1, PageMapBuffer, 0, StorageKernel.BlockSize, 0);
                        if (PageMapBuffer[0] == 0)
                        {
                            prev = BitConvertionHelper.ReadUInt64(PageMapBuffer, 1);
                            Kernel.Block_Low_Read(prev * StorageKernel.PageSize + 1, PageMapBuffer, 0, StorageKernel.BlockSize, 0);
                            if (BitConvertionHelper.ReadUInt64(PageMapBuffer, 9) == pageId)
                            {
                                return false;
                            }
                        }

                        //Set control byte
                        Kernel.Block_Low_Read(pageId * StorageKernel.PageSize + 1, PageMapBuffer, 0, StorageKernel.BlockSize, 0);
                        PageMapBuffer[0] = 0;
                        Kernel.Block_Low_Write(pageId * StorageKernel.PageSize + 1, PageMapBuffer, 0, StorageKernel.BlockSize, 0);

                        // Page 0 is the head and is never inserted. For another page p, head -> n
                        // becomes head -> p -> n: head.next = p, p.prev = 0, p.next = n, n.prev =
                        // p; when n is 0, head.prev becomes p.
                        if (pageId != 0)
                        {
                            //Lire le control block et faire nos modifications
                            Kernel.Block_Low_Read(1, PageMapBuffer, 0, StorageKernel.BlockSize, 0);
                            next = BitConvertionHelper.ReadUInt64(PageMapBuffer, 9);
                            BitConvertionHelper.WriteUInt64(PageMapBuffer, 9, pageId);
                            Kernel.Block_Low_Write(1, PageMapBuffer, 0, StorageKernel.BlockSize, 0);

                            //Lire et écrire le control bloc sur la page qui sera libérée
                            Kernel.Block_Low_Read(pageId * StorageKernel.PageSize + 1, PageMapBuffer, 0, StorageKernel.BlockSize, 0);
                            BitConvertionHelper.WriteUInt64(PageMapBuffer, 1, 0);
                            BitConvertionHelper.WriteUInt64(PageMapBuffer, 9, next);
                            Kernel.Block_Low_Write(pageId * StorageKernel.PageSize + 1, PageMapBuffer, 0, StorageKernel.BlockSize, 0);

                            //Lire et écrire le control block sur le next
                            Kernel.Block_Low_Read(next * StorageKernel.PageSize + 1, PageMapBuffer, 0, StorageKernel.BlockSize, 0);
                            BitConvertionHelper.WriteUInt64(PageMapBuffer, 1, pageId);
                            Kernel.Block_Low_Write(next * StorageKernel.PageSize + 1, PageMapBuffer, 0, StorageKernel.BlockSize, 0);
                        }


                        return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Detaches the last page before the kernel trims it. The page is unlinked, and a hint at
        /// or past it moves to the page before; for example, with 5 pages a hint of 4 becomes 3.
        /// With a single page nothing is done, which keeps the list head.
        /// </summary>
        public virtual void Safe_PageTrim()
        {
            lock (this)
            {
                if (Kernel.Page_Count > 1)
                {
                    PageMap_DeclareAsFull(Kernel.Page_Count - 1);
                    if (!(PresumedFirstFreePage < Kernel.Page_Count - 1)) PresumedFirstFreePage = Kernel.Page_Count - 2;
                    Kernel.Page_Trim();
                }
            }
        }

        /// <summary>
        /// Takes a page out of the free list by setting its full flag and, except for page 0,
        /// joining its previous and next records to each other. Returns false and changes nothing
        /// when the flag was already set.
        /// </summary>
        protected virtual bool PageMap_DeclareAsFull(UInt64 pageId)
        {
            lock (this)
            {
                lock (PageMapBuffer)
                {
                    UInt64 prev, next;

                    Kernel.Block_Low_Read(pageId * StorageKernel.PageSize + 1, PageMapBuffer, 0, StorageKernel.BlockSize, 0);
                    if (PageMapBuffer[0] == 0)
                    {
                        // If the filled page was the hint, the hint moves to the next page id.
                        if (PresumedFirstFreePage == pageId) PresumedFirstFreePage += 1;

                        //Set control byte
                        PageMapBuffer[0] = 1;
                        prev = BitConvertionHelper.ReadUInt64(PageMapBuffer, 1);
                        next = BitConvertionHelper.ReadUInt64(PageMapBuffer, 9);
                        Kernel.Block_Low_Write(pageId * StorageKernel.PageSize + 1, PageMapBuffer, 0, StorageKernel.BlockSize, 0);

                        // Unlinking p from prev -> p -> next writes prev.next = next and next.prev
                        // = prev. Page 0 stays in place as head even when flagged.
                        if (pageId != 0)
                        {
                            //Lire et écrire le control block sur le prev
                            Kernel.Block_Low_Read(prev * StorageKernel.PageSize + 1, PageMapBuffer, 0, StorageKernel.BlockSize, 0);
                            BitConvertionHelper.WriteUInt64(PageMapBuffer, 9, next);
                            Kernel.Block_Low_Write(prev * StorageKernel.PageSize + 1, PageMapBuffer, 0, StorageKernel.BlockSize, 0);

                            //Lire et écrire le control block sur le next
                            Kernel.Block_Low_Read(next * StorageKernel.PageSize + 1, PageMapBuffer, 0, StorageKernel.BlockSize, 0);
                            BitConvertionHelper.WriteUInt64(PageMapBuffer, 1, prev);
                            Kernel.Block_Low_Write(next * StorageKernel.PageSize + 1, PageMapBuffer, 0, StorageKernel.BlockSize, 0);
                        }


                        return true;
                    }
                    return false;
                }
            }
        }
        #endregion

        #endregion

        #region Détection Rapide de non occupation d'une page
        /// <summary>
        /// Cheaper than a full search: it returns true at the first bitmap byte that still has a
        /// clear bit. Byte 0 counts as used up at 254 and the other bytes at 255, while a byte 0 of
        /// 255 marks a page already flagged full.
        /// </summary>
        protected virtual bool Internal_ContainsFreeBlockInPage(UInt64 pageId)
        {
            lock (this)
            {
                lock (BitmapBuffer)
                {
                    // Pages below the hint are reported full without reading the disk.
                    if (pageId < PresumedFirstFreePage) return false;
                    DiskBitmap_Load(pageId);
                    byte cur = 0;
                    for (uint i = 0; i < StorageKernel.BlockSize; i++)
                    {
                        cur = BitmapBuffer[i];
                        if (i == 0)
                        {
                            if (cur == 255)
                            {
                                //On vérifie si le control bitmap est set a true
                                return false;
                            }
                        }
                        if ((i > 0 && cur != 255) ||
                            (i == 0 && cur != 254))
                        {
                            //Il y est possible de trouver une zone libre...
                            if (i == 0 && BitmapBuffer[0] == 255) throw new Exception("AIE");
                            return true;
                        }
                    }
                    // Every byte was full, so bit 1 of byte 0 records that on disk and the page
                    // leaves the free list; later checks then stop at byte 0.
                    BitmapBuffer[0] = BitHelper.SetBit(BitmapBuffer[0], 1, true);
                    PageMap_DeclareAsFull(pageId);
                    DiskBitmap_Save(pageId);
                    return false;
                }
            }
        }
        #endregion

        #region Fonction de recherche protégée basique ignorant les verrous

        //Retourne l'id de bloc
        protected virtual UInt64 Internal_GetFirstFreeBlockForPage(UInt64 pageId)
        {
            lock (this)
            {
                return Internal_GetFirstFreeBlockForPage(pageId, false);
            }
        }

        /// <summary>
        /// Either allocates the first clear bit and returns its block id, or, with onlyCounting,
        /// returns how many blocks are clear. Returns 0 for pages below the hint and for pages
        /// without a free block. Because offsets 0 and 1 are skipped, page 0 can never yield id 0.
        /// </summary>
        protected virtual UInt64 Internal_GetFirstFreeBlockForPage(UInt64 pageId, bool onlyCounting)
        {
            lock (this)
            {
                // This reads the field, not the virtual property; in counting mode such pages
                // count as having 0 free blocks.
                if (pageId < presumedFirstFreePage) return 0;
                lock (BitmapBuffer)
                {
                    DiskBitmap_Load(pageId);
                    byte cur = 0;
                    UInt64 total = 0;
                    UInt16 limit = StorageKernel.BlockSize;
                    for (uint i = 0; i < limit; i++)
                    {
                        cur = BitmapBuffer[i];
                        if (i == 0)
                        {
                            // A byte 0 that is zero or lacks bit 2 is brought to its initialized
                            // form, with bit 1 cleared and bit 2 set, and saved, even when only
                            // counting.
                            if (cur == 0 || BitHelper.IsBitSet(cur, 2) == false)
                            {
                                cur = BitHelper.SetBit(cur, 1, false);
                                cur = BitHelper.SetBit(cur, 2, true);
                                BitmapBuffer[0] = cur;
                                DiskBitmap_Save(pageId);
                            }
                            else if (cur == 255)
                            {
                                //On vérifie si le control bitmap est set a true
                                return 0;
                            }
                        }
                        if ((i > 0 && cur != 255) ||
                            (i == 0 && cur != 254))
                        {
                            //Il y est possible de trouver une zone libre...
                            if (i == 0 && BitmapBuffer[0] == 255) throw new Exception("AIE");
                            for (int j = 1; j <= 8; ++j)
                            {
                                // Bits 1 and 2 of byte 0 map to blocks 0 and 1, the bitmap and the
                                // control record, so they are never handed out; bit 1 also serves
                                // as the page-full flag.
                                if ((i == 0 && j == 1) || (i == 0 && j == 2))
                                {
                                    //Les deux premiers blocs d'une page ne peuvent pas être alloués (bitmap et control block).
                                    continue;
                                }
                                else if (BitHelper.IsBitSet(cur, j) == false)
                                {
                                    if (onlyCounting)
                                    {
                                        //simplement compter
                                        total++;
                                    }
                                    else
                                    {
                                        //Allouer effectivement
                                        BitmapBuffer[i] = BitHelper.SetBit(cur, j, true);
                                        DiskBitmap_Save(pageId);
                                        // The block id is page base + byte * 8 + (bit - 1); for
                                        // example, byte 3 and bit 5 give pageId * PageSize + 28.
                                        return (pageId * StorageKernel.PageSize) + (i * (8u)) + (UInt64)(j - 1);
                                    }
                                }
                            }
                            // When allocating, a byte judged non-full but with no usable clear bit
                            // is raised as a bitmap fault; when counting, the loop just moves on.
                            if (onlyCounting) continue;
                            else
                                throw new StorageBitmapManagerFaultException("Internal_GetFirstFreeBlockForPage");
                        }
                        else
                        {
                            //Aucune zone libre dans ce bloc, on continue le prochain bloc
                            continue;
                        }
                    }
                    // Counting never flags the page full, even when the total is 0.
                    if (onlyCounting) return total;
                    //Il n'y a pas d'emplacement libre, on marque ce block
                    //comme totalement utilisé
                    BitmapBuffer[0] = BitHelper.SetBit(BitmapBuffer[0], 1, true);
                    DiskBitmap_Save(pageId);
                    PageMap_DeclareAsFull(pageId);
                    return 0;
                }
            }
        }
        #endregion



        #region Fonction de manipulation du bitmap
        /// <summary>
        /// Bitmap and control blocks always read as not free. Otherwise the in-page offset selects
        /// byte offset / 8 and bit offset % 8 + 1; for example, offset 13 reads bit 6 of byte 1.
        /// </summary>
        public virtual bool Bitmap_IsFreeBlock(UInt64 blockId)
        {
            lock (this)
            {
                if (Bitmap_IsBitmapBlock(blockId))
                {
                    return false;
                }
                UInt64 addr;
                UInt64 page = Kernel.Page_GetPageForBlock(blockId, out addr);
                lock (BitmapBuffer)
                {
                    DiskBitmap_Load(page);
                    int pbytepos = (int)(addr / 8);
                    return !(BitHelper.IsBitSet(BitmapBuffer[pbytepos], (int)(addr) - pbytepos * 8 + 1));
                }
            }
        }

        /// <summary>
        /// Marking a block used only sets its bit; the page is unlinked later, when a search finds
        /// it full. Freeing clears the bit and the page-full flag, saves, and then relinks the
        /// page.
        /// </summary>
        public virtual void Bitmap_SetFreeBlock(UInt64 blockId, bool setAsFree)
        {
            lock (this)
            {
                if (Bitmap_IsBitmapBlock(blockId))
                {
                    throw new InvalidOperationException("Le block spécifié ne peut pas être modifié par Bitmap_SetFreeBlock");
                }
                UInt64 addr;
                UInt64 page = Kernel.Page_GetPageForBlock(blockId, out addr);
                lock (BitmapBuffer)
                {
                    DiskBitmap_Load(page);
                    int pbytepos = (int)(addr / 8);
                    BitmapBuffer[pbytepos] = BitHelper.SetBit(BitmapBuffer[pbytepos], (int)(addr) - pbytepos * 8 + 1, !setAsFree);
                    if (setAsFree)
                    {
                        BitmapBuffer[0] = BitHelper.SetBit(BitmapBuffer[0], 1, false);
                    }
                    // The save must come before PageMap_DeclareAsFree, whose free-block check
                    // reloads this same buffer from disk.
                    DiskBitmap_Save(page);
                    if (setAsFree)
                    {
                        PageMap_DeclareAsFree(page);
                    }
                }
            }
        }

        /// <summary>
        /// Offsets 0 and 1 modulo StorageKernel.pageSize are the bitmap and control blocks; for
        /// example, with pageSize 100, ids 200 and 201 return true and 202 returns false.
        /// </summary>
        public virtual bool Bitmap_IsBitmapBlock(UInt64 blockId)
        {
            return (blockId % StorageKernel.pageSize <= 1);
        }
        #endregion

        #region Allocation, libération
        //Retourne le premier block libre dans la page spécifiée.
        public virtual UInt64 Bitmap_GetFirstFreeBlockInPage(UInt64 page)
        {
            lock (this)
            {
                return Internal_GetFirstFreeBlockForPage(page);
            }
        }

        /// <summary>
        /// Percorre a partir de start jusquau maxPage et retourne le premier block libre dans cette intervale
        /// </summary>
        /// <param name="startPage">ID de la page de départ</param>
        /// <param name="maxPage">ID de la page limite</param>
        /// <returns>0 si aucune recherche n'a abouti</returns>
        public virtual UInt64 Bitmap_LinearGetRealFirstFreeBlock(UInt64 startPage, UInt64 maxPage)
        {
            // Searches pages from startPage up to maxPage inclusive, one allocation attempt each,
            // and returns the first block allocated or 0. A start below the hint is raised to it,
            // and if that passes maxPage nothing is searched.
            if (startPage > maxPage) throw new ArithmeticException("startPage > maxPage");
            UInt64 res;
            lock (this)
            {
                if (startPage < PresumedFirstFreePage) startPage = PresumedFirstFreePage;
                if (startPage > maxPage) return 0;
                Kernel.Check_PageId(startPage);
                Kernel.Check_PageId(maxPage);
                res = 0;
                while (res == 0 && !(startPage > maxPage))
                {
                    res = Internal_GetFirstFreeBlockForPage(startPage);
                    startPage++;
                }
                return res;
            }
        }

        //Retourne le premier block libre, peut importe la page.
        public virtual UInt64 Bitmap_GetFirstFreeBlock(UInt64 preferedPage)
        {
            // Allocates from the preferred page, or else from the page the free list returns. A
            // found block is passed to Kernel.Block_Low_Clear before its id is returned, and 0
            // means neither page had a free block.
            lock (this)
            {
                Kernel.Check_PageId(preferedPage);
                UInt64 result = Internal_GetFirstFreeBlockForPage(preferedPage);
                if (result == 0)
                {
                    //Chercher dans la pagemap une page contenant un block libre.
                    lock (BitmapBuffer)
                    {
                        // PageMap_GetFirstFreeMap returns 0 on a miss, so this falls back to
                        // searching page 0.
                        result = Internal_GetFirstFreeBlockForPage(PageMap_GetFirstFreeMap());
                    }
                }
                if (result != 0)
                {
                    Kernel.Block_Low_Clear(result);
                }
                return result;
            }
        }

        /// <summary>
        /// Like Bitmap_GetFirstFreeBlock, but on a miss it adds a page, prepares that page's
        /// control record and allocates from it; it throws rather than returning 0.
        /// </summary>
        public virtual UInt64 Bitmap_GetOrCreateFreeBlock(UInt64 preferedPage)
        {
            lock (this)
            {
                UInt64 res = Bitmap_GetFirstFreeBlock(preferedPage);
                if (res == 0)
                {
                    //On a pas de bloc libre. Allouer une autre page.
                    lock (BitmapBuffer)
                    {
                        Kernel.Page_Extend();
                        // BitmapBuffer serves here as scratch for eight 0xFF bytes; the bitmap
                        // readers load it from disk before reading, so this content is not
                        // mistaken for a bitmap.
                        BitConvertionHelper.WriteUInt64(BitmapBuffer, 0, 0xFFFFFFFFFFFFFFFF);
                        // Writing these bytes into the new page's control record gives it a
                        // non-zero full flag, so PageMap_DeclareAsFree treats the page as unlinked
                        // and inserts it instead of reporting it already listed.
                        Kernel.Block_Low_Write((Kernel.Page_Count - 1) * StorageKernel.PageSize + 1, BitmapBuffer, 0, 8, 0x11);
                        //Déclare cette zone comme libre
                        PageMap_DeclareAsFree(Kernel.Page_Count - 1);
                        res = Bitmap_GetFirstFreeBlock(Kernel.Page_Count - 1);
                        // A freshly added page that still yields no block is raised as a fault.
                        if (res == 0) throw new StorageBitmapManagerFaultException("Impossible d'allouer le nouveau block");
                    }
                }
                return res;
            }
        }
        #endregion

        #region Statistiques


        /// <summary>
        /// Counts without allocating, although the page's byte 0 may still be initialized and
        /// saved.
        /// </summary>
        public virtual UInt64 Stat_GetPageFreeBlockCount(UInt64 pageId)
        {
            lock (this)
            {
                return Internal_GetFirstFreeBlockForPage(pageId, true);
            }
        }

        /// <summary>
        /// Sums the free blocks of every page; pages below the hint count as 0.
        /// </summary>
        public virtual UInt64 Stat_GetTotalFreeBlockCount()
        {
            lock (this)
            {
                lock (BitmapBuffer)
                {
                    UInt64 total = 0;
                    for (UInt64 i = 0; i < Kernel.Page_Count; i++)
                    {
                        total += Stat_GetPageFreeBlockCount(i);
                    }
                    return total;
                }
            }
        }

        /// <summary>
        /// Runs the commit through the kernel while holding the manager's lock, so bitmap and
        /// page-list operations, which take the same lock, wait for it to finish. A null method is
        /// ignored.
        /// </summary>
        public virtual void ExecuteCommitMethod(CommitContextMethod commitMethod)
        {
            if (commitMethod != null)
            {
                lock (this)
                {
                    Kernel.ExecuteCommitMethod(commitMethod);
                }
            }
        }
        #endregion
    }
}
