using System;
using System.IO;
using DaldeVia.Luna.Helpers;
using DaldeVia.Luna.Exceptions;
using DaldeVia.Luna.BaseTypes;
using System.Runtime.CompilerServices;

namespace DaldeVia.Data.DataSources.DreamSource
{
	/// <summary>
	/// Utilitaire pour gérer des bitmaps de bloc libre/occupé sur les flux de base de donnée
	/// </summary>
	public class BlockBitmapUtils
	{
		/// <summary>
		/// Object de flux sur lequel ces méthodes vont opérer
		/// </summary>
		private Stream target;

		/// <summary>
		/// Oject de flux sur lequel ces méthodes vont opérer
		/// </summary>
		public virtual Stream Target { get { return target; } }

		/// <summary>
		/// Définit ou renvoi la taille de la cartographie des blocs
		/// </summary>
		public virtual ushort BitmapSectionSize
		{
			get { return bitmapSectionSize; }
			set { bitmapSectionSize = value; }
		}
		
		/// <summary>
		/// Taille de la section bitmap
		/// </summary>
		private ushort bitmapSectionSize = 0;

		/// <summary>
		/// Initialise une nouvelle instance de cette classe
		/// </summary>
		/// <param name="target">Flux de la base de donnée. Pour une base de donnée luna, il s'agirait de ILunaStorageKernel.BasicStream</param>
		/// <param name="bitmapSectionSize">Taille de la section bitmap, via la cartographie</param>
		public BlockBitmapUtils(Stream target, ushort bitmapSectionSize)
		{
			this.target = target;
			this.bitmapSectionSize = bitmapSectionSize;

			if (target == null) throw new ArgumentNullException("target");
			// The size is in bytes, and each byte maps 8 blocks. A size of 4 covers block indices
			// 0 to 31.
			if (bitmapSectionSize < 1) throw new ArgumentOutOfRangeException("bitmapSectionSize");
		}

		/// <summary>
		/// Renvoi vrai si le block à l'index indiqué est libre
		/// </summary>
		/// <param name="mapPosition">Position de début de la cartographie dans Target</param>
		/// <param name="relativeIndex">Index relatif dans la cartographie des blocs</param>
		public virtual bool IsFreeBlock(long mapPosition, ushort relativeIndex)
		{
			int BytePosition;
			byte MiniMap;
			ExtractMiniMap(mapPosition, relativeIndex, out BytePosition, out MiniMap);

			// Bits are numbered from 1. Block i lives in byte i / 8 at bit i % 8 + 1; block 13,
			// for example, is bit 6 of byte 1. A set bit means the block is used.
			return !BitHelper.IsBitSet(MiniMap, (byte)(relativeIndex - BytePosition * 8 + 1));
		}

		/// <summary>
		/// Méthode utilitaire qui extrait la minimap à une position relative spécifique dans la PhysicalBLockMap
		/// </summary>
		/// <param name="mapPosition">Position de la map dans le flux</param>
		/// <param name="relativeIndex">Index de la minimap dans la liste des minimaps disponibles dans la map physique</param>
		/// <param name="bytePosition">Position de la minimap récupérée dans le flux</param>
		/// <param name="minimap">Valeur de la minimap récupérée</param>
		protected virtual void ExtractMiniMap(long mapPosition, ushort relativeIndex, out int bytePosition, out byte minimap)
		{
			bytePosition = relativeIndex / 8;
			// Rejects indices beyond the section. A relativeIndex of 32 with a size of 4 gives
			// byte 4, which is out of range.
			if (bytePosition >= BitmapSectionSize) throw new ArgumentOutOfRangeException("relativeIndex");
			minimap = 0;

			/* Obtient la minimap */
			lock (Target)
			{
				// Seek and read happen under the same lock on Target, so another thread cannot
				// move the position in between.
				Target.Position = mapPosition + bytePosition;
				minimap = (byte)Target.ReadByte();
			}
		}

		/// <summary>
		/// Marque le bloc indiquée par son index relatif comme libre ou comme non-libre
		/// </summary>
		/// <param name="mapPosition">Position de début de la cartographie dans le flux</param>
		/// <param name="relativeIndex">Index relatif dans la cartographie des blocs</param>
		/// <param name="isFree">Si vrai alors le bloc est marqué libre, sinon non-libre</param>
		public virtual void SetFreeBlock(long mapPosition, ushort relativeIndex, bool isFree)
		{
			// The flag is inverted because the stored bit means used, not free.
			isFree = !isFree;
			int BytePosition;
			byte MiniMap;
			lock (Target)
			{
				ExtractMiniMap(mapPosition, relativeIndex, out BytePosition, out MiniMap);

				// Only the one bit is changed. The other seven blocks in the byte keep their state
				// when the byte is written back.
				MiniMap = BitHelper.SetBit(MiniMap, (byte)(relativeIndex - BytePosition * 8 + 1), isFree);

				/* Sauvegarde la minimap */
				Target.Position = mapPosition + BytePosition;
				Target.WriteByte(MiniMap);
			}
		}

		/// <summary>
		/// Obtient le premier index de bloc libre dans la cartographie
		/// </summary>
		/// <param name="mapPosition">Position de la cartographie dans le flux</param>
		/// <param name="relativeIndex">Index renvoyé (valeur non fiable si cette méthode renvoi false)</param>
		/// <returns>Vrai si un block libre a été trouvé dans la cartographie</returns>
		public virtual bool GetFirstFreeBlock(long mapPosition, out ushort relativeIndex)
		{
			byte MiniMap = 0;
			// Counts the bytes still to scan. The current byte offset is BitmapSectionSize -
			// CurrentPosition, so the scan runs from the start of the map.
			int CurrentPosition = BitmapSectionSize;
			relativeIndex = 0;

			while (CurrentPosition > 0)
			{
				lock (Target)
				{
					Target.Position = mapPosition + (BitmapSectionSize - CurrentPosition);
					MiniMap = (byte)Target.ReadByte();
				}
				// A byte of 255 has all 8 blocks used and is skipped.
				if (MiniMap != 255) /* Si un bloc est libre, on récupère son index dans cette boucle */
				{
					for (int i = 1; i <= 8; i++)
					{
						if (!BitHelper.IsBitSet(MiniMap, (byte)i))
						{
							// Converts back to a block index. A free bit 3 found in byte offset 2
							// gives 2 * 8 + 3 - 1 = 18.
							relativeIndex = (ushort)((BitmapSectionSize - CurrentPosition) * 8 + i - 1);
							return true;
						}
					}
					/* On devrait jamais arriver ici */
					throw new InvalidOperationException("Algo failed in GetFirstFreeBlock");
				}
				CurrentPosition--;
			}

			// Every block in the section is used. relativeIndex is left at 0 and has no meaning.
			return false;
		}
	}
}
