/*
 * Wraps a stream so that Close does nothing, leaving the target open. Both constructors pass false
 * as the base's second argument, and the one-argument form passes true for canCacheLength.
 */
using System.IO;

namespace DaldeVia.Luna.BaseTypes
{
    public class CLRUncloseableStream : CLRStreamWrapper
    {
        #region Constructor        
        public CLRUncloseableStream(Stream target)
            : base(target, false, true)
        {
        }
        public CLRUncloseableStream(Stream target, bool canCacheLength)
            : base(target, false, canCacheLength)
        {
        }
        #endregion

        #region CLRUncloseableStream Methods
        public override void Close()
        {
        }
        #endregion
    }
}
