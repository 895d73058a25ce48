using System;

namespace DaldeVia.Data.IO.Compression
{
	/// <summary>
	/// Flux dont le contenu est rangé compressé dans SourceStream. Au premier accès il est
	/// décompressé dans un cache temporaire (MoveToCache), où se font lectures et écritures ; Store
	/// le compresse à nouveau vers une cible.
	/// </summary>
	public class CompressibleStream : StreamObjectContainer
	{
		protected CompressionMethod method;
		private IStreamObject sourceStream;
		private bool isCache;

		public CompressibleStream(IStreamObject source, bool isCache)
			: base(source, false)
		{
			this.sourceStream = source;
			this.isCache = isCache;
		}

		/// <summary>
		/// Données compressées. Tant que le cache n'est pas chargé, c'est aussi la cible du conteneur.
		/// </summary>
		public virtual IStreamObject SourceStream
		{
			get { return sourceStream; }
			set
			{
				sourceStream = value;
				if (!isCache) target = value;
			}
		}

		/// <summary>
		/// Vrai quand la cible est le cache décompressé.
		/// </summary>
		public virtual bool IsCache
		{
			get { return isCache; }
			set { isCache = value; }
		}

		public virtual CompressionMethod CompressionMethod
		{
			get { return method; }
			set { method = value; }
		}

		/// <summary>
		/// Décompresse SourceStream dans un cache temporaire, qui devient la cible.
		/// </summary>
		public virtual void MoveToCache()
		{
			lock (this)
			{
				if (isCache) return;
				TemporaryStream cache = TemporaryStream.Create();
				if (sourceStream != null && sourceStream.Length > 0)
				{
					sourceStream.Position = 0;
					CompressManager.DeCompressCustom(sourceStream, cache, sourceStream.Length, CompressionMethod);
				}
				cache.Position = 0;
				target = cache;
				isCache = true;
			}
		}

		public override long Position
		{
			get { MoveToCache(); return base.Position; }
			set { MoveToCache(); base.Position = value; }
		}

		public override long Length
		{
			get { MoveToCache(); return base.Length; }
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			MoveToCache();
			return base.Read(buffer, offset, count);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			MoveToCache();
			base.Write(buffer, offset, count);
		}

		public override long Seek(long offset, System.IO.SeekOrigin origin)
		{
			MoveToCache();
			return base.Seek(offset, origin);
		}

		public override void SetLength(long value)
		{
			MoveToCache();
			base.SetLength(value);
		}

		public override void Flush()
		{
			if (isCache) base.Flush();
		}

		/// <summary>
		/// Compresse le contenu dans targetStream, qui est d'abord vidé.
		/// </summary>
		public override long Store(IStreamObject targetStream)
		{
			MoveToCache();
			long old = Position;
			try
			{
				Position = 0;
				targetStream.SetLength(0);
				return CompressManager.CompressCustom(this, targetStream, Length, CompressionMethod);
			}
			finally
			{
				Position = old;
			}
		}

		/// <summary>
		/// Prend source comme nouvelles données compressées et les décompresse.
		/// </summary>
		public override long Load(IStreamObject source)
		{
			lock (this)
			{
				if (isCache && target != null) target.Close();
				isCache = false;
				SourceStream = source;
				MoveToCache();
				return source.Length;
			}
		}

		public override void Close()
		{
			lock (this)
			{
				IStreamObject source = sourceStream;
				bool cached = isCache;
				base.Close();
				if (cached && source != null && !source.Closed) source.Close();
				sourceStream = null;
			}
		}
	}
}
