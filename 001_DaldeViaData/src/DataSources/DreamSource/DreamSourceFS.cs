using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DaldeVia.Luna.Helpers;
using System.IO;

namespace DaldeVia.Data.DataSources.DreamSource{
	/// <summary>
	/// Fournit un système de fichier optimisé pour une utilisation interne et applicative.
	/// 
	/// Le système repose sur une utilisation du fichier par fragments/blocks.
	/// 
	/// Chaque fragment a une identité unique et a une taille de bloc par défaut. Chaque Bloc a une identité
	/// unique dans son fragment.
	/// 
	/// Pour s'occuper de la libération et de la donation des blocs, le système dispose de Linearizers.
	/// 
	/// </summary>
	public class DreamSourceFS{
		/// <summary>
		/// Décrit le nombre de fragments standart par group.
		/// </summary>
		public const int standardGroupSize = 16;

		/// <summary>
		/// Décrit la taille minimal d'un fragment.
		/// </summary>
		public const int standardMinimalFragmentsSize = 64;

		/// <summary>
		/// Décrit la taille maximal d'un fragment.
		/// </summary>
		public const int standardFragmentsMaxSize = standardMinimalFragmentsSize * 256;

		/// <summary>
		/// Spécifie le flux utilisé pour stocker les données.
		/// </summary>
		Stream target;

		/// <summary>
		/// Décrit la taille d'un groupe.
		/// </summary>
		public static readonly int FragmentGroupSize = sizeof(byte) + sizeof(uint) + sizeof(long);

		/// <summary>
		/// Décrit la taille de l'entête d'un fragment.
		/// </summary>
		public static readonly int FragmentHeaderSize = sizeof(byte) * 3 + sizeof(long);

		/// <summary>
		/// Retourne la taille en bytes d'un std block size.
		/// </summary>
		/// <param name="size">Le block size.</param>
		/// <returns>Le nombre en bytes de ca taille.</returns>
		public static UInt16 GetBlockSize(StdBlockSize size){
			if (size == StdBlockSize.Size4096Bytes)
				return 4096;
			else if (size == StdBlockSize.Size512Bytes) return 512;
			else if (size == StdBlockSize.Size64Bytes) return 64;
			else if (size == StdBlockSize.Size32Bytes) return 32;
			else if (size == StdBlockSize.Size16Bytes) return 16;
			else if (size == StdBlockSize.Size8Bytes) return 8;
			else throw new NotSupportedException("StdBlockSize:" + size);
		}

		/// <summary>
		/// Décrit un groupe de fragments ( généralement on essaie de garder partout la grande meme taille à cote )
		/// </summary>
		public struct FragmentGroup{
			/// <summary>
			/// La position du prochain group.
			/// </summary>
			public long nextGroupPosition;

			/// <summary>
			/// Le nombre de fragments dans le groupe.
			/// </summary>
			public byte fragments;

			/// <summary>
			/// L'identifiant du premier fragment.
			/// </summary>
			public UInt32 firstFragmentId;

			/// <summary>
			/// Lit le Group à partir d'un stream.
			/// </summary>
			/// <param name="strm">Le flux contenant le group.</param>
			public void Read(Stream strm){
				// On-disk group layout, in this order: count byte, first fragment id (uint32),
				// next group position (int64). That is 1 + 4 + 8 = 13 bytes, which is
				// FragmentGroupSize. Write must keep the same order. At end of stream ReadByte
				// returns -1, which the cast turns into 255.
				fragments = (byte)strm.ReadByte();
				firstFragmentId = System.IO.StringIO.ReadUInt32(strm);
				nextGroupPosition = System.IO.StringIO.ReadInt64(strm);
			}


			/// <summary>
			/// Écrit le Group vers un flux.
			/// </summary>
			/// <param name="strm">Le flux vers qui écrire le group.</param>
			public void Write(Stream strm){
				// Field order must match Read byte for byte, because the groups are chained by
				// absolute positions.
				strm.WriteByte(fragments);
				System.IO.StringIO.WriteUInt32(strm, firstFragmentId);
				System.IO.StringIO.WriteInt64(strm, nextGroupPosition);
			}
		}

		/// <summary>
		/// Décrit la taille standart d'un block.
		/// 
		/// Il est important de noter que l'on peut garder la fragmentation avec des fragments de petits blocks à cote de fragments de grand blocks.
		/// Par exemple : [0-255][256-128] avec 0-255 ( en sizage Puissance de 2 ) pour les premiers fragments et [256-128] pour les gros blocks.
		/// 
		/// Sachant que les fragments de premier sont nombreux et la totalité de leurs tailles ne dépasse pas les gros fragments.
		/// </summary>
		public enum StdBlockSize :byte{
			/// <summary>
			/// 2²3 = 8
			/// </summary>
			Size8Bytes = 0x00,

			/// <summary>
			/// 2²4 = 16
			/// </summary>
			Size16Bytes = 0x01,

			/// <summary>
			/// 2²5 = 32
			/// </summary>
			Size32Bytes = 0x02,

			/// <summary>
			/// 2²6 = 64
			/// </summary>
			Size64Bytes = 0x03,

			/// <summary>
			/// 2^9 = 512
			/// </summary>
			Size512Bytes = 0x04,

			/// <summary>
			/// 2^12 = 4096
			/// </summary>
			Size4096Bytes = 0x05
		}

		
		/// <summary>
		/// Contient les propriétés à jour des fragements actuellement ouverts.
		/// </summary>
		Dictionary<StdBlockSize, FragmentedStorer> windows = new Dictionary<StdBlockSize, FragmentedStorer>();
		/// <summary>
		/// Holds one shared storer per block size. LoadFragment repositions the storer for the
		/// header's block size, so a returned storer only describes the most recently loaded
		/// fragment of that size.
		/// </summary>
		protected virtual Dictionary<StdBlockSize, FragmentedStorer> FragmentWindows{get{return windows;}}

		
		/// <summary>
		/// Décrit la structure d'un fragment.
		/// </summary>
		public struct FragmentHeader{
			/// <summary>
			/// La position du groupe parent.
			/// </summary>
			public long parentGroupPosition;
			
			/// <summary>
			/// La taille d'un bloc.
			/// </summary>
			public StdBlockSize blockSize;

			/// <summary>
			/// décrit de combien il faut ajouter au point de départ du fragment pour tomber sur le premier bloc.
			/// </summary>
			public byte margin;

			/// <summary>
			/// Décrit les propriétés du fragment.
			/// </summary>
			public byte properties;

			/// <summary>
			/// Décrit si la fin du fragment est fixée.
			/// </summary>
			public bool IsFixed{
				// Bit 0x01 of properties. Headers written by WriteFragmentHeader leave properties
				// at 0, so new fragments start unfixed.
				get{return BitHelper.IsBitSet(properties, 0x01);}
				set{properties = BitHelper.SetBit(properties, 0x01, value);}
			}

			/// <summary>
			/// Lit l'entête d'un fragment.
			/// </summary>
			/// <param name="strm">Le flux à partir duquel lire les données.</param>
			public void Read(Stream strm){
				// On-disk header layout: margin, properties, block size, then the parent group
				// position (int64). That is 3 + 8 = 11 bytes, which is FragmentHeaderSize. Write
				// uses the same order.
				margin = (byte)strm.ReadByte();
				properties = (byte)strm.ReadByte();
				blockSize = (StdBlockSize)strm.ReadByte();
				parentGroupPosition = System.IO.StringIO.ReadInt64(strm);
			}

			/// <summary>
			/// Écrit l'entête d'un fragment.
			/// </summary>
			/// <param name="strm">Le flux vers lequel écrire les données.</param>
			public void Write(Stream strm){
				strm.WriteByte(margin);
				strm.WriteByte(properties);
				strm.WriteByte((byte)blockSize);
				System.IO.StringIO.WriteInt64(strm, parentGroupPosition);
			}
		}

		/// <summary>
		/// Retourne le flux utilisé pour lire les données.
		/// </summary>
		public virtual Stream Target{get{return target;}}

		/// <summary>
		/// Crée un nouveau système de fichier.
		/// </summary>
		/// <param name="target">Le flux à partir duquel lire les données.</param>
		public DreamSourceFS(Stream target){
			// All later reads and writes go through this 512-byte buffered wrapper, not through
			// the stream passed in.
			this.target = new System.IO.BufferedStream(target,512);
			if (target == null) throw new ArgumentNullException("target");
			// LoadFragment indexes this dictionary by the block size stored in each header. Every
			// StdBlockSize value therefore needs an entry here, or that lookup throws
			// KeyNotFoundException.
			FragmentWindows[StdBlockSize.Size8Bytes] = new FragmentedStorer(Target, 0, 1, GetBlockSize(StdBlockSize.Size8Bytes));
			FragmentWindows[StdBlockSize.Size16Bytes] = new FragmentedStorer(Target, 0, 1, GetBlockSize(StdBlockSize.Size16Bytes));
			FragmentWindows[StdBlockSize.Size32Bytes] = new FragmentedStorer(Target, 0, 1, GetBlockSize(StdBlockSize.Size32Bytes));
			FragmentWindows[StdBlockSize.Size64Bytes] = new FragmentedStorer(Target, 0, 1, GetBlockSize(StdBlockSize.Size64Bytes));
			FragmentWindows[StdBlockSize.Size512Bytes] = new FragmentedStorer(Target, 0, 1, GetBlockSize(StdBlockSize.Size512Bytes));
			FragmentWindows[StdBlockSize.Size4096Bytes] = new FragmentedStorer(Target, 0, 1, GetBlockSize(StdBlockSize.Size4096Bytes));
			// Only an empty stream gets an initial layout. A non-empty stream is read as if it
			// already starts with a group at position 0.
			if (target.Length == 0) {
				CreateNewFS();
			}
			// Created last, after the stream has at least one group and one fragment.
			linearizer = new BlockLinearizer(this);
		}

		/// <summary>
		/// Crée un nouveau système de fichier.
		/// Cette méthode intialise le flux.
		/// </summary>
		protected virtual void CreateNewFS(){
			lock(Target){
				FragmentGroup group;
				FragmentHeader head;
				// Initial layout: group at 0 (13 bytes), fragment header at 13 (11 bytes), then
				// the length field.
				TargetPosition = 0;
				group = new FragmentGroup();
				group.firstFragmentId = 0;
				group.fragments = 1;
				group.nextGroupPosition = -1;
				group.Write(Target);
				// Position is 13 right after the group, so 13 - 13 = 0, the start of the parent
				// group.
				WriteFragmentHeader(TargetPosition - FragmentGroupSize, StdBlockSize.Size64Bytes);
				// Initial length of the first fragment: one 64-byte block.
				StringIO.WriteUInt32(Target, 1);
				// Reads the layout back and expects the single fragment to report one block.
				if (!(LoadFragment(SearchFragment(GetLastFragmentId()), out head).Length == 1)) throw new InvalidOperationException("CreateNewFS Error");
			}
		}

		/// <summary>
		/// Crée un nouveau groupe et retourne sa position par rapport au début du Stream.
		/// </summary>
		/// <param name="primaryFragmentBlockSize">La taille primaire des blocks dans le premier fragment du système.</param>
		/// <param name="primaryFragment">Le premier block dans le groupe.</param>
		/// <returns>La position du group dans le Stream.</returns>
		protected virtual long CreateNewGroup(StdBlockSize primaryFragmentBlockSize,out uint primaryFragment){
			lock(this) lock(Target){
				// The current last fragment is fixed first (padded to at least 64 blocks), so its
				// extent is known before the new group is placed after it.
				FinalizeLastFragment();
				long position = FindLastGroup();
				TargetPosition = position;
				FragmentGroup oldGroup = LoadGroup();
				SeekToEndOfGroup(oldGroup);
				FragmentGroup group = new FragmentGroup();
				// Ids run on across groups. Example: old group with first id 16 and 16 fragments
				// gives the new group first id 32.
				group.firstFragmentId = oldGroup.firstFragmentId + oldGroup.fragments;
				group.nextGroupPosition = -1;
				// The new group is written at the current position, the end of the old group's
				// last fragment. The old group must point there.
				oldGroup.nextGroupPosition = TargetPosition;
				group.fragments = 0;
				SaveGroup(group);
				
				// Goes back to rewrite the old group with its new link, then returns to just after
				// the new group header.
				var oldPos = TargetPosition;
				TargetPosition = position;
				SaveGroup(oldGroup);
				TargetPosition = oldPos;
				long klp = TargetPosition;
				// Ends the recursion with CreateNewFragmentNoFinalize, because the new group has 0
				// fragments, which is below standardGroupSize.
				primaryFragment = CreateNewFragmentNoFinalize(primaryFragmentBlockSize);//Fragment primaire du groupe.
				// klp is just past the 13-byte group header, so this is the new group's start.
				return klp - FragmentGroupSize;
			}
		}

		/// <summary>
		/// Finalise textuellement et physiquement le dernier fragment.
		/// </summary>
		protected virtual void FinalizeLastFragment(){
			lock(this){
				FragmentHeader head;
				uint lastId = GetLastFragmentId();
				long position = SearchFragment(lastId);
				FragmentedStorer fragRef = LoadFragment(position, out head);
				lock(fragRef){
					// A fragment shorter than 64 blocks is grown to 64 before being fixed, so
					// every closed fragment holds at least standardMinimalFragmentsSize blocks.
					if (fragRef.Length < standardMinimalFragmentsSize) {
						fragRef.SetBlockCount(standardMinimalFragmentsSize);
					}
				}
				// Once fixed, LoadFragment takes the stored length as MaxLength instead of the
				// 16384 cap.
				head.IsFixed = true;//On fixe la longeur du fragment pour restreindre les accès ( et ainsi que les varibales en relation utilisées pour l'écriture soient mis à jour ).
				lock(Target){
					// Rewrites the header in place at the fragment start. Only properties change.
					TargetPosition = position;//On modifie toujours le last fragment.
					SaveFragment(head);
				}
			}
		}

		/// <summary>
		/// retourne l'id du dernier fragment.
		/// </summary>
		/// <returns>L'id de ce fragment</returns>
		public virtual uint GetLastFragmentId(){
			lock(this){
				lock(Target){
				//The last fragment is always in the last Group.
				long position = FindLastGroup();
				TargetPosition = position;
				FragmentGroup group = LoadGroup();
				// If the last group still has 0 fragments, this yields firstFragmentId - 1.
				// Because the value is unsigned, a group with first id 0 would wrap to
				// uint.MaxValue.
				uint fragment = group.firstFragmentId + group.fragments - 1;
				return fragment;
				}
			}
		}

		/// <summary>
		/// Se place à la fin d'un groupe ( À la fin du dernier fragment ).
		/// </summary>
		/// <param name="group">Le group vers où se placer.</param>
		protected virtual void SeekToEndOfGroup(FragmentGroup group){
			// Precondition: the stream sits right after the group header, where the first fragment
			// begins (as after LoadGroup). On return it sits at the end of the group's last
			// fragment.
			FragmentHeader head = default(FragmentHeader);//Le header du Fragment.
			uint len = 0;//La taille du fragment.
			for (int i = 0; i < group.fragments; i++) {
				lock(Target){
					head = default(FragmentHeader);
					head.Read(Target);//On lit le fragment à la position actuelle.
					len = FragmentedStorer.ReadLengthFromStart(Target, true);//On lit la taille de ce fragment.
					if (len == 0) throw new InvalidOperationException("Impossible !");//Ceci ne doit pas arriver :
					//en théorie, l'existence d'un group sous entend l'existence d'au moins un fragment et donc l'impossibilité d'avoir une taille de fragment de 0.


					TargetPosition += len * GetBlockSize(head.blockSize) + head.margin;//On passe au fragment suivant ( ou le prochain group ).
				}
			}
		}

		/// <summary>
		/// Charge le groupe disponible à la position actuelle.
		/// </summary>
		/// <returns></returns>
		protected virtual FragmentGroup LoadGroup(){
			FragmentGroup klp = default(FragmentGroup);
			klp.Read(Target);
			return klp;
		}

		/// <summary>
		/// Sauve l'entête du fragment à la position actuelle.
		/// </summary>
		/// <param name="head">L'entête du fragment à écrire à la position actuelle du Stream.</param>
		protected virtual void SaveFragment(FragmentHeader head){
			head.Write(Target);
		}

		/// <summary>
		/// Sauve le groupe à la position actuelle.
		/// </summary>
		/// <param name="group">le groupe à écrire à la position actuelle du Stream.</param>
		protected virtual void SaveGroup(FragmentGroup group){
			group.Write(Target);
		}

		/// <summary>
		/// Retourne la position du dernier group dans le flux.
		/// </summary>
		/// <returns>La position du dernier group dans le flux.</returns>
		protected virtual long FindLastGroup(){
			lock(Target){
				// Walks the chain from the group at position 0. A next position of 0 or less ends
				// the chain, and -1 is what this code writes as the terminator.
				TargetPosition = 0;
				FragmentGroup group = new FragmentGroup();
				while(Target.Length - TargetPosition > FragmentGroupSize){
					group.Read(Target);
					if (group.nextGroupPosition > 0) {
						TargetPosition = group.nextGroupPosition;
					}else{
						// The read has moved 13 bytes past the group, so this steps back to the
						// group's start.
						TargetPosition -= FragmentGroupSize;
						break;
					}
				}
				return TargetPosition;
			}
		}

		/// <summary>
		/// Écrit un entête à la position actuelle du Stream puis avance le flux jusqu'à la fin de l'entête.
		/// </summary>
		/// <param name="parentGroupPosition">La position absolue du group parent ( dont les infos seront à jour après modif. ).</param>
		/// <param name="size">La taille du block primaire.</param>
		protected virtual void WriteFragmentHeader(long parentGroupPosition, StdBlockSize size){
			FragmentHeader header = new FragmentHeader();
			header.blockSize = size;
			// The margin reserves room for the length field that follows the header.
			header.margin = FragmentedStorer.MiniHeadSize;
			header.parentGroupPosition = parentGroupPosition;
			header.Write(Target);
		}

		/// <summary>
		/// Retourne le Storer associé au fragment qui débute à la position donnée depuis le point de départ du flux.
		/// </summary>
		/// <param name="fragmentId">l'id absolu du block.</param>
		/// <param name="head">Le header du fragment.</param>
		/// <returns>Le Storer associé à cet Id.</returns>
		protected virtual FragmentedStorer GetFragment(uint fragmentId, out FragmentHeader head){
			lock(Target){
				long position = SearchFragment(fragmentId);
				if (position < 0) throw new FragmentNotFoundException();
				return LoadFragment(position, out head);
			}
		}

		/// <summary>
		/// Charge un fragment à la position donnée.
		/// </summary>
		/// <param name="head">L'entête du fragment chargé.</param>
		/// <param name="pos">La position du fragment absolue.</param>
		/// <returns>Le fragment chargé.</returns>
		protected virtual FragmentedStorer LoadFragment(long pos,out FragmentHeader head){
			TargetPosition = pos;
			head = new FragmentHeader();
			head.Read(Target);
			FragmentedStorer storer;

			storer = FragmentWindows[head.blockSize];
			// The shared storer now starts right after the 11-byte header.
			storer.MoveStart(pos + FragmentHeaderSize);//On prévient que l'on déplace le début.
			// Only the last fragment stays unfixed, so only it may grow, up to
			// standardFragmentsMaxSize (64 × 256 = 16384).
			storer.MaxLength = (head.IsFixed ? FragmentedStorer.ReadLengthFromStart(Target, true) : standardFragmentsMaxSize);//On lit la taille du fragment.			
			return storer;
		}
		
		/// <summary>
		/// Retourne la position à partir du début du Stream du fragment ayant le bon ID.
		/// </summary>
		/// <param name="fragmentId">Le fragment id.</param>
		/// <returns>La position du fragment associé à cet Id.</returns>
		protected virtual long SearchFragment(UInt32 fragmentId){
			lock(Target){
				TargetPosition = 0;
				FragmentGroup current = new FragmentGroup();
				while(Target.Length - TargetPosition > FragmentGroupSize){
					current.Read(Target);
					// The id falls inside this group when firstFragmentId <= id < firstFragmentId
					// + fragments. Groups with 0 fragments are skipped.
					if (current.fragments > 0 && current.firstFragmentId <= fragmentId && (current.firstFragmentId + current.fragments) > fragmentId) {
						// Turns the id into an index within the group. Example: group first id 16,
						// id 18 gives index 2, so two fragments are skipped.
						fragmentId -= current.firstFragmentId;
						FragmentHeader head = default(FragmentHeader);
						// fragmentId is unsigned, so this loop is left only through the return at
						// index 0.
						while(!(fragmentId < 0)){
							if (fragmentId == 0) {
								if (!(TargetPosition < Target.Length)) {
									throw new InvalidOperationException("Algo Error");
								}
								return TargetPosition;
							}
							head.Read(Target);	
							TargetPosition += FragmentedStorer.ReadLengthFromStart(Target, true) * GetBlockSize(head.blockSize) + head.margin;
							fragmentId--;
						}
					}
					if (current.nextGroupPosition > 0)
						TargetPosition = current.nextGroupPosition;
					else break;
				}
				// -1 means no group holds this id. Callers test for a negative value.
				return -1;
			}
		}
		
		/// <summary>
		/// Crée un nouveau fragment.
		/// </summary>
		/// <param name="blockSize">la taille standart des blocs dans ce fragment.</param>
		/// <returns>Le nouvel Id du fragment.</returns>
		protected virtual uint CreateNewFragment(StdBlockSize blockSize){
			lock(this) lock(Target){
				// Only the last fragment is open-ended, so it is fixed before a new one is written
				// right after its end.
				FinalizeLastFragment();//On finalise le fragment.
				return CreateNewFragmentNoFinalize(blockSize);
			}
		}


		/// <summary>
		/// Crée un nouveau fragment.
		/// </summary>
		/// <param name="blockSize">la taille standart des blocs dans ce fragment.</param>
		/// <returns>Le nouvel Id du fragment.</returns>
		protected virtual uint CreateNewFragmentNoFinalize(StdBlockSize blockSize){
			long pos = FindLastGroup();
			TargetPosition = pos;
			
			FragmentGroup group = LoadGroup();
			// A full group (16 fragments) sends the new fragment into a fresh group. The id comes
			// back through the out parameter.
			if (group.fragments >= standardGroupSize) {
				uint truc = 0;
				pos = CreateNewGroup(blockSize, out truc);
				return truc;
			}else{		
				SeekToEndOfGroup(group);
				long oldGroupPos = TargetPosition;
				uint ret = 0;
				// The new id is the one after the group's current last. Example: first id 0 with 3
				// fragments gives id 3.
				ret = group.firstFragmentId + group.fragments;
				group.fragments++;//Il y a un nouveau fragment dans ce groupe.
				// The group header is rewritten with the raised count, and then the stream returns
				// to the end of the group to append.
				TargetPosition = pos;//On se place au début du groupe.
				SaveGroup(group);//On sauve les modifs.
				TargetPosition = oldGroupPos;
				WriteFragmentHeader(pos, blockSize);//On écrit le header du fragment.
				// Starts at 0 blocks. SetBlockCount below brings it to 1.
				FragmentedStorer.WriteLengthToStart(Target, 0);
				DreamSourceFS.FragmentHeader head;
				lock(this){
					// The length field just written is MiniHeadSize bytes long, so subtracting it
					// and the 11-byte header lands on the new fragment's start.
					FragmentedStorer strm = LoadFragment(Target.Position - FragmentedStorer.MiniHeadSize - FragmentHeaderSize, out head);
					strm.SetBlockCount(1);//on fait un bloc.
				}
				return ret;
			}
		}

		/// <summary>
		/// Lit un bloc à partir d'un buffer.
		/// </summary>
		/// <param name="id">L'id du bloc.</param>
		/// <param name="buffer">Le buffer à partir duquel lire le bloc.</param>
		/// <param name="offset">Le décalage à sauter avant de lire.</param>
		/// <param name="count">La longeur du bloc lu.</param>
		/// <param name="start">Le début du bloc avant de lire.</param>
		public virtual int ReadBlock(BlockId id,[In, Out] byte[] buffer, int offset, int count, int start){
			// The lock spans search and load, because both move the shared stream position and the
			// storer is shared per block size.
			lock(this){
				long position = SearchFragment(id.fragment);
				if (position >= 0) {
					FragmentHeader head;
					FragmentedStorer store = LoadFragment(position, out head);
					lock(store){
						return store.ReadBlock(id.bloc, buffer, offset, count, start);
					}
				}
				throw new FragmentNotFoundException(id.fragment.ToString());
			}
		}
		
		/// <summary>
		/// Écrit un bloc à partir d'un buffer.
		/// </summary>
		/// <param name="id">L'id du bloc.</param>
		/// <param name="buffer">Le buffer à partir duquel écrire le bloc.</param>
		/// <param name="offset">Le décalage à sauter avant d'écrire.</param>
		/// <param name="count">La longeur du bloc écrit.</param>
		/// <param name="start">Le début du bloc avant d'écrire.</param>
		public virtual int WriteBlock(BlockId id,[In] byte[] buffer, int offset, int count, int start){
			lock(this){
				long position = SearchFragment(id.fragment);
				if (position >= 0) {
					FragmentHeader head;
					FragmentedStorer store = LoadFragment(position, out head);
					lock(store){
						return store.WriteBlock(id.bloc, buffer, offset, count, start);
					}
				}
				throw new FragmentNotFoundException(id.fragment.ToString());
			}
		}

		/// <summary>
		/// Libère un block déjà présent dans le système de fichier.
		/// </summary>
		/// <param name="id">L'Id du block à libérer.</param>
		public virtual void FreeBlock(BlockId id){
			lock(this){
				long position = SearchFragment(id.fragment);
				if (position >= 0) {
					FragmentHeader head;
					FragmentedStorer store = LoadFragment(position, out head);
					// An unknown fragment id is ignored here, whereas ReadBlock and WriteBlock
					// throw.
					store.FreeBlock(id.bloc);
				}
			}
		}

		/// <summary>
		/// Retourne le premier bloc libre.
		/// </summary>
		/// <param name="preferedBlocSize">La longeur préférée du bloc. À savoir que l'on peut spécifier une taille de bloc plus grande, sauf si force est activé.</param>
		/// <param name="force">Force le dénichage d'un bloc exactement semblable à la longeur du bloc ou en créé un si besoin ( sous réserve d'autant que l'on peut trouver un fragment correspondant ou en créé un directement après dans le cas contraire ).</param>
		/// <param name="sizeAsMinimal">Indique si a longeur spécifiée est le minimum pour la taille du block.</param>
		/// <returns>Le Location du bloc créé.</returns>
		public virtual BlockId GetOrCreateFreeBlock(StdBlockSize preferedBlocSize,bool force,bool sizeAsMinimal){
			uint fragId = 0;
			long fragPos = 0;
			// Fragments are scanned in id order from 0, and the first one that yields a free block
			// wins. Each SearchFragment call walks the group chain from the stream start.
			while ((fragPos = SearchFragment(fragId)) >= 0) {
				lock(this){
					FragmentHeader head;
					FragmentedStorer fragRef = LoadFragment(fragPos, out head);
					lock(fragRef){
						// With force, only fragments whose block size equals the preferred size
						// qualify. With sizeAsMinimal, the block size must be at least the
						// preferred size. With neither flag, any block size qualifies.
						if (force && fragRef.BlockSize != GetBlockSize(preferedBlocSize)) {
							fragId++;
							continue;
						}else if (sizeAsMinimal && GetBlockSize(preferedBlocSize) > fragRef.BlockSize) {
							fragId++;
							continue;
						}
						uint bloc;
						if (fragRef.GetOrCreateFreeBloc(out bloc)) {
							BlockId loc = new BlockId();
							loc.fragment = fragId;
							loc.bloc = bloc;
							return loc;
						}
					}
				}
				fragId++;
			}//Le fragment suivant.
			lock(this) lock(Target){
				// No existing fragment qualified. A fragment of the preferred size is appended,
				// which also fixes the previous last fragment.
				fragId = CreateNewFragment(preferedBlocSize);
				fragPos = SearchFragment(fragId);
					BlockId ret = new BlockId();
					ret.fragment = fragId;
					FragmentHeader head;
					FragmentedStorer tfrag = LoadFragment(fragPos, out head);
					uint loc;
					lock (tfrag) {
						if (!tfrag.GetOrCreateFreeBloc(out loc))
							throw new InvalidOperationException("Algo Error");
						ret.bloc = loc;
					}
					return ret;
			}

		}

		
		/// <summary>
		/// Teste l'écriture et la lecture de blocs via le linearizer.
		/// </summary>
		public virtual void Test(){
			// Allocates 100 blocks through the linearizer, then reads the first 4 bytes of each
			// 500 times, printing memory use. It waits for console input at the end.
			System.Console.WriteLine(StringIO.GetFormattedSizeText(GC.GetTotalMemory(false)));
			System.Console.WriteLine("Writting");
			BlockId id;
			List<BlockId> ids = new List<BlockId>();
			for (int i = 0; i < 100; i++) {
				id = Linearizer.NewBlock(StdBlockSize.Size512Bytes, false, i % 5 == 0, i%2 == 0);
				ids.Add(id);
				Console.WriteLine(i);
			}
			System.Console.WriteLine(StringIO.GetFormattedSizeText(GC.GetTotalMemory(false)));
			System.Console.WriteLine("Getting");
			int g = 0;
			byte[] buff = new byte[4];
			for (int i = 0; i < 500; i++) {
				for (int k = 0; k < ids.Count; k++) {
					Linearizer.ReadChain(ids[k], buff, 0, 4, 0);
					Console.WriteLine(g);
					g++;
				}				
			}
			System.Console.ReadLine();
		}
		
		/// <summary>
		/// Spécifie le buffer utilisé pour envoyer des petites données dans le flux donné.
		/// </summary>
		byte[] miniBuffer = new byte[512];
		/// <summary>
		/// Shared 512-byte scratch buffer. It is returned directly, not copied.
		/// </summary>
		public virtual byte[] MiniBuffer{get{return miniBuffer;}}

		/// <summary>
		/// Spécifie le linearizer.
		/// </summary>
		BlockLinearizer linearizer;

		/// <summary>
		/// Retourne le linearizer utilisé par le système de fichier.
		/// </summary>
		public virtual BlockLinearizer Linearizer{get{return linearizer;}}

		/// <summary>
		/// Obtient ou défini la position absolue dans le flux utilisé front-end.
		/// </summary>
		public virtual long TargetPosition{get{return Target.Position;}set{if (Target.Length < value) Target.SetLength(value);Target.Position = value;}}
	}
}
