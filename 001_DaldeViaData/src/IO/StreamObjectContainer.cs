using System;
using DaldeVia.Data.Models;
using DaldeVia.Luna.BaseTypes;

namespace DaldeVia.Data.IO
{
	/// <summary>
	/// Conteneur d'un IStreamObject : tous les appels vont à la cible.
	/// </summary>
	public class GenericStreamObjectContainer<T> : GenericBasicStreamContainer<T>, IStreamObject where T : IStreamObject
	{
		public GenericStreamObjectContainer(T target) : base(target) { }
		protected GenericStreamObjectContainer(T target, bool checkNull) : base(target, checkNull) { }

		public virtual bool ReadOnly
		{
			get { lock (this) { return target.ReadOnly; } }
		}

		public virtual bool Eof
		{
			get { lock (this) { return target.Eof; } }
		}

		public virtual long ReadFrom(IStreamObject source, long count)
		{
			lock (this) { return target.ReadFrom(source, count); }
		}

		public virtual long WriteTo(IStreamObject target, long count)
		{
			lock (this) { return this.target.WriteTo(target, count); }
		}

		public virtual bool SupportLayerFunctions
		{
			get { lock (this) { return target.SupportLayerFunctions; } }
		}

		public virtual StorableMethodRef RebuildMethod
		{
			get { lock (this) { return target.RebuildMethod; } }
		}

		public virtual long Store(IStreamObject target)
		{
			lock (this) { return this.target.Store(target); }
		}

		public virtual long Load(IStreamObject source)
		{
			lock (this) { return target.Load(source); }
		}
	}

	public class StreamObjectContainer : GenericStreamObjectContainer<IStreamObject>
	{
		public StreamObjectContainer(IStreamObject target) : base(target) { }
		protected StreamObjectContainer(IStreamObject target, bool checkNull) : base(target, checkNull) { }
	}

	/// <summary>
	/// Conteneur dont la fermeture laisse la cible ouverte ; son propriétaire la ferme.
	/// </summary>
	public class UncloseableStream : StreamObjectContainer
	{
		public UncloseableStream(IStreamObject target) : base(target) { }

		public override void Close()
		{
		}
	}

	/// <summary>
	/// Présente un Stream comme IStreamObject. Un flux qui ne se positionne pas (compression,
	/// réseau) donne pour Position et Length le nombre d'octets lus et écrits.
	/// </summary>
	public class StreamCounterOverrider : IStreamObject
	{
		private System.IO.Stream stream;
		private long counter = 0;

		public StreamCounterOverrider(System.IO.Stream stream)
		{
			ArgumentsHelper.CheckNullArg(stream, "stream");
			this.stream = stream;
		}

		public virtual System.IO.Stream Stream
		{
			get { return stream; }
		}

		public virtual bool Closed
		{
			get { return stream == null; }
		}

		public virtual void Close()
		{
			if (stream != null) stream.Close();
			stream = null;
		}

		public virtual void Dispose()
		{
			Close();
		}

		public virtual int ReadByte()
		{
			int b = stream.ReadByte();
			if (b >= 0) counter++;
			return b;
		}

		public virtual void WriteByte(byte value)
		{
			stream.WriteByte(value);
			counter++;
		}

		public virtual void Flush()
		{
			stream.Flush();
		}

		public virtual bool CanRead
		{
			get { return stream.CanRead; }
		}

		public virtual bool CanWrite
		{
			get { return stream.CanWrite; }
		}

		public virtual bool CanSeek
		{
			get { return stream.CanSeek; }
		}

		public virtual long Length
		{
			get { return stream.CanSeek ? stream.Length : counter; }
		}

		public virtual void SetLength(long newLength)
		{
			stream.SetLength(newLength);
		}

		public virtual long Position
		{
			get { return stream.CanSeek ? stream.Position : counter; }
			set { stream.Position = value; }
		}

		public virtual long Seek(long newPosition, System.IO.SeekOrigin origin)
		{
			return stream.Seek(newPosition, origin);
		}

		public virtual int Read(byte[] buffer, int offset, int count)
		{
			int read = stream.Read(buffer, offset, count);
			counter += read;
			return read;
		}

		public virtual void Write(byte[] buffer, int offset, int count)
		{
			stream.Write(buffer, offset, count);
			counter += count;
		}

		public virtual bool ReadOnly
		{
			get { return !stream.CanWrite; }
		}

		public virtual bool Eof
		{
			get { return Position >= Length; }
		}

		public virtual long ReadFrom(IStreamObject source, long count)
		{
			return MTBufferUtils.CopyStreams(source, this, count);
		}

		public virtual long WriteTo(IStreamObject target, long count)
		{
			return MTBufferUtils.CopyStreams(this, target, count);
		}

		public virtual bool SupportLayerFunctions
		{
			get { return false; }
		}

		public virtual StorableMethodRef RebuildMethod
		{
			get { return null; }
		}

		public virtual long Store(IStreamObject target)
		{
			throw new NotSupportedException();
		}

		public virtual long Load(IStreamObject source)
		{
			throw new NotSupportedException();
		}
	}
}
