#region

using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using System.IO;
using DaldeVia.Luna.Commons;

#endregion

namespace DaldeVia.Luna.Extenso
{
    /// <summary>
    /// Classe abstraite globale de gestion des entités physiques graphiques de type arbre
    /// </summary>
    public class ExtensoTreeManager
    {

        #region Header & CheckTreeFile

        /// <summary>
        /// Signature du fichier, elle est positionnée au début du fichier et spécifie que le fichier est un fichier Extenso.
        /// </summary>
        public static readonly string Header_Signature = "DaldeVia Extenso";

        /// <summary>
        /// La taille max prise par la signature dans le fichier.
        /// </summary>
        public static readonly ushort Header_Signature_MaxSize = 48;

        /// <summary>
        /// Un nombre magique positionné dans l'entête du fichier, ce nombre permet de dire si le fichier est correct
        /// </summary>
        public static readonly uint Header_Magic = 1990;

        /// <summary>
        /// Version actuelle de la structure Extenso dans l'entête du fichier.
        /// </summary>
        public static readonly uint Header_Version = 1;

        /// <summary>
        /// Nom de la racine des nodes alternatives
        /// </summary>
        protected static readonly string str_alternative_root = "$a";

        /// <summary>
        /// Nom de la racine des nodes enfants
        /// </summary>
        protected static readonly string str_childs_root = "$c";

        /// <summary>
        /// Nom de la racine des nodes indexées
        /// </summary>
        protected static readonly string str_indexed_root = "$i";


        /// <summary>
        /// Ces données sont écrites au début du fichier pour aider les programmes à dire si
        /// un fichier est valide ou pas avant d'atteindre le niveau ExtensoTree.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class ExtensoTreeHeader
        {
            /// <summary>
            /// Indicateur binaire du fichier permettant d'identifier les fichiers de type ExtensoTree.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 48)]
            public string Signature;

            /// <summary>
            /// Nombre magique permettant de contrôler la fiabilité du fichier en question.
            /// </summary>
            public uint Magic;

            /// <summary>
            /// Version de l'API utilisée pour le codage des données
            /// </summary>
            public uint Version;

            /// <summary>
            /// Fixed 48-character field like Signature; longer strings are cut when marshalled.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 48)]
            public string Generator;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 48)]
            public string OriginatedPlatform;

            /// <summary>
            /// Creation time stored as DateTime ticks.
            /// </summary>
            public long CreationDate;

            /// <summary>
            /// Set to DateTime.MinValue ticks at creation until the first Flush.
            /// </summary>
            public long LastCommitDate;

            /// <summary>
            /// Page count of the kernel at the last Flush.
            /// </summary>
            public ulong LastCommitPagesCount;

            /// <summary>
            /// First block of the node id manager; 0 makes CheckHeader reject the file.
            /// </summary>
            public ulong RootBlock_IdsManager;

            /// <summary>
            /// Id of the user root node; must be non-zero.
            /// </summary>
            public ulong NodeId_RootPublicNode;

            /// <summary>
            /// Id of the system root node; must be non-zero.
            /// </summary>
            public ulong NodeId_RootSystemNode;

            /// <summary>
            /// Selects the text encoding set on the chain manager when the file is opened.
            /// </summary>
            public ExtensoStringsFormat StringsFormat;

            /// <summary>
            /// Padding bytes kept so the header layout stays fixed.
            /// </summary>
            public byte Reserved1;
            public byte Reserved2;
            public byte Reserved3;

            /// <summary>
            /// Written as 0 at creation.
            /// </summary>
            public ulong ReservedDataSize;

            /// <summary>
            /// Constructeur par défaut
            /// </summary>
            public ExtensoTreeHeader()
            {
            }
        }

        /// <summary>
        /// Format de codage des chaînes dans le fichier
        /// </summary>
        public enum ExtensoStringsFormat : byte
        {
            /// <summary>
            /// Values are stored as one byte in the header; the constructor rejects any other
            /// value.
            /// </summary>
            ASCII = 1,
            Unicode = 2,
            BigEndianUnicode = 3,
            UTF8 = 4,
            UTF32 = 5,
        }

        /// <summary>
        /// Type d'une node
        /// </summary>
        public enum NodeType : byte
        {
            /// <summary>
            /// Stored in attribute 0 of a node's data block; a node with no data block reads as
            /// NormalNode (0).
            /// </summary>
            NormalNode = 0,
            RootNode = 1,
            InternalNode = 2,
            AlternativeRoot = 3,
            /// <summary>
            /// Node_LL_ParseNodeType rejects any byte above 4.
            /// </summary>
            IndexedNode = 4,
        }


        /// <summary>
        /// Permet de sauvegarder un header dans un buffer
        /// </summary>
        /// <param name="buffer">Buffer qui reçoit le header</param>
        /// <param name="header">Header à sauvegarder</param>
        public static void Header_Static_Commit([In, Out] byte[] buffer, ExtensoTreeHeader header)
        {
            // The buffer must be at least the marshalled header size, or Marshal.Copy throws.
            if (buffer == null) throw new ArgumentNullException("buffer");
            if (header == null) throw new ArgumentNullException("header");
            // Size is the marshalled layout size, not the managed object size.
            int needed = Marshal.SizeOf(typeof (ExtensoTreeHeader));
            IntPtr ptr = Marshal.AllocHGlobal(needed);
            try
            {
                // fDeleteOld is true although the block is freshly allocated and uninitialised.
                Marshal.StructureToPtr(header, ptr, true);
                // The native block is freed in finally even if copying fails.
                Marshal.Copy(ptr, buffer, 0, needed);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// Permet de charger le header minimal permettant d'identifier les fichiers PhysicalGraph
        /// </summary>
        /// <param name="buffer">Buffer à charger en tant qu'entête physique</param>
        /// <param name="header"></param>
        public static void Header_Static_Load([In] byte[] buffer, ExtensoTreeHeader header)
        {
            //Si le buffer ou le header sont null, on lève une exception
            if (buffer == null) throw new ArgumentNullException("buffer");
            // The header object is filled in place, so the caller owns and supplies it.
            if (header == null) throw new ArgumentNullException("header");

            //Taille du header à charger
            int needed = Marshal.SizeOf(typeof (ExtensoTreeHeader));

            //La position dans laquelle on copie les données
            IntPtr ptr = Marshal.AllocHGlobal(needed);

            // Unmanaged memory must be freed on every path, including a short buffer throwing in
            // Marshal.Copy.
            try
            {
                //copie du buffer dans la zone mémoire non managée
                Marshal.Copy(buffer, 0, ptr, needed);

                //Copie des données non managées dans l'objet header mis en paramètre
                Marshal.PtrToStructure(ptr, header);
            }
                //A la fin, on libère la mémoire non managée
            finally
            {
                // Freed after PtrToStructure has copied everything into the managed header.
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// Initialise la tête physique du fichier.
        /// </summary>
        /// <param name="chainManager">Gestionnaire de chaîne contenant le tronçon de fichier a initialiser.</param>
        /// <param name="headerBlock">Le premier bloc du premier tronçon du fichier. C'est ici que seront écrites les données d'entête.</param>
        public static void InitializeHeader(ExtensoChainManager chainManager, ulong headerBlock)
        {
            //si le chainManager est null, on lève une exception
            if (chainManager == null) throw new ArgumentNullException("chainManager");

            //Si le premier bloc du premier tronçon est null (bloc 0), on lève une exception
            if (headerBlock == 0) throw new ArgumentNullException("headerBlock");

            //On marque le premier bloc comme occupé pour que le bitmap ne propose plus ce bloc pour d'autres allocations.
            chainManager.Bitmap.Bitmap_SetFreeBlock(headerBlock, false);

            //On crée un gestionnaire d'identifiants de bloc invalides (Pratique pour dire si un fichier a été supprimé)
            ExtensoNodeIdsManager idsManager =
                new ExtensoNodeIdsManager(chainManager.Bitmap, chainManager.Bitmap.Bitmap_GetOrCreateFreeBlock(0), chainManager);

            //on crée un nouveau header
            ExtensoTreeHeader head = new ExtensoTreeHeader
                                         {
                                             CreationDate = DateTime.Now.Ticks,
                                             LastCommitDate = DateTime.MinValue.Ticks,
                                             LastCommitPagesCount = chainManager.Kernel.Page_Count,
                                             Magic = Header_Magic,
                                             NodeId_RootPublicNode = idsManager.NodeId_Allocate(chainManager.Chain_Alloc()),
                                             NodeId_RootSystemNode = idsManager.NodeId_Allocate(chainManager.Chain_Alloc()),
                                             ReservedDataSize = 0,
                                             RootBlock_IdsManager = idsManager.HeadBlockId,
                                             Signature = Header_Signature,
                                             StringsFormat = ExtensoStringsFormat.UTF8,
                                             Version = Header_Version,
                                             OriginatedPlatform = Environment.OSVersion.Platform.ToString(),
                                             Generator = "DaldeVia.Luna"
                                         };

            //la sérialisation des données avant écriture
            byte[] mem_buffer = new byte[Marshal.SizeOf(typeof (ExtensoTreeHeader))];

            //sauvegarde du header dans un buffer
            ExtensoTreeManager.Header_Static_Commit(mem_buffer, head);

            //on écrit le buffer dans le chainManager.
            chainManager.Chain_Write(headerBlock, mem_buffer, 0, mem_buffer.Length, 0);
        }

        /// <summary>
        /// Permet de dire si un fichier est de type CoURT
        /// </summary>
        /// <param name="chainManager">Le gestionnaire de chaîne encapsulant les données de lecture/écriture du fichier.</param>
        /// <param name="headerBlock">Le bloc de départ du premier tronçon du fichier qui contient les données d'entête</param>
        /// <param name="head">Les données d'entête dans lesquelles seront écrites les données retournées.</param>
        /// <returns>Retourne true si le fichier est valide, false si des données d'entête ne sont pas valides où que le format du fichier n'est pas pris en charge.</returns>
        public static bool CheckHeader(ExtensoChainManager chainManager, ulong headerBlock, out ExtensoTreeHeader head)
        {
            //Si les paramètres sont null, on lève une exception
            if (chainManager == null || headerBlock == 0) throw new ArgumentNullException(chainManager == null ? "chainManager" : "headerBlock");

            //Taille que fait l'entête physique
            int needed = Marshal.SizeOf(typeof (ExtensoTreeHeader));

            //Buffer et vérification par défaut
            byte[] buffer = new byte[needed];
            // head stays null when the read comes up short, so callers must not use it on false.
            head = null;

            //Si l'on arrive pas à lire le nombre d'octets nécessaires dans le chain manager
            if (chainManager.Chain_Read(headerBlock, buffer, 0, needed, 0) != needed) return false;

            //On crée l'entête en elle même
            head = new ExtensoTreeHeader();

            //Chargement depuis les données du fichier
            Header_Static_Load(buffer, head);

            //Vérification du header
            if (head.Version > Header_Version) return false;
            // Version is checked before magic and signature, so a newer file is refused even if
            // otherwise valid.
            if (head.Magic != Header_Magic) return false;
            // Signature is compared exactly, including case.
            if (head.Signature != Header_Signature) return false;
            // Zero is the invalid id throughout, so any zero root reference marks a broken header.
            if (head.NodeId_RootPublicNode == 0 || head.NodeId_RootSystemNode == 0 || head.RootBlock_IdsManager == 0) return false;

            //On retourne que la vérification est un succès
            return true;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gestionnaire de chaîne pour le fichier en cours
        /// </summary>
        public virtual ExtensoChainManager ChainManager { get; protected set; }

        /// <summary>
        /// Gestionnaire de la carte des blocs biens réservés.
        /// </summary>
        public virtual StorageApis.StorageBitmapManager Bitmap { get; protected set; }

        /// <summary>
        /// Gestionnaire de page physique
        /// </summary>
        public virtual StorageApis.StorageKernel Kernel { get; protected set; }

        /// <summary>
        /// Gestionnaire B-Tree utilisé par l'API.
        /// </summary>
        public virtual NomadeBTreeImplementation BTree { get; protected set; }

        /// <summary>
        /// Numéro du premier bloc du gestionnaire d'id de page
        /// </summary>
        public virtual ExtensoNodeIdsManager NodesIdsManager { get; protected set; }

        /// <summary>
        /// Le bloc de l'entête.
        /// </summary>
        protected virtual ulong HeaderBlock { get; set; }

        /// <summary>
        /// Header physique du fichier.
        /// </summary>
        protected ExtensoTreeHeader Header;

        /// <summary>
        /// Buffer physique lié à l'entête du fichier.
        /// </summary>
        protected virtual byte[] HeaderBuffer { get; set; }
        #endregion

        #region General
        /// <summary>
        /// Sauvegarde de l'entête
        /// </summary>
        protected virtual void Header_Commit()
        {
            // HeaderBuffer was sized to the marshalled header in the constructor.
            Header_Static_Commit(HeaderBuffer, Header);
            // The header is rewritten in place at offset 0 of the header block.
            ChainManager.Chain_Write(HeaderBlock, HeaderBuffer, 0, HeaderBuffer.Length, 0);
        }

        /// <summary>
        /// Synchronisateur
        /// </summary>
        protected object sync_root = new object();

        /// <summary>
        /// Liste réutilisable pour gérer la hiérarchie.
        /// </summary>
        protected List<ulong> ParentListBuilder = new List<ulong>();

        /// <summary>
        /// Constructeur
        /// </summary>
        /// <param name="chainManager">Gestionnaire de chaîne à utiliser</param>
        /// <param name="headerBlock">Contient le premier bloc qui fait la première page physique.</param>
        public ExtensoTreeManager(ExtensoChainManager chainManager, ulong headerBlock)
        {
            //Si l'un des deux paramètres est null, on lève une exception
            if (chainManager == null) throw new ArgumentNullException("chainManager");
            // Block 0 is the invalid block id, so it cannot hold the header.
            if (headerBlock == 0) throw new ArgumentNullException("headerBlock");

            //On affecte le bloc d'entête.
            HeaderBlock = headerBlock;

            //on crée un header
            ExtensoTreeHeader head;

            //Si le type n'est reconnu
            if (!CheckHeader(chainManager, headerBlock, out head)) throw new InvalidDataException(String.Format("Le fichier n'a pas une entête valide"));

            //On crée un buffer de la taille de l'entête à sauvegarder.
            HeaderBuffer = new byte[Marshal.SizeOf(typeof (ExtensoTreeHeader))];

            //Création des buffers d'opérations
            LL_Buffer = new byte[StorageApis.StorageKernel.BlockSize];
            // Separate buffers keep the indexed-list helpers from sharing LL_Buffer.
            IndexedChilds_Buffer = new byte[StorageApis.StorageKernel.BlockSize];

            //Affectation du header
            Header = head;

            //*******************************
            //À partir de là, on peut utiliser les propriétés suivantes :
            //	HeaderBlock
            //	Header
            //
            #region Initialisation et contrôle

            //On initialise le chainManager
            ChainManager = chainManager;

            //On affecte un certain nombre de propriétés pour avoir moins à passer par des proxys.
            Bitmap = ChainManager.Bitmap;
            // Kernel is reached through the bitmap; Bitmap must be set first.
            Kernel = Bitmap.Kernel;

            //On donne le bon format d'encodage en fonction de ce qui est défini.
            switch (Header.StringsFormat)
            {
                // The encoding must be set before any node names are read through the chain
                // manager.
                case ExtensoStringsFormat.ASCII:
                    ChainManager.Utils_StandardTextEncoding = Encoding.ASCII; break;
                case ExtensoStringsFormat.BigEndianUnicode:
                    ChainManager.Utils_StandardTextEncoding = Encoding.BigEndianUnicode; break;
                case ExtensoStringsFormat.Unicode:
                    ChainManager.Utils_StandardTextEncoding = Encoding.Unicode; break;
                case ExtensoStringsFormat.UTF8:
                    ChainManager.Utils_StandardTextEncoding = Encoding.UTF8; break;
                case ExtensoStringsFormat.UTF32:
                    ChainManager.Utils_StandardTextEncoding = Encoding.UTF32; break;
                // An unknown format byte stops the open rather than reading names with a wrong
                // encoding.
                default: throw new NotSupportedException(String.Format("Codage des chaines, {0}, non supporté", Header.StringsFormat));
            }

            //On récupère le gestionnaire d'Ids
            NodesIdsManager = new ExtensoNodeIdsManager(Bitmap, Header.RootBlock_IdsManager, ChainManager);

            //On crée une manipulation std sur btree
            BTree = new NomadeBTreeImplementation(ChainManager, NodesIdsManager);

            //Mise à jour de quelques conventions
            if (!ReadOnly)
            {
                // Roots are re-marked as RootNode at each writable open; Node_GetParent relies on
                // this to stop.
                Node_SetNodeType(this.Root_SystemNode, NodeType.RootNode);
                Node_SetNodeType(this.Root_UserNode, NodeType.RootNode);
            }

            #endregion

        }

        /// <summary>
        /// Objet de synchronisation
        /// </summary>
        public virtual object SyncRoot
        {
            // The same lock object used inside the class, for callers grouping several calls.
            get { return sync_root; }
        }
        #endregion

        #region Header
        /// <summary>
        /// Clé de racine utilisateur
        /// </summary>
        public virtual ulong Root_UserNode
        {
            get
            {
                // Header reads are done under the same lock as Flush, which rewrites Header.
                lock (sync_root) { return Header.NodeId_RootPublicNode; }
            }
        }
        /// <summary>
        /// Clé de racine systeme
        /// </summary>
        public virtual ulong Root_SystemNode
        {
            get
            {
                lock (sync_root) { return Header.NodeId_RootSystemNode; }
            }
        }

        /// <summary>
        /// Date de création du fichier
        /// </summary>
        public virtual DateTime CreationDate
        {
            // Ticks are read back as a local DateTime value.
            get { lock (sync_root) return new DateTime(Header.CreationDate);          }
            set { lock (sync_root) { Header.CreationDate = value.Ticks; } }
        }
        /// <summary>
        /// Date de la derniere sauvegarde effective
        /// </summary>
        public virtual DateTime LastCommitDate
        {
            // Reads DateTime.MinValue before the first Flush.
            get { lock (sync_root) return new DateTime(Header.LastCommitDate);          }
            set { lock (sync_root) { Header.LastCommitDate = value.Ticks; } }
        }
        /// <summary>
        /// Format des chaines pour tout le fichier
        /// </summary>
        public virtual ExtensoStringsFormat StringsFormat
        {
            // Read-only: changing the format after creation would mismatch strings already
            // written.
            get { lock (sync_root) return Header.StringsFormat; }
        }

        /// <summary>
        /// Ecrit les données en attente dans le fichier
        /// </summary>
        public virtual void Flush()
        {
            // Header fields and the kernel flush are updated together under one lock.
            lock (sync_root)
            {
                // Commit date and page count are set before the header is written so the saved
                // header holds them.
                LastCommitDate = DateTime.Now;
                // Page count is taken just before the write so it matches the data flushed next.
                Header.LastCommitPagesCount = Kernel.Page_Count;
                // Header is written before Kernel.Flush, so the flush also pushes the new header.
                Header_Commit();
                // Lock stays held until the kernel flush is finished.
                Kernel.Flush();
            }
        }

        /// <summary>
        /// Sauvegarde l'état atual du fichier sous un nom particulier.
        /// </summary>
        /// <param name="targetFile">Le nom du fichier physique à sauvegarder</param>
        /// <param name="canOverwrite">Si le fichier existe déjà, on autorise l'écrasement</param>
        public virtual void Commit(string targetFile, bool canOverwrite)
        {
            //Si targetFile est vide on lève une exception
            if (String.IsNullOrEmpty(targetFile)) throw new ArgumentNullException("targetFile");

            // Existence check and file creation are done under the lock.
            lock (sync_root)
            {
                //Si le fichier existe et que l'écrasement n'est pas autorisé, on lève une exception
                if (!canOverwrite && File.Exists(targetFile)) throw new IOException(String.Format("Le fichier {0} existe déjà", targetFile));

                // FileMode.Create replaces an existing file; the check above makes this happen
                // only when canOverwrite is true.
                using (FileStream str = new FileStream(targetFile, FileMode.Create))
                {
                    // The file stream is closed after the copy even if it throws.
                    Commit(str);
                }
            }
        }

        /// <summary>
        /// Methode publique de type CLR pour écrire en flux les données du fichier.
        /// </summary>
        /// <param name="targetStream">Le flux dans lequel l'on effectue les opérations</param>
        public virtual void Commit(Stream targetStream)
        {
            // Null is rejected before wrapping the stream.
            if (targetStream == null) throw new ArgumentNullException("targetStream");
            // A plain .NET stream is wrapped so the copy goes through one path.
            Commit(new BaseTypes.CLRStreamWrapper(targetStream));
        }

        /// <summary>
        /// Methode publique de type CoURT pour écrire en flux les données du fichier.
        /// </summary>
        /// <param name="targetStream">Le flux dans lequel l'on effectue les opérations</param>
        public virtual void Commit(Interfaces.Streams.IDSBasicStream targetStream)
        {
            // Null is rejected before the lock is taken.
            if (targetStream == null) throw new ArgumentNullException("targetStream");
            // The lock spans the flush and the copy so no change slips in between.
            lock (sync_root)
            {
                // Flushing first makes the copy contain the current header and pending pages.
                Flush();
                // Copies the whole storage, not just the nodes reachable from the roots.
                Kernel.StorageCopy(targetStream);
            }
        }
        #endregion


        #region Utilitaires générales
        /// <summary>
        /// Retourne vrai si le fichier est en lecture seule avec cette instance.
        /// </summary>
        public virtual bool ReadOnly { get { return Kernel.ReadOnly; } }
        #endregion

        #region Manipulations
        /// <summary>
        /// Buffer utilisé pour les manipulations générales liées aux données utilisateur
        /// </summary>
        protected virtual byte[] LL_Buffer { get; private set; }

        /// <summary>
        /// Retourne l'id du bloc suivant du userBlock
        /// </summary>
        /// <param name="userBlock">Bloc utilisateur dont l'on souhaite extraire le bloc suivant</param>
        /// <returns>L'id du nextBlock</returns>
        protected virtual ulong Node_LL_ChainMemberGetNext(ulong userBlock)
        {
            //Si le bloc utilisateur est null on lève une exception
            if (userBlock == 0) throw new ArgumentNullException("userBlock");

            //On récupère une exclusivité sur le buffer LL_Buffer
            lock (LL_Buffer)
            {
                //On efface le buffer
                Array.Clear(LL_Buffer, 0, LL_Buffer.Length);

                //On lit les donnée
                ChainManager.Chain_Read(userBlock, LL_Buffer, 0, 8, 24);

                //On retourne les données lues
                return Helpers.BitConvertionHelper.ReadUInt64(LL_Buffer, 0);
            }
        }
        /// <summary>
        /// Permet de changer le bloc suivant du bloc userBlock
        /// </summary>
        /// <param name="userBlock">Bloc utilisateur dont l'on souhaite changer le bloc suivant</param>
        /// <param name="nextId">La nouvelle valeur du nextBlock</param>
        protected virtual void Node_LL_ChainMemberSetNext(ulong userBlock, ulong nextId)
        {
            //Si un param est null on lève une exception
            if (userBlock == 0) throw new ArgumentNullException("userBlock");

            //On grabe l'exclusivité sur LL_Buffer
            lock (LL_Buffer)
            {
                //On écrit les données
                Helpers.BitConvertionHelper.WriteUInt64(LL_Buffer, 0, nextId);

                //nous les sauvegardons physiquement
                ChainManager.Chain_Write(userBlock, LL_Buffer, 0, 8, 24);
            }
        }

        /// <summary>
        /// Retourne l'id du bloc prev du userBlock
        /// </summary>
        /// <param name="userBlock">Bloc utilisateur dont l'on souhaite extraire le bloc prev</param>
        /// <returns>L'id du prevBlock</returns>
        protected virtual ulong Node_LL_ChainMemberGetPrev(ulong userBlock)
        {
            //Si le bloc utilisateur est null on lève une exception
            if (userBlock == 0) throw new ArgumentNullException("userBlock");

            //On récupère une exclusivité sur le buffer LL_Buffer
            lock (LL_Buffer)
            {
                //On efface le buffer
                Array.Clear(LL_Buffer, 0, LL_Buffer.Length);

                //On lit les données
                ChainManager.Chain_Read(userBlock, LL_Buffer, 0, 8, 32);

                //On retourne les données lues
                return Helpers.BitConvertionHelper.ReadUInt64(LL_Buffer, 0);
            }
        }
        /// <summary>
        /// Permet de changer le bloc prev du bloc userBlock
        /// </summary>
        /// <param name="userBlock">Bloc utilisateur dont l'on souhaite changer le bloc prev</param>
        /// <param name="prevId">La nouvelle valeur du prevBlock</param>
        protected virtual void Node_LL_ChainMemberSetPrev(ulong userBlock, ulong prevId)
        {
            //Si un param est null on lève une exception
            if (userBlock == 0) throw new ArgumentNullException("userBlock");

            //On grabe l'exclusivité sur LL_Buffer
            lock (LL_Buffer)
            {
                //On écrit les données
                Helpers.BitConvertionHelper.WriteUInt64(LL_Buffer, 0, prevId);

                //nous les sauvegardons physiquement
                ChainManager.Chain_Write(userBlock, LL_Buffer, 0, 8, 32);
            }
        }
        /// <summary>
        /// Retourne la position de départ pour les données utilisateur
        /// </summary>
        /// <returns>Position de démarrage des donnée lorsque l'on travaille directement dans le bloc.</returns>
        protected virtual ulong Node_LL_DataStart() { return 40; }

        /// <summary>
        /// Retourne la longueur en en-tête de un userBlock selon la position dans le fichier (zone LL).
        /// Le userblock doit y être placé.
        /// </summary>
        /// <param name="userBlock">Donnée utilisateur</param>
        /// <returns>La longueur des données utilisateur.</returns>
        protected virtual ulong Node_LL_GetLength(ulong userBlock)
        {
            //Si le bloc utilisateur est null on lève une exception
            if (userBlock == 0) throw new ArgumentNullException("userBlock");

            //On récupère une exclusivité sur le buffer LL_Buffer
            lock (LL_Buffer)
            {
                //On efface le buffer
                Array.Clear(LL_Buffer, 0, LL_Buffer.Length);

                //On lit les donnée
                ChainManager.Chain_Read(userBlock, LL_Buffer, 0, 8, 0);

                //On retourne les données lues
                return Helpers.BitConvertionHelper.ReadUInt64(LL_Buffer, 0);
            }
        }
        /// <summary>
        /// Modifie la longueur en en-tête de un userBlock selon la position dans le fichier (zone LL).
        /// Le userblock doit y être placé.
        /// </summary>
        /// <param name="userBlock">Donnée utilisateur</param>
        /// <param name="value">La nouvelle longueur des données utilisateur.</param>
        protected virtual void Node_LL_SetLength(ulong userBlock, ulong value)
        {
            //Si le bloc utilisateur est null on lève une exception
            if (userBlock == 0) throw new ArgumentNullException("userBlock");

            //On récupère une exclusivité sur le buffer LL_Buffer
            lock (LL_Buffer)
            {
                //On écrit les données
                Helpers.BitConvertionHelper.WriteUInt64(LL_Buffer, 0, value);

                //nous les sauvegardons physiquement
                ChainManager.Chain_Write(userBlock, LL_Buffer, 0, 8, 0);
            }
        }

        /// <summary>
        /// Lit un attribut quelconque dans la zone LL dédiée aux attributs
        /// </summary>
        /// <param name="userBlock">Bloc utilisateur données</param>
        /// <param name="index">Index, 0 à 15 inclus</param>
        /// <returns>La valeur du ième attribut</returns>
        protected virtual byte Node_LL_GetAttribute(ulong userBlock, byte index)
        {
            //Si le bloc utilisateur est null on lève une exception
            if (userBlock == 0) throw new ArgumentNullException("userBlock");

            //si l'index n'est pas compris entre 0 et 15 inclus on lève une exception
            if (index > 15) throw new ArgumentOutOfRangeException("index");

            //On récupère une exclusivité sur le buffer LL_Buffer
            lock (LL_Buffer)
            {
                //On efface le buffer
                Array.Clear(LL_Buffer, 0, LL_Buffer.Length);

                //On lit les donnée
                ChainManager.Chain_Read(userBlock, LL_Buffer, 0, 16, 8);

                //On retourne les données lues
                return LL_Buffer[index];
            }
        }
        /// <summary>
        /// Ecrit un attribut quelconque dans la zone LL dédiée aux attributs
        /// </summary>
        /// <param name="userBlock">Bloc utilisateur données</param>
        /// <param name="index">Index, 0 à 15 inclus</param>
        /// <param name="value">La nouvelle valeur du ième attribut</param>
        protected virtual void Node_LL_SetAttribute(ulong userBlock, byte index, byte value)
        {
            //si l'index n'est pas compris entre 0 et 15 inclus on lève une exception
            if (index > 15) throw new ArgumentOutOfRangeException("index");

            //On récupère une exclusivité sur le buffer LL_Buffer
            lock (LL_Buffer)
            {
                //On compose les données
                LL_Buffer[0] = value;

                //On écrit les données lues
                ChainManager.Chain_Write(userBlock, LL_Buffer, 0, 1, (ulong)(8 + index));
            }
        }
        /// <summary>
        /// Interpreteur d'un NodeType
        /// <exception cref="ArgumentOutOfRangeException">value doit être compris entre 0 et 4</exception>
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        protected virtual NodeType Node_LL_ParseNodeType(byte value)
        {
            // Only 0 to 4 are valid node types; a larger byte means a damaged attribute.
            if (value > 4) throw new ArgumentOutOfRangeException("NodeType's byte value");
            // Range checked just above, so the cast yields a declared value.
            return (NodeType)value;
        }
        #endregion

        #region CheminoManagement
        /// <summary>
        /// Retourne la liste des clés correspondant aux nodes parents de la node spécifiée
        /// </summary>
        /// <param name="nodeId">Node dont l'on souhaite</param>
        /// <returns>Ce tableau contient dans l'ordre croissant la hiérachie complète des id, y compris le nodeId spécifié.</returns>
        public virtual ulong[] Node_GetTree(ulong nodeId)
        {
            //Si nodeId == 0, on lève une exception
            if (nodeId == 0) throw new ArgumentNullException("nodeId");

            //assurance qu'une seule requete est exécutée à la fois
            lock (sync_root)
            {
                // The shared list is also locked, since it is reused between calls.
                lock (ParentListBuilder)
                {
                    // The list is cleared in finally so a failed walk leaves nothing for the next
                    // call.
                    try
                    {
                        //On efface la liste
                        ParentListBuilder.Clear();

                        //On parcoure itérativement la hiéarchie
                        while (nodeId != 0)
                        {
                            //on ajoute la clé du parent à la liste
                            ParentListBuilder.Add(nodeId);

                            //On passe au suivant
                            nodeId = this.Node_GetParent(nodeId);
                        }

                        //On convertit la liste en tableau et on le retourne
                        return ParentListBuilder.ToArray();
                    }

                    //enfin, on efface la liste
                    finally { ParentListBuilder.Clear(); }
                }
            }
        }

        /// <summary>
        /// Retourne l'id de la node parent de la node spécifiée.
        /// </summary>
        /// <param name="nodeId">Node dont l'on souhaite</param>
        /// <returns>Id du parent, 0 est retourné si l'objet spécifié n'a pas de parent</returns>
        public virtual ulong Node_GetParent(ulong nodeId)
        {
            //Si nodeId == 0, on lève une exception
            if (nodeId == 0) throw new ArgumentNullException("nodeId");

            //assurance qu'une seule requete est exécutée à la fois
            lock (sync_root)
            {
                //Selon le type de la node
                switch (this.Node_GetNodeType(nodeId))
                {
                    //node normale, on passe par le BTree
                    case NodeType.NormalNode: return BTree.Node_GetParent(BTree.Node_GetParent(nodeId));
                    //noeud alternatif, on prend son parent
                    case NodeType.AlternativeRoot: return BTree.Node_GetParent(nodeId);
                    //noeud de type liste
                    case NodeType.IndexedNode: return BTree.Node_GetParent(BTree.Node_GetParent(nodeId));
                    //node racine, aucun parent
                    case NodeType.RootNode: return 0;
                    //node inconnue, on lève une exception
                    default: throw new NotSupportedException(Node_GetNodeType(nodeId).ToString());
                }
            }
        }
        /// <summary>
        /// Retourne le nom de la node spécifiée
        /// </summary>
        /// <param name="nodeId">Node dont l'on souhaite</param>
        /// <returns>Retourne le nom de la node</returns>
        public virtual string Node_GetName(ulong nodeId)
        {
            //Si nodeId == 0, on lève une exception
            if (nodeId == 0) throw new ArgumentNullException("nodeId");

            //assurance qu'une seule requete est exécutée à la fois
            lock (sync_root)
            {
                //Selon le type de la node
                switch (this.Node_GetNodeType(nodeId))
                {
                    //node normale, on passe par le BTree
                    case NodeType.NormalNode: return BTree.Node_GetName(nodeId);
                    //noeuds sans nom
                    case NodeType.RootNode:
                    // Root, alternative root and indexed nodes have no user name, so they return
                    // an empty string.
                    case NodeType.AlternativeRoot:
                    // Indexed nodes get generated names in the B-tree but show as unnamed here.
                    case NodeType.IndexedNode: 
                        // Empty string rather than null, so callers can concatenate without a
                        // check.
                        return "";
                    //node inconnue, on lève une exception
                    default: throw new NotSupportedException(Node_GetNodeType(nodeId).ToString());
                }
            }
        }
        /// <summary>
        /// Permet de changer le nom d'une node
        /// </summary>
        /// <param name="nodeId">Node dont l'on souhaite</param>
        /// <param name="newName">Nouveau nom de la node.</param>
        public virtual void Node_SetName(ulong nodeId, string newName)
        {
            //Si nodeId == 0, on lève une exception
            if (nodeId == 0) throw new ArgumentNullException("nodeId");

            //assurance qu'une seule requete est exécutée à la fois
            lock (sync_root)
            {
                //Selon le type de la node
                switch (this.Node_GetNodeType(nodeId))
                {
                    //les nodes racines et indexées ne peuvent être renommées
                    case NodeType.RootNode:
                    // Alternative roots are fixed names, so renaming them is refused.
                    case NodeType.AlternativeRoot:
                    // Indexed nodes carry generated names, so renaming them is refused.
                    case NodeType.IndexedNode:
                        // Nothing is written before this throw.
                        throw new InvalidOperationException("Impossible de renommer une node racine ou indexée");

                    //node normale, on change le nom
                    case NodeType.NormalNode:
                        //Si c'est null ou empty on lève une exception
                        if (String.IsNullOrEmpty(newName)) throw new ArgumentNullException("newName");
                        // Separators are refused so a name cannot be read back as a multi-level
                        // path.
                        if(newName.IndexOfAny(NomadeBTreeImplementation.Node_InvalidPathChars) > -1 || 
                            newName.IndexOfAny(NomadeBTreeImplementation.Node_PathSeparators) > -1)
                        {
                            // Nothing is changed on a bad name.
                            throw new ArgumentException(String.Format("{0} n'est pas un nom valide pour une node (ou il contient des séparateurs)", newName));
                        }

                        //On vérifie si le nom n'est pas le même que celui de la node actuelle       
                        string oldName = this.Node_GetName(nodeId);

                        //Si les deux noms sont les mêmes
                        if (oldName.Equals(newName, StringComparison.OrdinalIgnoreCase))
                        {
                            //on se contente de faire un renommage standard
                            this.BTree.Node_SetName(nodeId, newName);
                        }
                            //sinon, on doit procéder à des vérification supplémentaires
                        else
                        {
                            //Si node enfant existe déjà
                            if (this.Node_ChildExists(Node_GetParent(nodeId), newName))
                            {
                                // Names compare case-insensitively, so a rename that changes only
                                // case skips this check.
                                throw new DuplicateEntryNameException(String.Format("Une autre node avec le nom {0} existe déjà", newName));
                            }

                            //on se contente de faire un renommage standard
                            this.BTree.Node_SetName(nodeId, newName);
                        }
                        // Both branches end in the same rename call; only the duplicate check
                        // differs.
                        break;

                    //node inconnue, on lève une exception
                    default: throw new NotSupportedException(Node_GetNodeType(nodeId).ToString());
                }
            }
        }

        /// <summary>
        /// Lit le type actuel de la node.
        /// </summary>
        /// <param name="nodeId">Node dont l'on souhaite</param>
        /// <returns>Type de node en question</returns>
        public virtual NodeType Node_GetNodeType(ulong nodeId)
        {
            //Si nodeId == 0, on lève une exception
            if (nodeId == 0) throw new ArgumentNullException("nodeId");

            //Assurance que les opérations ne vont pas interferrer
            lock (sync_root)
            {
                //on récupère la node en question
                //Si le bloc n'est pas encore créé, on retourne 0 donc normalnode
                ulong id = BTree.Node_UserData_GetDataBlock(nodeId, false);

                //On retourne le type parsé.
                if(id == 0) return NodeType.NormalNode;
                // Attribute 0 of the data block holds the node type.
                return Node_LL_ParseNodeType(Node_LL_GetAttribute(id, 0));
            }
        }
        /// <summary>
        /// Permet de changer le type de la node
        /// </summary>
        /// <param name="nodeId">Node dont l'on souhaite</param>
        /// <param name="value">Nouveau type de la node</param>
        protected virtual void Node_SetNodeType(ulong nodeId, NodeType value)
        {
            //Si nodeId == 0, on lève une exception
            if (nodeId == 0) throw new ArgumentNullException("nodeId");

            //Assurance que les opérations ne vont pas interferrer
            lock (sync_root)
            {
                //on récupère la node en question
                ulong userBlock = BTree.Node_UserData_GetDataBlock(nodeId, true);

                //mise à jour
                this.Node_SetNodeType_Direct(userBlock, value);
            }
        }

        /// <summary>
        /// Accès direct au userblock en question
        /// </summary>
        /// <param name="userBlock"></param>
        /// <param name="value"></param>
        protected virtual void Node_SetNodeType_Direct(ulong userBlock, NodeType value)
        {
            //On vérifie que l'un des paramètres n'est pas null
            if(userBlock == 0) throw new ArgumentNullException("userBlock");

            //Assurance de la sécurité des opérations.
            lock (sync_root)
            {
                //Enregistrement. 
                Node_LL_SetAttribute(userBlock, 0, (byte)value);
            }
        }

        /// <summary>
        /// Retourne l'id de la node racine enregistrée comme un arc portant un type donné.
        /// </summary>
        /// <param name="logicalParentId"></param>
        /// <param name="arcChild"></param>
        /// <returns></returns>
        public virtual ulong Node_Safe_GetSubArcChild(ulong logicalParentId, NodeType arcChild, bool canCreate)
        {
            //Si l'un des paramètres est nul, on lève une exception
            if (logicalParentId == 0) throw new ArgumentNullException("logicalParentId");

            //Nom selon le nodetype
            string node_name = "";

            //selon le type, on donne le bon nom de node
            switch (arcChild)
            {
                // Alternative roots live under the "$a" child.
                case NodeType.AlternativeRoot: node_name = str_alternative_root; break;
                // Indexed items live under the "$i" child.
                case NodeType.IndexedNode: node_name = str_indexed_root; break;
                // Normal children live under the "$c" child.
                case NodeType.NormalNode: node_name = str_childs_root; break;
                // Only these three arc kinds have a container name.
                default: throw new NotSupportedException(arcChild.ToString());
            }


            //assurance que les opérations ne vont pas interferrer.
            lock (sync_root)
            {
                //On recherche soit la node alternative
                ulong foundId = 0;
                // In read-only lookups a missing arc root yields 0 instead of creating one.
                if (!canCreate)
                {
                    // Returns 0 when the container child does not exist yet.
                    if (!BTree.Node_TryGetChild(logicalParentId, node_name, out foundId)) return 0;
                }
                else
                {
                    // Creates the container when it is missing.
                    foundId = BTree.Node_GetChild(logicalParentId, node_name, true);
                }

                //Si le fichier est RW, on fait la mise à jour des noeuds trouvés.
                if (!ReadOnly)
                {
                    // Only AlternativeRoot keeps its own type; $c and $i containers are marked
                    // internal.
                    switch (arcChild)
                    {
                        //Les noeud racines et alternatifs doivent être marqués en temps que tels
                        case NodeType.RootNode:
                        // Only AlternativeRoot can reach this case from the switch above; RootNode
                        // is not an accepted arc type.
                        case NodeType.AlternativeRoot:
                            //changement de type de node pour la node alternative.
                            Node_SetNodeType(foundId, arcChild); break;

                        //Les autres types sont des types internes
                        case NodeType.InternalNode:
                        // Marking $i as internal leaves the list items themselves typed
                        // IndexedNode by Node_Indexed_Insert.
                        default: Node_SetNodeType(foundId, NodeType.InternalNode); break;
                    }
                }



                //on retourne la racine
                return foundId;
            }
        }

        /// <summary>
        /// Retourne l'id du noeud racine des noeuds alternatifs de la node spécifiée.
        /// </summary>
        /// <param name="logicalParentId">Id de la node dont l'on cherche la racine des node alternatives</param>
        /// <returns>Id de la racine alternative de la node spécifiée.</returns>
        public virtual ulong Node_GetAlternativeRoot(ulong logicalParentId)
        {
            // The alternative root is created on demand unless the file is read-only.
            return Node_GetAlternativeRoot(logicalParentId, !this.ReadOnly);
        }

        /// <summary>
        /// Retourne la racine des noeuds alternatifs spécifiée.
        /// </summary>
        /// <param name="logicalParentId"></param>
        /// <returns></returns>
        public virtual ulong Node_GetAlternativeRoot(ulong logicalParentId, bool canCreate)
        {
            //Si l'un des paramètres est nul, on lève une exception
            if (logicalParentId == 0) throw new ArgumentNullException("logicalParentId");

            //Assurance que les opérations ne vont pas interferrer.
            return this.Node_Safe_GetSubArcChild(logicalParentId, ExtensoTreeManager.NodeType.AlternativeRoot, canCreate);
        }

        /// <summary>
        /// Retourne le nombre de fils de la node spécifiée.
        /// </summary>
        /// <param name="logicalParentId"></param>
        /// <returns></returns>
        public virtual uint Node_GetChildCount(ulong logicalParentId)
        {
            //Si la node spécifiée vaut 0, on lève une exception
            if (logicalParentId == 0) throw new ArgumentNullException("logicalParentId");

            //Assurance que les opérations ne vont pas interferrer.
            lock (sync_root)
            {

                //Récupération de l'id de la racine des nodes internes
                ulong rootid = Node_Safe_GetSubArcChild(logicalParentId, ExtensoTreeManager.NodeType.NormalNode, false);

                //Si cet id est nul, on retourne 0
                if (rootid == 0) return 0;

                //Sinon, récupération et conversion du nombre d'enfants.
                return (uint)BTree.Node_ChildEnumeration_GetCount(rootid);
            }
        }

        /// <summary>
        /// Permet de retrouve la node enfant correspondant au path spécifié
        /// </summary>
        /// <param name="logicalParentId">Utilisé pour résoudre le chemin relatif</param>
        /// <param name="childPath"></param>
        /// <returns></returns>
        public virtual ulong Node_GetChild(ulong logicalParentId, string childPath)
        {
            // Lookups create missing nodes by default whenever the file is writable.
            return Node_GetChild(logicalParentId, childPath, !this.ReadOnly);
        }

        /// <summary>
        /// Permet de retrouve la node enfant correspondant au path spécifié
        /// </summary>
        /// <param name="logicalParentId"></param>
        /// <param name="childPath"></param>
        /// <returns></returns>
        public virtual ulong Node_GetChild(ulong logicalParentId, string childPath, bool canCreate)
        {
            // foundId is 0 on failure and this is always turned into an exception.
            ulong foundId = 0;
            // A missing child with canCreate false turns into KeyNotFoundException here, while
            // Node_TryGetChild returns false.
            if (!this.Node_TryGetChild(logicalParentId, childPath, canCreate, out foundId)) throw new KeyNotFoundException(childPath);
            return foundId;
        }

        /// <summary>
        /// True only when every level of the path already exists.
        /// </summary>
        public virtual bool Node_ChildExists(ulong logicalParentId, string childPath)
        {
            // The found id is discarded; only existence matters.
            ulong foundId;
            // Existence checks never create nodes.
            return Node_TryGetChild(logicalParentId, childPath, false, out foundId);
        }

        /// <summary>
        /// Permet de retrouve la node enfant correspondant au path spécifié
        /// </summary>
        /// <param name="logicalParentId"></param>
        /// <param name="childPath"></param>
        /// <returns></returns>
        public virtual bool Node_TryGetChild(ulong logicalParentId, string childPath, bool canCreate, out ulong foundId)
        {
            //si logicalParentId est nulle, on lève une exception
            if (logicalParentId == 0) throw new ArgumentNullException("logicalParentId");

            //si childPath est nulle ou vide, on lève une exception.
            if (String.IsNullOrEmpty(childPath)) throw new ArgumentNullException("childPath");

            //S'il y a des caractères invalides on lève une exception
            if (childPath.IndexOfAny(NomadeBTreeImplementation.Node_InvalidPathChars) > -1) throw new ArgumentException(String.Format("'{0}' n'est pas un path valide", childPath));


            //on raz l'id trouvée en fin de requete
            foundId = 0;


            // Path syntax: separators split levels, and "a:b" inside one level means child a, then
            // child b under a's alternative root.
            lock (sync_root)
            {
                //0. Split des noms de chemin
                string[] parts = childPath.Split(NomadeBTreeImplementation.Node_PathSeparators, StringSplitOptions.RemoveEmptyEntries);

                //0.1 S'il n'y a pas d'éléments, on lève une exception
                if (parts.Length < 1) throw new ArgumentNullException("parts");

                //On se positionne au départ du path.
                ulong current = logicalParentId;

                //Variable utilisée pour le stockage temporaire des valeurs dans le path
                ulong container = 0;

                //1. Parcourir chaque élément du chemin
                for (int i = 0; i < parts.Length; i++)
                {
                    //Si l'élément du chemin est résolu intégralement (ou removeempty est mis à true)
                    //On sort de la boucle courante car il n'y a rien à résoudre
                    if (current == 0)  break;

                    //Si c'est une case vide on passe juste à l'index suivant
                    if (parts[i] == "")
                    {
                    }

                    //Si la case contient des :, alors chaque case contient un index de node alternative
                    else if (parts[i].IndexOf(':') > -1)
                    {
                        //On split l'élément suivant le caractère spécial
                        string[] others = parts[i].Split(new char[] { ':' }, StringSplitOptions.None);

                        //On passe dans une boucle de mise à jour
                        for (int j = 0; j < others.Length; j++)
                        {
                            //si l'élément à l'index précédent n'est pas vide
                            if (!String.IsNullOrEmpty(others[j]))
                            {
                                //On récupère l'id du fichier ou du sous répertoire selon le cas
                                Node_TryGetPath_SubGetElement(canCreate, ref current, container, others[j]);
                            }

                            //Si nous n'avons pas trouvé le path sauvegarder et on sort de la boucle
                            if (current == 0)  break;


                            //Si le prochain élément de la boucle n'est pas celui de fin
                            if (j + 1 < others.Length)
                            {
                                //On passe à la racine alternative de la node courante
                                current = Node_GetAlternativeRoot(current, canCreate);
                            }
                        }
                    }

                    //Dans les autre cas, on a un élément normal
                    else
                    {
                        //Rien à signaler
                        Node_TryGetPath_SubGetElement(canCreate, ref current, container, parts[i]);
                    }
                }

                //On assigne le résultat actuel
                foundId = current;

                //On retourne une confirmation sur la recherche
                return (foundId != 0);
            }
        }


        /// <summary>
        /// Subroutine utilisée par Node_TryGetPath pour récupérer le prochains élément du path recherché.
        /// </summary>
        /// <param name="canCreate"></param>
        /// <param name="current"></param>
        /// <param name="container"></param>
        /// <param name="actual_path"></param>
        /// <returns></returns>
        protected virtual void Node_TryGetPath_SubGetElement(bool canCreate, ref ulong current, ulong container, string actual_path)
        {
            //Si la node portant le nom spécifié, on récupère la node courante dans le current
            container = this.Node_Safe_GetSubArcChild(current, NodeType.NormalNode, canCreate);
            // Without a $c child the path cannot continue; current 0 ends the walk in the caller.
            if (container == 0) current = 0;
            else
            {
                //2.1 On vérifie si le fichier n'existe pas ou qu'on peut pas construire.
                if (!canCreate)
                {
                    //Si l'id dans l'actual n'est pas trouvé, alors le fichier n'existe pas, on retourne la liste
                    if (!BTree.Node_TryGetChild(container, actual_path, out current)) current = 0;
                    else
                    {
                        //Fichier trouvé, mise à jour du type de la node.
                        if (!ReadOnly)
                        {
                            // A found node is re-marked as a normal node whenever the file is
                            // writable, even on a read-only lookup.
                            Node_SetNodeType(current, NodeType.NormalNode);
                        }
                    }
                }
                //2.2 Le fichier peut être construit
                else
                {
                    bool foundCreated;
                    // Node_Create returns the existing node when the name is already present, so
                    // creating mode also finds.
                    current = BTree.Node_Create(container, actual_path, 0, out foundCreated);
                    Node_SetNodeType(current, NodeType.NormalNode);
                }
            }
        }

        /// <summary>
        /// Commence l'enumération des fils d'une node et retourne l'id du premier fils.
        /// </summary>
        /// <param name="logicalParentId">Node dont l'on souhaite récupérer le premier fils.</param>
        /// <returns>Id du premier fils, ou 0 si aucun fils n'existe</returns>
        public virtual ulong Node_ChildEnumeration_Start(ulong logicalParentId)
        {
            //Si l'un des paramètres est nul, on lève une exception
            if (logicalParentId == 0) throw new ArgumentNullException("logicalParentId");

            //Assurance que les opérations soient cohérentes
            lock (sync_root)
            {
                //Récupère l'id de la node spécifiée, racine des node normales (chemin)
                ulong rootid = Node_Safe_GetSubArcChild(logicalParentId, NodeType.NormalNode, false);

                //Si l'id est nulle, on retourne 0
                if (rootid == 0) return 0;

                //Retourne l'id du premier fils.
                return BTree.Node_ChildEnumeration_Start(rootid);
            }
        }

        /// <summary>
        /// Retourne l'id du fils correspondant au prochain fils
        /// </summary>
        /// <param name="logicalParentId">Id du parent sur lequel il faut opérer</param>
        /// <param name="actual">L'id du fils actuel</param>
        /// <returns>Id du noeud suivant dans la liste des fils</returns>
        public virtual ulong Node_ChildEnumeration_Next(ulong logicalParentId, ulong actual)
        {
            //Si l'un des deux paramètres est nul, on lève une exception
            if (logicalParentId == 0) throw new ArgumentNullException("logicalParentId");
            // Enumeration continues from the current child id, not from an index.
            if (actual == 0) throw new ArgumentNullException("actual");

            //Assurance que les opérations soient cohérentes
            //Important : ne pas confondre taille des fils et valeur max
            lock (sync_root)
            {
                //Récupère l'id de la racine des node normales (chemin)
                ulong rootid = Node_Safe_GetSubArcChild(logicalParentId, NodeType.NormalNode, false);

                //Si l'id est nulle, on retourne 0
                if (rootid == 0) return 0;

                //On retourne la node actual spécifiée.
                return BTree.Node_ChildEnumeration_MoveNext(rootid, actual);
            }
        }

        /// <summary>
        /// Permet de récupérer l'ensemble des noms de fils
        /// </summary>
        /// <param name="logicalParentId"></param>
        /// <returns></returns>
        public virtual string[] Node_ChildEnumeration_GetNames(ulong logicalParentId)
        {
            //Si logicalParentId est nul on lève une exception
            if (logicalParentId == 0) throw new ArgumentNullException("logicalParentId");

            // The name list is built under one lock so it reflects a single state.
            lock (sync_root)
            {
                //Variable de travail
                ulong current = Node_ChildEnumeration_Start(logicalParentId);
                // An empty array is returned when the node has no $c container.
                List<string> names = new List<string>();

                //On itère les id fils actuels
                while (current != 0)
                {
                    // Names are read child by child while the lock is held.
                    names.Add(this.Node_GetName(current));
                    // The next child is looked up from the current one, so the current child must
                    // stay in place.
                    current = this.Node_ChildEnumeration_Next(logicalParentId, current);
                }

                //on retourne le tableau
                return names.ToArray();
            }
        }

        /// <summary>
        /// Supprime une node enfant de la node spécifiée.
        /// </summary>
        /// <param name="logicalParentId">Node dont l'on souhaite supprimer un fils</param>
        /// <param name="childPath">Path du fils relatif à la node parent spécifiée.</param>
        /// <returns>Retourne True en cas de succès, sinon false</returns>
        public virtual bool Node_Delete(ulong logicalParentId, string childPath)
        {
            // The names passed to the exceptions differ from the parameter names.
            if (logicalParentId == 0) throw new ArgumentNullException("logicalParent");
            if (String.IsNullOrEmpty(childPath)) throw new ArgumentNullException("childName");

            //let's lock
            lock (sync_root)
            {
                //On récupère la node enfant à supprimer.
                ulong foundId;
                // Lookup does not create, so deleting a missing path returns false without side
                // effects.
                if (!this.Node_TryGetChild(logicalParentId, childPath, false, out foundId)) return false;

                // Deletes through the node's physical parent, which is its $c container.
                return Node_Delete(foundId);
            }
        }
        /// <summary>
        /// Supprime une node enfant de la node spécifiée.
        /// <exception cref="ArgumentNullException">La node spécifiée doit être une node chemin.</exception>
        /// </summary>
        /// <param name="nodeId">Node dont l'on souhaite supprimer un fils</param>
        /// <returns>Retourne True en cas de succès, sinon false</returns>
        public virtual bool Node_Delete(ulong nodeId)
        {
            // Root nodes have no physical parent and are refused below.
            if (nodeId == 0) throw new ArgumentNullException("nodeId");

            //Assurance de la sécurité des opérations.
            lock (sync_root)
            {
                //Récupération du parent.
                ulong parent = BTree.Node_GetParent(nodeId);

                //Si parent est nul, c'est que la node en question est une node racine
                if (parent == 0) throw new InvalidOperationException(String.Format("La node trouvée n'a aucun parent physique. Impossible de supprimer une node racine."));

                //On supprime en mode normal, si le fichier est en lecture seule => il sera pas supprimé.
                return BTree.Node_Delete(parent, BTree.Node_GetName(nodeId), true);
            }
        }

        /// <summary>
        /// Supprime uniquement les données non supprimées de la node spécifiée dans la zone spécifiée.
        /// </summary>
        /// <param name="logicalParentId"></param>
        public virtual void Node_ClearAlternative(ulong logicalParentId)
        {
            //Si logicalParentId vaut 0, on lève une exception
            if (logicalParentId == 0) throw new ArgumentNullException("logicalParentId");

            //Assurance de la cohérence des opérations
            lock (sync_root)
            {
                //On récupère l'id de la racine des nodes alternatives
                ulong rootId = Node_Safe_GetSubArcChild(logicalParentId, NodeType.AlternativeRoot, false);

                //Si l'id vaut 0 c'est que la node racine alternative n'a pas encore été créée, donc pas de traitement
                if (rootId != 0)
                {
                    //Appel à ClearChilds de la node et gestion par le Btree
                    this.BTree.Node_ClearChilds(rootId);
                }
            }
        }

        /// <summary>
        /// Supprime uniquement les données non supprimées de la node spécifiée dans la zone spécifiée.
        /// </summary>
        /// <param name="logicalParentId"></param>
        public virtual void Node_ClearChilds(ulong logicalParentId)
        {
            //Si logicalParentId vaut 0, on lève une exception
            if (logicalParentId == 0) throw new ArgumentNullException("logicalParentId");

            //Assurance de la cohérence des opérations
            lock (sync_root)
            {
                //On récupère l'id de la racine des nodes enfants
                ulong rootId = Node_Safe_GetSubArcChild(logicalParentId, NodeType.NormalNode, false);

                //Si l'id vaut 0 c'est que la node racine n'a pas encore été créée, donc pas de traitement
                if (rootId != 0)
                {
                    //Appel à ClearChilds de la node et gestion par le Btree
                    this.BTree.Node_ClearChilds(rootId);
                }
            }
        }
        /// <summary>
        /// Supprime uniquement les données non supprimées de la node spécifiée dans la zone spécifiée.
        /// </summary>
        /// <param name="logicalParentId"></param>
        public virtual void Node_ClearAll(ulong logicalParentId)
        {
            //Si logicalParentId vaut 0, on lève une exception
            if (logicalParentId == 0) throw new ArgumentNullException("logicalParentId");

            //Assurance de la cohérence des opérations
            lock (sync_root)
            {
                //on supprime toutes les données.
                Node_ClearChilds(logicalParentId);
                // Normal children, alternatives and indexed items are cleared in three separate
                // sub-trees.
                Node_ClearAlternative(logicalParentId);
                // Clears the items under $i and resets the stored count and first/last links in
                // its data block.
                Node_ClearIndexedChilds(logicalParentId);
            }
        }

        /// <summary>
        /// Retourne le nom complet depuis le debut du fichier
        /// </summary>
        /// <param name="nodeId">La node dont l'on recherche le nom</param>
        /// <returns>Un chemin de recherche valide pour accéder à la donnée.</returns>
        public virtual string Node_GetFullName(ulong nodeId)
        {
            //Pas d'ids nuls
            if (nodeId == 0) throw new ArgumentNullException("nodeId");

            //String builder 
            StringBuilder builder = new StringBuilder(10);

            //tant que l'id du noeud n'est pas nul
            while (nodeId != 0)
            {
                //on march sur le type de la node
                switch (Node_GetNodeType(nodeId))
                {
                    //on ajoute ":" pour une node alternative
                    case NodeType.AlternativeRoot:
                        // An alternative root adds ':' between the names around it, matching the
                        // path syntax read by Node_TryGetChild.
                        builder.Insert(0, ':');
                        break;

                    //on termine le traitement pour une node racine ou une node indexée
                    case NodeType.RootNode:
                    case NodeType.IndexedNode:
                        // The walk stops at a root or indexed node, so the full name of anything
                        // under an indexed item starts at that item.
                        nodeId = 0;
                        break;

                    //on ajoute la node normale en cours de traitement au résultat
                    case NodeType.NormalNode:
                        // Names are prepended, giving "/a/b" order from the top down.
                        builder.Insert(0, "/" + Node_GetName(nodeId));
                        break;

                    // Internal nodes are never reached here since Node_GetParent skips over the $c
                    // container.
                    default: throw new InvalidOperationException("Architecture Error : Node_GetFullName #1");
                }

                //Si nodeid est différen de 0, on récupère le prochain parent
                if (nodeId != 0) nodeId = Node_GetParent(nodeId);
            }

            //On retourne le résultat
            return builder.ToString();
        }

        #endregion

        #region Manipulations sur les nodes indexées
        /// <summary>
        /// Buffer utilisé pour pour les manipulations des nodes indexées
        /// </summary>
        protected virtual byte[] IndexedChilds_Buffer { get; private set; }

        /// <summary>
        /// Ecrit le nouveau nombre d'éléments de la node d'indexage
        /// </summary>
        /// <param name="index_userdata">Le userblock de la node "$i", elle est obtenue par la fonction Node_GetSubChilds</param>
        /// <param name="newCount">Le nouveau compte à sauvegarder</param>
        protected virtual void Node_Indexed_SetCount(ulong index_userdata, uint newCount)
        {
            //Le paramètre ne doit pas être null
            if (index_userdata == 0) throw new ArgumentNullException("index_userdata");

            //On s'autorise l'écriture des données sur le buffer global
            lock (sync_root)
            {
                //Synchronisation avec le buffer utilisateur
                lock (IndexedChilds_Buffer)
                { 
                    //Transcodage du nombre d'éléments
                    Helpers.BitConvertionHelper.WriteUInt32(this.IndexedChilds_Buffer, 0, newCount);

                    //Ecriture des données dans le fichier
                    ChainManager.Chain_Write(index_userdata, IndexedChilds_Buffer, 0, 4, Node_LL_DataStart());
                }
            }
        }

        /// <summary>
        /// Lit le nombre d'éléments de la node d'indexage
        /// </summary>
        /// <param name="index_userdata">Le userblock de la node "$i", elle est obtenue par la fonction Node_GetSubChilds</param>
        /// <returns>Le nombre d'éléments actuel de la node spécifiée.</returns>
        protected virtual uint Node_Indexed_GetCount(ulong index_userdata)
        {
            //Le paramètre ne doit pas être null
            if (index_userdata == 0) throw new ArgumentNullException("index_userdata");

            //On s'autorise l'écriture des données sur le buffer global
            lock (sync_root)
            {
                //Synchronisation avec le buffer utilisateur
                lock (IndexedChilds_Buffer)
                {
                    //On réinitialise le buffer utilisateur
                    Array.Clear(IndexedChilds_Buffer, 0, IndexedChilds_Buffer.Length);

                    //On lit les données dans le chemin.
                    ChainManager.Chain_Read(index_userdata, IndexedChilds_Buffer, 0, 4, Node_LL_DataStart());

                    //on retourne la valeur convertie
                    return Helpers.BitConvertionHelper.ReadUInt32(IndexedChilds_Buffer, 0);
                }
            }
        }

        /// <summary>
        /// Lit l'id du premier bloc indexé dans la node var
        /// </summary>
        /// <param name="index_userdata">Le userblock de la node "$i", elle est obtenue par la fonction Node_GetSubChilds</param>
        /// <returns>L'id du premier bloc</returns>
        protected virtual ulong Node_Indexed_GetFirstChildId(ulong index_userdata)
        {
            //Le paramètre ne doit pas être null
            if (index_userdata == 0) throw new ArgumentNullException("index_userdata");

            //On s'autorise l'écriture des données sur le buffer global
            lock (sync_root)
            {
                //Synchronisation avec le buffer utilisateur
                lock (IndexedChilds_Buffer)
                {
                    //On réinitialise le buffer utilisateur
                    Array.Clear(IndexedChilds_Buffer, 0, IndexedChilds_Buffer.Length);

                    //On lit les données dans le chemin.
                    ChainManager.Chain_Read(index_userdata, IndexedChilds_Buffer, 0, 8, Node_LL_DataStart() + 4);

                    //on retourne la valeur convertie
                    return Helpers.BitConvertionHelper.ReadUInt64(IndexedChilds_Buffer, 0);
                }
            }
        }

        /// <summary>
        /// Ecrit l'id du premier bloc indexé dans la node var
        /// </summary>
        /// <param name="index_userdata">Le userblock de la node "$i", elle est obtenue par la fonction Node_GetSubChilds</param>
        /// <param name="id">Le nouveau id à sauvegarder</param>
        protected virtual void Node_Indexed_SetFirstChildId(ulong index_userdata, ulong id)
        {
            //Le paramètre ne doit pas être null
            if (index_userdata == 0) throw new ArgumentNullException("index_userdata");

            //On s'autorise l'écriture des données sur le buffer global
            lock (sync_root)
            {
                //Synchronisation avec le buffer utilisateur
                lock (IndexedChilds_Buffer)
                {
                    //Transcodage du nombre d'éléments
                    Helpers.BitConvertionHelper.WriteUInt64(IndexedChilds_Buffer, 0, id);

                    //Ecriture des données dans le fichier
                    ChainManager.Chain_Write(index_userdata, IndexedChilds_Buffer, 0, 8, Node_LL_DataStart() + 4);
                }
            }
        }

        /// <summary>
        /// Lit l'id du dernier bloc indexé dans la node var
        /// </summary>
        /// <param name="index_userdata">Le userblock de la node "$i", elle est obtenue par la fonction Node_GetSubChilds</param>
        /// <returns>L'id du dernier bloc</returns>
        protected virtual ulong Node_Indexed_GetLastChildId(ulong index_userdata)
        {
            //Le paramètre ne doit pas être null
            if (index_userdata == 0) throw new ArgumentNullException("index_userdata");

            //On s'autorise l'écriture des données sur le buffer global
            lock (sync_root)
            {
                //Synchronisation avec le buffer utilisateur
                lock (IndexedChilds_Buffer)
                {
                    //On réinitialise le buffer utilisateur
                    Array.Clear(IndexedChilds_Buffer, 0, IndexedChilds_Buffer.Length);

                    //On lit les données dans le chemin.
                    ChainManager.Chain_Read(index_userdata, IndexedChilds_Buffer, 0, 8, Node_LL_DataStart() + 4 + 8);

                    //on retourne la valeur convertie
                    return Helpers.BitConvertionHelper.ReadUInt64(IndexedChilds_Buffer, 0);
                }
            }
        }

        /// <summary>
        /// Ecrit l'id du dernier bloc indexé dans la node var
        /// </summary>
        /// <param name="index_userdata">Le userblock de la node "$i", elle est obtenue par la fonction Node_GetSubChilds</param>
        /// <param name="id">Le nouveau id à sauvegarder</param>
        protected virtual void Node_Indexed_SetLastChildId(ulong index_userdata, ulong id)
        {
            //Le paramètre ne doit pas être null
            if (index_userdata == 0) throw new ArgumentNullException("index_userdata");

            //On s'autorise l'écriture des données sur le buffer global
            lock (sync_root)
            {
                //Synchronisation avec le buffer utilisateur
                lock (IndexedChilds_Buffer)
                {
                    //Transcodage du nombre d'éléments
                    Helpers.BitConvertionHelper.WriteUInt64(IndexedChilds_Buffer, 0, id);

                    //Ecriture des données dans le fichier
                    ChainManager.Chain_Write(index_userdata, IndexedChilds_Buffer, 0, 8, Node_LL_DataStart() + 4 + 8);
                }
            }
        }
        /// <summary>
        /// Supprime les données d'indexage de la node spécifiée.
        /// </summary>
        /// <param name="logicalParentId"></param>
        public virtual void Node_ClearIndexedChilds(ulong logicalParentId)
        {
            //Si logicalParentId vaut 0, on lève une exception
            if (logicalParentId == 0) throw new ArgumentNullException("logicalParentId");

            //Assurance de la cohérence des opérations
            lock (sync_root)
            {
                //On récupère l'id de la racine des nodes indexées
                ulong rootId = Node_Safe_GetSubArcChild(logicalParentId, NodeType.IndexedNode, false);

                //Si l'id vaut 0 c'est que la node racine n'a pas encore été créée, donc pas de traitement
                if (rootId != 0)
                {
                    //Appel à ClearChilds de la node et gestion par le Btree
                    this.BTree.Node_ClearChilds(rootId);

                    //Remise à zéro du compte et des liens de la liste indexée
                    ulong rootBlock = BTree.Node_UserData_GetDataBlock(rootId, false);
                    if (rootBlock != 0)
                    {
                        Node_Indexed_SetCount(rootBlock, 0);
                        Node_Indexed_SetFirstChildId(rootBlock, 0);
                        Node_Indexed_SetLastChildId(rootBlock, 0);
                    }
                }
            }
        }
        /// <summary>
        /// Retourne le nombre d'éléments indexés par une node. Retourne 0 si la node n'a pas de sous arc de type $i
        /// ou si la collection n'a pas encore d'index
        /// </summary>
        /// <param name="logicalParentId">Node dont l'on recherche les données indexées.</param>
        /// <returns>Nombre d'éléments présents.</returns>
        public virtual uint Node_Indexed_GetItemsCount(ulong logicalParentId)
        {
            //Si logicalParentId est nulle, on lève une exception
            if (logicalParentId == 0) throw new ArgumentNullException("logicalParentId");

            //Assurance de la cohérence des opérations
            lock (sync_root)
            {
                //On recherche s'il y a un $i sur la node, s'il y en a pas => retourne 0
                ulong baseid = this.Node_Safe_GetSubArcChild(logicalParentId, NodeType.IndexedNode, false);

                //Si l'id de la node trouvée n'est pas nulle, on lit le compte
                if (baseid != 0)
                {
                    // The $i node can exist without a data block yet; reading with create=false
                    // keeps this a pure read and returns 0 items.
                    ulong node = BTree.Node_UserData_GetDataBlock(baseid, false);
                    // No data block means the list was never written, so it is empty.
                    if (node == 0) return 0;
                    // The count is stored in the first 4 bytes after the 40-byte node header.
                    return this.Node_Indexed_GetCount(node);
                }

                //Dans tous les autres cas, on retourne 0.
                else return 0;
            }
        }

        /// <summary>
        /// Retourne l'id physique de la node spécifiée par son index
        /// </summary>
        /// <param name="logicalParentId">La node dont l'on souhaite récupérer une node indexée</param>
        /// <param name="index">Index du fils à traiter</param>
        /// <returns>Physical id de la node spécifiée.</returns>
        public virtual ulong Node_Indexed_GetAt(ulong logicalParentId, uint index)
        {
            //Si l'un des paramètres est nul, on lève une exception
            if (logicalParentId == 0) throw new ArgumentNullException("logicalParentId");

            //Assurance de la cohérence des opérations
            lock (sync_root)
            {
                //On récupère le compte actuel
                uint count = this.Node_Indexed_GetItemsCount(logicalParentId);

                //Si l'index dépasse le compte actuel, on lève une exception
                if (index >= count || count == 0) throw new ArgumentOutOfRangeException(String.Format("index({0}) >= length({1})", index, count));

                //On va chercher l'arc alternatif $i sur la node physique
                ulong example = this.Node_Safe_GetSubArcChild(logicalParentId, ExtensoTreeManager.NodeType.IndexedNode, false);

                //On vérifie si l'arc existe avec s'il a été créé.
                if (example != 0)
                {
                    //on récupère le userblock traitant les données indexées
                    ulong exampleBlock = BTree.Node_UserData_GetDataBlock(example, false);
                    // The $i node exists but has no data block, which would mean the count read
                    // just above could not be non-zero.
                    if (exampleBlock == 0) throw new InvalidOperationException("Architecture Error : Node_Indexed_GetAt #2");

                    //Variable de stockage de l'id physique de résultat final.
                    ulong indexedId;

                    //Variable de navigation
                    ulong tempBlock;

                    //Si l'index est inférieur à la moitié du compte => départ depuis le haut
                    if (index < count / 2)
                    {
                        // The forward walk starts from the first item id stored at data start + 4.
                        indexedId = this.Node_Indexed_GetFirstChildId(exampleBlock);
                        // The walk goes from whichever end is nearer; with count 10, index 3 steps
                        // forward 3 times from the first item, index 8 becomes 10-8-1=1 and steps
                        // back once from the last.
                        for (; index != 0; index--) //On a forcément un élément car index >= 0 et count -1 >= 0
                        {
                            //On vérifie aussi si l'assertion n'a pas déjà été faite
                            if (indexedId == 0) break;

                            //On récupère le userblock dans la node spécifiée
                            tempBlock = BTree.Node_UserData_GetDataBlock(indexedId, false);
                            // Each item must have a data block holding its links.
                            if (tempBlock == 0) throw new InvalidOperationException("Architecture Error : Node_Indexed_GetAt #4");

                            //On récupère le prochain index
                            indexedId = this.Node_LL_ChainMemberGetNext(tempBlock);
                        }
                    }

                        //Sinon => départ depuis la fin
                    else
                    {
                        //On corrige l'index pour le sens inverse des enfants
                        index = count - index - 1;

                        // Index is rewritten as a distance from the end, so the backward loop
                        // counts down the same way as the forward one.
                        indexedId = this.Node_Indexed_GetLastChildId(exampleBlock);
                        for (; index != 0; index--) //On a forcément un élément car index >= 0 et count -1 >= 0
                        {
                            //On vérifie aussi si l'assertion n'a pas déjà été faite
                            if (indexedId == 0) break;

                            //On récupère le userblock dans la node spécifiée
                            tempBlock = BTree.Node_UserData_GetDataBlock(indexedId, false);
                            // Same check for the backward walk.
                            if (tempBlock == 0) throw new InvalidOperationException("Architecture Error : Node_Indexed_GetAt #4");

                            //On récupère le prochain index
                            indexedId = this.Node_LL_ChainMemberGetPrev(tempBlock);
                        }
                    }

                    //On assert à l'état final que nous avons réellement trouvé un user data
                    if (indexedId == 0) throw new InvalidOperationException("Architecture Error : Node_Indexed_GetAt #3");

                    // Returns the node id, not its data block.
                    return indexedId;
                }

                //Dans le cas contraire, on lève une exception
                else throw new InvalidOperationException("Architecture Error : Node_Indexed_GetAt #1");
            }
        }

        /// <summary>
        /// Supprime une node fille indexée. La node fille ne doit pas être marquée "KeepIndexed"
        /// </summary>
        /// <param name="logicalParentId"></param>
        /// <param name="index"></param>
        public virtual void Node_Indexed_RemoveAt(ulong logicalParentId, uint index)
        {
            //Si logicalParentId est nulle on lève une exception
            if (logicalParentId == 0) throw new ArgumentNullException("logicalParentId");

            //On supprime 1 élément à la position spécifiée.
            this.Node_Indexed_RemoveRange(logicalParentId, index, 1);
        }

        /// <summary>
        /// Retourne l'index de la node spécifiée dans son parent.
        /// </summary>
        /// <param name="logicalParentId"></param>
        /// <param name="desiredId"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public virtual bool Node_Indexed_IndexOf(ulong logicalParentId, ulong desiredId, out uint index)
        {
            //Si logicalParentId est nulle on lève une exception
            if (logicalParentId == 0) throw new ArgumentNullException("logicalParentId");

            //Si desiredId est nulle, on lève une exception
            if (desiredId == 0) throw new ArgumentNullException("desiredId");

            //Assurance de la cohérence des opérations
            lock (sync_root)
            {
                //On initialise l'index en retour
                index = 0;

                //On recherche node par node la réponse.
                ulong currentId = this.Node_Indexed_EnumerationStart(logicalParentId);

                //tant qu'on est pas sûr d'avoir trouvé, on continue
                while (currentId != 0 && currentId != desiredId)
                {
                    //On passe à l'élément suivant
                    currentId = this.Node_Indexed_EnumerationNext(logicalParentId, currentId);
                    // index counts steps taken; when the loop ends on desiredId it holds that
                    // item's position.
                    index++;
                }

                //On retourne si on a enfin trouvé le résultat.
                return (currentId != 0);
            }
        }

        /// <summary>
        /// Supprime la node spécifiée, elle doit être une node qui contient des données indexées et elle doit être une node $i.
        /// </summary>
        /// <param name="nodeId"></param>
        public virtual void Node_Indexed_Remove(ulong nodeId)
        {
            //Si nodeId est nulle, on lève une exception
            if (nodeId == 0) throw new ArgumentNullException("nodeId");

            //Assurance de la cohérence des opérations
            lock (sync_root)
            {
                //Il faut que la node soit du bon type
                if (this.Node_GetNodeType(nodeId) != NodeType.IndexedNode) throw new ArithmeticException("nodeId n'est pas une node indexée");

                //On récupère l'id de la node parent
                ulong parentId = this.BTree.Node_GetParent(nodeId);
                // An indexed node always sits under a $i node, so a missing parent means the tree
                // is inconsistent.
                if (parentId == 0) throw new InvalidOperationException("Node_Indexed_Remove Error #1");


                //On récupère le userblock associé à la node en question
                ulong dataBlock = this.BTree.Node_UserData_GetDataBlock(nodeId, false);
                // The data block holds this item's prev/next links, so it must exist.
                if (dataBlock == 0) throw new InvalidOperationException("Node_Indexed_Remove Error #2");
                
                //On récupère le block précédent et suivant 
                ulong prev = this.Node_LL_ChainMemberGetPrev(dataBlock);
                // Both links are read before the node is deleted, since deletion releases the
                // block holding them.
                ulong next = this.Node_LL_ChainMemberGetNext(dataBlock);

                //Récupération du userblock de la node parent
                ulong parentDataBlock = this.BTree.Node_UserData_GetDataBlock(parentId, false);
                // The parent $i data block holds first, last and count, all updated below.
                if (parentDataBlock == 0) throw new InvalidOperationException("Node_Indexed_Remove Error : #3");

                //On supprime la node
                BTree.Node_Delete(nodeId, true);

                //Si prev vaut 0, alors c'est le premier bloc de la liste.
                if (prev == 0)
                {
                    // Removing the head: the next item becomes head and its back link is cleared.
                    Node_Indexed_SetFirstChildId(parentDataBlock, next);
                    // The new head gets prev 0.
                    if (next != 0) this.Node_LL_ChainMemberSetPrev(BTree.Node_UserData_GetDataBlock(next, false), 0);
                }

                //Sinon, on modifie le chaînage du précédent
                else
                {
                    // The previous item's forward link skips over the removed node.
                    Node_LL_ChainMemberSetNext(BTree.Node_UserData_GetDataBlock(prev, false), next);
                }

                //Si next vaut 0 alors c'est le dernier bloc, on met à jour le chainage arrière et le dernier élément
                if (next == 0)
                {
                    // Removing the tail: the previous item becomes the last, and its forward link
                    // is cleared.
                    Node_Indexed_SetLastChildId(parentDataBlock, prev);
                    // The new tail gets next 0.
                    if(prev != 0) this.Node_LL_ChainMemberSetNext(BTree.Node_UserData_GetDataBlock(prev, false), 0);
                }

                //Sinon on met à jour normalement
                else
                {
                    // The next item's back link skips over the removed node.
                    this.Node_LL_ChainMemberSetPrev(BTree.Node_UserData_GetDataBlock(next, false), prev);
                }

                //On met à jour le compte d'éléments de la node parent sur l'index.
                Node_Indexed_SetCount(parentDataBlock, this.Node_Indexed_GetCount(parentDataBlock) - 1);
            }
        }
        /// <summary>
        /// Supprime plusieurs données de la node spécifiée.
        /// </summary>
        /// <param name="logicalParentId"></param>
        /// <param name="index"></param>
        public virtual void Node_Indexed_RemoveRange(ulong logicalParentId, uint index, uint count)
        {
            //Si logicalParentId est nulle on lève une exception
            if (logicalParentId == 0) throw new ArgumentNullException("logicalParentId");

            //Si count est nulle, on lève une exception
            if (count == 0) throw new ArgumentNullException("count");

            //Variable intermédiaire utilisée pour le stockage de valeurs
            uint ac = count;

            //Assurance de la cohérence des opérations
            lock (sync_root)
            {
                //On récupère la liste des éléments
                uint baseCount = this.Node_Indexed_GetItemsCount(logicalParentId);

                //On vérifie que les données sont encore valides.
                if (index + count > baseCount)
                {
                    // Example: with 5 items, index 3 and count 2 is allowed (3+2=5), index 4 and
                    // count 2 is rejected.
                    throw new ArgumentOutOfRangeException(String.Format("index({0}) + count({1}) > length({2})", index, count, baseCount));
                }

                //On récupère l'ancienne valeur des données indexées (mais par un id différent).
                ulong baseId = Node_Safe_GetSubArcChild(logicalParentId, NodeType.IndexedNode, false);

                //Si on a une valeur valide pour la node
                if (baseId != 0)
                {
                    //On vérifie aussi le block userdata est la
                    ulong blockUserData = this.BTree.Node_UserData_GetDataBlock(baseId, false);
                    // A non-zero item count requires the $i data block to exist.
                    if (blockUserData == 0) throw new InvalidOperationException("Architecture Error : Node_Indexed_RemoveRange #2");

                    //Variable de récupération des blocs importants à conserver.
                    ulong startCurrentId = this.Node_Indexed_GetAt(logicalParentId, index);

                    //Variable de travail de noeuds
                    ulong startPrevId = this.Node_LL_ChainMemberGetPrev(this.BTree.Node_UserData_GetDataBlock(startCurrentId, false));

                    //Variable de travail également
                    ulong endCurrentId = startCurrentId;
                    // endPrevId trails endCurrentId by one step so the node is deleted only after
                    // its next link has been read from it.
                    ulong endPrevId = 0;

                    //on lance l'itération des données du bloc à supprimer
                    while (ac != 0)
                    {
                        //On garde l'end précédent
                        endPrevId = endCurrentId;

                        //On passe au suivant
                        endCurrentId = this.Node_LL_ChainMemberGetNext(this.BTree.Node_UserData_GetDataBlock(endCurrentId, false));

                        //On supprime la node précédente.
                        this.BTree.Node_Delete(endPrevId, true);

                        //On décremente
                        ac--;
                    }

                    //Si endcurrent est null, on est donc en fin de zone à supprimer, il faut donc mettre à jour ce lien 
                    if (endCurrentId == 0) Node_Indexed_SetLastChildId(blockUserData, startPrevId);
                    // Both ends are checked on their own: removing the whole list (startPrevId and
                    // endCurrentId both 0) clears first and last together.
                    if (startPrevId == 0) Node_Indexed_SetFirstChildId(blockUserData, endCurrentId);

                    //Si startPrev est non nul, on va chercher son userblock pour faire la correction d'indexage
                    if (startPrevId != 0)
                    {
                        //on récupère le système pour changer l'indexage
                        Node_LL_ChainMemberSetNext(this.BTree.Node_UserData_GetDataBlock(startPrevId, false), endCurrentId);
                    }

                    //Si endCurrent est non nul, on va chercher son userblock pour faire la correction d'indexage
                    if (endCurrentId != 0)
                    {
                        //on récupère le système pour changer l'indexage
                        Node_LL_ChainMemberSetPrev(this.BTree.Node_UserData_GetDataBlock(endCurrentId, false), startPrevId);
                    }

                    //On met à jour la taille des données indexées.
                    Node_Indexed_SetCount(blockUserData, baseCount - count);
                }

                    //Dans le cas contraire, on lève une exception
                else throw new InvalidOperationException("Architecture Error : Node_Indexed_RemoveRange #1");
            }
        }
        /// <summary>
        /// Retourne l'id du premier element de la liste indexée.
        /// </summary>
        /// <param name="logicalParentId"></param>
        /// <returns></returns>
        public virtual ulong Node_Indexed_EnumerationStart(ulong logicalParentId)
        {
            //Si logicalParentId est nulle on lève une exception
            if (logicalParentId == 0) throw new ArgumentNullException("logicalParentId");

            //Assurance de la cohérence des opérations
            lock (sync_root)
            {
                //On récupère l'id de la racine des nodes indexées
                ulong rootid = Node_Safe_GetSubArcChild(logicalParentId, NodeType.IndexedNode, false);

                //Si l'id i'est pas nul
                if (rootid != 0)
                {
                    //On récupère le userblock associé à la node
                    ulong rootBlock = BTree.Node_UserData_GetDataBlock(rootid, false);
                    // A $i node without a data block means an empty list.
                    if (rootBlock == 0) return 0;

                    //On retourne l'id du premier élément de la liste
                    return this.Node_Indexed_GetFirstChildId(rootBlock);
                }

                //Dans le cas contraire on retourne 0 qui est l'id invalide
                else return 0;
            }
        }
        /// <summary>
        /// Retourne l'id de l'élément indexé qui suit l'id spécifié.
        /// </summary>
        /// <param name="logicalParentId"></param>
        /// <param name="actual"></param>
        /// <returns></returns>
        public virtual ulong Node_Indexed_EnumerationNext(ulong logicalParentId, ulong actual)
        {
            //Si l'un des deux paramètres est nul, on lève une exception
            if (logicalParentId == 0) throw new ArgumentNullException("logicalParentId");
            // actual must be an item of the list, or the type check below throws.
            if (actual == 0) throw new ArgumentNullException("actual");

            //Assurance de la cohérence des opérations
            lock (sync_root)
            {
                //On s'assure de la cohérence du type de la node.
                if (this.Node_GetNodeType(actual) != NodeType.IndexedNode) throw new ArgumentException("actual n'est pas une node indexée");

                //On récupère le datablock stockant les données utilisateur
                ulong userBlock = this.BTree.Node_UserData_GetDataBlock(actual, false);
                // Every indexed item has a data block holding its links.
                if (userBlock == 0) throw new InvalidOperationException("Node_Indexed_EnumerationNext Error #1");
                
                //On retourne l'id de l'élément suivant de la liste
                return this.Node_LL_ChainMemberGetNext(userBlock);
            }
        }

        /// <summary>
        /// Rajoute une nouvelle node indexée à la fin de la liste
        /// </summary>
        /// <param name="logicalParentId">Node dont l'on souhaite modifier la zone d'information indexée.</param>
        /// <returns>L'id de la node résultat</returns>
        public virtual ulong Node_Indexed_Add(ulong logicalParentId)
        {
            // Appending is insertion at index equal to the current count.
            return this.Node_Indexed_Insert(logicalParentId, this.Node_Indexed_GetItemsCount(logicalParentId));
        }

        /// <summary>
        /// Rajoute une nouvelle node à un index donné sur un parent spécifié.
        /// </summary>
        /// <param name="logicalParentId">Node dont l'on souhaite modifier la zone d'information indexée.</param>
        /// <param name="desiredIndex">Index à laquelle l'on veut insérer l'élément</param>
        /// <returns>L'id de la node résultat</returns>
        public virtual ulong Node_Indexed_Insert(ulong logicalParentId, uint desiredIndex)
        {
            //Si le paramètre est null, on lève une exception
            if (logicalParentId == 0) throw new ArgumentNullException("logicalParentId");

            //Assurance de la cohérence des opérations
            lock (sync_root)
            {
                //On récupère l'id de base des données. 
                //Un la node de type NodeType.IndexerNode.
                ulong baseid = Node_Safe_GetSubArcChild(logicalParentId, NodeType.IndexedNode, true);

                //On récupère le première block de données utilisateur
                ulong baseBlockUserData = BTree.Node_UserData_GetDataBlock(baseid, true);

                //On récupère le compte d'éléments actuels
                uint length = this.Node_Indexed_GetCount(baseBlockUserData);

                //On vérifie si l'index n'est pas trop grand.
                if (desiredIndex > length) throw new ArgumentOutOfRangeException(String.Format("desiredIndex({0}) > actual_length({1})", desiredIndex, length));

                //On crée un nouveau block dans la même page que le identifiant 
                ulong newBlock = this.ChainManager.Chain_Alloc(Kernel.Page_GetPageForBlock(baseBlockUserData), 1);

                //On récupère un nouveau nom pour la node.
                ulong nodeId = BTree.Node_Create_GenerateName(baseid, newBlock, true);


                //Si le nombre d'élément = index spécifié, c'est que nous ajoutons en fin de liste
                if (length == desiredIndex)
                {
                    //On récupère l'id du dernier élément de la liste
                    ulong lastid = this.Node_Indexed_GetLastChildId(baseBlockUserData);

                    //Si l'id est nul, c'est que c'est le premier élément, mise à jour du firstid et du lastid
                    if (lastid == 0)
                    {
                        //Le premier bloc == le dernier bloc
                        Node_Indexed_SetLastChildId(baseBlockUserData, nodeId);
                        // First and last both point at the single new item when the list was
                        // empty.
                        Node_Indexed_SetFirstChildId(baseBlockUserData, nodeId);

                        //Ici, il n'y a pas d'ancien bloc à mettre à jour, ni à indexer dans la liste 
                    }

                    //Si l'id est autre chose, il faut gérer les liens
                    else
                    {
                        //On récupère le userblock associé à la valeur de départ
                        ulong lastidBlock = BTree.Node_UserData_GetDataBlock(lastid, false);

                        //on met à jour les liens croisés
                        this.Node_LL_ChainMemberSetNext(lastidBlock, nodeId);
                        // Only the new block's prev needs setting; its next stays 0 because it
                        // becomes the tail.
                        this.Node_LL_ChainMemberSetPrev(newBlock, lastid);

                        //On écrit dans les données l'id du dernier élément
                        Node_Indexed_SetLastChildId(baseBlockUserData, nodeId);
                    }
                }

                //Sinon, c'est que l'on s'insère en plein milieu
                else
                {
                    //Nous déplaçons donc l'objet qui existe actuellement à la place désirée

                    //on va donc chercher son id 
                    ulong currentDesired = this.Node_Indexed_GetAt(logicalParentId, desiredIndex);

                    //on récupère son userblock
                    ulong userBlock = this.BTree.Node_UserData_GetDataBlock(currentDesired, false);

                    //On récupère le prev pour la mise à jour indexée ultérieure
                    ulong prev = this.Node_LL_ChainMemberGetPrev(userBlock);

                    //mise à jour chaînages 

                    //récupère actual, mise à jour chaînage
                    this.Node_LL_ChainMemberSetNext(newBlock, currentDesired);
                    // The new block takes the old prev of the displaced item, so links run prev ->
                    // new -> displaced.
                    this.Node_LL_ChainMemberSetPrev(newBlock, prev);
                    // The displaced item's back link must point at the new node's id, not its
                    // block, since links store node ids.
                    this.Node_LL_ChainMemberSetPrev(userBlock, nodeId);

                    //On met à jour le précédent de la desired
                    if (prev != 0)
                    {
                        this.Node_LL_ChainMemberSetNext(this.BTree.Node_UserData_GetDataBlock(prev, false), nodeId);
                    }

                    //Sinon, on met à jour le premier élément de la liste indexée
                    else
                    {
                        // Inserting at index 0 makes the new node the list head.
                        this.Node_Indexed_SetFirstChildId(baseBlockUserData, nodeId);
                    }
                }

                //On assure que la node créée est d'un type indexé
                this.Node_SetNodeType_Direct(newBlock, NodeType.IndexedNode);

                //on met à jour le compte d'éléments à la fin
                Node_Indexed_SetCount(baseBlockUserData, this.Node_Indexed_GetCount(baseBlockUserData) + 1);

                //Le nouvelle node
                return nodeId;
            }
        }

        #endregion

        #region Stream-return API
        /// <summary>
        /// Lit des données dans la node spécifiée
        /// </summary>
        /// <param name="nodeId">Node cible de l'opération</param>
        /// <param name="start">Décalage à appliquer pour l'accès aux données</param>
        /// <param name="count">Nombre maximum d'octets à lire</param>
        /// <returns>Le nombre d'octets lus</returns>
        public virtual int Node_Data_Read(ulong nodeId, [In, Out] byte[] buffer, int offset, int count, ulong start)
        {
            //si nodeId est nul, on lève une exception
            if (nodeId == 0) throw new ArgumentNullException("nodeId");

            //Si le nombre d'élément à lire est négatif ou nul, on sort
            if (count <= 0) return 0;

            //Assurance de la cohérence des opérations
            lock (sync_root)
            {
                //On récupère le userblock cible
                ulong userBlock = BTree.Node_UserData_GetDataBlock(nodeId, false);

                //Si le bloc est nul on retourne 0
                if (userBlock == 0) return 0;
                

                //On récupère la longueur de données actuelle
                ulong length = this.Node_LL_GetLength(userBlock);

                //Si la position de départ est au delà de la longueur, on retourne 0
                if (length <= start) return 0;

                //On corrige le nombre d'éléments à lire
                count = (int)Math.Min((uint)count, length - start);

                //On corrige la position de démarrage de la donnéee à lire
                start = start + this.Node_LL_DataStart();

                //On retourne le nombre d'éléments lus.
                return this.ChainManager.Chain_Read(userBlock, buffer, offset, count, start);
            }
        }

        /// <summary>
        /// Ecrit des données dans la node spécifiée
        /// </summary>
        /// <param name="nodeId">Node cible de l'opération</param>
        /// <param name="start">Décalage à appliquer pour l'accès aux données</param>
        /// <param name="count">Nombre d'éléments à écrire</param>
        public virtual void Node_Data_Write(ulong nodeId, [In] byte[] buffer, int offset, int count, ulong start)
        {
            //si nodeId est nul, on lève une exception
            if (nodeId == 0) throw new ArgumentNullException("nodeId");

            //Si le nombre d'élément à écrire est négatif ou nul, on sort
            if (count <= 0) return;

            //Assurance de la cohérence des opérations
            lock (sync_root)
            {
                //On récupère le userblock cible
                ulong userBlock = BTree.Node_UserData_GetDataBlock(nodeId, true);

                //Variable utiliser pour l'écriture de la donnée
                ulong writen = 0;

                //On récupère la longueur de données actuelle
                ulong length = this.Node_LL_GetLength(userBlock);

                //Si l'écriture dépasse la longueur actuelle, on retient la nouvelle longueur
                if (length < start + (uint)count) writen = start + (uint)count;

                //On corrige la position de démarrage de la donnéee à écrire
                start = start + this.Node_LL_DataStart();

                //on écrit les données
                int actual = this.ChainManager.Chain_Write(userBlock, buffer, offset, count, start);

                //si nous avons écrit des compléments, on sauvegarde dans le LLBL.
                if(writen != 0) Node_LL_SetLength(userBlock, writen);
            }
        }

        /// <summary>
        /// Retourne la longueur actuelle des données utilisateur de la node spécifiée.
        /// </summary>
        /// <exception cref="ArgumentNullException">Paramètre nulle</exception>
        /// <exception cref="InvalidOperationException">ChainManager non initialisé ou fermé</exception>
        /// <param name="nodeId"></param>
        /// <returns></returns>
        public virtual ulong Node_Data_GetLength(ulong nodeId)
        {
            // A node with no data block has length 0.
            if (nodeId == 0) throw new ArgumentNullException("nodeId");

            // Reads under the same lock as writes.
            lock (sync_root)
            {
                //On récupère le userblock
                ulong userBlock = BTree.Node_UserData_GetDataBlock(nodeId, false);
                // Reading does not create a data block.
                if (userBlock == 0) return 0;

                //On retourne la longueur des données dans la node
                return this.Node_LL_GetLength(userBlock);
            }
        }
        /// <summary>
        /// Permet de modifier la longueur de la node spécifiée
        /// </summary>
        /// <param name="nodeId"></param>
        /// <param name="newLength"></param>
        public virtual void Node_Data_SetLength(ulong nodeId, ulong newLength)
        {
            // Zero is the invalid node id.
            if (nodeId == 0) throw new ArgumentNullException("nodeId");

            // A data block is created only when the new length is non-zero.
            lock (sync_root)
            {
                //On récupère le userblock
                ulong userBlock = BTree.Node_UserData_GetDataBlock(nodeId, newLength != 0);
                // Setting length 0 on a node without a data block does nothing rather than
                // creating one.
                if (userBlock == 0) return;

                //On sauvegarde le nouveau lengthblock dans la zone dédiée
                Node_LL_SetLength(userBlock, newLength);
                // The chain holds the 40-byte node header before the data, so the chain length is
                // data length plus 40; e.g. 100 data bytes give 140.
                newLength += Node_LL_DataStart();

                //On change la taille du cherong associé à la node. 
                ChainManager.Chain_SetLength(userBlock, newLength);

                //On indique que l'on peut supprimer les données au delà de la zone traiée.
                ChainManager.Chain_Clear(userBlock, newLength, ulong.MaxValue);
            }
        }
        /// <summary>
        /// Permet de remplacer des données de la node par les données d'un flux externe
        /// </summary>
        /// <param name="nodeId">Node à mettre à jour</param>
        /// <param name="source">Flux source à utiliser</param>
        /// <param name="start">Position dans le flux interne (nodeId) de départ</param>
        /// <param name="count">Nombre d'octets à lire</param>
        public virtual void Node_Data_ReadFrom(ulong nodeId, Interfaces.Streams.IDSBasicStream source, ulong start, long count)
        {
            // Zero is the invalid node id.
            if (nodeId == 0) throw new ArgumentNullException("nodeId");
            // The source must hold at least count bytes past its current position; a negative
            // remaining length is clamped to zero, so any positive count then fails.
            if (count > Math.Max(0, source.Length - source.Position)) throw new ArgumentException("count > source.Readable");

            // Target block is created if missing.
            lock (sync_root)
            {
                //On récupère le userblock
                ulong userBlock = BTree.Node_UserData_GetDataBlock(nodeId, true);

                //on récupère la longueur actuelle
                ulong actuallength = this.Node_LL_GetLength(userBlock);
                
                // Data is written after the 40-byte node header.
                ChainManager.Utils_ReadToChain(source, userBlock, start + this.Node_LL_DataStart(), count);
                // The stored length only grows here: writing inside the current length leaves it
                // unchanged, so a copy of 10 bytes at start 0 into a 100-byte node keeps length
                // 100.
                if (actuallength < (ulong)((long)start + count))
                {
                    // New length is start + count; e.g. start 90 and count 20 on a 100-byte node
                    // give 110.
                    this.Node_LL_SetLength(userBlock, start + (ulong)count);
                }
            }
        }
        /// <summary>
        /// Permet de sauvegarder des données de la node vers un flux externe
        /// </summary>
        /// <param name="nodeId">Node source de l'opération</param>
        /// <param name="target">flux target de l'opération</param>
        /// <param name="start">Position de depart dans le flux interne (nodeId)</param>
        /// <param name="count">Nombre d'octets à copier</param>
        public virtual void Node_Data_WriteTo(ulong nodeId, Interfaces.Streams.IDSBasicStream target, ulong start, long count)
        {
            // Zero is the invalid node id.
            if (nodeId == 0) throw new ArgumentNullException("nodeId");
            // Nothing to copy for zero or negative counts.
            if (count <= 0) return;
            // Unsigned subtraction: when start is past the node length the difference wraps to a
            // huge value and the check passes, so the caller must keep start within the length.
            if((ulong)count > this.Node_Data_GetLength(nodeId) - start) throw new ArgumentException("count > nodeLength - start");

            // The length check above runs before this lock is taken.
            lock (sync_root)
            {
                //On récupère le userblock
                ulong userBlock = BTree.Node_UserData_GetDataBlock(nodeId, true);

                //Permet de sauvegarder la donnée
                ChainManager.Utils_WriteFromChain(userBlock, target, start + this.Node_LL_DataStart(), count);
            }
        }
        #endregion
    }
}
