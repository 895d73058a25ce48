/*
 * Describes a file laid out in fixed 64 KiB allocation sectors and reports their combined size.
 * Defragmentation is a virtual hook that does nothing at this level.
 */
using System;
using System.Collections.Generic;

namespace DaldeVia.Data.IO.Buffer
{
	public class AllocationFile
	{
		public static int AllocationSectorSize { get { return (1 << 16); } }

		public virtual long TotalSectorsSize
		{
			get
			{
				// The cast to long comes before the multiply so large files don't overflow int,
				// e.g. 40000 sectors × 65536 = 2,621,440,000.
				return Sectors.Count * (long)(AllocationSectorSize);
			}
		}

		public virtual List<AllocationSector> Sectors { get { return sectors; } }

		AllocationSector defragSector = null;

		public AllocationSector DefragSector { get { return defragSector; } }

		public virtual void DefragmentSector(AllocationSector sector)
		{
		}

		List<AllocationSector> sectors = new List<AllocationSector>();
	}
}
