using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DaldeVia.Luna.Interfaces.Streams;
using System.Runtime.InteropServices;
using DaldeVia.Luna.StorageApis;
using DaldeVia.Luna.Helpers;
using System.IO;
namespace DaldeVia.Luna.Extenso
{
    /// <summary>
    /// Classe Gerant les Chaines de stockage
    /// </summary>
    public class ExtensoChainManager: IStorageChainManager, IExtensoAllocator
    {
        #region Médadonnées générales sur les Chaines
        /// <summary>
        /// Taille d'un Chunk alloué par un block
        /// </summary>
        protected static readonly ushort ChainAllocatableData = (ushort)(StorageKernel.BlockSize - 8);
        /// <summary>
        /// Nombre de Block octal Max
        /// </summary>
        protected static readonly byte Driver_Octal_Chain_MaxCount = (byte)8;
        /// <summary>
        /// Longueur max interne d'un champ
        /// </summary>
        protected static readonly ushort Driver_Octal_Chain_Max_Internal_Length = (ushort)(Driver_Octal_Chain_MaxCount * StorageKernel.BlockSize);
        /// <summary>
        /// Taille max que l'utilisateur de peut occuper;
        /// </summary>
        protected static readonly ushort Driver_Octal_Chain_Max_User_Length = (ushort)(Driver_Octal_Chain_MaxCount * ChainAllocatableData);
        /// <summary>
        /// Tableau interne de nullbytes utilisé pour effacer les chaines
        /// </summary>
        protected static readonly byte[] NullBytesBuffer = new byte[Driver_Octal_Chain_Max_Internal_Length];
        #endregion

        #region Propriétés
        /// <summary>
        /// Noyau Bas Niveau
        /// </summary>
        public virtual StorageKernel Kernel { get; protected set; }
        /// <summary>
        /// Gestionnaire de Bitmap
        /// </summary>
        public virtual StorageBitmapManager Bitmap { get; protected set; }
        /// <summary>
        /// Racine du GarbageManager
        /// </summary>
        protected virtual ulong GarbageRoot { get; set; }
        /// <summary>
        /// Locker pour GarbageRoot et tout les Chunks Handlers
        /// </summary>
        protected object garbage_sync = new object();
        /// <summary>
        /// Locker global pour le drivers de chaines
        /// </summary>
        protected object chain_sync = new object();
        /// <summary>
        /// Locker pour les Chaines, exception faite des fonction de GarbageManager;
        /// </summary>
        protected object chain_move_sync = new object();
        /// <summary>
        /// Tampon Interne
        /// </summary>
        protected virtual byte[] InternalBuffer { get; set; }
        /// <summary>
        /// Tampon interne utilisé par les fonctions d'index
        /// </summary>
        protected virtual byte[] IndexBuffer { get; set; }
        #endregion

        #region Médadonnées Blocks d'index
        /// <summary>
        /// Nombre de block de données max que peut utiliser une entrée d'index en même temps
        /// </summary>
        protected readonly byte Driver_Index_Block_DataChain_MaxBlocksCount = (byte)8;
        /// <summary>
        /// Nombre de Pointeurs de données que peut contenir un block d'index
        /// </summary>
        protected readonly byte Driver_Index_Block_DataPtrsCount = (byte)4;
        /// <summary>
        /// Taille utilisateur occuppée par un block d'index
        /// </summary>
        protected readonly uint Driver_Index_Block_IndexedSize = 32u * ChainAllocatableData;
        #endregion

        #region Variables et Médadonnées Indexes
        /// <summary>
        /// Locker pour les blocs d'index
        /// </summary>
        protected object index_block_sync = new object();
        /// <summary>
        /// Locker pour les Index
        /// </summary>
        protected object index_sync = new object();
        /// <summary>
        /// Liste des blocks d'index supprimés lors de la derniere suppression
        /// </summary>
        protected List<ulong> _deletedBlocksHistory = new List<ulong>();
        #endregion

        #region Constructeur
        /// <summary>
        /// Constructeur du Gestionnaire de chaines
        /// </summary>
        /// <param name="bitmap"></param>
        public ExtensoChainManager(StorageBitmapManager bitmap, ulong garbageRoot)
        {
            // Block number 0 is the "no block" marker throughout this class, so a garbage root of
            // 0 could not be told apart from an empty link and is rejected up front.
            if (bitmap == null) throw new ArgumentNullException("bitmap");
            if (garbageRoot == 0) throw new ArgumentNullException("garbageRoot");
            Bitmap = bitmap; Kernel = Bitmap.Kernel; GarbageRoot = garbageRoot;
            // Each buffer is one block long because whole blocks are read into it before an 8-byte
            // slot is picked out. Separate buffers let garbage, chain and index accesses run
            // without sharing one scratch area.
            InternalBuffer = new byte[StorageKernel.BlockSize];
            IndexBuffer = new byte[StorageKernel.BlockSize];
            GarbageBuffer = new byte[StorageKernel.BlockSize];
            Utils_StandardTextEncoding = Encoding.UTF8;
        }
        #endregion

        #region GarbageManager
        /// <summary>
        /// Tampon OutOfLock exclusif pour le GarbageManager
        /// </summary>
        protected virtual byte[] GarbageBuffer{get;set;}
        /// <summary>
        /// Bitmap blocks hold allocation state, not chain data. Treating one as a chain would
        /// overwrite that state, so every entry point that receives a block number calls this
        /// first.
        /// </summary>
        public virtual void CheckChainValidity(ulong chain)
        {
            if (Bitmap.Bitmap_IsBitmapBlock(chain)) throw new InvalidDataException("chain est un bitmap");
        }
        /// <summary>
        /// Obtient une valeur du GarbageRoot
        /// </summary>
        /// <param name="offset">decalage à lire depuis le debut du Blocks</param>
        /// <returns>Valeur Lue du DisqueDur</returns>
        protected virtual ulong Driver_GarbageManager_GetValue(ushort offset)
        {
            //vérification des parametres
            if (offset > StorageKernel.BlockSize - 8)
            {
                // An 8-byte value must fit inside one block, so the last legal offset is BlockSize
                // - 8.
                throw new ArgumentOutOfRangeException("offset");
            }
            //verrouillage
            lock (garbage_sync)
            {
                // GarbageBuffer is shared by every garbage routine. Locking it as well as
                // garbage_sync keeps the read-and-decode pair from being interleaved with another
                // use of the buffer.
                lock (GarbageBuffer)
                {
                    // The whole garbage root block is read even though only 8 bytes are decoded.
                    Kernel.Block_Low_Read(GarbageRoot, GarbageBuffer, 0, GarbageBuffer.Length);
                    return BitConvertionHelper.ReadUInt64(GarbageBuffer, offset);
                }
            }
        }
        /// <summary>
        /// Donne une valeur au GarbageRoot
        /// </summary>
        /// <param name="offset">offset de donnee</param>
        /// <param name="value">valeur à ecrire</param>
        protected virtual void Driver_GarbageManager_SetValue(ushort offset, ulong value)
        {
            //vérification des parametres
            if (offset > StorageKernel.BlockSize - 8)
            {
                // Same bound as the getter: the 8-byte value must end inside the block.
                throw new ArgumentOutOfRangeException("offset");
            }
            //verrouillage pour la synchronisation
            lock (garbage_sync)
            {
                lock (GarbageBuffer)
                {
                    // The value is staged at the start of the buffer and then written to the
                    // requested offset within the root block. Only those 8 bytes of the block
                    // change.
                    BitConvertionHelper.WriteUInt64(GarbageBuffer, 0, value);
                    Kernel.Block_Low_Write(GarbageRoot, GarbageBuffer, 0, 8, offset);
                }
            }
        }
        /// <summary>
        /// Racine Binaire des index libres stocké dans Garbage
        /// </summary>
        protected virtual ulong GarbageManager_IndexesBin
        {
            get
            {
                // Slot 0 of the garbage root heads the list of freed index blocks. Each freed
                // index block links to the next one through its own BTree_Parent slot.
                return Driver_GarbageManager_GetValue(0);
            }
            set
            {
                Driver_GarbageManager_SetValue(0, value);
            }
        }
        /// <summary>
        /// Garbage des chaines;
        /// </summary>
        protected virtual ulong GarbageManager_ChainsBin
        {
            get
            {
                // Slot 8 of the garbage root heads the list of freed chains. Each freed chain's
                // first block keeps the link to the next freed chain at byte 8, the first data
                // position after its own next pointer.
                return Driver_GarbageManager_GetValue(8);
            }
            set
            {
                Driver_GarbageManager_SetValue(8, value);
            }
        }
        /// <summary>
        /// Allocation d'un Block depuis la poubelle
        /// </summary>
        /// <param name="preferedPage">Page de preference sur la quelle l'allocation sera effectuée</param>
        /// <param name="allocatedFromFreeSpace">Contenu à false si le block provient de la poubelle, true sinon</param>
        /// <returns>Block Alloué</returns>
        protected virtual ulong GarbageManager_AllocateBlock(ulong preferedPage, out bool allocatedFromFreeSpace)
        {
            // Stays false for both garbage paths. Only the bitmap fallback sets it to true, and
            // GarbageManager_Collect relies on that to know when the garbage lists are empty.
            allocatedFromFreeSpace = false;
            lock (garbage_sync)
            {
                //obtentions des poubelles
                ulong chains_garbage = GarbageManager_ChainsBin;
                // Freed chains are reused before freed index blocks, because reusing an index
                // block first has to release its children and data chains.
                ulong index_garbage = GarbageManager_IndexesBin;
                //si la premiere chaine de la poubelle (le dernier block chainée)
                if (chains_garbage != 0)
                {
                    //obtention du bloc suviant de de la poubelle du block à retourner
                    ulong next_bloc = Driver_Chain_GetNext(chains_garbage);
                    // Only the head block of the freed chain is taken. The rest of that chain
                    // stays in the garbage list and becomes its new head.
                    if (next_bloc != 0)
                    {
                        //ecrire le block dans le garbage pour mettre à jour les données
                        lock (GarbageBuffer)
                        {
                            // The link to the next freed chain sits at byte 8 of the head being
                            // taken. It is copied to byte 8 of the remaining block so the list
                            // stays connected after the head is removed.
                            Kernel.Block_Low_Read(chains_garbage, GarbageBuffer, 0, 8, 8);
                            // The remaining block is written before the root is moved to it, so
                            // the root never points at a block that lacks the list link.
                            Kernel.Block_Low_Write(next_bloc, GarbageBuffer, 0, 8, 8);
                        }
                        GarbageManager_ChainsBin = next_bloc;//mise à jour de la racine du garbage des chaines
                    }
                    else //si le block suivant est égal à 0 alors ce block devient le dernier donc ce block devient le garbage
                    {
                        // This freed chain was a single block, so the list link it stored becomes
                        // the new head of the chain garbage, possibly 0.
                        ulong tmp = 0;
                        lock (GarbageBuffer)
                        {
                            Kernel.Block_Low_Read(chains_garbage, GarbageBuffer, 0, 8, 8);
                            tmp = BitConvertionHelper.ReadUInt64(GarbageBuffer, 0);
                        }
                        GarbageManager_ChainsBin = tmp;
                    }
                    // The block is zeroed before it is handed out. Its old next pointer and
                    // garbage link would otherwise read as a live chain continuation.
                    Kernel.Block_Low_Clear(chains_garbage);//nettoyage du block
                    return chains_garbage;//et retour du block de garbage
                }
                else if (index_garbage != 0) //si il n'y a pas de block dans les garbages de chaines
                {
                    //vérifications des blocks à reconfigurer
                    GarbageManager_IndexesBin = Driver_Index_Block_GetValue(index_garbage, Driver_Index_Block_GetItemOffset(Index_BlockItem.BTree_Parent));
                    //obtention des block de chaines à récupérer
                    ulong _left = Driver_Index_Block_GetValue(index_garbage, Driver_Index_Block_GetItemOffset(Index_BlockItem.BTree_Left));
                    // A freed index block still carries its subtree and data chains. They are
                    // released only now, when the block is reused. That is why Chain_Release costs
                    // a single write.
                    ulong _right = Driver_Index_Block_GetValue(index_garbage, Driver_Index_Block_GetItemOffset(Index_BlockItem.BTree_Right));
                    //libere ces deux Block d'index
                    GarbageManager_FreeIndex(_left);
                    // Children go to the index garbage rather than being reused directly, so their
                    // own subtrees are released the same way when they are reused.
                    GarbageManager_FreeIndex(_right);
                    //libere les block de chaines des données
                    byte i = 0;
                    for (; i < Driver_Index_Block_DataPtrsCount;i++ )
                    {
                        // Each of the four data pointers is an octal chain of at most
                        // Driver_Index_Block_DataChain_MaxBlocksCount blocks. Passing that count
                        // cuts the chain after its own blocks, so the link to the next index
                        // block's data is not freed along with it. A zero pointer is skipped by
                        // GarbageManager_FreeChain.
                        GarbageManager_FreeChain(Driver_Index_Block_GetValue(index_garbage, Driver_Index_Block_GetDataOffset(i)), this.Driver_Index_Block_DataChain_MaxBlocksCount);
                    }
                    // The block is cleared so its tree and data slots start at 0, which the index
                    // code reads as "absent".
                    Kernel.Block_Low_Clear(index_garbage);
                    return index_garbage;
                }
                else
                {
                    //en dernière ressources allocation depuis le gestionnaire de block
                    allocatedFromFreeSpace = true; //indiquer que la création a été faite depuis le gestionnaire de block
                    // Only reached when both garbage lists are empty.
                    ulong block = Bitmap.Bitmap_GetOrCreateFreeBlock(preferedPage);
                    return block;
                }
            }
        }
        /// <summary>
        /// Libere une chaine dans la base
        /// </summary>
        /// <param name="chain">Chaine à liberer</param>
        /// <param name="section_size">Taille de la chaine (si 0 la chaine n'est pas tronquée)</param>
        protected virtual void GarbageManager_FreeChain(ulong chain, uint section_size)
        {
            //si chain egale 0, càd si le pointeur ne pointe pas un block reel
            if (chain != 0)
            {
                // A zero chain never reaches this check, because the caller's guard above skips
                // it.
                CheckChainValidity(chain);
                lock (garbage_sync)
                {
                    // A section_size of 0 keeps the whole chain. Otherwise the chain is cut after
                    // section_size blocks, so anything linked beyond them stays with its owner.
                    if (section_size != 0)
                    {
                        ulong _last_block = chain;
                        uint i = 1;
                        for (; i < section_size; i++)
                        {
                            // A chain shorter than section_size simply ends. The cut is then made
                            // at its real last block.
                            if (!Driver_Chain_MoveNext(ref _last_block))
                            {
                                break;
                            }
                        }
                        // The cut happens before the chain joins the list. From then on, walking
                        // it via next pointers stays inside the freed section.
                        Driver_Chain_SetNext(_last_block, 0);
                    }
                    //si il n'y a pas d'erreurs déscrire le block dans le garbageManager
                    ulong link_to_link = GarbageManager_ChainsBin;
                    lock (GarbageBuffer)
                    {
                        // The current head is stored in the new chain's first block at byte 8,
                        // which pushes the chain on the front of the list (last freed, first
                        // reused).
                        BitConvertionHelper.WriteUInt64(GarbageBuffer, 0, link_to_link);
                        Kernel.Block_Low_Write(chain, GarbageBuffer, 0, 8, 8);
                    }
                    // The root is updated only after the link is on disk.
                    GarbageManager_ChainsBin = chain;
                }
            }
        }
        /// <summary>
        /// Met l'index dans le garbage
        /// </summary>
        /// <param name="index">Index à libérer</param>
        protected virtual void GarbageManager_FreeIndex(ulong index)
        {
            if (index != 0)
            {
                // A zero index is ignored, so callers can pass empty child slots directly.
                CheckChainValidity(index);
                lock (garbage_sync)
                {
                    //assigne le block Index en tant que premier element de la racine du GarbgageIndex
                    Driver_Index_Block_SetValue(index, Driver_Index_Block_GetItemOffset(Index_BlockItem.BTree_Parent), GarbageManager_IndexesBin);
                    GarbageManager_IndexesBin = index; //reassigne la racine pour que la candidate soit le block actuel
                }
            }
        }
        /// <summary>
        /// Empties both garbage lists into the bitmap. Each garbage block is unlinked (which also
        /// releases the children of index blocks), then marked free. The loop ends at the first
        /// allocation taken from free space.
        /// </summary>
        protected virtual void GarbageManager_Collect()
        {
            lock (garbage_sync)
            {
                bool primary = false;
                ulong block = 0;
                while (!primary)
                {
                    // Preferred page 0 is passed because the block is only being drained, not
                    // placed.
                    block = GarbageManager_AllocateBlock(0, out primary);
                    // This runs for the final block too, so the block obtained from free space is
                    // handed straight back to the bitmap.
                    Bitmap.Bitmap_SetFreeBlock(block, true);
                }
            }
        }
        #endregion

        #region Allocator
        /// <summary>
        /// Alloue un Block réel sur le DisqueDur
        /// </summary>
        /// <param name="preferedPage">Page de préférence</param>
        /// <returns>Block complétement allouer</returns>
        public virtual ulong Allocator_AllocateBlock(ulong preferedPage)
        {
            bool primo;
            // Whether the block came from garbage or free space is not reported to callers. Either
            // way it arrives zeroed or fresh.
            ulong block = GarbageManager_AllocateBlock(preferedPage, out primo);
            return block;
        }
        /// <summary>
        /// Libere un Block Physique sur le DisqueDur
        /// </summary>
        /// <param name="block">Block à liberer</param>
        public virtual void Allocator_FreeBlock(ulong block)
        {
            // Bypasses the garbage lists. The block goes straight back to the bitmap and is not
            // linked into any list.
            Bitmap.Bitmap_SetFreeBlock(block, true);
        }
        public virtual void Allocator_FreeChain(ulong index)
        {
            // Despite the name this frees an index root. The whole tree below it is released
            // lazily when the block is reused.
            GarbageManager_FreeIndex(index);
        }
        public virtual void Allocator_DisposeGarbage()
        {
            // Blocks handed to the bitmap are no longer reachable through the garbage root.
            GarbageManager_Collect();
        }
        #endregion

        #region Driver Chaines
        /// <summary>
        /// Obtient le prochain block à partir du block actuel
        /// </summary>
        /// <param name="chain">Block maitre dans le quel obtenir la valeur du garbage</param>
        /// <returns>Valeur du block suivant, 0 pour mauvais block ou le block actuel pointe vers 0</returns>
        protected virtual ulong Driver_Chain_GetNext(ulong chain)
        {
            // Every chain block starts with an 8-byte next pointer, and 0 ends the chain. Data
            // begins at byte 8, which is why ChainAllocatableData is BlockSize - 8.
            lock (chain_move_sync)
            {
                lock (InternalBuffer)
                {
                    // The whole block is read, but only its first 8 bytes are decoded.
                    Kernel.Block_Low_Read(chain, InternalBuffer, 0, InternalBuffer.Length);
                    return BitConvertionHelper.ReadUInt64(InternalBuffer, 0);
                }
            }
        }
        /// <summary>
        /// Tracte le block suivant dans la chaine
        /// </summary>
        /// <param name="chain">Block actuel à modifier</param>
        /// <param name="value">Block suivant</param>
        protected virtual void Driver_Chain_SetNext(ulong chain, ulong value)
        {
            lock (chain_move_sync)
            {
                lock (InternalBuffer)
                {
                    // Only the first 8 bytes of the block are written. The data that follows is
                    // untouched.
                    BitConvertionHelper.WriteUInt64(InternalBuffer, 0, value);
                    Kernel.Block_Low_Write(chain, InternalBuffer, 0, 8);
                }
            }
        }
        /// <summary>
        /// Change le block actuel avec celui en dessous
        /// </summary>
        /// <param name="chain">chaine à modifier</param>
        /// <returns>Vrai si la chaine est réajustée, False si le block actuel est le dernier</returns>
        protected virtual bool Driver_Chain_MoveNext(ref ulong chain)
        {
            lock (chain_move_sync)
            {
                // The walk does not move past the last block. The caller gets false and the chain
                // argument is left unchanged.
                ulong next_chain = Driver_Chain_GetNext(chain);
                if (next_chain != 0)
                {
                    chain = next_chain;
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Change le block actuel avec celui en dessous, en cas d'erreur le block suivant est alloué et la chaine ajustée
        /// </summary>
        /// <param name="chain">Chaine à modifier</param>
        protected virtual void Driver_Chain_MoveNextAutoAllocate(ref ulong chain)
        {
            // chain_sync is held across the test and the extension, so two writers cannot both
            // append a block after the same tail.
            lock (chain_sync)
            {
                if (!Driver_Chain_MoveNext(ref chain))
                {
                    // The new block is requested on the page of the current block to keep a chain
                    // physically close.
                    ulong new_block = Allocator_AllocateBlock(Kernel.Page_GetPageForBlock(chain));
                    // Linking happens after allocation. A block from garbage is already cleared,
                    // so its own next pointer is 0 and it becomes the new tail.
                    Driver_Chain_SetNext(chain, new_block);
                    chain = new_block;
                }
            }
        }
        /// <summary>
        /// Lit une chaine en moyennant de la lire dans la chaine en fonction de start
        /// </summary>
        /// <param name="chain">Chaine à lire</param>
        /// <param name="buffer">Buffer dans lequel ecrire</param>
        /// <param name="offset">decalage dans la chaine</param>
        /// <param name="count">valeur de valeurs max à obtenir</param>
        /// <param name="start">candidate de démarrage</param>
        /// <returns>Nombre d'octets lus</returns>
        protected virtual int Driver_Chain_Read(ulong chain, [Out, In] byte[] buffer, int offset, int count, ulong start)
        {
            // A count of zero or less returns before any block is touched.
            CheckChainValidity(chain);
            //si il n'y a rien à lire !
            if (count <= 0) return 0;
            lock (chain_sync)
            {
                // Whole blocks are skipped before any read. For example, with start = 2 *
                // ChainAllocatableData + 10 the walk moves two blocks on and the read begins at
                // byte 10 of that block's data.
                while (start >= ChainAllocatableData)
                {
                    // A start beyond the end of the chain reads nothing rather than failing.
                    if (!Driver_Chain_MoveNext(ref chain)) return 0;
                    start -= ChainAllocatableData;
                }
                //résultats calculés
                int user_output_count = 0;
                int local_user_output_count = 0;
                //lire les datas
                while (count > 0)
                {
                    // The +8 skips the next pointer. The kernel returns how much fitted in this
                    // block, which bounds each step to one block.
                    local_user_output_count = Kernel.Block_Low_Read(chain, buffer, offset, count, start + 8);
                    //plus de start !
                    start = 0;
                    count -= local_user_output_count;
                    user_output_count += local_user_output_count;
                    offset += local_user_output_count;
                    //si il ne reste plus rien à lire ou si il n'y a pas de block derrière
                    if (count <= 0 || !Driver_Chain_MoveNext(ref chain))
                    {
                        return user_output_count;
                    }
                }
                return user_output_count;
            }
        }
        /// <summary>
        /// Ecrit une chaine dans une chaine avec automoyen en moyennant start
        /// </summary>
        /// <param name="chain">Chaine à écrire</param>
        /// <param name="buffer">Données à écrire</param>
        /// <param name="offset">déplacement dans les octets</param>
        /// <param name="count">nombre d'octets à écrire</param>
        /// <param name="start">Candidat auquel on dois démarrer pour lire les données</param>
        /// <returns>Nombre d'octets écrits</returns>
        protected virtual int Driver_Chain_Write(ulong chain, [In] byte[] buffer, int offset, int count, ulong start, ushort maxFinalChainSize)
        {
            // A count of zero or less returns before any block is touched.
            CheckChainValidity(chain);
            //si start, offset ou count sont invalides alors cancel, sinon, chainons au bon endroit par utilisations
            if (count <= 0) return 0;
            lock (chain_sync)
            {
                // Block positions are counted from 1. maxFinalChainSize is the most blocks this
                // write may walk or create, including the first one.
                ushort current_chain_length = 1;
                // Positioning auto-allocates, so writing past the current end grows the chain up
                // to the limit.
                while (start >= ChainAllocatableData && current_chain_length <= maxFinalChainSize)
                {
                    Driver_Chain_MoveNextAutoAllocate(ref chain);
                    start -= ChainAllocatableData;
                    current_chain_length++;
                }
                //écrire les données
                int local_user_output_count = 0;
                int user_output_count = 0;
                while (count > 0 && current_chain_length <= maxFinalChainSize)
                {
                    // The +8 skips the next pointer, as in the read path.
                    local_user_output_count = Kernel.Block_Low_Write(chain, buffer, offset, count, start + 8);
                    //après la première itération, on n'a plus besoin de bouger le block, dons suppression de start en tant que candidat
                    start = 0;
                    count -= local_user_output_count;
                    offset += local_user_output_count;
                    user_output_count += local_user_output_count;
                    //si il reste encore à écrire changer le block actuel
                    if (count > 0)
                    {
                        // At the last allowed block no further block is allocated. The loop then
                        // ends through the length counter and the byte count actually written is
                        // returned.
                        if (current_chain_length < maxFinalChainSize)
                        {
                            Driver_Chain_MoveNextAutoAllocate(ref chain);
                        }
                    }
                    current_chain_length++;
                }
                return user_output_count;
            }
        }
        /// <summary>
        /// Type de donnée dans un element du path
        /// </summary>
        protected enum Path_Element : byte
        {
            /// <summary>
            /// Etat par defaut
            /// </summary>
            Path_Unspecified = 0,
            /// <summary>
            /// Fin du path
            /// </summary>
            Path_End = 1,
            /// <summary>
            /// Indiquer d'aller sur le fils gauche
            /// </summary>
            Path_Go_Left = 2,
            /// <summary>
            /// Indiquer d'aller sur le fils droit
            /// </summary>
            Path_Go_Right = 3
        }
        /// <summary>
        /// Obtient l'element suivant dans le block maitre, rend Path_End quand il n'y a plus rien à lire
        /// </summary>
        /// <param name="path">path à lire</param>
        /// <returns>element suivant</returns>
        protected virtual Path_Element Path_ParseNext(ref ulong path, ref ulong path_length, Path_Element last)
        {
            //ajuste path pour qu'il puisse se lire du debut à la fin
            if (last == Path_Element.Path_Unspecified)
            {
                path_length = 0;
                ulong temp_path = 0;
                // The leading 1 bit of the path is also a step. Path 1 is one step Right, and path
                // 0 has no steps and ends at once.
                while (path != 0)
                {
                    path_length++;
                    temp_path |= path & 1;
                    path >>= 1;
                    if (path != 0)
                    {
                        // No shift after the last bit, or the reversed value would carry an extra
                        // trailing zero.
                        temp_path <<= 1;
                    }
                }
                path = temp_path;
            }
            /**
             * Lecture de l'element suivant
             */
            //si il n'y a rien à lire après !
            if ((int)path_length < 1) return Path_Element.Path_End;
            //obtient la direction en se basant sur le bit bas
            Path_Element return_value = (path & 1) != 0 ? Path_Element.Path_Go_Right : Path_Element.Path_Go_Left;
            //déplacement d'un element par la droite
            path = path >> 1;
            path_length--;
            //retourne l'element
            return return_value;
        }
        /// <summary>
        /// Place la valeur next dans la derniere chaine de la chaine
        /// </summary>
        /// <param name="chain">Chaine à modifier</param>
        /// <param name="next">Nouvelle Chaine suivante</param>
        protected virtual void Driver_Octal_Chain_SetNext(ulong chain, ulong next)
        {
            CheckChainValidity(chain);
            lock (chain_sync)
            {
                // The walk allocates any missing blocks, so after this call the octal chain always
                // has its full length.
                for(byte i = 1; i < Driver_Octal_Chain_MaxCount; i++)
                {
                    Driver_Chain_MoveNextAutoAllocate(ref chain);
                }
                Driver_Chain_SetNext(chain, next);
            }
        }
        /// <summary>
        /// Lit la dernieres chaine de la chaine
        /// </summary>
        /// <param name="chain">Chaine à lire</param>
        /// <returns>Derniere chaine de la chaine, 0 si il reste moins de block</returns>
        protected virtual ulong Driver_Octal_Chain_GetNext(ulong chain)
        {
            CheckChainValidity(chain);
            lock (chain_sync)
            {
                for (byte i = 1; i < Driver_Octal_Chain_MaxCount; i++)
                {
                    if (!Driver_Chain_MoveNext(ref chain)) return 0;
                }
                return Driver_Chain_GetNext(chain);
            }
        }
        /// <summary>
        /// Ecrit dans une chaine Octale des données
        /// </summary>
        /// <param name="chain">Chaine à écrire</param>
        /// <param name="buffer">Données à écrire</param>
        /// <param name="offset">Déplacement dans les données</param>
        /// <param name="count">nombre d'octets à écrire</param>
        /// <param name="start">Début en le long du premier octet</param>
        /// <returns>Nombre d'octets écrits</returns>
        protected virtual int Driver_Octal_Chain_Write(ulong chain, [In] byte[] buffer, int offset, int count, ulong  start)
        {
            CheckChainValidity(chain);
            //rien à écrire
            if (start > Driver_Octal_Chain_Max_User_Length) return 0;
            return Driver_Chain_Write(chain, buffer, offset, count, start, Driver_Octal_Chain_MaxCount);
        }
        /// <summary>
        /// Lit dans une chaine Octal à partir d'une start
        /// </summary>
        /// <param name="chain">Chaine à lire</param>
        /// <param name="buffer">Destination des données lues</param>
        /// <param name="offset">deplacement dans les données lues</param>
        /// <param name="count">nombre d'octets à lire</param>
        /// <param name="start">Decalage dans les données à partir du premier octet</param>
        /// <returns></returns>
        protected virtual int Driver_Octal_Chain_Read(ulong chain, [In,Out] byte[] buffer,int offset, int  count,ulong start)
        {
            CheckChainValidity(chain);
            //rien à lire
            if (start > Driver_Octal_Chain_Max_User_Length) return 0;
            //assigner count
            count = (int)Math.Min((ulong)count, Driver_Octal_Chain_Max_User_Length - start);
            return Driver_Chain_Read(chain, buffer, offset, count, start);
        }
        /// <summary>
        /// Change la taille d'une chaine octale
        /// </summary>
        /// <param name="chain">Cahine à changer</param>
        /// <param name="desiredBlockCount">Nombre de Block désirés</param>
        protected virtual void Driver_Octal_Chain_SetLength(ulong chain, byte desiredBlockCount)
        {
            CheckChainValidity(chain);
            //cancel care il n'y a rien à faire;
            if (desiredBlockCount >= 1 && desiredBlockCount < Driver_Octal_Chain_MaxCount)
            {
                // Missing blocks up to the wanted length are allocated on the way.
                int i = 1;
                for (; i < desiredBlockCount; i++)
                {
                    Driver_Chain_MoveNextAutoAllocate(ref chain);
                }
                // The old successor is read before the link is cut, so the blocks past the new end
                // can still be reached.
                ulong next = Driver_Chain_GetNext(chain);
                Driver_Chain_SetNext(chain, 0);
                chain = next;
                // At most the remaining slots of this octal chain are released. Blocks linked
                // beyond them belong to the next chain and are not followed.
                for (i = desiredBlockCount; i < Driver_Octal_Chain_MaxCount; i++)
                {
                    if (chain == 0) break;
                    next = Driver_Chain_GetNext(chain);
                    // Trimmed blocks go straight to the bitmap, not to the garbage lists.
                    Allocator_FreeBlock(chain);
                    chain = next;
                }
            }
        }
        #endregion

        #region Driver d'index
        /// <summary>
        /// Element d'un block d'index
        /// </summary>
        protected enum Index_BlockItem
        {
            /// <summary>
            /// Candidat du Block parent (si zero alors le block est la racine)
            /// </summary>
            BTree_Parent = 0,
            /// <summary>
            /// Candidat de l'Element de gauche
            /// </summary>
            BTree_Left = 1,
            /// <summary>
            /// Candidat de l'Element de droite
            /// </summary>
            BTree_Right = 2,
            /// <summary>
            /// Candidat du block suivant dans l'ordre pour avoir les block à la suite
            /// </summary>
            InOrder_NextIndex = 3
            //block de block sont à 4 -7
        }
        /// <summary>
        /// Candidat à l'offset nécessaire pour un element d'index donné
        /// </summary>
        /// <param name="item">Element</param>
        /// <returns>Candidat dans le block nécessaire pour cet element</returns>
        protected virtual ushort Driver_Index_Block_GetItemOffset(Index_BlockItem item)
        {
            // Only the four link slots map here. Data pointers use
            // Driver_Index_Block_GetDataOffset.
            int offset = (int)item;
            if (offset < 0 || offset > 3) throw new ArgumentOutOfRangeException("item");
            return (ushort)(offset * 8);
        }
        /// <summary>
        /// Candidat du data ptr dans un block d'index
        /// </summary>
        /// <param name="data_item">Element</param>
        /// <returns>Candit nécessaire pour ce candidat</returns>
        protected virtual ushort Driver_Index_Block_GetDataOffset(byte data_item)
        {
            if (data_item >= Driver_Index_Block_DataPtrsCount) throw new ArgumentOutOfRangeException("data_item");
            // Data pointer i sits after the four link slots. For example, data item 2 is at (4 +
            // 2) * 8 = byte 48.
            return (ushort)((4 + data_item) * 8);
        }
        /// <summary>
        /// Obtient une valeur dans un block d'index
        /// </summary>
        /// <param name="i_block">Block à candidater</param>
        /// <param name="offset">Offset où se situe le block</param>
        /// <returns></returns>
        protected virtual ulong Driver_Index_Block_GetValue(ulong i_block, ushort offset)
        {
            //vérification des parametres
            if (offset > StorageKernel.BlockSize - 8)
            {
                // Same bound as the garbage getter: the value must end inside the block.
                throw new ArgumentOutOfRangeException("offset");
            }
            //verrouillage
            lock (index_block_sync)
            {
                lock (IndexBuffer)
                {
                    // The whole block is read into the shared index buffer, then the one slot is
                    // decoded.
                    Kernel.Block_Low_Read(i_block, IndexBuffer, 0, IndexBuffer.Length);
                    return BitConvertionHelper.ReadUInt64(IndexBuffer, offset);
                }
            }
        }
        /// <summary>
        /// Donne une valeur à un candidat d'index
        /// </summary>
        /// <param name="i_block">Candidat du block d'index</param>
        /// <param name="offset">offset de donnee</param>
        /// <param name="value">valeur à ecrire</param>
        protected virtual void Driver_Index_Block_SetValue(ulong i_block, ushort offset, ulong value)
        {
            //vérification des parametres
            if (offset > StorageKernel.BlockSize - 8)
            {
                throw new ArgumentOutOfRangeException("offset");
            }
            //verrouillage pour la synchronisation
            lock (index_block_sync)
            {
                lock (IndexBuffer)
                {
                    // The value is staged at buffer offset 0 and written to the slot offset. Only
                    // those 8 bytes change on disk.
                    BitConvertionHelper.WriteUInt64(IndexBuffer, 0, value);
                    Kernel.Block_Low_Write(i_block, IndexBuffer, 0, 8, offset);
                }
            }
        }
        /// <summary>
        /// Obtient le path du dernier element de l'Index (element le plus à droite
        /// </summary>
        /// <param name="index">Index à lire</param>
        /// <returns>Path du dernier element</returns>
        protected virtual ulong Driver_Index_GetLastPath(ulong index)
        {
            // Returns the path of the index block that ends the chain of index blocks.
            CheckChainValidity(index);
            //Chainons à l'element le plus à droite
            lock (index_sync)
            {
                // First goes down right links, then follows the in-order links to the last index
                // block.
                ulong tmp_ptr = index;
                ulong tmp_next_ptr = 0;
                while (tmp_ptr != 0)//être sur qu'on ne lira pas une entrée inexistante
                {
                    tmp_next_ptr = Driver_Index_Block_GetValue(tmp_ptr, Driver_Index_Block_GetItemOffset(Index_BlockItem.BTree_Right));
                    if (tmp_next_ptr != 0)
                    {
                        tmp_ptr = tmp_next_ptr;
                    }
                    else
                    {
                        //break au dernier element de la race droite atteint (element avec tout les bits 1)
                        break;
                    }
                }
                // The in-order links can lead outside the right spine, so the walk continues from
                // wherever the right walk stopped.
                while (tmp_ptr != 0)
                {
                    tmp_next_ptr = Driver_Index_Block_GetValue(tmp_ptr, Driver_Index_Block_GetItemOffset(Index_BlockItem.InOrder_NextIndex));
                    if (tmp_next_ptr != 0)
                    {
                        tmp_ptr = tmp_next_ptr;
                    }
                    else
                    {
                        break;
                    }
                }
                //parcours à rebours
                ulong value = 0;
                int i = 0;
                while (tmp_ptr != 0)
                {
                    tmp_next_ptr = Driver_Index_Block_GetValue(tmp_ptr, Driver_Index_Block_GetItemOffset(Index_BlockItem.BTree_Parent));
                    if (tmp_next_ptr != 0)
                    {
                        if (Driver_Index_Block_GetValue(tmp_next_ptr, Driver_Index_Block_GetItemOffset(Index_BlockItem.BTree_Left)) == tmp_ptr)
                        {
                            value <<= 1;
                        }
                        else
                        {
                            //ajouter un bit à 1
                            value |= 1;
                            value <<= 1;
                        }
                        //liste un block en avant
                        tmp_ptr = tmp_next_ptr;
                        i++;
                    }
                    else
                    {
                        break;
                    }
                }
                // The bits were gathered leaf first. This loop reverses them into root-first
                // order.
                ulong final_value = 0;
                while (i >= 0)
                {
                    final_value |= value & 1;
                    if (i > 0)
                    {
                        value >>= 1;
                        final_value <<= 1;
                    }
                    i--;
                }
                return final_value;
            }
        }
        /// <summary>
        /// Recherche un element dans l'arbre en parcourant un path impair
        /// </summary>
        /// <param name="index">Index où chercher</param>
        /// <param name="path">Path impair à parcourir</param>
        /// <returns>Candidat de  "l'entrée binaire"</returns>
        protected virtual ulong Driver_Index_Search(ulong index, ulong path)
        {
            CheckChainValidity(index);
            ulong tmp_ptr = index;
            //désigne la valeur du path à désigner pour changer de block
            ulong path_length = 0;
            Path_Element element_candidate = Path_Element.Path_Unspecified;
            lock (index_sync)
            {
                // Stops as soon as a link is absent. The remaining steps of the path are not
                // taken.
                while (tmp_ptr != 0 && element_candidate != Path_Element.Path_End)
                {
                    element_candidate = Path_ParseNext(ref path,ref path_length, element_candidate);
                    switch (element_candidate)
                    {
                        case Path_Element.Path_Unspecified:
                            break;
                        case Path_Element.Path_End:
                            break;
                        case Path_Element.Path_Go_Left:
                            tmp_ptr = Driver_Index_Block_GetValue(tmp_ptr, Driver_Index_Block_GetItemOffset(Index_BlockItem.BTree_Left));
                            break;
                        case Path_Element.Path_Go_Right:
                            tmp_ptr = Driver_Index_Block_GetValue(tmp_ptr, Driver_Index_Block_GetItemOffset(Index_BlockItem.BTree_Right));
                            break;
                        default:
                            throw new InvalidOperationException("Imposssible Path Error !");
                    }
                }
                return tmp_ptr;
            }
        }
        /// <summary>
        /// Ajoute un element à un index en moyennant le path
        /// </summary>
        /// <param name="index">Index à modifier</param>
        /// <param name="path">Path à parcourir</param>
        /// <returns>Retourne le nouveau block cible</returns>
        protected virtual ulong Driver_Index_Add(ulong index, ulong path)
        {
            CheckChainValidity(index);
            ulong given_path = path;
            //parcours jusqu'à l'avant dérnier element
            ulong tmp_ptr = index;
            // Path 0 names the root itself, which always exists, so nothing is created.
            if (path == 0)
            {
                return index;
            }
            Path_Element element_candidate = Path_Element.Path_Unspecified;
            ulong tmp_next_ptr = 0;
            //désigne le block de données une fois terminé
            ulong created_block = 0;
            //désigne la valeur du path à désigner pour changer de block
            ulong path_length = 0;
            lock (index_sync)
            {
                while (element_candidate != Path_Element.Path_End)
                {
                    element_candidate = Path_ParseNext(ref path,ref path_length,element_candidate);
                    switch(element_candidate)
                    {
                        case Path_Element.Path_Unspecified:
                            break;
                        case Path_Element.Path_End:
                            //après que l'avant dernier element soit untelisé si created_block n'est rien alors l'element existe déjà
                            if (created_block == 0)
                            {
                                throw new Commons.DuplicateEntryNameException(string.Format("Une entrée avec le path {0} (en binnaire) existait déjà", given_path));
                            }
                            //l'element est le dernier on peut s'arrêter ici
                            break;
                        case Path_Element.Path_Go_Left:
                            tmp_next_ptr = Driver_Index_Block_GetValue(tmp_ptr, Driver_Index_Block_GetItemOffset(Index_BlockItem.BTree_Left));
                            if (tmp_next_ptr == 0)
                            {
                                //on peut créer si il n'y a plus rien à parcourir
                                if (path != 0)
                                {
                                    throw new InvalidOperationException(string.Format("Une des entrées parentes de celle pointée par le path {0} n'existe pas. Les éléments doivent être crées dans l'ordre", given_path));
                                }
                                //allocation du block
                                created_block = Allocator_AllocateBlock(Kernel.Page_GetPageForBlock(tmp_ptr));
                                //on peut creer l'entrée seulement si c'est le dernier element du parcours
                                Driver_Index_Block_SetValue(created_block, Driver_Index_Block_GetItemOffset(Index_BlockItem.BTree_Parent), tmp_ptr);
                                Driver_Index_Block_SetValue(tmp_ptr, Driver_Index_Block_GetItemOffset(Index_BlockItem.BTree_Left), created_block);
                            }
                            else
                            {
                                tmp_ptr = tmp_next_ptr;
                            }
                            break;
                        case Path_Element.Path_Go_Right:
                            tmp_next_ptr = Driver_Index_Block_GetValue(tmp_ptr, Driver_Index_Block_GetItemOffset(Index_BlockItem.BTree_Right));
                            if (tmp_next_ptr == 0)
                            {
                                //si il reste quelquechose à parcourir dans le path
                                if (path != 0)
                                {
                                    throw new InvalidOperationException(string.Format("Une des entrées parentes de celle pointée par le path {0} n'existe pas. Les éléments doivent être crées dans l'ordre", given_path));
                                }
                                //allocation du block
                                created_block = Allocator_AllocateBlock(Kernel.Page_GetPageForBlock(tmp_ptr));
                                //on peut creer l'entree seulement si c'est le dernier element du chemin et si le pointeur parent du fils de droite n'existe pas
                                Driver_Index_Block_SetValue(created_block, Driver_Index_Block_GetItemOffset(Index_BlockItem.BTree_Parent), tmp_ptr);
                                Driver_Index_Block_SetValue(tmp_ptr, Driver_Index_Block_GetItemOffset(Index_BlockItem.BTree_Right), created_block);
                            }
                            else
                            {
                                tmp_ptr = tmp_next_ptr;
                            }
                            break;
                        default:
                            throw new InvalidOperationException("Imposssible Path Error !");
                    }
                }
                //apparement il y a eu une erreur, donc on initialise une exception
                if (created_block == 0)
                {
                    throw new InvalidOperationException("Impossible ! created_block = 0");
                }
                return created_block;
            }
        }
        /// <summary>
        /// Créer une entrée au block d'index specifié à la condition que ce block d'index soit vide
        /// </summary>
        /// <param name="preferedPage">Page sur la quelle le block devrait candidater (peut être ignoré)</param>
        /// <returns>le block généré</returns>
        protected virtual ulong Driver_Index_Create(ulong preferedPage)
        {
            //allocation du block
            return Allocator_AllocateBlock(preferedPage);
        }
        /// <summary>
        /// Met un element et ses suivants dans le garbage
        /// </summary>
        /// <param name="index"></param>
        /// <param name="path"></param>
        protected virtual void Driver_Index_DeleteFrom(ulong index, ulong path)
        {
            CheckChainValidity(index);
            // Path 0 is the root. The root cannot be deleted this way, because it is the chain's
            // identity.
            if (path == 0) throw new ArgumentNullException("path");
            lock (index_sync)
            {
                lock (_deletedBlocksHistory)
                {
                    // The history is reused per call and is only consistent inside this lock.
                    _deletedBlocksHistory.Clear();
                    ulong block = Driver_Index_Search(index, path);
                    if (block == 0)
                    {
                        throw new KeyNotFoundException(String.Format("Le block avec le path {0} est introuvable", path));
                    }
                    ulong parent=0;
                    Driver_Index_SymbolicDelete(block, out parent);
                    // The preceding block's data and in-order links are cut, so the remaining
                    // chain ends at path - 1.
                    Driver_Index_SetNext(index, path - 1, 0, 0);
                    _deletedBlocksHistory.Add(block);
                    while (true)
                    {
                        block = Driver_Index_Block_GetValue(block, Driver_Index_Block_GetItemOffset(Index_BlockItem.InOrder_NextIndex));
                        if (block == 0) break; //quand il n'y a plus rien on peut sortir
                        parent = Driver_Index_Block_GetValue(block, Driver_Index_Block_GetItemOffset(Index_BlockItem.BTree_Parent));
                        // A block whose parent was already removed is still reachable through that
                        // parent. It is not detached separately, and the walk stops there.
                        if (_deletedBlocksHistory.Contains(parent))
                        {
                            break; //si le block precedent à dejà été supprimé on à plus de chaine à suivre
                        }
                        Driver_Index_SymbolicDelete(block, out parent);
                        _deletedBlocksHistory.Add(block);
                    }
                    //suppression dans la garbage collecteur
                    for (int i = 0; i < _deletedBlocksHistory.Count; i++)
                    {
                        // Freeing is deferred until all links have been read, because FreeIndex
                        // overwrites BTree_Parent, which the loop above still reads.
                        GarbageManager_FreeIndex(_deletedBlocksHistory[i]);
                    }
                }
            }
        }
        /// <summary>
        /// Change l'entrée suivante dans l'ordre
        /// </summary>
        /// <param name="path">path de l'element actuel</param>
        /// <param name="next_chain">Candidat de la premiere chaine suivante</param>
        /// <param name="next_index">Candidat du block d'index suivant</param>
        protected virtual void Driver_Index_SetNext(ulong index,ulong path, ulong next_chain, ulong next_index)
        {
            CheckChainValidity(index);
            ulong tmp_ptr = 0;
            lock (index_sync)
            {
                tmp_ptr = Driver_Index_Search(index,path);
                if (tmp_ptr == 0) throw new KeyNotFoundException(string.Format("Le block avec le path {0} est introuvable", path));
                // The last data slot is created if missing, so the link always lands at the end of
                // this index block's data.
                ulong next_block = Driver_Index_Data_Retrieve(tmp_ptr, (byte)(Driver_Index_Block_DataPtrsCount - 1), true);
                Driver_Octal_Chain_SetNext(next_block, next_chain);
                Driver_Index_Block_SetValue(tmp_ptr, Driver_Index_Block_GetItemOffset(Index_BlockItem.InOrder_NextIndex), next_index);
            }
        }
        /// <summary>
        /// Redefini la taille d'un block d'index (en le reduisant si necessaire)
        /// </summary>
        /// <param name="i_block">Block d'index à resizer</param>
        /// <param name="desiredTotalBlockCount">Redefinir la taille du block d'index. 
        /// le chiffre est limité au nombre de block max disponible</param>
        protected virtual void Driver_Index_Data_Resize(ulong i_block,byte desiredTotalBlockCount)
        {
            CheckChainValidity(i_block);
            //ajustement de la taille demandée
            desiredTotalBlockCount = Math.Max((byte)1, desiredTotalBlockCount);
            // The ceiling is 4 * 8 = 32 blocks, the capacity of one index block.
            if (desiredTotalBlockCount > Driver_Index_Block_DataPtrsCount * Driver_Index_Block_DataChain_MaxBlocksCount) throw new ArgumentOutOfRangeException("desiredTotalBlockCount > Driver_Index_Block_DataPtrsCount * Driver_Index_Block_DataChain_MaxBlocksCount");
            lock (index_sync)
            {
                //obtention des blocks de chaines
                for (byte i = 0; i < Driver_Index_Block_DataPtrsCount; i++)
                {
                    // Chains beyond the wanted count are released and their pointer cleared.
                    if (desiredTotalBlockCount == 0)
                    {
                        //si la taille demandée est zéro alors le block n'existe plus
                        GarbageManager_FreeChain(Driver_Index_Data_Retrieve(i_block, i, false), Driver_Index_Block_DataChain_MaxBlocksCount);
                        Driver_Index_Block_SetValue(i_block, Driver_Index_Block_GetDataOffset(i), 0);
                    }
                    else if (desiredTotalBlockCount < Driver_Octal_Chain_MaxCount)
                    {
                        //lire le block (création si nécessaire) puis ajuster sa longueur
                        Driver_Octal_Chain_SetLength(Driver_Index_Data_Retrieve(i_block, i, true), desiredTotalBlockCount);
                    }
                    else
                    {
                        //lire le block (création si nécessaire)
                        Driver_Index_Data_Retrieve(i_block, i, true);
                    }
                    //réduction de chiffre
                    if (desiredTotalBlockCount < Driver_Index_Block_DataChain_MaxBlocksCount)
                        desiredTotalBlockCount = 0;
                    else
                        desiredTotalBlockCount -= Driver_Index_Block_DataChain_MaxBlocksCount;
                }
            }
        }
        /// <summary>
        /// Recupere une chaine du bloc d'index, l'alloue si elle n'existe pas et que l'utilisateur le désire
        /// </summary>
        /// <param name="i_block">Block d'index</param>
        /// <param name="data_index">Index du Block de données</param>
        /// <param name="canCreate">Indique si l'utilisateur souhaite creer la chaine si elle n'existe pas</param>
        /// <returns>Block de données alloué</returns>
        protected virtual ulong Driver_Index_Data_Retrieve(ulong i_block, byte data_index, bool canCreate)
        {
            CheckChainValidity(i_block);
            lock (index_sync)
            {
                //obtenir  le block de donnees
                ulong block = Driver_Index_Block_GetValue(i_block, Driver_Index_Block_GetDataOffset(data_index));
                //créer la chaine si nécessaire
                if (block == 0 && canCreate)
                {
                    block = Allocator_AllocateBlock(Kernel.Page_GetPageForBlock(i_block));
                    Driver_Index_Block_SetValue(i_block, Driver_Index_Block_GetDataOffset(data_index), block);
                    // A new chain is linked behind the previous data slot's octal chain, creating
                    // that one too if needed, so the data slots always form one continuous chain.
                    if (data_index > 0)
                    {
                        ulong previouous_block = Driver_Index_Data_Retrieve(i_block, (byte)(data_index - 1), true);
                        Driver_Octal_Chain_SetNext(previouous_block, block);
                    }
                }
                return block;
            }
        }
        /// <summary>
        /// Counts the blocks of one data chain, stopping at
        /// Driver_Index_Block_DataChain_MaxBlocksCount so blocks of the next linked chain are not
        /// counted. An absent chain counts as 0.
        /// </summary>
        protected virtual byte Driver_Index_Data_UsedSize(ulong i_block, byte data_index)
        {
            CheckChainValidity(i_block);
            //obtenir  le block de donnees
            lock (index_sync)
            {
                ulong block = Driver_Index_Data_Retrieve(i_block, data_index, false);
                //si  il n'y a pas de block on retourne 0
                if (block == 0) return 0;
                byte additional = 0;
                for (byte i = 0; i < Driver_Index_Block_DataChain_MaxBlocksCount; i++)
                {
                    additional++;
                    if (!Driver_Chain_MoveNext(ref block))
                    {
                        break;
                    }
                }
                return additional;
            }
        }
        /// <summary>
        /// Supprime un element à partir sans libérer la mémoire
        /// </summary>
        /// <param name="i_block">Block à modifier</param>
        /// <param name="parent">Pointeur Parent</param>
        protected virtual void Driver_Index_SymbolicDelete(ulong i_block, out ulong parent)
        {
            parent = Driver_Index_Block_GetValue(i_block, Driver_Index_Block_GetItemOffset(Index_BlockItem.BTree_Parent));
            // A block that is not the left child is taken to be the right child.
            if (Driver_Index_Block_GetValue(parent, Driver_Index_Block_GetItemOffset(Index_BlockItem.BTree_Left)) == i_block)
            {
                Driver_Index_Block_SetValue(parent, Driver_Index_Block_GetItemOffset(Index_BlockItem.BTree_Left),0);
            }
            else
            {
                Driver_Index_Block_SetValue(parent, Driver_Index_Block_GetItemOffset(Index_BlockItem.BTree_Right),0);
            }
        }
        #endregion

        #region Driver de haut niveau
        /// <summary>
        /// Fait un lock sur l'objet pondant le temps de l'exécution
        /// </summary>
        protected object hl_sync = new object();
        /// <summary>
        /// Defini le nombre minumum de block que la chaine devrait avoir
        /// </summary>
        /// <param name="chain">chaine à ajuster</param>
        /// <param name="desiredBlockCount">nombre de block desirée</param>
        protected virtual void Chain_SetBlockCount(ulong chain, ulong desiredBlockCount) //Chaines candidates à l'allocation
        {
            CheckChainValidity(chain);
            // At least one block must remain, since block 0 of the chain is its root.
            if (desiredBlockCount == 0) throw new ArgumentNullException("desiredBlockCount");
            lock (hl_sync)
            {
                //primo recuperation du block potentiel
                ulong path = 0;
                //recuperation de la longueur du path
                path = desiredBlockCount / (ulong)(Driver_Index_Block_DataPtrsCount * Driver_Index_Block_DataChain_MaxBlocksCount);
                //obtention du dernier block disponible dans l'index
                ulong maxPath = Driver_Index_GetLastPath(chain);
                if (maxPath > path)
                {
                    //supprimer le path inutile
                    Driver_Index_DeleteFrom(chain, (path + 1));
                    maxPath = path;
                }
                else if (maxPath < path)
                {
                    //assigner le premier index disponible pour candidater la chaine
                    ulong _candidate_tmp_block = 0;
                    //prémablement on assigne la valeur minimumalle de l'index
                    while (maxPath < path)
                    {
                        // Index blocks are added one path at a time because Driver_Index_Add
                        // refuses to create across gaps.
                        _candidate_tmp_block = Driver_Index_Add(chain, maxPath + 1);
                        //on ne candidate pas la valeur de l'index
                        Driver_Index_SetNext(chain, maxPath, Driver_Index_Data_Retrieve(_candidate_tmp_block, 0, true), _candidate_tmp_block);
                        maxPath++;
                    }
                }
                //le maximum de chaine de block
                byte maximum_block = (byte)(desiredBlockCount % (ulong)(Driver_Index_Block_DataPtrsCount * Driver_Index_Block_DataChain_MaxBlocksCount));
                // A remainder of 0 is raised to 1, the minimum Driver_Index_Data_Resize accepts.
                maximum_block = Math.Max((byte)1, maximum_block);
                Driver_Index_Data_Resize(Driver_Index_Search(chain,maxPath), maximum_block);
            }
        }
        /// <summary>
        /// Obtient le nombre de blocks alloués à la chaine, ce nombre est approximatif et doit etre ajusté
        /// </summary>
        /// <param name="chain">Chaine à lire</param>
        /// <returns>Nombre de blocks presque exact</returns>
        protected virtual ulong Chain_GetBlockCount(ulong chain)
        {
            CheckChainValidity(chain);
            lock (hl_sync)
            {
                //obtention du dernier block disponible dans l'index
                ulong maxPath = Driver_Index_GetLastPath(chain);
                ulong tmp_block_count;
                ulong additional_block = 0;
                if (maxPath != 0)
                {
                    //partie haute
                    tmp_block_count = maxPath;
                    tmp_block_count *= (ulong)(Driver_Index_Block_DataPtrsCount * Driver_Index_Block_DataChain_MaxBlocksCount);
                }
                else
                {
                    tmp_block_count = 0;
                }
                ulong block = Driver_Index_Search(chain, maxPath);
                //partie basse
                for (byte i = 0; i < Driver_Index_Block_DataPtrsCount; i++)
                {
                    // Each data chain is counted separately, up to 8 blocks each.
                    additional_block += Driver_Index_Data_UsedSize(block, i);
                }
                additional_block += tmp_block_count;
                return additional_block;
            }
        }
        #endregion

        #region IDSAllocator (Retour Driver)
        /// <summary>
        /// Alloue un Block dans la Base de Donnee
        /// </summary>
        /// <returns>Block alloué</returns>
        public virtual ulong Chain_Alloc()
        {
            // A single-block chain is just a bare index root, with no data chains yet.
            return Chain_Alloc(1);
        }
        /// <summary>
        /// Alloue une chaine dans la base de donnée
        /// </summary>
        /// <param name="desiredBlockCount">Nombre de Block que la chaines devrait avoir</param>
        /// <returns>Block alloué dans la Base de Donnée</returns>
        public virtual ulong Chain_Alloc(ulong desiredBlockCount)
        {
            return Chain_Alloc(0, desiredBlockCount);
        }
        /// <summary>
        /// Alloue un Block de Données dans la base de données
        /// </summary>
        /// <param name="preferedPage">Page de préférence sur la quelle l'allocation devrait candidater</param>
        /// <returns>Block alloué dans la base de données</returns>
        public virtual ulong Chain_Alloc(ulong preferedPage, ulong desiredBlockCount)
        {
            // Counts below 1 are rejected because the root block always exists.
            if (desiredBlockCount < 1) throw new ArgumentOutOfRangeException("desiredBlockCount < 1");
            lock (hl_sync)
            {
                ulong ret = Allocator_AllocateBlock(preferedPage);
                if (desiredBlockCount > 1)
                {
                    Chain_SetBlockCount(ret, desiredBlockCount);
                }
                return ret;
            }
        }
        /// <summary>
        /// Supprime une chaine du block de manière efficace
        /// </summary>
        /// <param name="chain">Chaine à supprimer</param>
        public virtual void Chain_Release(ulong chain)
        {
            CheckChainValidity(chain);
            // Only the root is queued. Its subtree and data are released when the block is reused.
            Allocator_FreeChain(chain);
        }
        /// <summary>
        /// Lit une chaine dans le block de donnee
        /// </summary>
        /// <param name="chain">Chaine à lire</param>
        /// <param name="buffer">Buffer de destination</param>
        /// <param name="offset">deplacement dans les données de la chaine</param>
        /// <param name="count">nombre d'octets à lire</param>
        /// <param name="start">Decalage à partir du premier octet dans ma chaine</param>
        /// <returns>Nombre d'octets lus</returns>
        public virtual int Chain_Read(ulong chain, [In, Out] byte[] buffer, int offset, int count, ulong start)
        {
            CheckChainValidity(chain);
            if (count < 1) return 0;
            lock (hl_sync)
            {
                //recuperation du block potentiel
                ulong path_candidate = start / Driver_Index_Block_IndexedSize;
                //recuperation de l'index potentiel
                ulong candidate_index = Driver_Index_Search(chain,path_candidate);
                // An offset past the allocated index blocks reads 0 bytes rather than failing.
                if (candidate_index == 0) return 0; //l'index candidat n'existe pas sortie
                start-= path_candidate * Driver_Index_Block_IndexedSize;
                //recuperation du block de chaines
                byte page_candidate = 0;
                ulong chain_candidate = Driver_Index_Data_Retrieve(candidate_index, 0, false);
                // The remainder is moved across data chains of 8 * D bytes each, then the read
                // continues inside the chosen chain.
                while (start > (ulong)(Driver_Index_Block_DataChain_MaxBlocksCount * ChainAllocatableData))
                {
                    page_candidate++;
                    chain_candidate = Driver_Index_Data_Retrieve(candidate_index, page_candidate, false);
                    //sauter un course de block de données
                    start -= (ulong)(Driver_Index_Block_DataChain_MaxBlocksCount * ChainAllocatableData);
                }
                // A data slot that was never created ends the read with 0.
                if (chain_candidate == 0) return 0;//block de chaine introuvable, sortie
                // The data chains are linked end to end, so the read can continue past the first
                // chain into the following ones.
                return Driver_Chain_Read(chain_candidate, buffer, offset, count, start);
            }
        }
        /// <summary>
        /// Ecrit dans une chaine de block avec la possibilité d'allocation automatique
        /// </summary>
        /// <param name="chain">chaine à écrire</param>
        /// <param name="buffer">Buffer de données</param>
        /// <param name="offset">Déplacement dans le tampon</param>
        /// <param name="count">nombre d'octets à écrire</param>
        /// <param name="start">Début en le long du premier octet</param>
        /// <returns>Nombres d'octets confirmements écrits</returns>
        public virtual int Chain_Write(ulong chain, [In] byte[] buffer,int offset, int count, ulong start)
        {
            CheckChainValidity(chain);
            if (count < 1) return 0;
            // The requested count is what gets returned, not a tally of the bytes the loop wrote.
            int count_receiver = count;
            lock (hl_sync)
            {
                //recuperation du block potentiel
                ulong path_candidate = start / Driver_Index_Block_IndexedSize;
                //recuperation de l'index potentiel
                ulong candidate_index = Driver_Index_Search(chain, path_candidate);
                // Missing index blocks up to the target are created in order, each linked behind
                // the previous one.
                if (candidate_index == 0)
                {
                    ulong maxPath = Driver_Index_GetLastPath(chain);
                    //prémablement on assigne la valeur minimumalle de l'index
                    while (maxPath < path_candidate)
                    {
                        candidate_index = Driver_Index_Add(chain, maxPath + 1);
                        //on candidate la valeur de l'index
                        Driver_Index_SetNext(chain, maxPath, Driver_Index_Data_Retrieve(candidate_index, 0, true), candidate_index);
                        maxPath++;
                    }
                }
                // The offset is made relative to the chosen index block.
                start = start - (path_candidate * Driver_Index_Block_IndexedSize);
                //recuperation du block de chaines
                ulong chain_candidate = 0;
                int local_count;
                while (count > 0)
                {
                    for (byte page_candidate = 0; page_candidate < Driver_Index_Block_DataPtrsCount; page_candidate++)
                    {
                        if (count < 1) break;
                        chain_candidate = Driver_Index_Data_Retrieve(candidate_index, page_candidate, true);
                        // Each data chain takes at most its octal capacity. The rest carries into
                        // the next slot.
                        local_count = Driver_Octal_Chain_Write(chain_candidate, buffer, offset, count, start);
                        // The start offset is used up by each chain it skips. Once the data
                        // begins, later chains are written from offset 0.
                        if (start > Driver_Octal_Chain_Max_User_Length)
                        {
                            start -= Driver_Octal_Chain_Max_User_Length;
                        }
                        else
                            start = 0;
                        offset += local_count;
                        count -= local_count;
                    }
                    if (count < 1) break;
                    path_candidate++;
                    // Writing goes on in the next index block, which is created and linked if
                    // absent.
                    chain_candidate = Driver_Index_Block_GetValue(candidate_index, Driver_Index_Block_GetItemOffset(Index_BlockItem.InOrder_NextIndex));
                    if (chain_candidate == 0)
                    {
                        candidate_index = Driver_Index_Add(chain, path_candidate);
                        Driver_Index_SetNext(chain, path_candidate - 1, Driver_Index_Data_Retrieve(candidate_index, 0, true), candidate_index);
                    }
                    else
                    {
                        candidate_index = chain_candidate;
                    }
                }
                return count_receiver;
            }
        }
        /// <summary>
        /// Obtient la taille de la chaine
        /// </summary>
        /// <param name="chain">Chaine à lire</param>
        /// <returns>Taille de la chaine en bytes</returns>
        public virtual ulong Chain_GetLength(ulong chain)
        {
            ulong l_block = Chain_GetBlockCount(chain);
            // The length is a whole number of blocks times the data per block, not the last byte
            // written.
            return l_block * ChainAllocatableData;
        }
        /// <summary>
        /// Defini la taille de la chaine
        /// </summary>
        /// <param name="chain">Chaine à traiter</param>
        /// <param name="desiredLength">Taille désirée en bytes de la chaine</param>
        public virtual void Chain_SetLength(ulong chain, ulong desiredLength)
        {
            // One block is always added. For example, a length of 0 asks for 1 block, and a length
            // of exactly D asks for 2.
            ulong block_count = (desiredLength / ChainAllocatableData) + 1;
            Chain_SetBlockCount(chain, block_count);
        }
        /// <summary>
        /// Efface le contenu d'une chaine
        /// </summary>
        /// <param name="chain">Chaine à effacer</param>
        /// <param name="startPos">Position de démarrage</param>
        /// <param name="maxCount">Nombre d'octets écrits</param>
        public virtual void Chain_Clear(ulong chain, ulong startPos, ulong maxCount)
        {
            if (chain == 0) throw new ArgumentNullException("userData");
            // A count of 0 clears nothing.
            if (maxCount < 1) return;
            lock (hl_sync)
            {
                // Clearing stops at the allocated length. It never extends the chain.
                ulong client_space = Chain_GetLength(chain);
                int real_count = 0;
                int local_count = 0;
                //effacer jusqu'à EOF
                for (; startPos < client_space && maxCount > 0; startPos += (ulong)real_count, maxCount -= (ulong)local_count)
                {
                    // Each pass is bounded by the remaining count, the zero buffer's size and the
                    // space left before the end.
                    local_count = (int)Math.Min(Int32.MaxValue, maxCount);
                    if (local_count > NullBytesBuffer.Length)
                        local_count = NullBytesBuffer.Length;
                    if ((client_space - startPos) < Int32.MaxValue)
                    {
                        if (local_count > (int)(client_space - startPos))
                            local_count = (int)(client_space - startPos);
                    }
                    real_count = Chain_Write(chain, NullBytesBuffer, 0, local_count, startPos);
                    // A pass that writes nothing would loop forever, so it is treated as an error.
                    if (real_count < 1)
                        throw new InvalidOperationException("Clear Error");
                }
            }
        }
        #endregion

        #region Utilitaires d'ecriture
        /// <summary>
        /// Tampon à utiliser avec precaution dans les fonctions de l'utilisateur exclusivement
        /// </summary>
        protected virtual byte[] UtilsBuffer
        {
            get 
            {
                lock (_utilsBufferLock)
                {
                    // Created on first use. One buffer is as large as a whole index block's data.
                    if (_utilsBuffer == null) _utilsBuffer = new byte[Driver_Index_Block_IndexedSize];
                }
                return _utilsBuffer;
            }
        }
        /// <summary>
        /// Tampon commun pour les string
        /// </summary>
        protected virtual byte[] StringCommonBuffer
        {
            get
            {
                lock (_stringBufferLock)
                {
                    // Sized for the largest string allowed, so any valid string fits in one read.
                    if (_stringCommonBuffer == null) _stringCommonBuffer = new byte[MaxStringLength];
                }
                return _stringCommonBuffer;
            }
        }
        /// <summary>
        /// Object utilisé pour lock l'accès à l'initialisation du tampon dans UtilsBuffer
        /// </summary>
        private object _utilsBufferLock = new object();
        /// <summary>
        /// Object utilisé pour lock l'accès à l'initialisation du tampon dans StringCommonBuffer
        /// </summary>
        private object _stringBufferLock = new object();
        /// <summary>
        /// Tampon réel stockant la matériellité de UtilsBuffer
        /// </summary>
        private byte[] _utilsBuffer = null;
        /// <summary>
        /// Tampon réel stockant la matélarité de StringCommonBuffer
        /// </summary>
        private byte[] _stringCommonBuffer = null;
        /// <summary>
        /// Taille max que peut avoir un string en bytes
        /// </summary>
        public static ulong MaxStringLength {
            get 
            {
                // Strings are limited to one page's worth of blocks in bytes.
                return (ulong)(StorageKernel.PageSize * StorageKernel.blockSize);
            } 
        }
        #endregion

        #region IDSAllocator (best-optimized methodes)
        /// <summary>
        /// Vérifie les corruption dans la chaine
        /// </summary>
        /// <param name="blockId">ID du block</param>
        public virtual void Chain_CheckInvalidBlock(ulong blockId)
        {
            CheckChainValidity(blockId);
        }
        /// <summary>
        /// Assure pour un Block donné l'existance de suffisament de 
        /// block alloués pour recevoir += 'newBlockCount' octets de données
        /// </summary>
        /// <param name="blockId">Block</param>
        /// <param name="newBlockCount">Nombre Total de block, besoin mimnimum de 1</param>
        public virtual void Chain_AdjustCount(ulong blockId,ulong newBlockCount)
        {
            if (newBlockCount < 1) throw new ArgumentOutOfRangeException("newBlockCount < 1");
            Chain_SetBlockCount(blockId, newBlockCount);
        }
        /// <summary>
        /// Donne le nombre de Blocks alloués à la chaine
        /// </summary>
        /// <param name="blockStart">chaine à lire</param>
        /// <returns>Nombre de block de la chaine</returns>
        public virtual ulong Chain_Count(ulong blockStart)
        {
            return Chain_GetBlockCount(blockStart);
        }
        /// <summary>
        /// Donne la Taille de la chaine
        /// </summary>
        /// <param name="blockStart">Chaine à lire</param>
        /// <returns>Taille de la chaine (en bytes)</returns>
        public virtual ulong Chain_Length(ulong blockStart)
        {
            return Chain_GetLength(blockStart);
        }
        /// <summary>
        /// Ecrit dans une chaine de block avec la possibilité d'allocation automatique
        /// </summary>
        /// <param name="blockId">chaine à écrire</param>
        /// <param name="buffer">Buffer de données</param>
        /// <param name="offset">Déplacement dans le tampon</param>
        /// <param name="count">nombre d'octets à écrire</param>
        /// <param name="start">Début en le long du premier octet</param>
        /// <param name="autoExtend">Indiquer si l'utilisateur souhaite autoextend la chaine</param>
        /// <returns>Nombres d'octets confirmements écrits</returns>
        [Obsolete("autoExtend est toujours considéré comme true")]
        public virtual int Chain_Write(ulong blockId, [In] byte[] buffer, int offset, int count, ulong start, bool autoExtend)
        {
            // The autoExtend argument plays no role here. Writes always extend the chain.
            if (count <= 0) return 0;
            Chain_Write(blockId, buffer, offset, count, start);
            return count;
        }
        #endregion

        #region Méthodes IDSAllocator presque totalement Obsolètes
        /// <summary>
        /// Retourne le block suivant d'un block donné
        /// </summary>
        /// <param name="blockId">Block à obtenir le suivant</param>
        /// <returns>Block suivant chaine suivante du block maitre</returns>
        public virtual ulong Stat_Chain_GetNext(ulong blockId)
        {
            return Driver_Chain_GetNext(blockId);
        }
        /// <summary>
        /// Compare deux string de manière rapide
        /// </summary>
        /// <param name="a">Chaine a</param>
        /// <param name="b">Chaine b</param>
        /// <returns>Egalité de chaine</returns>
        public virtual bool StringEqual(string a, string b)
        {
            // The comparison ignores case and uses ordinal rules, not culture-specific ones.
            return StringComparer.OrdinalIgnoreCase.Equals(a, b);
        }
        /// <summary>
        /// Lit un string dans le Blockall a spécifié
        /// </summary>
        /// <param name="blockStart">Block à lire le string</param>
        /// <param name="start">Position de départ</param>
        /// <returns>Chaine lue</returns>
        public virtual string Utils_Chain_ReadString(ulong blockStart, ulong start)
        {
            return Utils_Chain_ReadString(blockStart, ref start);
        }
        /// <summary>
        /// Lit un string dans le Blockall a spécifié et met à jour la position de start à la fin du string
        /// </summary>
        /// <param name="blockStart">Block à lire le string</param>
        /// <param name="start">Position de départ (position à jour à la fin du block)</param>
        /// <returns>Chaine lue</returns>
        public virtual string Utils_Chain_ReadString(ulong blockStart, ref ulong start)
        {
            Chain_CheckInvalidBlock(blockStart);
            uint count = 0;
            int local_real_length_of_buffer = 0;
            lock (UtilsBuffer)
            {
                // A prefix that cannot be read in full means there is no string at this position.
                if (Chain_Read(blockStart, UtilsBuffer, 0, 4, start) < 4)
                    throw new Luna.StorageApis.ChainStringInvalidDataException("Impossible de lire la chaine à partir du block spécifié");
                count = BitConvertionHelper.ReadUInt32(UtilsBuffer, 0);
            }
            try
            {
                //placement à vide
                if (count < 1) return ""; //chaine vide rapidement
                //vérifier que count est significatif
                if (count > MaxStringLength)
                {
                    throw new Luna.StorageApis.ChainStringInvalidDataException(String.Format("La chaine contient {0} caractères alors qu'elle ne peut avoir qu'au plus {1} caractères",count,MaxStringLength));
                }
                lock (StringCommonBuffer)
                {
                    // A short read means the chain ends before the declared length.
                    if ((local_real_length_of_buffer = (Chain_Read(blockStart, StringCommonBuffer, 0, (int)count, start + 4))) != (int)count)
                        throw new Luna.StorageApis.ChainStringInvalidDataException(String.Format("Une erreur est survenue pendant la lecture de la chaine. Le block est trop court ou les données ne sont pas valides. {0} octets obtenus, {1} attendus", local_real_length_of_buffer, count));
                    return Utils_StandardTextEncoding.GetString(StringCommonBuffer, 0, local_real_length_of_buffer);
                }
            }
            finally
            {
                // This runs even when a length check throws, so start moves past the declared
                // length in that case too.
                start += count + 4;
            }
        }
        public virtual void Utils_Chain_WriteString(ulong blockStart, ulong start, string value, bool autoTrim)
        {
            Utils_Chain_WriteString(blockStart, ref start, value, autoTrim);
        }
        public virtual void Utils_Chain_WriteString(ulong blockStart, ref ulong start, string value, bool autoTrim)
        {
            Chain_CheckInvalidBlock(blockStart);
            // A null string is stored as an empty one, so reading it back gives "" rather than
            // null.
            if (value == null) value = "";
            byte[] bytes = Utils_StandardTextEncoding.GetBytes(value);
            // The limit applies to the encoded bytes, not to the character count.
            if (bytes.Length > (int)MaxStringLength)
                throw new Luna.StorageApis.ChainStringInvalidDataException(String.Format("La chaine contient {0} caractères alors qu'elle ne peut avoir qu'au plus {1} caractères", bytes.Length, MaxStringLength));
            ulong line_position = start + (ulong)bytes.Length + 4;
            // The blocks needed to hold everything up to the end of the string, using the same
            // one-block margin as Chain_SetLength.
            ulong required_block_count = (line_position / ChainAllocatableData) + 1;
            //écrire la longueur de la chaine
            lock (UtilsBuffer)
            {
                BitConvertionHelper.WriteUInt32(UtilsBuffer, 0, (uint)bytes.Length);
                // The prefix is written first, in its own 4 bytes, before the string body.
                Chain_Write(blockStart, UtilsBuffer, 0, 4, start);
            }
            //ecrire la chaine
            Chain_Write(blockStart, bytes, 0, bytes.Length, start + 4);
            if (autoTrim)
            {
                // autoTrim resizes the chain to fit this string, dropping any blocks past it.
                Chain_AdjustCount(blockStart, required_block_count);
            }
            //configurer done même si ce ne sera pas juste
            start += (ulong)(bytes.Length + 4);
        }


       /// <summary>
       /// Set to UTF-8 in the constructor. Reading and writing must use the same encoding.
       /// </summary>
       public virtual Encoding Utils_StandardTextEncoding{ get; set; }

        /// <summary>
        /// Ecrit depuis un stream dans un block
        /// </summary>
        /// <param name="source">Source</param>
        /// <param name="targetBlock">Block de destination</param>
        /// <param name="start">Position d'écriture dans le block</param>
        /// <param name="count">nombre d'octets à copier</param>
        public virtual void Utils_ReadToChain(IDSBasicStream source, ulong targetBlock, ulong start, long count)
        {
            // Copies in pieces of at most one UtilsBuffer, advancing the chain position by what
            // the source returned.
            if (count <= 0) return;
            int local = 0;
            lock (UtilsBuffer)
            {
                for (; (count >= 0); Chain_Write(targetBlock, UtilsBuffer, 0, local, start), start += (ulong)local, count -= local)
                {
                    // A source that returns 0 ends the copy, even if count is not yet reached.
                    local = source.Read(UtilsBuffer, 0, (int)Math.Min(UtilsBuffer.Length, count));
                    if (local == 0)
                    {
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Lit depuis un block vers un stream
        /// </summary>
        /// <param name="sourceBlock">Source</param>
        /// <param name="target">Destination</param>
        /// <param name="start">Début de lecture depuis source</param>
        /// <param name="count">nombre d'octets à copier</param>
        public virtual void Utils_WriteFromChain(ulong sourceBlock, IDSBasicStream target, ulong start, long count)
        {
            // Mirror of Utils_ReadToChain: pieces of at most one UtilsBuffer, ending when the
            // chain yields nothing more.
            if (count <= 0) return;
            int local = 0;
            lock (UtilsBuffer)
            {
                for (; (count >= 0); target.Write(UtilsBuffer, 0, local), count -= local, start += (ulong)local)
                {
                    // Chain_Read returns 0 past the allocated data, which ends the copy.
                    local = Chain_Read(sourceBlock, UtilsBuffer, 0, (int)Math.Min(UtilsBuffer.Length, count), start);
                    if (local == 0)
                    {
                        break;
                    }
                }
            }

        }
        #endregion
    }
}
