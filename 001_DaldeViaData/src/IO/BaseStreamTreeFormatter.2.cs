using System;

namespace DaldeVia.Data.IO
{
    /// <summary>
    /// Define the base class for database binary formatter
    /// </summary>
    public abstract class BaseStreamTreeFormatter: IStreamTreeFormatter
    {
        /// <summary>
        /// Raised once per processed tree node with the running position and the total, for
        /// progress reporting.
        /// </summary>
        public delegate void OnStreamTreeProcessedHandler(IStreamTree root, int position, int count);
        public event OnStreamTreeProcessedHandler OnStreamTreeProcessed = null;

        /// <summary>
        /// Lets derived formatters skip building event arguments when nobody listens.
        /// </summary>
        protected bool IsOnStreamTreeProcessedDefined
        {
            get { return OnStreamTreeProcessed != null; }
        }

        protected virtual void RaiseOnStreamTreeProcessed(IStreamTree root, int position, int count)
        {
            if (OnStreamTreeProcessed != null)
                OnStreamTreeProcessed(root, position, count);
        }

        public delegate void OnReadCreateStreamHandler(IStreamObject strm);
        public event OnReadCreateStreamHandler OnReadCreateStream = null;

        protected bool IsOnReadCreateStreamDefined
        {
            get { return OnReadCreateStream != null; }
        }

        protected virtual void RaiseOnReadCreateStream(IStreamObject strm)
        {
            if (OnReadCreateStream != null)
                OnReadCreateStream(strm);
        }

        public virtual void Close()
        {
        }

        /// <summary>
        /// Stream the current tree object.
        /// Return the object size (in bytes)
        /// </summary>
        /// <param name="root">The root.</param>
        /// <param name="file">The file for writing.</param>
        /// <returns>the object size</returns>
        public abstract long Store(IStreamTree root, IStreamObject file);

        /// <summary>
        /// Read a object from the stream.
        /// </summary>
        /// <param name="source">The source stream.</param>
        /// <returns>The readed object</returns>
        public abstract IStreamTree Read(IStreamObject source);

        public abstract IStreamTree Read(IStreamObject source, DaldeVia.Data.Buffer.IOBuffer dataBuffer);

        bool currentSavingCounterEnabled = true;
        /// <summary>
        /// When false, derived formatters set both progress counters to -1 and raise no progress
        /// events.
        /// </summary>
        public virtual bool CurrentSavingCounterEnabled
        {
            get { return currentSavingCounterEnabled; }
            set
            {
                currentSavingCounterEnabled = value;
            }
        }

        /// <summary>
        /// Get the CurrentSavingPosition value.
        /// </summary>
        /// <value>The current saving position.</value>
        public abstract int CurrentSavingPosition { get; }
        public abstract int CurrentSavingTotalItems { get; }

        /// <summary>
        /// Strings are written as UTF-16 by default. The same encoding must be used for reading and
        /// writing.
        /// </summary>
        System.Text.Encoding stringEncoding = System.Text.Encoding.Unicode;

        /// <summary>
        /// Get or set the stream string encoding
        /// </summary>
        /// <value>The string encoding.</value>
        public virtual System.Text.Encoding DefaultStringEncoding
        {
            get { return stringEncoding; }
            set
            {
                // Null is rejected, so an encoding is always available for writing names.
                ArgumentsHelper.CheckNullArg(value, "value");

                stringEncoding = value;
            }
        }

        /// <summary>
        /// Null means this formatter has no rebuild reference to store.
        /// </summary>
        public virtual Models.StorableMethodRef FormatterRebuildFunc
        {
            get 
            {
                return null;
            }
        }
    }
}
