using System;
using System.Collections.Generic;
using DaldeVia.Luna.Interfaces.Streams;
using System.Runtime.InteropServices;

namespace DaldeVia.Luna.StorageApis
{
    /// <summary>
    /// Définie un noyau de système de stockage
    /// </summary>
    public class StorageKernel : IOrderedCommitObject
    {
        /// <summary>
        /// Obtient la taille d'un bloc en octets
        /// </summary>
        public static ushort BlockSize
        {
            get { return 64; }
        }
        /// <summary>
        /// Obtient la taille d'une page en blocs
        /// </summary>
        public static ushort PageSize
        {
            get { return 512; }
        }

        public static readonly ushort pageSize = StorageKernel.PageSize;
        public static readonly ushort blockSize = StorageKernel.BlockSize;

        /// <summary>
        /// Obtient le nombre maximal de pages chargées simultanément
        /// </summary>
        public virtual int ImplementationMaxLoadedPages
        {
            get { return 32; }
        }

        /// <summary>
        /// Obtient l'objet utilisé pour synchroniser les accès
        /// aux données du noyau du système de stockage
        /// </summary>
        public virtual object Sync
        {
            get { return sync; }
        }
        /// <summary>
        /// Objet utilisé pour synchroniser les accès aux données du noyau
        /// </summary>
        private object sync = new object();


        /// <summary>
        /// Obtient le fichier source du noyau
        /// </summary>
        public virtual IDSBasicStream File
        {
            get { return file; }
            protected set { file = value; }
        }
        private IDSBasicStream file = null;

        /// <summary>
        /// Cette méthode synchrone remplace le média de base du noyau et ne peut pas échouer
        /// elle appelle les méthode Seek, Read / Write et Close sur le fichier actuel
        /// précédement inscrit dans la propriété File et utilise les propriétés File pour
        /// accéder au nouveau fichier
        /// </summary>
        public virtual void MoveStorageFile(IDSBasicStream newStream)
        {
            lock (Sync)
            {
                if (newStream == null) throw new ArgumentNullException("newStream");

                // Préparation du fichier cible pour le transfert des blocs
                newStream.SetLength(File.Length);

                // Envoi du fichier actuel dans la destination
                StorageCopy(newStream);

                // La fermeture du fichier actuel ne devrait pas 
                // échouer comme la lecture la venant pas précédement
                file.Close();

                // Si ici aucune exceptions se mont levé, on peut remplacer la source du noyau
                file = newStream;
            }
        }

        /// <summary>
        /// Cette méthode synchrone met à jour les modificiations apparantes du fichier sur le support
        /// en déchargeant toutes les pages chargées actuellement n'entraine pas la fermeture
        /// du fichier. Cette méthode diffère de la méthode Commit car cette dernière sert aussi
        /// à émettre un signal au système sur un commit
        /// </summary>
        public virtual void Flush()
        {
            // The event is raised outside the lock, so handlers run even when the kernel is read
            // only and the flush then throws.
            RaiseOnBeforeCommit();
            
            lock (Sync)
            {
                if (ReadOnly)
                {
                    throw new StorageKernelReadOnlyFaultException(
                        "Le fichier est en lecture seule");
                }
                MemoryPage_FlushAll();
                File.Flush();
                // Modified is cleared only after the stream itself has been flushed.
                Modified = false;
            }
        }

        /// <summary>
        /// Lorsque le noyau est sur le point d'être fermé
        /// </summary>
        public event EventHandler OnBeforeClose;
        /// <summary>
        /// Lorsque le noyau est sur le point de transférer des page
        /// </summary>
        public event EventHandler OnBeforeCommit;
        /// <summary>
        /// Lève l'evenement OnBeforeClose
        /// </summary>
        protected virtual void RaiseOnBeforeClose()
        {
            if (OnBeforeClose != null)
                OnBeforeClose(this, EventArgs.Empty);
        }
        /// <summary>
        /// Lève l'evenement OnBeforeCommit
        /// </summary>
        public virtual void RaiseOnBeforeCommit()
        {
            if (OnBeforeCommit != null)
                OnBeforeCommit(this, EventArgs.Empty);
        }

        protected object close_lock = new object();
        /// <summary>
        /// Ferme l'accès au disque du noyau
        /// </summary>
        /// <param name="flush">indique s'il faut préalablement vider
        /// les pages chargées  actuellement en mémoire</param>
        public virtual void Close(bool flush)
        {
            lock (close_lock)
            {
                // Impossible de fermer un noyau qui est déjà clos
                if (this.File == null) return;

                if (flush)
                {
                    // Flush throws on a read-only kernel, so Close(true) fails there before
                    // anything is closed. Read-only callers pass false.
                    this.Flush();
                }

                this.RaiseOnBeforeClose();
                
                lock (Sync)
                {
                    this.File.Close();
                    // On supprime le fichier sous-jacent
                    file = null;
                    // On supprime les pages chargées
                    MemoryPages.Clear();
                    // On supprime la liste de cache non plus
                    MemoryCache.Clear();
                    // On supprime la reférence sur la liste
                    memoryCache = null;
                    // On supprime la référence sur le dictionnaire
                    memoryPages = null;
                    // On supprime les buffers
                    littleBuffer1 = littleBuffer2 = null;
                }
            }
        }

        /// <summary>
        /// Obtient une valeur indiquant si le noyau est clos
        /// </summary>
        public virtual bool Closed // Closed
        {
            get
            {
                // Si le fichier est null le noyau n'a pas été ouvert ou à été clos
                if (this.File != null)
                {
                    // Si le fichier ne peut plus être accédé le noyau n'est plus fonctionnel
                    try
                    {
                        // A stream that throws on CanRead counts as closed, so this getter never
                        // throws.
                        if (!File.CanRead) return true;
                    }
                    catch { return true; }
                    // Le fichier peut être lu, l'objet noyau n'est pas à ignorer
                    return false;
                }
                else return true;
            }
        }
        
        // Little buffer 1
        private byte[] littleBuffer1 = null;
        protected virtual byte[] LittleBuffer1
        {
            get { return littleBuffer1; }
        }

        // Little buffer 2
        private byte[] littleBuffer2 = null;
        protected virtual byte[] LittleBuffer2
        {
            get { return littleBuffer2; }
        }

        // Empty buffer
        private byte[] emptyBuffer = null;
        protected virtual byte[] EmptyBuffer
        {
            get { return emptyBuffer; }
        }

        // ReadOnly
        private bool readOnly = false;
        public virtual bool ReadOnly
        {
            get { return readOnly; }
        }

        // Modified
        private bool modified = false;
        public virtual bool Modified
        {
            get { return modified; }
            protected set { modified = value; }
        }

        /// <summary>
        /// Obtient la fonctionnalité d'accès en mémoire centrale
        /// pour le noyau du stokage
        /// </summary>
        public StorageKernel(IDSBasicStream file, bool readOnly)
        {
            this.readOnly = readOnly;
            this.file = file;
            // The field is assigned before the null check. The exception still prevents
            // construction, so this has no effect.
            if (file == null) throw new ArgumentNullException("file");

            littleBuffer1 = new byte[BlockSize];
            littleBuffer2 = new byte[BlockSize];
            // This buffer is never written by the kernel, so it stays all zeros and
            // Block_Low_Clear uses it as the zero source.
            emptyBuffer = new byte[BlockSize];

            // All page buffers are allocated up front with the same size, 32 * 32768 bytes for the
            // default. A subclass can change the count by overriding ImplementationMaxLoadedPages,
            // and the constructor reads that override.
            for (int i = 0; i < ImplementationMaxLoadedPages; i++)
            {
                MemoryCache.Add(new byte[PageSize * BlockSize]);
            }
        }

        // MemoryCache
        private List<byte[]> memoryCache = new List<byte[]>();
        protected virtual List<byte[]> MemoryCache
        {
            get { return memoryCache; }
        }

        // Memorypages
        private Dictionary<UInt64, byte[]> memoryPages =
            new Dictionary<ulong, byte[]>();
        protected virtual Dictionary<UInt64, byte[]> MemoryPages
        {
            get { return memoryPages; }
        }

        // Page paging memory history
        private List<UInt64> memoryPagingHistory = new List<ulong>();
        protected virtual List<UInt64> MemoryPagingHistory
        {
            get { return memoryPagingHistory; }
        }

        // Dictionary for old page flagging
        private Dictionary<ulong, bool> memoryPagesModified
            = new Dictionary<ulong, bool>();
        protected virtual Dictionary<UInt64, bool> MemoryPagesModified
        {
            get { return memoryPagesModified; }
        }

        #region Memory pages
        /// <summary>
        /// Tente de récupérer le pointeur vers la page si elle est chargée
        /// sinon retourne la valeur null
        /// </summary>
        /// <param name="pageId">argument obligatoire</param>
        /// <returns></returns>
        protected virtual byte[] MemoryPage_Access(ulong pageId)
        {
            byte[] current = null;
            lock (Sync)
            {
                // On ouvre la page si elle fait partie des pages chargées
                current = null;
                // A hit counts as a use and moves the page to the front, so it becomes the last
                // candidate for eviction.
                if (MemoryPages.TryGetValue(pageId, out current))
                {
                    // On remonte la page en haut de la pile des pages
                    MemoryPage_MoveUp(pageId);
                    // On retourne le pointeur de la page à l'appelant
                    return current;
                }
                // La page n'était pas chargée, on retourne null à l'appelant
                return null;
            }
        }

        /// <summary>
        /// Remonte la page identifiée dans le dictionnaire de chargement vers le haut de la liste,
        /// utilisation interne opérationelle sans vérifications
        /// </summary>
        /// <param name="pageId"></param>
        protected virtual void MemoryPage_MoveUp(ulong pageId)
        {
            // Récupération de l'index de la page
            lock (Sync)
            {
                // Si la page est déjà en haut de la pile
                if (MemoryPagingHistory[0] == pageId) return;
                // Recherche de la page dans la pile
                int index = MemoryPagingHistory.IndexOf(pageId);
                // A page present in MemoryPages but absent from the history means the bookkeeping
                // is inconsistent.
                if (index < 0)
                    throw new StorageKernelFaultException("MemoryPage_MoveUp");
                // Si la page est déjà la première ne rien faire
                if (index > 0)
                {
                    // Retrait de la page de sa position actuelle
                    MemoryPagingHistory.RemoveAt(index);
                    // Insertion de la page en haut de la pile
                    MemoryPagingHistory.Insert(0, pageId);
                }
            }
        }

        /// <summary>
        /// Charge la page demandée en mémoire vive
        /// </summary>
        /// <param name="pageId">l'index de la page</param>
        /// <returns>un pointeur sur la page demandée</returns>
        protected virtual byte[] MemoryPage_Load(ulong pageId)
        {
            lock (Sync)
            {
                // On ouvre la page si elle fait partie des pages chargées
                byte[] current = null;
                // MemoryPage_Access already moves a hit to the front of the history. Only a miss
                // reaches the disk.
                current = MemoryPage_Access(pageId);
                if (current == null)
                {
                    // la page n'est pas chargée il faut la charger depuis son origine
                    // vérification de la validité de la page sur le diquette
                    Check_PageId(pageId);

                    // si le nombre de pages chargées en mémoire est inférieur aux attentes
                    if (MemoryCache.Count < 1) // on doit décharger une page du cache
                    {
                        MemoryPage_UnloadLastPage();
                    }
                    // la page doit être chargée depuis la disquette, pour cela il nous
                    // faut prendre une page en chargée en mémoire
                    // on procédera ensuite à l'inscription du cache de la page
                    // dans le déchatoir
                    current = MemoryCache[0];
                    // Buffers are reused, never allocated here, so at most
                    // ImplementationMaxLoadedPages pages are loaded at once. A page is 512 blocks
                    // of 64 bytes, so 32 pages hold 32 * 32768 = 1048576 bytes.
                    MemoryCache.RemoveAt(0);

                    // remplissage des blocs avec les données depuis le disque
                    Disk_ReadPage(pageId, current);
                    // inscription de la page dans la pile des pages récemment ouvertes
                    MemoryPagingHistory.Insert(0, pageId);
                    // inscriptions de la page chargée depuis la disquette en mémoire
                    MemoryPages[pageId] = current;
                    // la page n'est pas modifiée
                    MemoryPagesModified[pageId] = false;
                }
                // la page est maintenant chargée en mémoire
                return current;
            }
        }

        /// <summary>
        /// Déclenche le processus conduisant au déchargement
        /// de la dernière page chargée en mémoire
        /// </summary>
        protected virtual void MemoryPage_UnloadLastPage()
        {
            lock (Sync)
            {
                // vérification du nombre de pages chargées
                if (MemoryPagingHistory.Count < 1)
                {
                    // à ce stade ce sytème ne devrait pas chercher à décharger des pages
                    // mais il ne devrait pas s'exécuter non plus sans avoir une page
                    // de libérée
                    throw new StorageKernelFaultException(
                        "Impossible de décharger les pages car aucune page n'est chargée");
                }
                // récupération de l'index de la dernière page à décharger
                ulong lastPageId =
                    MemoryPagingHistory[MemoryPagingHistory.Count - 1];
                // suppression de la dernière page de la pile de chargement
                MemoryPagingHistory.RemoveAt(MemoryPagingHistory.Count - 1);
                // récupération de la dernière page
                byte[] page = MemoryPages[lastPageId];

                // si la page a été modifiée il faut l'écrire sur la disquette
                if (MemoryPagesModified[lastPageId])
                {
                    Disk_WritePage(lastPageId, page);
                }
                // suppression de la page du dictionnaires des pages modifiés
                MemoryPagesModified.Remove(lastPageId);
                // suppression de la page du disctionnaire des pages chargées
                MemoryPages.Remove(lastPageId);
                // la page peut maintenant être replacée dans le cache des pages
                // libres ce qui permettra de recycler les buffers et d'éviter
                // ainsi de recréer des buffers
                MemoryCache.Add(page);
            }
        }

        /// <summary>
        /// Déclenche le processus de déchargement des pages chargées en mémoire
        /// </summary>
        protected virtual void MemoryPage_FlushAll()
        {
            lock (Sync)
            {
                // Every loaded page is evicted, not just written, so after a flush no page remains
                // in memory and all buffers are back in MemoryCache.
                while (MemoryPagingHistory.Count > 0)
                {
                    MemoryPage_UnloadLastPage();
                }
            }
        }
        #endregion

        #region Disk and memory management
        protected byte[] dedicatedCopyBuffer = new byte[1048576];

        /// <summary>
        /// Copie le fichier sous-jacent du noyau dans le fichier spécifié en paramètre
        /// </summary>
        /// <param name="target"></param>
        public virtual long StorageCopy(IDSBasicStream target)
        {
            lock (Sync) lock (File)
            {
                // On commit avant de copier
                RaiseOnBeforeCommit();
                // on déecharge les pages pour actualiser le fichier
                MemoryPage_FlushAll();
                // Once every page is flushed, the stream alone holds the current data, so a byte
                // copy from position 0 is complete. The stream position is left at its end.
                File.Position = 0;
                long copied = 0;
                int c = 0;
                lock (dedicatedCopyBuffer)
                {
                    // The copy loop stops on the first read of 0 bytes. Target writes start at the
                    // target's current position.
                    while ((c = File.Read(dedicatedCopyBuffer, 0,
                        dedicatedCopyBuffer.Length)) > 0)
                    {
                        target.Write(
                            dedicatedCopyBuffer, 0, c);

                        copied += c;
                    }
                }
                return copied;
            }
        }

        /// <summary>
        /// Enregistre la page dont l'index en mémoire est spécifié en paramètre
        /// sur le support de stockage actuel
        /// </summary>
        /// <param name="pageId"></param>
        /// <returns></returns>
        protected virtual void Disk_WritePage(ulong pageId, byte[] page)
        {
            Check_PageId(pageId);
            long diskPos = Page_GetDiskPosition(pageId);
            
            lock (File)
            {
                File.Position = diskPos;
                // A page is always written in full, 32768 bytes, whatever the number of modified
                // blocks.
                File.Write(page, 0, BlockSize * PageSize);
            }
        }

        /// <summary>
        /// Charge la page en mémoire depuis l'index spécifié en paramètre pages
        /// sur le support de stockage actuel
        /// </summary>
        /// <param name="pageId"></param>
        /// <returns></returns>
        protected virtual void Disk_ReadPage(ulong pageId, byte[] page)
        {
            Check_PageId(pageId);
            long diskPos = Page_GetDiskPosition(pageId);

            lock (File)
            {
                File.Position = diskPos;
                // A short read means the stream ends inside the page, which happens when the
                // length is not a whole number of pages.
                if (File.Read(page, 0, BlockSize * PageSize)
                    != BlockSize * PageSize)
                    throw new StorageKernelFaultException(
                        "Une erreur est survenue lors de l'accès au disque");
            }
        }
        #endregion

        #region Page API

        ulong pageCount = 0;

        // Page_Count
        public virtual ulong Page_Count
        {
            get
            {
                // détection automatique si PageCount = 0
                if (pageCount == 0) pageCount = (ulong)File.Length /
                    (ulong)(BlockSize * PageSize);

                return pageCount;
            }
        }

        /// <summary>
        /// Supprime la dernière page de la sauvegarde du disque
        /// </summary>
        public virtual void Page_Trim()
        {
            // on commit avant toute action
            // on récupère le verrou pour éviter les accès concurrentiels
            lock (Sync)
            {
                // on forcer le déchargement des pages
                Flush();
                // on supprime la dernière page s'il en reste au moins 1
                // pour ne pas supprimer les métadonnées
                if (Page_Count > 1)
                {
                    // The stream is cut to a whole number of pages, for example 5 pages become 4 *
                    // 32768 = 131072 bytes. Pages are flushed first so that no cached page beyond
                    // the new end is written back later.
                    File.SetLength(((long)Page_Count - 1) * (BlockSize * PageSize));
                    pageCount--;
                }
            }
        }

        /// <summary>
        /// Ajoute une page vierge en fin de fichier pour accroître la
        /// capacité d'écriture du disque
        /// </summary>
        public virtual void Page_Extend()
        {
            lock (File)
            {
                // on vérifie la longueur du fichier après l'agrandissement
                if ((ulong)((long)(Page_Count + 1ul) * (PageSize * BlockSize))
                       > Int64.MaxValue)
                    throw new InvalidOperationException("Le système ne supporte pas de page : " + (Page_Count + 1).ToString());

                // on agrandit le fichier
                File.SetLength(((long)Page_Count + 1) * (BlockSize * PageSize));
                // The cached count is only bumped after SetLength succeeds, so a failed resize
                // leaves Page_Count unchanged.
                pageCount++;
            }
        }

        // Calcule l'index de la page contenant l'index du bloc fourni en paramètres
        public virtual ulong Page_GetPageForBlock(ulong blocId)
        {
            ulong m = 0;
            return this.Page_GetPageForBlock(blocId, out m);
        }

        /// <summary>
        /// Calcule la page correspondant à l'index de bloc spécifié
        /// </summary>
        /// <param name="blocId">l'index du bloc</param>
        /// <param name="relativeBlockIndex">retourne l'index relatif du bloc dans la page</param>
        /// <returns>index de la page</returns>
        public virtual ulong Page_GetPageForBlock(ulong blocId, out ulong relativeBlockIndex)
        {
            // Example: block 1030 lies in page 1030 / 512 = 2 at relative index 1030 - 1024 = 6.
            ulong page_id = (blocId / StorageKernel.pageSize);
            relativeBlockIndex = blocId - (page_id * StorageKernel.pageSize);
            return page_id;
        }

        /// <summary>
        /// Obtient la position dans le fichier sous-jacent du début de la page demandée
        /// </summary>
        /// <param name="pageId">le numéro de la page</param>
        /// <returns>la position dans le fichier en octets -> Position</returns>
        public virtual long Page_GetDiskPosition(ulong pageId)
        {
            // Example: page 3 starts at byte 3 * 512 * 64 = 98304. A page id large enough to
            // overflow the ulong product wraps around silently before the check runs.
            UInt64 pos = pageId * StorageKernel.pageSize * StorageKernel.blockSize; ;
            if (pos > Int64.MaxValue)
            {
                throw new NotSupportedException(
                    "Le système en cours ne supporte pas la page : " +
                    (pageId).ToString());
            }
            return (long)pos;
        }

        /// <summary>
        /// Provoque une exception de type StorageKernelFaultException
        /// dans le cas où l'index de la page est invalide
        /// </summary>
        /// <param name="pageId"></param>
        public virtual void Check_PageId(ulong pageId)
        {
            // Page_Count is evaluated here, so an empty file with 0 pages rejects every page id.
            if ((pageId >= Page_Count))
            {
                throw
                    new StorageKernelFaultException("pageId >= PageCount");
            }
        }
        #endregion

        #region Block API

        /// <summary>
        /// Effectue la lecture du bloc d'octets spécifié dans les paramètres
        /// puis les copie dans le tableau de destination
        /// </summary>
        /// <param name="blockId">l'index du bloc de donnée à lire</param>
        /// <param name="buffer">le tableau destinatinaire des données</param>
        /// <param name="offset">l'index d'écriture dans le tableau destinataire</param>
        /// <param name="count">le nombre maximum d'octets à lire</param>
        /// <param name="start">la position relative à l'index de lecture</param>
        /// <returns>le nombre d'octets effectivement lus</returns>
        public virtual int Block_Low_Read(
            ulong blockId, // index du bloc à lire
            [In,Out] byte[] buffer, // tableau destinataire de l'opération
            int offset, // index de lecture dans le tableau destinataire
            int count, // le nombre d'octets à lire depuis la source
            UInt64 start) // l'index de lecture relative à l'index de blocId
        {
            // doit-on lire ?
            if (count <= 0 || start >= StorageKernel.blockSize) return 0;

            // ajustement de la longueur en fonction du curseur start dans le bloc blockId
            count = Math.Min((int)(StorageKernel.blockSize - start), count);

            // calcul de la page de chargement
            ulong relativeBlockIndex = 0;
            ulong pageId = Page_GetPageForBlock(blockId, out relativeBlockIndex);

            // vérification de l'index de page
            Check_PageId(pageId);

            byte[] page = null;
            lock (Sync)
            {
                // chargement de la page
                page = MemoryPage_Load(pageId);
                // copie des memoires              source     vers       destination
                Array.Copy(page, (int)((relativeBlockIndex * StorageKernel.blockSize) +
                    start), buffer, offset, count);
            }
            
            return count;
        }

        /// <summary>
        /// Effectue l'écriture d'un bloc d'octets du buffer vers le noyau du système
        /// </summary>
        /// <param name="blockId"></param>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <param name="start"></param>
        /// <returns></returns>
        public virtual int Block_Low_Write(UInt64 blockId,
            // buffer depuis lequel l'écriture est effectuée
            [In] byte[] buffer,
            // index des données dans le buffer
            int offset,
            // nombre d'octets à écrire maximum
            int count,
            // index relatif à l'intérieur du bloc de l'écriture
            UInt64 start)
        {
            // doit-on écrire ?
            if (count <= 0 || start >= StorageKernel.BlockSize) return 0;

            if (ReadOnly)
            {
                throw new StorageKernelReadOnlyFaultException(
                    "Le fichier est en lecture seule");
            }
            
            // ajustement de la longueur en fonction de start
            count = (int)Math.Min(BlockSize - start, (ulong)count);
            // calcul de la page à charger pour l'écriture
            UInt64 relativeBlockIndex;
            UInt64 pageIndex = Page_GetPageForBlock(blockId, out relativeBlockIndex);
            // vérification de l'index de la page en fonction du périphérique
            Check_PageId(pageIndex);

            byte[] page = null;
            lock (Sync)
            {
                // chargement de la page pour l'accès au bloc
                page = MemoryPage_Load(pageIndex);
                // copie vers la page
                Array.Copy(buffer, offset, page, (int)(
                    relativeBlockIndex * StorageKernel.BlockSize + start), count);
                // indication que la page a été modifiée
                MemoryPagesModified[pageIndex] = true;
                Modified = true;
            }

            return count;
        }

        /// <summary>
        /// Copie le bloc SrcBlock vers le bloc DstBlock
        /// </summary>
        /// <param name="srcBlock">l'index du bloc à copier</param>
        /// <param name="dstBlock">l'index de la destination de la copie</param>
        public virtual void Block_Low_Copy(UInt64 srcBlock, UInt64 dstBlock)
        {
            // Sync is taken before the shared buffer, the same order used in Block_Low_Swap, so
            // that concurrent copy and swap calls cannot deadlock.
            lock (Sync) lock (LittleBuffer1)
                {
                    // lecture du bloc
                    this.Block_Low_Read(srcBlock, LittleBuffer1, 0, BlockSize, 0);
                    // écriture du bloc dans la destination
                    this.Block_Low_Write(dstBlock, LittleBuffer1, 0, BlockSize, 0);
                }
        }

        /// <summary>
        /// Echange le contenu de deux blocs
        /// </summary>
        /// <param name="firstBlock">le premier bloc</param>
        /// <param name="secondBlock">le second bloc</param>
        public virtual void Block_Low_Swap(ulong firstBlock, ulong secondBlock)
        {
            lock (Sync) lock (LittleBuffer1) lock (LittleBuffer2)
                {
                    // Le 1er buffer contient le blocId Source
                    Block_Low_Read(firstBlock, LittleBuffer1, 0, BlockSize, 0);
                    // Le 2nd buffer contient le blocId Destination
                    Block_Low_Read(secondBlock, LittleBuffer2, 0, BlockSize, 0);
                    // Permutation BlocSrc <-> BlocDst
                    Block_Low_Write(firstBlock, LittleBuffer2, 0, BlockSize, 0);
                    Block_Low_Write(secondBlock, LittleBuffer1, 0, BlockSize, 0);
                }
        }

        /// <summary>
        /// Remplace le bloc identifié par blockId par un bloc rempli avec la donnée 0
        /// </summary>
        /// <param name="blockId"></param>
        public virtual void Block_Low_Clear(ulong blockId)
        {
            this.Block_Low_Write(blockId, EmptyBuffer, 0, BlockSize, 0);
        }

        /// <summary>
        /// Obtient le nombre de blocs occupés depuis le début du fichier
        /// </summary>
        public virtual ulong Block_Low_Count
        {
            // This count includes every block of every whole page, both used and unused.
            get { return Page_Count * StorageKernel.PageSize; }
        }
        #endregion

        #region IOrderedCommitObject Members

        public virtual void ExecuteCommitMethod(CommitContextMethod commitMethod)
        {
            if (commitMethod != null)
                lock (Sync)
                {
                    // The commit delegate runs under Sync, so it does not interleave with any
                    // block or page operation of this kernel.
                    commitMethod.Invoke();
                }
        }

        #endregion
    }
}
