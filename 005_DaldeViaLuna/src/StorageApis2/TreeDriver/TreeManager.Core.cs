using System;
using System.Text;

using DaldeVia.Luna.Interfaces.Streams;
using DaldeVia.Luna.StorageApis2.Driver;
using DaldeVia.Luna.Helpers;
using DaldeVia.Luna.BaseTypes.Collections;
using DaldeVia.Luna.Commons;

namespace DaldeVia.Luna.StorageApis2.TreeDriver
{
	/// <summary>
	///   Représente un gestionnaire de noeuds.
	/// </summary>
	public partial class TreeManager
	{
		/// <summary>
		///   Le numéro de block initial
		/// </summary>
		protected const ulong NODES_INITIAL_BLOCK = 16;

		/// <summary>
		///   Le numéro de block racine, contient toutes les node par défaut (standard/séquentielles/alternatives)
		/// </summary>
		protected const ulong NODES_ROOT_BLOCK_ID = 17;

		/// <summary>
		///   La taille du header du fichier en bytes
		/// </summary>
		protected const ulong NODES_FILE_HEADER = NODES_INITIAL_BLOCK;

		/// <summary>
		///   La signature des headers de fichiers chainés de noeuds.
		/// </summary>
		protected const string HEAD_SIGN = "DaldeVia FSX";

		/// <summary>
		///   Le champ de signature
		/// </summary>
		protected static ushort HEAD_SIGN_EXTENT = 32;

		/// <summary>
		///   La section réservée pour l'avenir (à l'extention sur 32bits !)
		/// </summary>
		protected static ushort HEAD_RESERVED_EXTENT = 16;

		/// <summary>
		///   Les séparateurs reconnus dans un path de node
		/// </summary>
		protected static readonly char[] nodePathSeparators = new char[] { '\\', '/' };

		private BlocksManager blocks;

		/// <summary>
		///   Obtient ou définit le BlocksManager associé à ce gestionnaire de noeuds
		/// </summary>
		public virtual BlocksManager Blocks
		{
			get
			{
				return this.blocks;
			}
			protected set
			{
				this.blocks = value;
			}
		}

		private ChainManager chainManager;

		/// <summary>
		///   Obtient le gestionnaire de référence (fonctionne en collaboration étroite)
		/// </summary>
		public virtual ChainManager ChainManager
		{
			get
			{
				return this.chainManager;
			}
			protected set
			{
				this.chainManager = value;
			}
		}

		private byte[] miniBuffer;

		/// <summary>
		///   Obtient une référence du minibuffer interne
		/// </summary>
		protected virtual byte[] MiniBuffer
		{
			get
			{
				return miniBuffer;
			}
			set
			{
				miniBuffer = value;
			}
		}

		/// <summary>
		///   Obtient la version courante du formalisme
		/// </summary>
		public static int CurrentFormatVersion
		{
			get
			{
				return 2;
			}
		}

		/// <summary>
		///   Obtient la version minimale gérée par le formalisme
		/// </summary>
		public static int MinSupportedVerison
		{
			get
			{
				return 2;
			}
		}

		/// <summary>
		///   Initialise une nouvelle instance des gestionnaires de node
		/// </summary>
		/// <param name="blocks">Le gestionnaire de blocks référencé par cette instance</param>
		/// <param name="chainManager">Le gestionnaire de chaines référencé par cette instance</param>
		public TreeManager(BlocksManager blocks, ChainManager chainManager)
		{
			Blocks = blocks;
			ChainManager = chainManager;

			if (blocks == null) throw new ArgumentNullException("blocks");
			if (chainManager == null) throw new ArgumentNullException("chainManager");

			// The mini buffer spans one addressable block space, so every header, attribute and
			// list slot read through it must fit in one block.
			MiniBuffer = new byte[ChainManager.AddresseableBlockSpace];

			// A fresh file has no pages yet; one page is needed before the bitmap can mark the
			// default blocks as used.
			if (Blocks.Page_Count < 1) Blocks.Page_Extend();

			if (Blocks.ReadOnly)
			{
				// A read-only file cannot be repaired, so both default blocks must already be
				// allocated or the file is rejected.
				if (ChainManager.Bitmap.Bitmap_IsFreeBlock(NODES_INITIAL_BLOCK) || ChainManager.Bitmap.Bitmap_IsFreeBlock(NODES_ROOT_BLOCK_ID))
				{
					throw new ChainManagerFaultException("Le fichier spécifié n'est pas valide car les blocks par défaut ne sont pas alloués");
				}
			}
			else
			{
				// In write mode a missing default block is claimed and zeroed, which turns an
				// empty file into a usable one.
				if (ChainManager.Bitmap.Bitmap_IsFreeBlock(NODES_INITIAL_BLOCK))
				{
					ChainManager.Bitmap.Bitmap_SetFreeBlock(NODES_INITIAL_BLOCK, false);
					Blocks.Block_Low_Clear(NODES_INITIAL_BLOCK);
				}

				if (ChainManager.Bitmap.Bitmap_IsFreeBlock(NODES_ROOT_BLOCK_ID))
				{
					ChainManager.Bitmap.Bitmap_SetFreeBlock(NODES_ROOT_BLOCK_ID, false);
					Blocks.Block_Low_Clear(NODES_ROOT_BLOCK_ID);
				}
			}

			// Du texte chainé avec la sauce du pays
			ChainManager.Utils_StandardTextEncoding = Encoding.Unicode;

			// The signature is read as Unicode, which is set just above, before the encoding byte
			// is known; the header is always written in that encoding.
			string signature = ChainManager.Utils_Chain_ReadString(NODES_INITIAL_BLOCK, 0);

			if (signature != HEAD_SIGN)
			{
				// An empty signature means a blank file: it gets the signature, format version and
				// encoding byte 1 (UTF-8) after the signature field and the reserved area.
				if (signature == "")
				{
					// Suppose un fichier vierge à nous, on va l'initialiser avec les valeurs qui vont bien
					if (Blocks.ReadOnly)
					{
						throw new ChainManagerFaultException("Le fichier spécifié n'est pas valide et ne peut pas être modifié");
					}
					ChainManager.Utils_Chain_WriteString(NODES_INITIAL_BLOCK, 0, HEAD_SIGN, false);
					BitConvertionHelper.WriteInt32(MiniBuffer, 0, CurrentFormatVersion);
					MiniBuffer[4] = 1; // On utilise ce depuis la naissance !
					// The version and encoding sit at offset 48 (32 for the signature field + 16
					// reserved): 4 bytes of version, then 1 byte of encoding.
					ChainManager.Chain_Write(NODES_INITIAL_BLOCK, MiniBuffer, 0, 5, (ushort)(HEAD_SIGN_EXTENT + HEAD_RESERVED_EXTENT), true);
				}
				else
				{
					throw new InvalidSignatureException(String.Format("Header invalide : {0}", signature));
				}
			}

			// Lecture de la suite de l'en-tête...
			Array.Clear(MiniBuffer, 0, MiniBuffer.Length);
			// Six bytes are read but only five are used: the version in bytes 0 to 3 and the
			// encoding in byte 4.
			ChainManager.Chain_Read(NODES_INITIAL_BLOCK, MiniBuffer, 0, 6, (ushort)(HEAD_RESERVED_EXTENT + HEAD_SIGN_EXTENT));
			int formatVersion = BitConvertionHelper.ReadInt32(MiniBuffer, 0);
			// Only versions from MinSupportedVerison up to CurrentFormatVersion are accepted; both
			// are 2 here.
			if (formatVersion > CurrentFormatVersion || formatVersion < MinSupportedVerison) throw new NotSupportedVersionException(String.Format("La version du fichier ( {0} ) n'est pas supportée", formatVersion));

			byte encodingByte = MiniBuffer[4];
			switch (encodingByte)
			{
				case 0:
					ChainManager.Utils_StandardTextEncoding = Encoding.Unicode;
					break;

				case 1:
					ChainManager.Utils_StandardTextEncoding = Encoding.UTF8;
					break;

				default:
					throw new NotSupportedException(String.Format("Encodage des chaines non reconnu: {0}", encodingByte));
			}

			// The root always gets its child blocks and name block, and is its own parent;
			// Node_Get_FullName and Node_IsChildOf stop the walk upward when parent equals node.
			if (!Blocks.ReadOnly)
			{
				// Note : ici, la valeur de retour est ignorée car on a juste besoin d'effectuer l'initialisation

				Node_Direct_GetBlockForId(NODES_ROOT_BLOCK_ID, Node_FlatDataItem.ChildsBlock, true);
				Node_Direct_GetBlockForId(NODES_ROOT_BLOCK_ID, Node_FlatDataItem.IndexedChildsBlock, true);
				Node_Direct_GetBlockForId(NODES_ROOT_BLOCK_ID, Node_FlatDataItem.NameBlock, true);
				Node_Direct_SetParent(NODES_ROOT_BLOCK_ID, NODES_ROOT_BLOCK_ID);
			}

			// The background deleter only runs on writable files; on read-only files queued
			// deletions are never processed.
			if (!ReadOnly)
			{
				StartDeleterThread();
			}
		}

		/// <summary>
		///   Lit une propriété indiquant si ce gestionnaire fonctionne en lecture seule
		/// </summary>
		public virtual bool ReadOnly
		{
			get { return Blocks.ReadOnly; }
		}

		/// <summary>
		///   Crée un cache d'información sur le contenu d'un noeud
		/// </summary>
		/// <param name="node">La node à examiner</param>
		public virtual NodeChainCacheItem Cache_RetrieveCacheForNode(ulong node)
		{
			lock (this.nodeOperations)
			{
				// The cache records the defrag id at creation; after a defragmentation the block
				// positions it holds no longer apply.
				this.ChainManager.Chain_CheckInvalidBlock(node);
				NodeChainCacheItem item = new NodeChainCacheItem();
				item.node = node;
				item.defragId = this.ChainManager.DefragId;
				return item;
			}
		}

		/// <summary>
		///   Valide la cache spécifiée. Si la validation n'est pas possible, False est retourné
		/// </summary>
		/// <param name="node">La node à considérer</param>
		/// <param name="item">La node cache à évaluer</param>
		public virtual bool Cache_ValidateCache(ulong node, NodeChainCacheItem item)
		{
			// A cache is valid only for the same node and the same defrag id; a null cache is
			// always invalid.
			if (item == null || item.node != node || item.defragId != this.ChainManager.DefragId) return false;
			else return true;
		}

		/// <summary>
		///   Corrige la cache spécifiée. Si le cache est invalide, tous ses attributs sont remis à valeur nulle
		/// </summary>
		/// <param name="node">La node auquel la cache doit se rapporter</param>
		/// <param name="item">La la cache à corriger</param>
		/// <remarks>
		///   Cette méthode est implicitement appellée si vous utilisez le cache, pas besoin de la rappeler après toute modification sur la node d'origine.
		/// </remarks>
		protected virtual void Cache_CorrectCache(ulong node, NodeChainCacheItem item)
		{
			// An invalid cache is reset and rebound to this node rather than rejected, so callers
			// can pass any cache item.
			if (!Cache_ValidateCache(node, item))
			{
				item.Reset();
				item.node = node;
				item.defragId = this.ChainManager.DefragId;
			}
		}

		/// <summary>
		///   Ferme le gestionnaire de noeuds
		/// </summary>
		public virtual void Close()
		{
		}
	}
}
