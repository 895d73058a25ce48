using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace DaldeVia.Data.Solids
{
	/// <summary>
	/// Gère un fichier archive solide en écriture
	/// </summary>
	public class SolidArchiveWriter
	{
		/// <summary>
		/// Modifie ou retourne la source de données
		/// </summary>
		public virtual IStreamObject Target
		{
			get;
			protected set;
		}

		/// <summary>
		/// Modifie ou retourne la liste des fichiers archivés
		/// </summary>
		protected virtual List<SolidArchive_ItemHeader> CreatedItems
		{
			get;
			set;
		}

		/// <summary>
		/// Modifie ou retorune le nombre de données écrites
		/// </summary>
		public virtual ulong TotalDataWritten
		{
			get;
			protected set;
		}

		/// <summary>
		/// Objet de synchronisation
		/// </summary>
		protected object sync = new object();

		/// <summary>
		/// Crée une nouvelle instance avec le flux cible
		/// </summary>
		/// <param name="target"></param>
		public SolidArchiveWriter(IStreamObject target)
		{
			Target = target;
			if (target == null) throw new ArgumentNullException("target");

			CreatedItems = new List<SolidArchive_ItemHeader>();
			// Any existing content of the target is discarded. Layout: header at offset 0,
			// compressed streams back to back after it, then the item table written by Commit.
			Target.SetLength(0);

			TotalDataWritten = 0;
		}

		/// <summary>
		/// Ajoute un nouveau flux à la liste
		/// </summary>
		/// <param name="strm">Flux</param>
		/// <param name="count">Nombre d'octets à écrire</param>
		public virtual ulong AppendStream(IStreamObject strm, long position, long count,IStreamObject meta_strm, long meta_position, long meta_count, CompressionMethod compression)
		{
			lock (sync)
			{
				SolidArchive_ItemHeader item = new SolidArchive_ItemHeader();
				// The id is the append order. Commit rewrites it to the table index, which the
				// reader uses to locate the entry.
				item.id = (ulong)CreatedItems.Count;
				item.compressionMethod = compression;

				// Data is written before meta, so the meta stream directly follows the data stream
				// in the file.
				item.dataStream = AppendStreamInternal(strm, position, count, compression);
				item.metaStream = AppendStreamInternal(meta_strm, meta_position, meta_count, compression);

				CreatedItems.Add(item);

				return item.id;
			}
		}

		/// <summary>
		/// Arhive un flux
		/// </summary>
		/// <param name="strm">Flux à archiver</param>
		/// <param name="position">Position de départ de lecture</param>
		/// <param name="count">Nombre d'octets à écrire</param>
		/// <param name="compression">Mode de compression</param>
		/// <returns>descripteur du flux archivé</returns>
		protected virtual SolidArchive_StreamReference AppendStreamInternal(IStreamObject strm, long position, long count, CompressionMethod compression)
		{
			lock (sync)
			{
				SolidArchive_StreamReference reference = new SolidArchive_StreamReference();
				if (strm == null)
				{
					// A null stream takes no space. Its zero original length makes the reader skip
					// it.
					reference.streamLength = 0;
					reference.streamOriginalLength = 0;
					reference.streamPosition = 0;
					return reference;
				}
				// Positions are absolute file offsets past the header space, which Commit fills
				// later. Example: with an H-byte header and 100 bytes already written, the next
				// stream starts at H + 100.
				reference.streamPosition = TotalDataWritten+ (ulong)Marshal.SizeOf(typeof(SolidArchiveHeader));
				reference.streamOriginalLength = (ulong)count;

				Target.Position = (long)reference.streamPosition;
				// A negative position reads from the stream's current position.
				if (position >= 0) strm.Position = position;

				// The compressed size advances the write offset; the original length is kept
				// separately.
				reference.streamLength = (ulong)CompressManager.Compress(strm, Target, count, compression);
				TotalDataWritten += reference.streamLength;

				return reference;
			}
		}

		/// <summary>
		/// Scelle l'archive et valide le fichier
		/// </summary>
		public virtual void Commit()
		{
			lock (sync)
			{
				// Offsets follow the marshalled sizes of the header structs, so changing those
				// structs shifts every offset in existing files.
				SolidArchiveHeader hdr = new SolidArchiveHeader();
				// The table starts right after the last stream, where the next appended stream
				// would also begin. Commit must therefore follow the last append; calling it again
				// rewrites the header and the table.
				hdr.contentTableLocation = TotalDataWritten + (ulong)Marshal.SizeOf(typeof(SolidArchiveHeader));
				hdr.entryCount = (ulong)CreatedItems.Count;
				hdr.sign = "DaldeVia.Solid";
				// Header, then data, then table. Example: 500 data bytes and 3 items give H + 500
				// + 3 × the item header size.
				hdr.streamSize = TotalDataWritten + ((ulong)Marshal.SizeOf(typeof(SolidArchiveHeader)) + ((ulong)Marshal.SizeOf(typeof(SolidArchive_ItemHeader)) * (ulong)CreatedItems.Count));
				hdr.streamVersion = 1;

				Target.Position = 0;

				StructGetter.WriteBlock(Target, hdr);

				Target.Position = (long)hdr.contentTableLocation;

				for (ulong i = 0; i < (ulong)CreatedItems.Count; i++)
				{
					CreatedItems[(int)i].id = i;
					StructGetter.WriteBlock(Target, CreatedItems[(int)i]);
				}
			}
		}
	}

	/// <summary>
	/// Gère la lecture des archives solides
	/// </summary>
	public class SolidArchiveReader
	{
		/// <summary>
		/// Modifie ou retourne la source de données
		/// </summary>
		public virtual IStreamObject Source
		{
			get;
			protected set;
		}

		/// <summary>
		/// Modifie ou retourne le header de l'archive
		/// </summary>
		protected virtual SolidArchiveHeader Header
		{
			get;
			set;
		}

		/// <summary>
		/// Sync object
		/// </summary>
		protected object sync = new object();

		/// <summary>
		/// Cree une nouvelle instance avec la source spécifiée
		/// </summary>
		/// <param name="source">Source de données</param>
		public SolidArchiveReader(IStreamObject source)
		{
			if (source == null) throw new ArgumentNullException("source");
			Source = source;

			// The header must fit in the source before it is read.
			if (Source.Length < Marshal.SizeOf(typeof(SolidArchiveHeader))) throw new InvalidDataException("Le flux est trop petit");

			Header = (SolidArchiveHeader)StructGetter.ReadBlock(Source, typeof(SolidArchiveHeader));
			if (Header.sign != "DaldeVia.Solid") throw new InvalidDataException("Signature du fichier non valide");
			// Only version 1 or lower is read.
			if (Header.streamVersion > 1) throw new NotSupportedException("Version du fichier non supportée");
			// A source shorter than the size recorded in the header is rejected as truncated.
			if (Header.streamSize > (ulong)source.Length) throw new InvalidDataException("Le flux est trop petit");

			return;
		}

		/// <summary>
		/// Retourne le nombre d'éléments contenus dans l'archive
		/// </summary>
		public virtual ulong StreamCount
		{
			get
			{
				return Header.entryCount;
			}
		}

		/// <summary>
		/// Lit une entrée dans l'archive solide
		/// </summary>
		/// <param name="id">Index d'un élément dans l'archive</param>
		/// <returns>Entrée dans l'archive</returns>
		public virtual SolidArchive_ItemHeader StreamReadEntry(ulong id)
		{
			lock (sync)
			{
				if (id >= StreamCount) throw new ArgumentOutOfRangeException("id >= StreamCount");

				// Entries are fixed-size records. Example: a table at 1000 with 64-byte entries
				// puts id 2 at 1128.
				Source.Position = (long)Header.contentTableLocation + ((long)id * Marshal.SizeOf(typeof(SolidArchive_ItemHeader)));

				SolidArchive_ItemHeader strmRef = (SolidArchive_ItemHeader)StructGetter.ReadBlock(Source, typeof(SolidArchive_ItemHeader));
				return strmRef;
			}
		}

		/// <summary>
		/// Decompresse un élément dans un flux cible
		/// </summary>
		public virtual long StreamReadData(ulong id, IStreamObject target)
		{
			return StreamReaderInternal(id, target, true);
		}

		/// <summary>
		/// Decompresse un élément dans un flux cible
		/// </summary>
		public virtual long StreamReadMeta(ulong id, IStreamObject target)
		{
			return StreamReaderInternal(id, target, false);
		}

		/// <summary>
		/// Decompresse un élément dans un flux cible
		/// </summary>
		protected virtual long StreamReaderInternal(ulong id, IStreamObject target, bool dataRead)
		{
			lock (sync)
			{
				// The lock is re-entrant, so StreamReadEntry's own lock does not block. Holding it
				// keeps the seek and the read on the shared Source together.
				SolidArchive_ItemHeader item = StreamReadEntry(id);
				SolidArchive_StreamReference reference = dataRead ? item.dataStream : item.metaStream;

				// Null or empty streams return 0 without writing to the target.
				if (reference.streamOriginalLength == 0) return 0;

				Source.Position = (long)reference.streamPosition;

				// Exactly the compressed length is read, starting at the stream's offset.
				return CompressManager.DeCompress(
					Source,
					target,
					(long)reference.streamLength);

			}
		}
	}
}
