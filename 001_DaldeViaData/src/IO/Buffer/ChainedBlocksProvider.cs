/*
 * Pools ChainedBlockManager instances through ObjectPoolManager, creating each one on
 * IOBuffer.DefaultBuffer.
 */
using System;
using DaldeVia.Data.Collections;
using DaldeVia.Luna.BaseTypes;
using DaldeVia.Data.Buffer;
using System.Runtime.CompilerServices;

namespace DaldeVia.Data.IO.Buffer
{
    public class ChainedBlocksProvider : ObjectPoolManager<ChainedBlockManager>
    {
        public ChainedBlocksProvider()
            : base(15, 500, ()=> new ChainedBlockManager( IOBuffer.DefaultBuffer))
        {
        }

        public virtual ObjectPoolManager<ChainedBlockManager>.ObjectPoolItem ObtainItem(IOBuffer buffer)
        {
            ObjectPoolManager<ChainedBlockManager>.ObjectPoolItem itm = base.ObtainItem();
            // The pooled manager is rebound to the caller's buffer, whatever buffer it was created
            // with or last used.
            itm.Value.Buffer = buffer;
            return itm;
        }
    }
}
