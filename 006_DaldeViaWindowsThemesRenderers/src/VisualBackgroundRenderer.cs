using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;

namespace DaldeVia.Windows.Themes.Renderers
{
    /// <summary>
    /// Provides a control with a gradient background
    /// </summary>
    public class VisualBackgroundRenderer
    {
        public VisualBackgroundRenderer()
        {
            // The lock must exist before any other property is used, because every public accessor
            // goes through it.
            UsageLock = new ReaderWriterLock();
            Cache = new Dictionary<int, Bitmap>();
            UsageCache = new List<int>();
        }

        private Color _TopColor = Color.White;
        /// <summary>
        /// Color at the top of the gradient
        /// </summary>
        public virtual Color TopColor
        {
            get
            {
                // A timeout of int.MaxValue makes the call wait for the lock rather than time out
                // in practice.
                UsageLock.AcquireReaderLock(int.MaxValue);
                try
                {
                    return _TopColor;
                }
                finally
                {
                    UsageLock.ReleaseReaderLock();
                }
            }
            set
            {
                UsageLock.AcquireWriterLock(int.MaxValue);
                try
                {
                    _TopColor = value;
                    // Cached strips have the old colour baked in, so every strip and its usage
                    // entry must be discarded when the colour changes.
                    Cache.Clear();
                    UsageCache.Clear();
                }
                finally
                {
                    UsageLock.ReleaseWriterLock();
                }
            }
        }

        private Color _BottomColor = Color.Black;
        /// <summary>
        /// Color at the bottom of the gradient
        /// </summary>
        public virtual Color BottomColor
        {
            get
            {
                UsageLock.AcquireReaderLock(int.MaxValue);
                try
                {
                    return _BottomColor;
                }
                finally
                {
                    UsageLock.ReleaseReaderLock();
                }
            }
            set
            {
                UsageLock.AcquireWriterLock(int.MaxValue);
                try
                {
                    _BottomColor = value;
                    Cache.Clear();
                    UsageCache.Clear();
                }
                finally
                {
                    UsageLock.ReleaseWriterLock();
                }
            }
        }

        private ReaderWriterLock _UsageLock = null;
        /// <summary>
        /// Lock for reading and writing go here
        /// </summary>
        protected virtual ReaderWriterLock UsageLock
        {
            get { return _UsageLock; }
            set { _UsageLock = value; }
        }

        /// <summary>
        /// Minimum cache items allowed
        /// </summary>
        public virtual int MinimumCacheItems
        {
            // This is the floor used when clamping MaxCacheItems.
            get { return 0; }
        }

        private int _MaxCacheItems = 20;
        /// <summary>
        /// Maximum number of cache items
        /// </summary>
        public virtual int MaxCacheItems
        {
            get
            {
                UsageLock.AcquireReaderLock(int.MaxValue);
                try
                {
                    return _MaxCacheItems;
                }
                finally
                {
                    UsageLock.ReleaseReaderLock();
                }
            }
            set
            {
                UsageLock.AcquireWriterLock(int.MaxValue);
                try
                {
                    // The value is clamped so it is never below MinimumCacheItems. Setting 0
                    // disables the cache.
                    _MaxCacheItems = Math.Max(MinimumCacheItems, value);
                    // Existing strips were sized under the old limit, so they are dropped rather
                    // than trimmed.
                    Cache.Clear();
                    UsageCache.Clear();
                }
                finally
                {
                    UsageLock.ReleaseWriterLock();
                }
            }
        }

        /// <summary>
        /// Width of cached bitmap
        /// </summary>
        protected virtual int CacheBitmapWidth
        {
            // Every cached strip has this width, whatever width is requested, so memory per entry
            // depends only on height.
            get { return 60; }
        }

        private Dictionary<int, Bitmap> _Cache = null;
        /// <summary>
        /// Caches gradient bitmaps of different heights
        /// </summary>
        protected virtual Dictionary<int, Bitmap> Cache
        {
            get { return _Cache; }
            set { _Cache = value; }
        }

        private List<int> _UsageCache = null;
        /// <summary>
        /// Orders the cached bitmaps by most recent
        /// </summary>
        protected virtual List<int> UsageCache
        {
            get { return _UsageCache; }
            set { _UsageCache = value; }
        }

        /// <summary>
        /// Renders the background
        /// </summary>
        /// <param name="g">Destination drawing context</param>
        /// <param name="x">The x-location</param>
        /// <param name="y">The y-location</param>
        /// <param name="width">The width to draw the background</param>
        /// <param name="height">The height to draw the background</param>
        public virtual void RenderBackground(Graphics g, int x, int y, int width, int height)
        {
            // The null check runs before the lock is taken.
            if (g == null) throw new ArgumentNullException("g");
            // Empty or negative areas draw nothing and never reach Bitmap creation.
            if (width < 1 || height < 1) return;
            UsageLock.AcquireReaderLock(int.MaxValue);
            try
            {
                // A limit below 1 turns caching off, so every call paints the gradient directly.
                if (MaxCacheItems < 1)
                {
                    DirectRender(g, x, y, width, height);
                }
                else
                {
                    // A cache hit needs only the height to match. Width is handled later by
                    // tiling.
                    Bitmap sampleBitmap = null;
                    if (Cache.TryGetValue(height, out sampleBitmap))
                    {
                        RenderBackgroundFromBitmap(g, x, y, width, height, sampleBitmap);
                    }
                    else
                    {
                        // Create bitmap of correct height, but only CacheBitmapWidth wide
                        RenderBackgroundCreateBitmap(g, x, y, width, height);
                    }
                }
            }
            finally
            {
                UsageLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Creates a bitmap in the cache and renders from it
        /// </summary>
        /// <param name="g">The destination drawing context</param>
        /// <param name="x">The x-location to render</param>
        /// <param name="y">The y-location to render</param>
        /// <param name="width">The width to draw</param>
        /// <param name="height">The height to draw</param>
        protected virtual void RenderBackgroundCreateBitmap(Graphics g, int x, int y, int width, int height)
        {
            // The strip is drawn before taking the writer lock, so other threads can keep reading
            // the cache while the gradient is painted.
            Bitmap sampleBitmap = new Bitmap(CacheBitmapWidth, height);
            using (Graphics sampleContext = Graphics.FromImage(sampleBitmap))
            {
                DirectRender(sampleContext, 0, 0, CacheBitmapWidth, height);
                sampleContext.Flush();
            }

            // Upgrading gives up the reader lock taken in RenderBackground, and the downgrade
            // restores it, so the caller's ReleaseReaderLock in its finally block still matches.
            LockCookie lc = UsageLock.UpgradeToWriterLock(int.MaxValue);
            try
            {
                // Adding is always done last, to reduce risk of thread abortion side-effects
                Cache[height] = sampleBitmap;
                UsageCache.Insert(0, height);
                // Eviction runs after the insert, so a limit of 1 keeps only the newest strip.
                ManageCache();
            }
            finally
            {
                UsageLock.DowngradeFromWriterLock(ref lc);
            }

            RenderWithCache(sampleBitmap, g, x, y, width, height);
        }

        /// <summary>
        /// Renders from the cached bitmap into destination
        /// </summary>
        /// <param name="g">Destination context</param>
        /// <param name="x">The x-location to render</param>
        /// <param name="y">The y-location to render</param>
        /// <param name="width">The width to render</param>
        /// <param name="height">The height to render</param>
        /// <param name="bitmap">The bitmap to render from</param>
        protected virtual void RenderBackgroundFromBitmap(Graphics g, int x, int y, int width, int height, Bitmap bitmap)
        {
            LockCookie lc = UsageLock.UpgradeToWriterLock(int.MaxValue);
            try
            {
                // Removing the entry before re-inserting it at the front keeps each height in
                // UsageCache only once.
                UsageCache.Remove(height);
                UsageCache.Insert(0, height);
                ManageCache();
            }
            finally
            {
                UsageLock.DowngradeFromWriterLock(ref lc);
            }

            RenderWithCache(bitmap, g, x, y, width, height);
        }

        /// <summary>
        /// Removes the least recently used cache items beyond the maximum
        /// </summary>
        protected virtual void ManageCache()
        {
            // The caller must hold the writer lock. The oldest heights sit at the end of
            // UsageCache, so they are evicted from the tail until the count fits MaxCacheItems.
            while (UsageCache.Count > MaxCacheItems)
            {
                // The bitmap is removed from Cache before its key is dropped from UsageCache,
                // because the key is read from the list.
                Cache.Remove(UsageCache[UsageCache.Count - 1]);
                UsageCache.RemoveAt(UsageCache.Count - 1);
            }
        }

        /// <summary>
        /// Renders the cached bitmap
        /// </summary>
        /// <param name="bitmap">Contains the bitmap</param>
        /// <param name="g">Destination drawing context</param>
        /// <param name="x">Horizontal coordinate</param>
        /// <param name="y">Vertical coordinate</param>
        /// <param name="width">The width to draw</param>
        /// <param name="height">The height to draw</param>
        private void RenderWithCache(Bitmap bitmap, Graphics g, int x, int y, int width, int height)
        {
            int xPos = 0;
            Rectangle rect = new Rectangle(x, y, 0, height);
            // A cached strip is shared between threads, and GDI+ allows only one user of an
            // image at a time.
            lock (bitmap)
            {
                while (xPos < width)
                {
                    // Tiles are CacheBitmapWidth wide and the last one is trimmed to what remains. For
                    // example, width 130 gives tiles of 60, 60 and 10.
                    rect.Width = Math.Min(width - xPos, CacheBitmapWidth);
                    rect.X = x + xPos;
                    // Drawing happens at the strip's own size, so the cached height must equal the
                    // requested height, which is why the cache is keyed by height.
                    g.DrawImageUnscaledAndClipped(bitmap, rect);
                    xPos += CacheBitmapWidth;
                }
            }
        }

        /// <summary>
        /// The "slow but sure" way of rendering the background
        /// </summary>
        /// <param name="g">Destination draw context</param>
        /// <param name="x">Horizontal coordinate</param>
        /// <param name="y">Vertical coordinate</param>
        /// <param name="width">The width to draw</param>
        /// <param name="height">The height to draw</param>
        protected virtual void DirectRender(Graphics g, int x, int y, int width, int height)
        {
            // TopColor and BottomColor each take the reader lock again, and ReaderWriterLock
            // allows nested reader acquisition on the same thread.
            using (LinearGradientBrush lgb = new LinearGradientBrush(new Rectangle(x, y, width, height), TopColor, BottomColor, LinearGradientMode.Vertical))
            {
                // Top sits at 0 and Bottom at both 0.5 and 1.0, so the fade covers only the upper
                // half and the lower half is solid BottomColor. For example, with height 100, rows
                // 0 to 50 blend and rows 50 to 100 are flat.
                Color[] colors = new Color[] { TopColor, BottomColor, BottomColor };
                float[] blendPositions = new float[3] { 0.0f, 0.5f, 1.0f };
                ColorBlend blend = new ColorBlend() { Colors = colors, Positions = blendPositions };
                lgb.InterpolationColors = blend;
                g.FillRectangle(lgb, x, y, width, height);
            }
        }
    }
}
