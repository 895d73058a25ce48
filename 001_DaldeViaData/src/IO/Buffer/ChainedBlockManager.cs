/*
 * Keeps a variable-length byte area as a chain of sections allocated from an IOBuffer. The first
 * section is held in firstBlock and any further sections in a list created on first need, so index
 * 0 maps to firstBlock and index n maps to sections[n-1]. SetLength is the entry point for
 * resizing. Growing calls realAlloc repeatedly and merges each new chunk into the last section
 * when the buffer accepts the merge, appending it otherwise. Shrinking frees whole trailing
 * sections and splits the last one that is partly kept, and FindPosition turns an absolute
 * position into a section index and an offset within it.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using DaldeVia.Data.Buffer;

namespace DaldeVia.Data.IO.Buffer
{
    public class ChainedBlockManager
    {
        private IOBuffer buffer;

        /// <summary>
        /// Any sections still held are returned to the buffer when the manager is finalized.
        /// </summary>
        ~ChainedBlockManager()
        {
            if (SectionsCount > 0) UnAllocateAll();
        }

        public virtual IOBuffer Buffer
        {
            get { return buffer;}
            set { buffer = value; }
        }
        protected IOBuffer.BufSection firstBlock = null;
        private List<IOBuffer.BufSection> sections = null;
        private long length = 0L;


        public ChainedBlockManager(IOBuffer buffer)
        {
            System.ArgumentsHelper.CheckNullArg(buffer, "buffer");
            this.buffer = buffer;
        }

        public virtual IOBuffer.BufSection FirstBlock
        {
            get { return firstBlock; }
            protected set { firstBlock = value; }
        }

        protected virtual List<IOBuffer.BufSection> Sections
        {
            get { return sections; }
        }

        public virtual int SectionsCount
        {
            get 
            {
                // The count is zero whenever firstBlock is null, even if the list still holds
                // entries; AddSection relies on this to put the first section into firstBlock.
                if (firstBlock == null) return 0;
                else return 1 + (sections != null ? sections.Count : 0);
            }
        }

        public virtual void ClearSections()
        {
            if (sections != null) sections.Clear();
            FirstBlock = null;
        }

        public virtual void AddSection(IOBuffer.BufSection section)
        {
            if (SectionsCount == 0)
            {
                FirstBlock = section;
            }
            else
            {
                if (sections == null) sections = new List<IOBuffer.BufSection>();
                sections.Add(section);
            }
        }

        /// <summary>
        /// Removing index 0 promotes sections[0] into firstBlock so the index mapping stays
        /// contiguous; with three sections, RemoveSection(0) moves the former index 1 to index 0.
        /// </summary>
        public virtual void RemoveSection(int index)
        {
            if (index == 0)
            {
                FirstBlock = null;
                if (sections != null && sections.Count > 0)
                {
                    FirstBlock = sections[0];
                    sections.RemoveAt(0);
                }
            }
            else
            {
                if (sections == null) throw new ArgumentOutOfRangeException("index");
                sections.RemoveAt(index - 1);
            }
        }

        public virtual IOBuffer.BufSection GetSection(int index)
        {
            int pos = index;
            switch (pos)
            {
                case 0:
                    if(firstBlock == null) throw new ArgumentOutOfRangeException("index");
                    return firstBlock;
                default:
                    if (sections == null) throw new ArgumentOutOfRangeException("index");
                    return sections[index-1];
            }
        }

        public virtual long Length
        {
            get { return length; }
            protected set { length = value; }
        }

        /// <summary>
        /// A length of zero or less frees everything; otherwise only the difference is handled,
        /// e.g. Length 10000 and newLength 6000 gives UnAllocate(4000).
        /// </summary>
        public virtual void SetLength(long newLength)
        {
            if (newLength <= 0) UnAllocateAll();
            else if (newLength < Length) UnAllocate(Length - newLength);
            else Allocate(newLength - Length);
        }

        /// <summary>
        /// realAlloc may return a chunk of a different size than requested, so the loop repeats
        /// until the remainder is covered, and Length grows by each chunk's actual length.
        /// </summary>
        private void Allocate(long val)
        {
            while (val > 0)
            {
                IOBuffer.BufSection chunk = Buffer.realAlloc(val, false);
                val -= chunk.Length;
                Length += chunk.Length;
                if (SectionsCount > 0)
                {
                    if (!buffer.MergeSections(GetSection(SectionsCount - 1), chunk, true))
                        AddSection(chunk);
                }
                else
                {
                    AddSection(chunk);
                }
            }
        }

        /// <summary>
        /// Trace: sections of 4096 and 2048 bytes (Length 6144) with val 3000 frees the 2048
        /// section (Length 4096, val 952), then reduces Length to 3144 and splits the remaining
        /// section at 3144.
        /// </summary>
        private void UnAllocate(long val)
        {
            if (val >= Length) UnAllocateAll();
            else
            {
                IOBuffer.BufSection last = null;
                while (val > 0)
                {
                    if (SectionsCount <= 0)
                    {
                        Length = 0;
                        return;
                    }
                    last = GetSection(SectionsCount - 1);
                    if (last.Length <= val)
                    {
                        Length -= last.Length;
                        val -= last.Length;
                        Free(last);
                        RemoveSection(SectionsCount - 1);
                    }
                    else
                    {
                        Length -= val;
                        Split(last, last.Length - val);
                        val = 0;
                    }
                }
            }
        }

        private void Split(IOBuffer.BufSection last, long newLength)
        {
            buffer.splitSection(newLength, last);
        }

        private void Free(IOBuffer.BufSection bufSection)
        {
            buffer.realFree(bufSection);
        }

        /// <summary>
        /// The finally block empties the chain and zeroes Length even if a Free throws, so the
        /// manager keeps no references to sections already handed to realFree.
        /// </summary>
        private void UnAllocateAll()
        {
            try
            {
                for (int i = 0; i < SectionsCount; i++)
                {
                    Free(GetSection(i));
                }
            }
            finally
            {
                ClearSections();
                Length = 0;
            }
        }

        /// <summary>
        /// Position 0 succeeds at index 0, offset 0 without any scan. Trace with sections of 100
        /// and 200 bytes: position 150 gives index 1, offset 50; position 100 gives index 1, offset
        /// 0; position 300 or more returns false.
        /// </summary>
        public virtual bool FindPosition(long position, out int index, out long offset)
        {
            long start = 0, length;
            offset = 0;
            index = 0;
            if (SectionsCount < 1) return false;
            else if (position == 0) return true;
            // Now find section
            int cnt = SectionsCount;
            for (; index < cnt; index++)
            {
                length = GetSection(index).Length;
                if (length + start > position)
                {
                    offset = position - start;
                    return true;
                }
                start += length;
            }
            return false;
        }
    }
}
