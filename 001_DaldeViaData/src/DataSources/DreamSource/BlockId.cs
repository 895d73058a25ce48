/*
 * Identifies a block by a fragment number and a block number, and reads or writes that pair as two
 * consecutive unsigned 32-bit values, fragment first.
 */
using DaldeVia.Data.DataSources.DreamSource.Support;
using DaldeVia.Data.IO.MetaDatabase.Misc;
using System.IO;
using DaldeVia.Data.IO.SubStream;
using DaldeVia.Luna.BaseTypes;
using DaldeVia.Data.IO.StreamTree;
using DaldeVia.Data.IO;
using DaldeVia.Data.DataSources.DreamSource.MetaDatabase.File;
using DaldeVia.Data.DataSources.DreamSource.MetaDatabase.Transformers;
using DaldeVia.Luna.BaseTypes.Conversions;
using DaldeVia.Luna.Collections;
using DaldeVia.Luna.MetaDatabase.File;

namespace DaldeVia.Data.DataSources.DreamSource
{
    public struct BlockId
    {
        public uint fragment;
        public uint bloc;

        public BlockId(uint fragment, uint bloc)
        {
            this.fragment = fragment;
            this.bloc = bloc;
        }

        /// <summary>
        /// Two ids match only when both numbers are equal; the fragment alone does not identify a
        /// block.
        /// </summary>
        public bool SameBlokcAs(BlockId other)
        {
            return other.bloc == bloc && other.fragment == fragment;
        }

        /// <summary>
        /// Fills both fields in the order Write emits them, so a written id reads back unchanged.
        /// </summary>
        public void Read(Stream strm)
        {
            fragment = strm.ReadUInt32();
            bloc = strm.ReadUInt32();
        }

        public void Write(Stream strm)
        {
            strm.WriteUInt32(fragment);
            strm.WriteUInt32(bloc);
        }
    }
}
