/*
 * Changes the binary layout so that every node starts with a 64-bit size of the rest of its
 * record, which lets Read skip a node's children and load them only when they are first needed.
 * WriteTree writes a zero placeholder, then the node, then patches the placeholder with the byte
 * count. Read parses the name and the section; unless the children were already accessed, it hooks
 * BeforeFirstAccessToChilds to seek back and call ExecuteRead once, and meanwhile jumps over the
 * child bytes.
 */
using System;

namespace DaldeVia.Data.IO
{
    public class DeleyableBinaryTreeFormatter: BinaryTreeFormatter
    {
        Models.StorableMethodRefProvider m_provider = new Models.StorableMethodRefProvider();

        static IStreamTreeFormatter RebuildFunc()
        {
            return new DeleyableBinaryTreeFormatter();
        }

        Models.StorableMethodRef _rebuildFunc = null;
        public override Models.StorableMethodRef FormatterRebuildFunc
        {
            get
            {
                if (_rebuildFunc == null)
                    return _rebuildFunc = new Models.StorableMethodRef
                    {
                        TargetClassType = typeof(DeleyableBinaryTreeFormatter),
                        CanAccessPrivateMethods = true,
                        IsConstructor = false,
                        MethodName = "RebuildFunc"
                    };
                else
                    return _rebuildFunc;
            }
        }

        protected override long WriteTree(IStreamTree root, IStreamObject target, bool check_null_name, System.Collections.Generic.List<Models.StorableMethodRef> methodsRebuild)
        {
            if (check_null_name)
                ArgumentsHelper.CheckNullString(root.Name, "root.Name");

            long pos1 = target.Position;

            target.WriteInt64(0);
            TreeWriteSection(root, target, methodsRebuild);
            TreeWriteChilds(root, target, methodsRebuild);

            long pos2 = target.Position;
            target.Position = pos1;
            // The size leaves out the 8-byte prefix itself: with pos1 at 100 and pos2 at 160 the
            // stored value is 52, while the method returns 60.
            target.WriteInt64(pos2 - pos1 - sizeof(long));
            target.Position = pos2;

            GenerateProgressEvent(root);

            return target.Position - pos1;
        }

        protected override DaldeVia.Data.IO.IStreamTree Read(DaldeVia.Data.IO.IStreamTree parent, DaldeVia.Data.IO.IStreamObject source, DaldeVia.Data.Buffer.IOBuffer dataBuffer, bool check_name, System.Collections.Generic.List<Models.StorableMethodRef> methodsRebuild)
        {
            long curr_length = source.ReadInt64();

            long pos1 = source.Position;
            
            string name = ReadKeyName(source);

            if (check_name)
                ArgumentsHelper.CheckNullString(name, "name");

            IStreamTree obj = TreeReadSection(parent, source, dataBuffer, methodsRebuild, name);
            
            // Bytes left in this record after the section, which are the child records: a size of
            // 52 with 30 bytes used by the name and section leaves 22 to skip.
            long childs_size = curr_length - (source.Position - pos1);

            if (!obj.ChildAccessed)
            {
                long stream_pos = source.Position;
                bool delay_loaded = false;
                // The handler keeps source, dataBuffer and the method list referenced until it
                // runs, and it saves and restores the source position so a delayed load does not
                // disturb any reading already under way.
                obj.BeforeFirstAccessToChilds += delegate(object sender, EventArgs e)
                {
                    lock (source)
                        if (!delay_loaded)
                        {
                            long current_pos = source.Position;
                            try
                            {
                                source.Position = stream_pos;
                                ExecuteRead(source, dataBuffer, obj, methodsRebuild);
                            }
                            finally
                            {
                                source.Position = current_pos;
                                // Set in finally, so the children are loaded at most once, even if
                                // that read throws.
                                delay_loaded = true;
                            }
                        }
                };

                source.Position += childs_size;
            }
            else
                ExecuteRead(source, dataBuffer, obj, methodsRebuild);

            return obj;
        }

        protected override void ExecuteRead(IStreamObject source, DaldeVia.Data.Buffer.IOBuffer dataBuffer, IStreamTree obj, System.Collections.Generic.List<Models.StorableMethodRef> methodsRebuild)
        {
            base.ExecuteRead(source, dataBuffer, obj, methodsRebuild);
        }
    }
}
