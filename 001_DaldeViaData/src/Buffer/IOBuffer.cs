/*
 * Allocates variable-length sections inside one backing stream, like a heap over a file. realAlloc
 * reuses freed blocks largest first, links them into a Next chain and appends any shortfall at
 * a_start, while realFree returns chains to a free list that is sorted longest first on demand.
 * Read and Write address a chain by an offset from its head and cross fragment borders through
 * Next. Each buffer joins the static RunningBuffers list and TotalAllocatedSize. When free blocks
 * pile up, Pack runs on a background thread, merging free neighbours and sliding used data down.
 */
using System;
using System.Collections.Generic;

using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using DaldeVia.Data.Collections;
using DaldeVia.Data.IO;

namespace DaldeVia.Data.Buffer
{
	/// <summary>
	/// Gestion implicite d'un tampon
	/// </summary>
	public class IOBuffer
	{
		#region <Statics>
		/// <summary>
		/// Created once by the static constructor; Close returns early for it, so it stays
		/// registered for the life of the process.
		/// </summary>
		static IOBuffer defaultBuffer = null;
		public static IOBuffer DefaultBuffer{ get { return defaultBuffer; } }
		/// <summary>
		/// Shared zero-length pointer given to every empty section; realFree and Pack compare
		/// against it by reference to recognise empty sections.
		/// </summary>
		static readonly IOBuffer.BufPtr NullPtr = new BufPtr(0,0) ;
		/// <summary>
		/// Every constructed IOBuffer adds itself here under a lock on the list; Close removes it,
		/// and GetFreeBlocks walks it.
		/// </summary>
		static List<IOBuffer> runningBuffers = new List<IOBuffer>();
		/// <summary>
		/// Staging size for CopyPart: data moves source to target through a buffer of this length,
		/// up to that length per pass.
		/// </summary>
		static readonly MemBuffer private_buffer = new MemBuffer(32768);
		/// <summary>
		/// Static field initializers run before this body, so runningBuffers already exists when
		/// the default buffer's constructor registers itself.
		/// </summary>
		static IOBuffer() 
		{
			InitializeDefaultBuffer();
		}

		private static void InitializeDefaultBuffer()
		{
			if (defaultBuffer == null)
				defaultBuffer = new IOBuffer(TemporaryStream.Create());
		}
		public static List<IOBuffer> RunningBuffers { get { return runningBuffers; } }
		/// <summary>
		/// Takes a snapshot of Sections under the buffer lock and returns one entry per section in
		/// list order, with Used being the inverse of the section's free flag.
		/// </summary>
		public virtual AllocationSectionReport[] BuildAllocationReportImage()
		{
			lock(this)
			{
				BufSection[] sectImage = Sections.ToArray();
				AllocationSectionReport[] rsl = new AllocationSectionReport[sectImage.Length];
				for (int i = 0; i < sectImage.Length; i++)
				{
					rsl[i].Start=sectImage[i].Start;
					rsl[i].Length=sectImage[i].Length;
					rsl[i].Used=! sectImage[i].free;
				}
				return rsl;
			}
		}
		/// <summary>
		/// Kept ordered by Start through the comparer given at construction; Pack relies on list
		/// neighbours being neighbours in the stream.
		/// </summary>
		protected virtual OrderedOptimizedList<BufSection> Sections { get { return sections; } }
		public virtual int SectionsCount { get { return Sections.Count; } }
		/// <summary>
		/// Background thread started by Pack(false); a new one is started only when this is null or
		/// has finished.
		/// </summary>
		private Thread packer = null;
		#endregion
		#region <Local Variable>
		private Stream buf;
		private OrderedOptimizedList<BufSection> sections = new OrderedOptimizedList<BufSection>(delegate(BufSection a,BufSection b) {return a.Start.CompareTo(b.Start); });
		/// <summary>
		/// Guards finalizeSizeCounter so that a_start is subtracted from totalAllocatedSize only
		/// once.
		/// </summary>
		private bool finalizedSizeCounter = false;
		/// <summary>
		/// Holds the stack trace captured by the last Close call.
		/// </summary>
		public string closer=null;
		/// <summary>
		/// End of the space handed out so far: newAlloc places each new section here and advances
		/// it by the section length, so it also equals this buffer's share of totalAllocatedSize.
		/// </summary>
		long a_start = 0;
		/// <summary>
		/// Freed sections awaiting reuse; while FreeBlocksSorted is true they are ordered longest
		/// to shortest, so index 0 is the largest.
		/// </summary>
		protected List<BufSection> freeBlocks = new List<BufSection>();
		private bool freeBlocksSorted = false;
		bool injected = false;
		#endregion
		#region <Constructor/Destructor>
		/// <summary>
		/// The given stream is wrapped in an 8192-byte BufferedStream, and all later positioning,
		/// reads, writes and SetLength go through that wrapper.
		/// </summary>
		public IOBuffer(Stream buffer)
		{
			buffer = new BufferedStream(buffer, 8192);
			buf = buffer;
			lock (runningBuffers)
				runningBuffers.Add(this);
		}
		~IOBuffer()
		{
			if (runningBuffers.IndexOf(this) > -1)
				runningBuffers.Remove(this);
			Close();
			finalizeSizeCounter();
		}
		/// <summary>
		/// Subtracts this buffer's a_start from the static total the first time only; both Close
		/// and the finalizer call it.
		/// </summary>
		internal void finalizeSizeCounter()
		{
			
			lock (this)
			{
				if (!finalizedSizeCounter)
				{
					finalizedSizeCounter = true;
					totalAllocatedSize -= a_start;
				}
			}
		}
		/// <summary>
		/// The default buffer only gets its trace recorded. Other buffers leave the running list
		/// and the total, and drop both section lists; with freeBlocks null, later pushFreeBlock
		/// calls do nothing.
		/// </summary>
		public virtual void Close()
		{
			closer = Environment.StackTrace.ToString();
			if (this == DefaultBuffer)
				return;
			lock (runningBuffers)
				runningBuffers.Remove(this);
			finalizeSizeCounter();
			if (freeBlocks != null)
				freeBlocks.Clear();
			if (sections != null)
				sections.Clear();
			freeBlocks = null;
			sections = null;
		}
		#endregion
		//Quelques Statistiques
		static long totalAllocatedSize = 0;
		/// <summary>
		/// Sum over all buffers of the space appended by newAlloc, less what Close or the finalizer
		/// subtract.
		/// </summary>
		public static long TotalAllocatedSize { get { return totalAllocatedSize; } }
		public virtual int FreeBlocksCount{get { return freeBlocks.Count; }}
		#region <EVENTS>

		private BlockEventHandler ep;
		private BlockEventHandler eq;
		private BlockEventHandler er;
		public delegate void BlockEventHandler(BufSection section);

		/// <summary>
		/// Handlers are added and removed under a lock on this instance through
		/// MethodImplOptions.Synchronized.
		/// </summary>
		public event BlockEventHandler OnPushFreeBlock
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				ep += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				ep -= value;
			}
		}
		public event BlockEventHandler OnPopFreeBlock
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				eq += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				eq -= value;
			}
		}
		public event BlockEventHandler OnResizeBlock
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				er += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				er -= value;
			}
		}


		#endregion
		#region Tools
		public long AllocatedSpace { get { return a_start; } }
		/// <summary>
		/// Appended space minus the total length of free blocks; for example, a_start 10000 with
		/// free blocks of 3000 and 500 gives 6500.
		/// </summary>
		public long UsedSpace { get { return a_start - UnallocatedSpace; } }
		public long UnallocatedSpace
		{
			get
			{
				long rslt=0;
				BufSection[] bs = freeBlocks.ToArray();
				for (int i = 0; i < bs.Length; i++)
					rslt += bs[i]!=null? bs[i].Length : 0;
				return rslt;
			}
		}

		/// <summary>
		/// Walks the chain through Next, unlinking each node (Rva -1, no Next, no Parent) and
		/// pushing it to the free list unless it holds the shared empty pointer. A null head or a
		/// head already marked free is ignored. Next is read before unlinking because clearing it
		/// would lose the rest of the chain.
		/// </summary>
		public void realFree(BufSection section)
		{
			lock(this)
			{
				if (section == null)
					return;
				if (section.free == true)
					return;
				BufSection next = null;
				for (; section != null; section = next)
				{
					next = section.Next;

					section.Rva = -1;
					section.Next = null;
					section.Parent = null;
					if (section.CurrentPtr != NullPtr)
						pushFreeBlock(section);
				}

			}
		}
		#endregion
		bool FreeBlocksSorted { get { return freeBlocksSorted; } set { freeBlocksSorted = value; } }
		private void SortFreeBlocks()
		{
			lock (freeBlocks)
			{
				// The negated comparison sorts in descending order of Length.
				freeBlocks.Sort(delegate(BufSection a, BufSection b) { return -a.Length.CompareTo(b.Length); });
				FreeBlocksSorted = true;
			}
		}
		private void pushFreeBlock(BufSection section)
		{
			pushFreeBlock(section, true);
		}
		/// <summary>
		/// When the list is sorted and has more than two entries, descending order is kept. A block
		/// at least as long as the first goes in front, and one no longer than the last goes at the
		/// end. Otherwise it is inserted before the first shorter block: with lengths [800, 400,
		/// 100], a 300 block lands at index 2. In all other cases it is appended, and the list is
		/// marked unsorted for GetSectionFromFree to sort later.
		/// </summary>
		private void pushFreeBlock(BufSection section, bool direct)
		{
			if (freeBlocks == null)
				return;
			if (!direct)
				throw new NotSupportedException("Indirect FreeBlock Pushing");

			lock (this)
			{
				if (FreeBlocksSorted && freeBlocks.Count > 2)
				{
					if (section.Length >= freeBlocks[0].Length)
						freeBlocks.Insert(0, section);
					else if (section.Length <= freeBlocks[freeBlocks.Count - 1].Length)
						freeBlocks.Add(section);
					else
					{
						injected = false;
						int n = freeBlocks.Count;
						for (int i = 1; i < n; i++)
						{
							if (section.Length > freeBlocks[i].Length)
							{
								freeBlocks.Insert(i, section);
								injected = true;
								break;
							}
						}
						if (!injected)
							freeBlocks.Add(section);
					}
				}
				else
				{
					freeBlocks.Add(section);
					FreeBlocksSorted = false;
				}
					// The free flag is set only after insertion; then OnPushFreeBlock is raised,
					// and packing may start when AutomaticPacking and ShouldPack both hold.
					section.free = true;
				HandleOnPushFreeBlock(section);
				if (AutomaticPacking && ShouldPack)
					Pack();
			}
		}

		/// <summary>
		/// Effectue une fusion sans heuristique de deux sections pour fusionner b avec a
		/// </summary>
		/// <param name="a">section 1</param>
		/// <param name="b">section 2</param>
		/// <param name="automaticDeleteFromSections">supprimer automatiquement b du tampon</param>
		/// <returns></returns>
		public virtual bool MergeSections(BufSection a, BufSection b, bool automaticDeleteFromSections)
		{
			// Merges only when both share a non-null owner and b starts exactly where a ends. For
			// example, a at 0 with length 100 and b at 100 with length 50 leave a at length 200
			// 150. b's pointer is left as it is, and removing b from Sections falls to the caller
			// when automaticDeleteFromSections is false, as in Pack.
			if (a.owner != b.owner || a.owner==null)
				return false;
			lock (this)
			{

				if (a.Start + a.Length == b.Start)
				{
					a.CurrentPtr.length += b.CurrentPtr.length;
					if (automaticDeleteFromSections)
					lock (Sections.Sync_Root)		Sections.Remove(b);
					return true;
				}
				return false;
			}
		}
		/// <summary>
		/// Appends merged to the chain ending at current and returns the new tail. If both are
		/// non-empty and merged follows current both in the stream and in Rva, current grows by
		/// merged's length, merged leaves Sections and current stays the tail. Otherwise
		/// current.Next is set to merged, which throws if merged already has a parent.
		/// </summary>
		public BufSection generate_next(BufSection current, BufSection merged, out bool has_been_merged)
		{
			lock (this)
			{
				if (current == merged)
					throw new InvalidOperationException("Inconsistent Arguments current = merged");
				if (merged == null)
					throw new ArgumentNullException("merged");
				if (current == null)
					throw new ArgumentNullException("current");
	
				if (current.CurrentPtr.length > 0 && merged.CurrentPtr.length>0 && current.CurrentPtr.start + current.CurrentPtr.length == merged.CurrentPtr.start
					&& current.Rva + current.Length == merged.Rva)
				{
					current.CurrentPtr.length += merged.CurrentPtr.length;
					has_been_merged = true;
					lock (Sections.Sync_Root)
					{
						if (!Sections.Remove(merged))
							throw new InvalidOperationException("IMPOSSIBLE generate_next");
						if (Sections.Contains(merged))
							throw new InvalidOperationException("ENCORE PLUS IMPOSSIBLE generate_next");
					}
					LogSectionMerged(merged);
					return current;

				}
				else
				{
					current.Next = merged;
					has_been_merged = false;
					return merged;
				}
			}
		}
		/// <summary>
		/// Copy a section using the actual data in memory and allowing segmentation or not
		/// </summary>
		/// <param name="source">Section to copy</param>
		/// <param name="canDivise">Allow segmentation?</param>
		/// <returns></returns>
		public BufSection CopySection(BufSection source, bool canDivise)
		{
			lock (this)
			{
				BufSection ret = null;
				ret = CopyPart(source, ret, canDivise);
				return ret;
			}
		}

		/// <summary>
		/// Allocates a target of source's whole chain length, then copies through a staging array
		/// the size of private_buffer. With canDivise the target comes from realAlloc and may be a
		/// fragmented chain; without it newAlloc appends one contiguous section at a_start. For
		/// example, 70000 bytes copy in passes of 32768, 32768 and 4464.
		/// </summary>
		private BufSection CopyPart(BufSection source, BufSection part, bool canDivise)
		{
			lock (this)
			{
				BufSection ret = null;
				if (canDivise)
					part = realAlloc(source.Section_Length, true);
				else
					newAlloc(source.Section_Length, ref part, ref ret);
				long r_size = source.Section_Length;
				long i = r_size;
				int l_translated=0;
				byte[] staging = new byte[private_buffer.Length];
				while (i > 0)
				{
					l_translated = Read(source, (int)(r_size - i), staging, 0, staging.Length);
					Write(part, (int)(r_size - i), staging, 0, l_translated);
					i -= l_translated;
				}
				return part;
			}
		}

		public BufSection realAlloc(long desired)
		{
			lock (this)
			{
				return realAlloc(desired, true);
			}
		}
		bool in_real = false;
		/// <summary>
		/// in_real makes a nested call on the same thread, such as from an event handler raised
		/// during allocation, throw InvalidDataException, since lock(this) alone would let that
		/// thread re-enter. A request of zero or less yields an empty section. Otherwise free
		/// blocks are consumed first, and the rest of desired is appended by newAlloc to the same
		/// chain. With canExtend false, the result can be shorter than desired.
		/// </summary>
		public BufSection realAlloc(long desired, bool canExtend)
		{
			lock (this)
			{
				if (in_real)
					throw new InvalidDataException();
				in_real = true;
				try
				{
					if (desired <= 0)
						return AllocSection(0, 0);
					BufSection ret = null;
					BufSection current = null;
					// The return value is ignored; ret, current and desired come back through the
					// ref parameters.
					AllocFromBuffer(ref desired, canExtend, ref ret, ref current);
					if (ret != null && (canExtend == false || desired <= 0))
						return ret;
					newAlloc(desired, ref ret, ref current);
					return ret;
				}
				finally { in_real = false; }
			}
		}

		/// <summary>
		/// Rounds up to the next multiple of 1024 strictly above lsize: 1500 becomes 2048, and an
		/// exact 2048 becomes 3072.
		/// </summary>
		private long calcNewSize(long lsize)
		{
			return ((long)(Math.Truncate(lsize / 1024d) + 1) * 1024);
		}

		/// <summary>
		/// Appends desired bytes at a_start, either as a new head or after current via
		/// generate_next, which merges the new section into current when they are adjacent. a_start
		/// and the static total both grow by desired, and the stream is lengthened through
		/// calcNewSize only when it is shorter than the new end.
		/// </summary>
		private void newAlloc(long desired,ref BufSection ret, ref BufSection current)
		{
			lock (this)
			{
				if (ret == null)
				{
					ret = current = AllocSection(a_start, desired);
					LogNewBlock(current);
				}
				else
				{
					bool is_merged = false;
					current = generate_next(current, AllocSection(a_start, desired), out is_merged);  
				}
				totalAllocatedSize += desired;
				a_start += desired;
				lock (buf)
					if (buf.Length < a_start)
						buf.SetLength(calcNewSize(a_start));
			}
		}

		/// <summary>
		/// Repeatedly takes the largest free block and links it into the chain. A block longer than
		/// what is still needed is split to fit and ends the loop. A block that fits entirely is
		/// zero-filled and lowers desired, and with canExtend false the loop stops after it.
		/// Example: desired 5000 with free blocks of 3000 and 4000 takes the 4000 block first, then
		/// splits the 3000 block into 1000 used and 2000 freed.
		/// </summary>
		private BufSection AllocFromBuffer(ref long desired, bool canExtend, ref BufSection ret, ref BufSection current)
		{
			lock (this)
			{
				BufSection tmp = null;
				while (desired > 0 && (tmp = GetSectionFromFree(desired)) != null)
				{
					if (ret == null)
						ret = current = tmp;
					else
					{
						bool is_merged = false;
						current = generate_next(current, tmp, out is_merged);
						if (is_merged)
							LogSectionMerged(tmp);
					}
					if (tmp.Length > desired)
					{
						splitSection(desired, tmp);
						desired = 0;
						return ret;
					}
					else
					{
						tmp.Clear();
						if (!canExtend)
							return ret;
						desired -= tmp.Length;
					}
				}
				return null;
			}
		}

	
		/// <summary>
		/// Cuts current to l_desired bytes; the tail becomes a new section, registered in Sections
		/// and freed at once. For example, a section at 1000 with length 4096 split to 1000 keeps
		/// 1000..1999 and frees 3096 bytes starting at 2000. A zero or negative l_desired throws; a
		/// null, empty or not-longer section is left alone.
		/// </summary>
		public void splitSection(long l_desired, BufSection current)
		{
			lock (this)
			{
				if (l_desired <= 0)
					throw new ArgumentNullException("l_desired");
				if (current == null)
					return;
				if (current.Length <= 0)
					return;
				if (current.Length <= l_desired)
					return;
				long recycled = current.Length - l_desired;
				realFree(AllocSection(current.Start + l_desired, recycled));
				current.CurrentPtr.length = l_desired;
				HandleOnResizeBlock(current);
			}


		}
		/// <summary>
		/// Returns the largest free block, sorting first if needed, clears its free flag and raises
		/// OnPopFreeBlock. For requests of 65536 bytes or more, it returns null when even the
		/// largest block is 128 bytes or less, so the request falls through to newAlloc.
		/// </summary>
		private BufSection GetSectionFromFree(long preferedSize)
		{
			lock (this)
			{
				if (this.FreeBlocksCount <= 0)
					return null;
				if (!FreeBlocksSorted)
					SortFreeBlocks();

				BufSection internalCutedSection = null;

				internalCutedSection = freeBlocks[0];
				if (preferedSize >= 65536 && internalCutedSection.Length <= 128)
					return null;
				if (internalCutedSection == null)
					return null;
				freeBlocks.RemoveAt(0);
				internalCutedSection.free = false;
				HandlePopFreeBlock(internalCutedSection);
				return internalCutedSection;
			}
		}

		/// <summary>
		/// The new section uses this buffer as its sync object, so section locks and buffer locks
		/// share one monitor. A zero or negative length gets the shared NullPtr.
		/// </summary>
		private BufSection AllocSection(long start, long length)
		{
			lock (this)
			{
				BufSection newsect = new BufSection(this, buf, (length > 0 ? new BufPtr(start, length) : NullPtr), this);
				Sections.Add(newsect);
				return newsect;
			}
		}
		/// <summary>
		/// l_start is an offset from the chain head. Each section it lies beyond is skipped, and
		/// its length is subtracted. Once inside a section, writing happens there and l_start drops
		/// to zero or below, which the next pass clamps to 0. For example, with sections of 100 and
		/// 200 bytes and l_start 150, writing starts at offset 50 of the second section. Returns
		/// fewer than count bytes when the chain ends first.
		/// </summary>
		public int Write(BufSection section, int l_start, byte[] buffer, int offset, int count)
		{
			lock (this)
			{
				int l_len = 0;
				int ret = 0;
				for (; count > 0 && section != null; section = section.Next)
				{
					if (l_start < 0)
						l_start = 0;
					if (l_start <= section.Length)
					{
						l_len = (int)section.Readable(l_start);
						if (l_len > count)
							l_len = count;
						if (l_len > 0)
						{
							// section.Write clamps count to Readable itself, so it writes exactly
							// the l_len bytes counted below.
							section.Write(l_start, buffer, offset, count);
							count -= l_len;
							ret += l_len;
							offset += l_len;
						}
					}
					if (l_start > 0)
						l_start -= (int)section.Length;
				}
				return ret;
			}
		}
		/// <summary>
		/// Walks the chain as Write does, and section.Read clamps each read to the section end;
		/// returns fewer than count bytes when the chain ends first.
		/// </summary>
		public int Read(BufSection section, int l_start, [In, Out]  byte[] buffer, int offset, int count)
		{
			lock (this)
			{
				int l_len = 0;
				int ret = 0;
				for (; count > 0 && section != null; section = section.Next)
				{
					if (l_start < 0)
						l_start = 0;
					if (l_start <= section.Length)
					{
						l_len = section.Read(l_start, buffer, offset, count);
						ret += l_len;
						count -= l_len;
						offset += l_len;
					}
					if (l_start > 0)
						l_start -= (int)section.Length;
				}
				return ret;
			}
		}
		
		#region Logs
		public static event EventHandler LogEventsChanged;
		static bool logEvents=false;
		
		/// <summary>
		/// Setting it raises LogEventsChanged with a null sender and null arguments, even when the
		/// value does not change.
		/// </summary>
		public static bool LogEvents {
			get { return logEvents; } 
			set
			{
				logEvents = value;
				if (LogEventsChanged != null)
					LogEventsChanged(null, null);
			}
		}
		/// <summary>
		/// Static and shared by all buffers; filled only while LogEvents is true.
		/// </summary>
		static Dictionary<BufSection, LogBufSection> logUsedBlocks= new Dictionary<BufSection,LogBufSection>();
		public static Dictionary<BufSection, LogBufSection> LogUsedBlocks{ get{ return logUsedBlocks; } }
		public class LogBufSection :  IComparable<LogBufSection>
		{
			
			#region Properties
			/// <summary>
			/// The pointer to the data
			/// </summary>
			public virtual DataPtr OwnerPtr
			{
				get { return ownerPtr; }
				set { ownerPtr = value; }
			}
			public virtual IOBuffer OwnerBuffer
			{
				get { return ownerBuffer; }
				set { ownerBuffer = value; }
			}
			/// <summary>
			/// The section representing the data
			/// </summary>
			public virtual BufSection Section
			{
				get { return section; }
				set { section = value; }
			}
			
			#endregion
			#region Members
			DataPtr ownerPtr = null;
			IOBuffer ownerBuffer = null;
			BufSection section = null;
			#endregion
			
			#region Methods

			#region Accessors
			#region Getters
		    public override string ToString()
		    {
		        return string.Format("BufSection:size {0}, start {1}, rva {2}", section.Length, section.Start, section.Rva);
		    }
		    #endregion
			#endregion
			#endregion
			#region IComparable<LogBufSection> Members

			/// <summary>
			/// Orders by section Start; a null other sorts first, and a record without a section
			/// sorts after one with a section.
			/// </summary>
			public virtual int CompareTo(LogBufSection other)
			{
				if (other == null)
					return 1;
				else if (section == null)
				{
					if (other.Section == null)
						return 0;
					else return 1;
				}
				else
					return Section.Start.CompareTo(other.Section.Start);
			}

			#endregion
		}
		public event EventHandler LogEvent;
		/// <summary>
		/// Records owner for sect, creating its log record if absent; does nothing while logging is
		/// off.
		/// </summary>
		public void AssignBlockOwner(BufSection sect, DataPtr owner)
		{
			if (LogEvents)
			{
				if(!LogUsedBlocks.ContainsKey(sect))
				{
					LogBufSection lbufsect= new LogBufSection();
					lbufsect.OwnerBuffer= this;
					lbufsect.OwnerPtr= owner;
					lbufsect.Section = sect;
					LogUsedBlocks[sect] = lbufsect;
				}
				else
					LogUsedBlocks[sect].OwnerPtr = owner;
			}
		}

		private void RaiseLogEvent()
		{
			if (LogEvent != null)
				LogEvent(this, EventArgs.Empty) ;
		}

		/// <summary>
		/// A section merged into its neighbour loses its own log record.
		/// </summary>
		private void LogSectionMerged(BufSection tmp)
		{
			if (LogEvents)
			{
				if (LogUsedBlocks.ContainsKey(tmp))
					LogUsedBlocks.Remove(tmp);
			}
		}
		
		private void LogNewBlock(BufSection sect)
		{
			if (LogEvents)
			{
				LogBufSection lbufsect = new LogBufSection();
				lbufsect.OwnerBuffer = this;
				lbufsect.Section = sect;
				LogUsedBlocks[sect] = lbufsect;
				RaiseLogEvent();
			}
		}
		/// <summary>
		/// A block taken from the free list for reuse is logged as in use.
		/// </summary>
		private void HandlePopFreeBlock(BufSection sect)
		{
			if (eq != null)
				eq(sect);
			LogNewBlock(sect);
		}
		
		/// <summary>
		/// A block entering the free list loses its in-use log record.
		/// </summary>
		private void HandleOnPushFreeBlock(BufSection section)
		{
			if (ep != null)
				ep(section);
			if (LogEvents)
			{
				if (LogUsedBlocks.ContainsKey(section))
					LogUsedBlocks.Remove(section);
				RaiseLogEvent();
			}
		}
		private void HandleOnResizeBlock(BufSection current)
		{
			if (er != null)
				er(current);
			if (LogEvents)
			{
				
				RaiseLogEvent();
			}
		}
		/// <summary>
		/// Empty while logging is off; otherwise a copy of the logged in-use records of all
		/// buffers.
		/// </summary>
		public static LogBufSection[] GetUsedBlocks()
		{
			if (!LogEvents)
				return new LogBufSection[0];
			List<LogBufSection> retour = new List<LogBufSection>();
			foreach (LogBufSection lbuf in LogUsedBlocks.Values)
				retour.Add(lbuf);
			return retour.ToArray();
		}
		/// <summary>
		/// Works without logging. Each running buffer's free list is copied under that buffer's
		/// lock and sorted by Start, so the result is grouped by buffer in RunningBuffers order.
		/// </summary>
		public static LogBufSection[] GetFreeBlocks()
		{
			List<LogBufSection> retour = new List<LogBufSection>();
			List<LogBufSection> lretour;
			foreach (IOBuffer buffer in RunningBuffers)
			{
				lretour = null;
				lock(buffer)
				{
					lretour = new List<LogBufSection>();
					foreach (BufSection sect in buffer.freeBlocks.ToArray())
					{
						LogBufSection lbuf = new LogBufSection();
						lbuf.OwnerBuffer = buffer;
						lbuf.Section = sect;
						lretour.Add(lbuf);
					}
				}
				lretour.Sort();
				retour.AddRange(lretour.ToArray());
				
			}
			return retour.ToArray();
		}

		#endregion
		bool automaticPacking = true;
		public virtual bool AutomaticPacking
		{
			get { return automaticPacking; }
			set { automaticPacking = value; }
		}
        #region Packer
        public event EventHandler OnPackingDone;
        /// <summary>
        /// Created on first use and shared by all buffers; MoveSectionPack locks it while filling
        /// its memory.
        /// </summary>
        protected static MemBuffer PackBuffer
        {
            get
            {
                if (packBuffer == null)
                    packBuffer = new MemBuffer();
                return packBuffer;
            }
        }
        /// <summary>
        /// Copies a's bytes to newStart in chunks of at most GMEM_BLOCK_SIZE, reading each chunk
        /// before writing it, then points a at newStart. Pack always passes the start of an earlier
        /// free section, so each write ends before the next unread byte even when the ranges
        /// overlap.
        /// </summary>
        protected virtual void MoveSectionPack(BufSection a, long newStart)
        {
            lock (this)
            {
                long al_start = a.Start;
                int NbOctetsLus = 0;
                int TailleLue = 0;
                int LuSouhaite = 0;
                while (NbOctetsLus < a.Length)
                {
                    lock (a.ownerStrm)
                    {
                        a.ownerStrm.Position = al_start;
                        LuSouhaite = (int)Math.Min(a.Length - NbOctetsLus, PackBuffer.GMEM_BLOCK_SIZE);
                        lock (PackBuffer)
                        {
                            TailleLue = a.ownerStrm.Read(PackBuffer.MemoryBuffer, 0, LuSouhaite);
                            a.ownerStrm.Position = newStart + NbOctetsLus;
                            a.ownerStrm.Write(PackBuffer.MemoryBuffer, 0, TailleLue);
                        }
                    }
                    NbOctetsLus += TailleLue;
                    al_start += TailleLue;

                }
                a.CurrentPtr.start = newStart;
            }
        }
        #endregion
		bool packFreeze = false;
		public virtual bool PackFreeze
		{
			get { return packFreeze; }
		}
		/// <summary>
		/// While frozen, Pack returns at once, including the automatic pack after a free.
		/// </summary>
		public virtual void FreezePacking()
		{
			packFreeze = true;
		}
		/// <summary>
		/// Unfreezing packs straight away when ShouldPack holds.
		/// </summary>
		public virtual void UnFreezePacking()
		{
			packFreeze = false;
			if (this.ShouldPack)
				Pack();
		}
		/// <summary>
		/// Needs at least 10 free blocks, and they must make up at least a tenth of all sections.
		/// So 10 of 100 qualifies, while 9 of 20 and 10 of 101 do not.
		/// </summary>
		public virtual bool ShouldPack
		{
			get
			{
				int n = Sections.Count;
				int m = FreeBlocksCount;
				if (n > 0 && m >= 10)
					return ((float)m / n) >= 0.1;
				return false;
			}
		}
		public virtual void Pack()
		{
			Pack(false);
		}
		/// <summary>
		/// Pack(false) only makes sure a packing thread is alive, starting one that calls
		/// Pack(true); packing_lock is static, so thread starts are serialised across all buffers.
		/// Pack(true) does the work under the buffer lock, then the Sections lock.
		/// </summary>
		protected virtual void Pack(bool callFromPacker)
		{
            // No packing is done once runtime shutdown has begun.
            if (Environment.HasShutdownStarted)
                return;
			if (this.PackFreeze)
				return;
			
			if (!callFromPacker)
				lock (packing_lock)
				{
					if (packer == null || !packer.IsAlive)
					{
						packer = new Thread(delegate() { Pack(true); });
						packer.Name = "Packing Thread";
						packer.Start();
					}
				}
			else
			{
				lock (this)
				{
					
					lock (this.Sections.Sync_Root)
					{
						// Returning here leaves without raising OnPackingDone.
						if (FreeBlocksCount <= 1)
							return;

						int i = 0;
						int n = Sections.Count;
						BufSection lastSect = null;

						BufSection currSect = null;
						int nb_merge = 0;
						// Bounds a pass: with 50 sections the loop stops once more than 15
						// sections have been moved, leaving the rest to a later pack.
						int threshold = (int)(0.3 * Sections.Count);
						while (i < n)
						{
							if (nb_merge > threshold)
								break;
							// lastSect trails one slot behind currSect; data moves only when
							// lastSect is free.
							if (lastSect == null)
							{
								lastSect = Sections[i];
								i++;
								continue;
							}
							currSect = Sections[i];
							if (!lastSect.free)
							{
								lastSect = currSect;
								i++;
								continue;
							}
							// For two free neighbours, currSect is absorbed into lastSect and
							// removed from Sections and freeBlocks. i stays put because the
							// following section has shifted into slot i.
							if (currSect.free)
							{
								if (!MergeSections(lastSect, currSect, false))
									throw new InvalidOperationException("PACK ERROR 01");
								Sections.RemoveAt(i);
								if (Sections.Contains(currSect))
									throw new InvalidOperationException("PACK ERROR 04");
								// realFree never pushes sections with the shared empty pointer, so
								// they have nothing to remove from freeBlocks.
								if (currSect.CurrentPtr != NullPtr)
								{
									if (!freeBlocks.Remove(currSect))
										throw new InvalidOperationException("PACK ERROR 02");
									if (freeBlocks.Contains(currSect))
										throw new InvalidOperationException("PACK ERROR 03");
								}
								else
									Trace.WriteLine("Owh");
								n--;
								continue;
							}
							//Pack proper
							MoveSectionPack(currSect, lastSect.Start);
							// A used section after a free one: its data moves down to the free
							// start, the two swap places in Sections, and the free start rises by
							// the used length. Free 0..99 with used 100..149 become used 0..49 and
							// free 50..149. lastSect stays the free section and keeps sliding
							// forward.
							Sections.RemoveAt(i - 1);
							
							Sections.Insert(i, lastSect);
							

							lastSect.CurrentPtr.start += currSect.Length;
							nb_merge++;
							i++;

						}

					}
				}
	            // Raised on the packing thread, not on the thread that called Pack().
	            if (OnPackingDone != null)
	                OnPackingDone(this, EventArgs.Empty);
			}
		}
		static MemBuffer packBuffer = null;
		static object packing_lock = new object();
		#region Structures
		public struct AllocationSectionReport
		{
			public long Start, Length;
			public bool Used;
		}
		/// <summary>
		/// One stretch of the backing stream, given by CurrentPtr. Sections can be linked through
		/// Next into a chain that Read, Write and Section_Length treat as one region.
		/// </summary>
		public class BufSection : IComparable<BufSection>
		{
			#region Properties
		
			/// <summary>
			/// Reference of the Buffer owner
			/// </summary>
			public IOBuffer owner=null;
			/// <summary>
			/// Actual data memory representation
			/// </summary>
			internal BufPtr CurrentPtr = NullPtr;
			/// <summary>
			/// Length of the actual section
			/// </summary>
			public long Length { get { return CurrentPtr.length; } }
			/// <summary>
			/// Real starting offset of the data 
			/// </summary>
			public long Start { get { return CurrentPtr.start; } }
			long rva = 0L;
			/// <summary>
			/// Associated virtual starting offset of the data
			/// </summary>
			public long Rva { get { return rva; } set { rva = value; } }
			/// <summary>
			/// GetSection_length
			/// </summary>
			public long Section_Length
			{
				get
				{
					lock (sync)
					{
						BufSection tmpSect = this;
						long l_len = 0;
						while (tmpSect != null)
						{
							l_len += tmpSect.Length;
							tmpSect = tmpSect.Next;
						}
						return l_len;
					}
				}
			}
			/// <summary>
			/// The final node of the Next chain, or this section when it has no Next.
			/// </summary>
			public BufSection Last { get { lock (sync) { BufSection tmpSect = this; BufSection last = this; while (tmpSect != null) { if (tmpSect.Next != null) { last = tmpSect.Next; } tmpSect = tmpSect.Next; } return last; } } }
			
			#endregion
			#region Members
			internal Stream ownerStrm = null;
			/// <summary>
			/// Safe access
			/// </summary>
			internal object sync;
			/// <summary>
			/// These flags make a nested read or write on the same thread throw
			/// InvalidDataException, since lock(sync) alone allows re-entry.
			/// </summary>
			bool on_read = false;
			bool on_write = false;
			BufSection next = null;
			BufSection parent = null;
			/// <summary>
			/// Just to verify free/reusable sections
			/// </summary>
			internal bool free = false;
			#endregion
            #region Methods
            #region Constructor

            public BufSection(IOBuffer owner, Stream _ownerStrm, BufPtr ptr, object sync)
            {
                this.owner = owner;
                this.sync = sync;
                ArgumentsHelper.CheckNullArg(sync, "sync");
                ownerStrm = _ownerStrm;
                CurrentPtr = ptr;
            }
            #endregion
			public override string ToString()
			{
				return string.Format("Length : {0}, Start : {1}, Rva : {2}", Length, Start, Rva);
			}
			

		
			/// <summary>
			/// Get readable area from a relative start  point in the section
			/// </summary>
			/// <param name="RelativeStart"></param>
			/// <returns></returns>
			public long Readable(long RelativeStart)
			{
				
				// Bytes from RelativeStart to the section end: length 100 with start 30 gives 70;
				// a start at or past the end gives 0.
				return RelativeStart < Length ? Length - RelativeStart : 0;
			}
			/// <summary>
			/// Raw read
			/// </summary>
			/// <param name="relativeStart"></param>
			/// <param name="buffer"></param>
			/// <param name="offset"></param>
			/// <param name="count"></param>
			/// <returns></returns>
			public int Read(long relativeStart, [In, Out] Byte[] buffer, int offset, int count)
			{
				// Throws on a freed section. Otherwise count is clamped to Readable, and the
				// shared stream is positioned at Start plus relativeStart while it is locked.
				if (free)
					throw new InvalidOperationException("Not Allocated");
				lock (sync)
				{
					if (on_read)
						throw new InvalidDataException();
					on_read = true;
					try
					{
						if (count > Readable(relativeStart))
							count = (int)Readable(relativeStart);
						if (count == 0)
							return 0;
						lock (ownerStrm)
						{
							ownerStrm.Position = Start + relativeStart;
							return ownerStrm.Read(buffer, offset, count);
						}
					}
					finally { on_read = false; }
				}
			}
			/// <summary>
			/// Raw write
			/// </summary>
			/// <param name="relativeStart"></param>
			/// <param name="buffer"></param>
			/// <param name="offset"></param>
			/// <param name="count"></param>
			public void Write(long relativeStart, Byte[] buffer, int offset, int count)
			{
				// Same rules as Read: it throws when free, is clamped to the section end, and does
				// nothing for zero bytes.
				if (free)
					throw new InvalidOperationException("Not Allocated");
				lock (sync)
				{
					if (on_write)
						throw new InvalidDataException();
					on_write = true;
					try
					{
						if (count > Readable(relativeStart))
							count = (int)Readable(relativeStart);
						if (count == 0)
							return;
						lock (ownerStrm)
						{
							ownerStrm.Position = Start + relativeStart;
							ownerStrm.Write(buffer, offset, count);
						}
					}
					finally { on_write = false; }
				}
			}
			static readonly byte[] NullBytesBuffer = new byte[0x1000];
			/// <summary>
			/// Zero-fills the section in 4096-byte writes; Write's clamp to Readable trims the last
			/// one to the section end.
			/// </summary>
			public void Clear()
			{
				lock (sync)
				{
					long n = this.Length;
					int m;
					for(m = 0; m < Length; m+=NullBytesBuffer.Length )
						Write(m, NullBytesBuffer, 0, n>= NullBytesBuffer.Length?NullBytesBuffer.Length:(int)n);
				}
			}
			/// <summary>
			/// Counts the nodes of the chain starting here, including this one.
			/// </summary>
			public int MemoryPathLength
			{
				get
				{
					lock (sync)
					{
						BufSection tmpSect = this;
						int n = 0;
						while (tmpSect != null)
						{
							n++;
							tmpSect = tmpSect.Next;
						}
						return n;
					}
				}
			}
			/// <summary>
			/// Access To Next unallocated memory area
			/// </summary>
			public BufSection Next 
			{ 
				get { return next; } 
				// Detaches the old next first, then refuses a section that already has a parent,
				// so a section holds at most one chain position.
				set 
				{
					if (next != null)
					{
						next.parent = null;
						next = null;
					}
					next = value;
					if (next != null)
					{
						if (next.parent != null)
							throw new InvalidOperationException("Already Allocated Error");
						next.parent = this;
					}
				} 
			}
			/// <summary>
			/// Access To previous  unallocated memory area
			/// </summary>
			public BufSection Parent { get { return parent; } set { parent = value; } }
		
			#region IComparable<BufSection> Members

			/// <summary>
			/// Orders by Start; any section sorts after null.
			/// </summary>
			public virtual int CompareTo(BufSection other)
			{
				if (other == null)
					return 1;
				return Start.CompareTo(other.Start);
			}

			#endregion
			#endregion
		}
		/// <summary>
		/// Representation d'un pointeur en mémoire avec adresse et longeur
		/// </summary>
		public class BufPtr
		{
			/// <summary>
			/// Offset and length in the backing stream. Merging, splitting and packing change these
			/// fields in place, so every section holding the same instance sees the change.
			/// </summary>
			public long start, length;
			public BufPtr(long _start, long _length)
			{
				start = _start;
				length = _length;
			}
		}
		#endregion

	}
}
