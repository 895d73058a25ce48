/*
 * Writes a stream tree to a stream in a binary layout and reads it back into StdStreamTree
 * objects. Store reserves an 8-byte header, writes the tree depth-first (each node's section, then
 * its named children), and then patches the header with the offset of a table of rebuild methods
 * that follows the tree. Each data stream is stored either as raw bytes with a length prefix
 * (method index 0) or through its own Store, and the index into the table is recorded so that Read
 * can recreate the stream by invoking the method and calling Load. Read loads the table first and
 * then walks the tree in the same order, so the write and read methods must stay in step field for
 * field.
 */
using System;
using System.IO;
using DaldeVia.Data.Buffer;
using DaldeVia.Data.IO.Buffer;
using DaldeVia.Data.Models;
using DaldeVia.Luna.Helpers;

namespace DaldeVia.Data.IO
{
    public class BinaryTreeFormatter: BaseStreamTreeFormatter, IStreamTreeFormatter
    {
        Models.StorableMethodRefProvider m_provider = new Models.StorableMethodRefProvider();
        /// <summary>
        /// Progress counters for Store. Both are -1 while counting is disabled, and
        /// GenerateProgressEvent raises nothing unless total_count is positive.
        /// </summary>
        protected int total_count = 0;
        protected int current_pos = 0;

        public override void Close()
        {
            // Closes whichever buffer is the current default, whether it was created here or
            // passed to SetDefaultBuffer.
            if (defaultBuffer != null) 
                defaultBuffer.Close();
            base.Close();
        }

        public override int CurrentSavingPosition
        {
            get { return current_pos; }
        }

        public override int CurrentSavingTotalItems
        {
            get { return total_count; }
        }

        public override long Store(IStreamTree root, IStreamObject target)
        {
            if (CurrentSavingCounterEnabled)
            {
                total_count = root.ChildTreeCount + 1; //count not generated 
                current_pos = 0;
            }
            else
            {
                total_count = current_pos = -1; //disable counter
            }

            // Slot 0 stands for raw storage, so real methods are numbered from 1, and the table
            // written later skips that slot.
            System.Collections.Generic.List<Models.StorableMethodRef> methodsRebuild = new System.Collections.Generic.List<Models.StorableMethodRef>();
            methodsRebuild.Add(null); //index 0 is empty, not rebuild method

            long rebuildInfosPosition = target.Position;
            // Placeholder for the offset of the method table, which is known only after the whole
            // tree has been written.
            target.WriteInt64(-1);

            long objectInfosSize = WriteTree(root, target, false, methodsRebuild);

            long rebuildInfosEnd = target.Position;
            target.Position = rebuildInfosPosition; //seek to write int64
            target.WriteInt64(rebuildInfosEnd);
            target.Position = rebuildInfosEnd; //restore stream position

            // The count includes the empty slot 0, so a single method gives 2; the loop writes
            // entries from 1 onward, and Read matches this by also starting at 1.
            target.__WriteInt32(methodsRebuild.Count);

            int count = methodsRebuild.Count;
            for (int i = 1; i < count; i++)
            {
                m_provider.ToStream(target, methodsRebuild[i]);
            }
            methodsRebuild.Clear();

            // Reports the root once more after the table is written, in addition to the report
            // WriteTree made for it.
            GenerateProgressEvent(root);

            // Table bytes plus tree bytes plus the 8-byte header. A tree written from position 0
            // that ends at 108, followed by a table ending at 128, gives 20 + 100 + 8 = 128.
            return (target.Position - rebuildInfosEnd) + objectInfosSize + 8;
        }

        protected virtual void GenerateProgressEvent(IStreamTree obj)
        {
            if (total_count > 0)
            {
                if (IsOnStreamTreeProcessedDefined)
                    RaiseOnStreamTreeProcessed(obj, current_pos, total_count);

                current_pos++;
            }
        }

        protected virtual long WriteTree(IStreamTree root, IStreamObject target, bool check_null_name, System.Collections.Generic.List<Models.StorableMethodRef> methodsRebuild)
        {
            // Only children in Childs are written with true; the root and entries of
            // AdditionnalData and SequentialChilds may have a null or empty name.
            if (check_null_name)
                ArgumentsHelper.CheckNullString(root.Name, "root.Name");

            long pos1 = target.Position;

            // The section comes before the children to match Read, which reads the section and
            // then the child count.
            TreeWriteSection(root, target, methodsRebuild);
            TreeWriteChilds(root, target, methodsRebuild);

            GenerateProgressEvent(root);

            // Bytes written for this node and everything beneath it.
            return target.Position - pos1;
        }

        protected virtual void TreeWriteChilds(IStreamTree root, IStreamObject target, System.Collections.Generic.List<Models.StorableMethodRef> methodsRebuild)
        {
            IStreamTree[] childs = root.Childs;
            // The count is written first so the reader knows how many child records follow.
            target.__WriteInt32(childs.Length);
            for (int i = 0; i < childs.Length; i++)
                WriteTree(childs[i], target, true, methodsRebuild);
        }

        protected virtual void TreeWriteSection(IStreamTree root, IStreamObject target, System.Collections.Generic.List<Models.StorableMethodRef> methodsRebuild)
        {
            WriteKeyName(root, target);
            // The node itself is written as a data stream and then its metadata; TreeReadSection
            // reads these two back in the same order.
            WriteDataStream(target, root, methodsRebuild);
            WriteDataStream(target, root.Metadata, methodsRebuild);

            // Bits 1, 2 and 3 tell the reader which optional blocks follow. A block is written
            // only when its bit is set, so a node with no extras adds just this one byte.
            byte flag = 0;
            flag = BitHelper.SetBit(flag, 1, (root.AdditionnalDataCount > 0));
            flag = BitHelper.SetBit(flag, 2, (root.AdditionnalRawCount > 0));
            flag = BitHelper.SetBit(flag, 3, (root.SequentialChildsCount > 0));

            target.WriteByte(flag);

            int cnt;
            if (root.AdditionnalDataCount > 0)
            {
                target.__WriteInt32(root.AdditionnalDataCount);

                foreach (int i in root.AdditionnalData.Keys)
                {
                    long id = i;
                    // Each key is written as a 32-bit value ahead of its entry, and each entry is
                    // a full subtree that is read back later as a tree with no parent.
                    target.__WriteInt32((int)id);
                    WriteTree(root.AdditionnalData[(int)id], target, false, methodsRebuild);
                }
            }

            if (root.AdditionnalRawCount > 0)
            {
                target.__WriteInt32(root.AdditionnalRawCount);

                foreach (int i in root.AdditionnalRaw.Keys)
                {
                    long id = i;
                    target.__WriteInt32((int)id);
                    WriteDataStream(target, root.AdditionnalRaw[(int)id], methodsRebuild);
                }
            }

            if (root.SequentialChildsCount > 0)
            {
                target.__WriteInt32(root.SequentialChildsCount);
                for (cnt = 0; cnt < root.SequentialChilds.Count; cnt++)
                {
                    // Sequential entries follow in list order, each written as a full subtree.
                    WriteTree(root.SequentialChilds[cnt], target, false, methodsRebuild);
                }
            }
        }

        protected virtual void WriteKeyName(IStreamTree root, IStreamObject target)
        {
            target.DatabaseWriteString(DefaultStringEncoding, root.Name);
        }

        protected virtual void WriteDataStream(IStreamObject target, IStreamObject strm, System.Collections.Generic.List<Models.StorableMethodRef> methodsRebuild)
        {
            int index = 0;

            // Only a stream that supports layers and names a rebuild method is stored through its
            // own Store; any other stream, DataPtr among them, is stored as raw bytes with index
            // 0.
            if (strm.SupportLayerFunctions && strm.RebuildMethod != null)
            {
                Models.StorableMethodRef methodToStore = strm.RebuildMethod;
                // IndexOf reuses the slot of an equal reference already in the list, so many
                // streams of one kind share one table entry; a method not yet listed is appended
                // and takes the next index.
                index = methodsRebuild.IndexOf(methodToStore);
                if (index < 0)
                {
                    //not exists
                    methodsRebuild.Add(methodToStore);
                    index = methodsRebuild.Count - 1;
                }
            }

            target.__WriteInt32(index);

            // Raw copying and Store both start from offset 0, and the stream's own position is
            // restored afterwards, so writing leaves the caller's position unchanged.
            long stream_pos = strm.Position;
            strm.Position = 0;

            if (index < 1)
            {
                // Raw layout is index 0, a 64-bit length, then the bytes; ReadDataSource uses the
                // length to skip past them.
                target.__WriteInt64(strm.Length);
                MemBuffer.SysCopyStream(strm, target, strm.Length);
            }
            else
            {
                long current_pos = target.Position;
                // No length prefix is written for a layered stream. The reader relies on Load
                // returning the same size, and the target is placed just past the size that Store
                // reports.
                long store_size = strm.Store(target);

                target.Position = current_pos + store_size;
            }
            
            strm.Position = stream_pos;
        }

        /// <summary>
        /// Buffer used for trees read without an explicit buffer, built over a temporary stream.
        /// </summary>
        private IOBuffer defaultBuffer = new IOBuffer(TemporaryStream.Create());

        ~BinaryTreeFormatter()
        { }

        public virtual void SetDefaultBuffer(IOBuffer value)
        {
            ArgumentsHelper.CheckNullArg(value, "value");

            defaultBuffer = value;
        }

        public virtual IOBuffer DefaultBuffer
        {
            get
            {
                return defaultBuffer;
            }
        }

        public override IStreamTree Read(IStreamObject source)
        {
            return Read(source, DefaultBuffer);
        }

        public override IStreamTree Read(IStreamObject source, IOBuffer dataBuffer)
        {
            // An empty source yields an empty tree, and no header is read.
            if (source.Length == 0)
                return new StdStreamTree(null, dataBuffer);

            System.Collections.Generic.List<Models.StorableMethodRef> methodsRebuild = new System.Collections.Generic.List<Models.StorableMethodRef>();

            methodsRebuild.Add(null); //index 0 is empty, not rebuild method
            // The header holds the table offset: the reader jumps there, rebuilds entries 1 to
            // count-1, then returns to the first node just after the header.
            long seek_position = source.ReadInt64();
            long current_position = source.Position;

            source.Position = seek_position;

            int count = source.__ReadInt32();

            for (int i = 1; i < count; i++)
                methodsRebuild.Add(m_provider.FromStream(source));

            source.Position = current_position;

            // The root is read with no parent and no name check, as Store wrote it.
            return Read(null, source, dataBuffer, false, methodsRebuild);
        }

        protected virtual IStreamTree Read(IStreamTree parent, IStreamObject source, IOBuffer dataBuffer, bool check_name, System.Collections.Generic.List<Models.StorableMethodRef> methodsRebuild)
        {
            lock (source)
            {
                string name = ReadKeyName(source);

                if (check_name)
                    ArgumentsHelper.CheckNullString(name, "name");

                IStreamTree obj = TreeReadSection(parent, source, dataBuffer, methodsRebuild, name);

                // Each child is read with obj as its parent, which routes it through
                // obj.ChildFromStream in TreeReadSection; the value returned by the recursive call
                // is not kept.
                int count = source.__ReadInt32();

                for (int i = 0; i < count; i++)
                {
                    Read(obj, source, dataBuffer, true, methodsRebuild);
                }

                return obj;
            }
        }

        protected virtual string ReadKeyName(IStreamObject source)
        {
            return source.DatabaseReadString();
        }

        protected virtual IStreamTree TreeReadSection(IStreamTree parent, IStreamObject source, IOBuffer dataBuffer, System.Collections.Generic.List<Models.StorableMethodRef> methodsRebuild, string name)
        {
            lock (source)
            {
                IStreamTree obj = null;

                if (parent == null)
                {
                    // C# evaluates arguments left to right, so the first ReadDataSource yields the
                    // node's data and the second its metadata, matching the write order.
                    obj = new StdStreamTree(null, dataBuffer,
                        ReadDataSource(source, dataBuffer, methodsRebuild),
                        ReadDataSource(source, dataBuffer, methodsRebuild));
                    // A null or empty name is left unset on the root.
                    if (name != null && name != "")
                        obj.Name = name;
                }
                else
                {
                    obj = parent.ChildFromStream(name, 
                        ReadDataSource(source, dataBuffer, methodsRebuild),
                        ReadDataSource(source, dataBuffer, methodsRebuild), true);
                }

                byte flag = (byte)source.ReadByte();

                if (BitHelper.IsBitSet(flag, 1))
                {
                    int count = source.__ReadInt32();
                    int a = 0;

                    for (int i = 0; i < count; i++)
                    {
                        a = source.__ReadInt32();
                        // Entries are read with no parent, so each becomes a standalone tree
                        // stored under its 32-bit key.
                        obj.AdditionnalData[a] = Read(null, source, dataBuffer, false, methodsRebuild);
                    }
                }

                if (BitHelper.IsBitSet(flag, 2))
                {
                    int count = source.__ReadInt32();
                    int a = 0;

                    for (int i = 0; i < count; i++)
                    {
                        a = source.__ReadInt32();
                        obj.AdditionnalRaw[a] = ReadDataSource(source, dataBuffer, methodsRebuild);
                    }
                }

                if (BitHelper.IsBitSet(flag, 3))
                {
                    int count = source.__ReadInt32(); //seq childs count
                    for (int i = 0; i < count; i++)
                    {
                        obj.SequentialChilds.Add(Read(null, source, dataBuffer, false, methodsRebuild));
                    }
                }

                return obj;
            }
        }

        /// <summary>
        /// Reads the child count and then each child of obj; DeleyableBinaryTreeFormatter calls it
        /// to load children later from a saved position.
        /// </summary>
        protected virtual void ExecuteRead(IStreamObject source, IOBuffer dataBuffer, IStreamTree obj, System.Collections.Generic.List<Models.StorableMethodRef> methodsRebuild)
        {
            lock (source)
            {
                int count = source.__ReadInt32();

                for (int i = 0; i < count; i++)
                {
                    Read(obj, source, dataBuffer, true, methodsRebuild);
                }
            }
        }

        protected virtual IStreamHolder ReadDataSource(IStreamObject source, IOBuffer dataBuffer, System.Collections.Generic.List<Models.StorableMethodRef> methodsRebuild)
        {
            lock (source)
            {
                int countMethod = source.__ReadInt32();

                IStreamHolder obj = null;
                long length, current_pos;

                // Index 0 means raw bytes: the holder wraps a read-only view of source covering
                // length bytes from the current position, and source is moved past that range. For
                // example, length 16 at position 40 leaves source at 56.
                if (countMethod < 1)
                {
                    length = source.__ReadInt64();
                    current_pos = source.Position;

                    obj = new StreamHolder(CustomBufferedStream.ReadOnlyStream(source, current_pos, length, false), false, dataBuffer);
                    source.Position = current_pos + length;
                }
                else
                {
                    current_pos = source.Position;

                    // A positive index selects the method recorded by Store. Invoking it must
                    // yield a holder that supports layers, which then loads itself and reports how
                    // many bytes it consumed.
                    obj = (IStreamHolder)(methodsRebuild[countMethod].Invoke());

                    if (!obj.SupportLayerFunctions)
                        ExceptionsHelper.ThrowInternalError("Utilisation incorrecte des Layers dans le fichier");

                    length = obj.Load(source);
                    source.Position = current_pos + length;
                }

                // Raised for every data source read, raw or layered.
                RaiseOnReadCreateStream(obj);

                return obj;
            }
        }

        /// <summary>
        /// Private static factory named by FormatterRebuildFunc, which refers to it through
        /// MethodName.
        /// </summary>
        static IStreamTreeFormatter RebuildFunc()
        {
            return new BinaryTreeFormatter();
        }

        Models.StorableMethodRef _rebuildFunc = null;
        public override Models.StorableMethodRef FormatterRebuildFunc
        {
            get
            {
                // Built on first access, then cached.
                if (_rebuildFunc == null)
                    return _rebuildFunc = new Models.StorableMethodRef
                    {
                        TargetClassType = typeof(BinaryTreeFormatter),
                        CanAccessPrivateMethods = true,
                        IsConstructor = false,
                        MethodName = "RebuildFunc"
                    };
                else
                    return _rebuildFunc;
            }
        }
    }
}
