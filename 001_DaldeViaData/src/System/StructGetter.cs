/*
 * Converts structures to and from their marshaled byte layout and reads or writes them as
 * fixed-size blocks on a Stream or an IStreamObject. The bytes pass through a block of unmanaged
 * memory. GetBytes marshals a structure into that block and copies the bytes out, and GetStruct
 * copies bytes in and marshals a new object from them. Block sizes come from Marshal.SizeOf, so a
 * read must use a type with the same layout as the write.
 */
using System.IO;
using System.Runtime.InteropServices;
using DaldeVia.Data;

namespace System {
  public static class StructGetter {

		public static void WriteBlock(Stream Output, object structure) {
			byte[] buf = new byte[SizeOf(structure)];
			WriteBlock(Output, structure, buf);
		}

		/// <summary>
		/// The caller's buffer must hold at least SizeOf(structure) bytes, since exactly that many
		/// are written from it.
		/// </summary>
		public static void WriteBlock(Stream Output, object structure, byte[] buf) {
			StructGetter.GetBytes(structure, buf, 0, buf.Length);
			Output.Write(buf, 0, StructGetter.SizeOf(structure));
		}

		public static object ReadBlock(Stream Input, Type structure_type) {
			byte[] buf = new byte[System.Runtime.InteropServices.Marshal.SizeOf(structure_type)];
			return ReadBlock(Input, structure_type, buf);
		}

		public static object ReadBlock(Stream Input, Type structure_type, byte[] buf) {
			// A single Read may return fewer bytes than asked even before the end of the stream, so
			// reading goes on until the block is complete or the stream ends.
			int size = System.Runtime.InteropServices.Marshal.SizeOf(structure_type), read = 0, n;
			while (read < size && (n = Input.Read(buf, read, size - read)) > 0) read += n;
			if (read < size) throw new System.IO.InvalidDataException("Stream too short");
			return StructGetter.GetStruct(buf, 0, System.Runtime.InteropServices.Marshal.SizeOf(structure_type), structure_type);
		}

		/// <summary>
		/// Extension form for IStreamObject. It allocates a new buffer on each call.
		/// </summary>
		public static void WriteBlock(this IStreamObject Output, object structure) {
			byte[] buf = new byte[SizeOf(structure)];
			StructGetter.GetBytes(structure, buf, 0, buf.Length);
			Output.Write(buf, 0, StructGetter.SizeOf(structure));
		}

		/// <summary>
		/// Reads exactly one marshaled block, looping over short reads, and throws
		/// InvalidDataException when the source ends early.
		/// </summary>
		public static object ReadBlock(this IStreamObject Input, Type structure_type) {
			byte[] buf = new byte[System.Runtime.InteropServices.Marshal.SizeOf(structure_type)];
			int read = 0, n;
			while (read < buf.Length && (n = Input.Read(buf, read, buf.Length - read)) > 0) read += n;
			if (read < buf.Length) throw new System.IO.InvalidDataException("Stream too short");
			return StructGetter.GetStruct(buf, 0, buf.Length, structure_type);
		}

		public static int SizeOf(object structure) {
			return System.Runtime.InteropServices.Marshal.SizeOf(structure);
		}

		/// <summary>
		/// Copies at most bufsize bytes. For a structure that marshals to 8 bytes and a bufsize of
		/// 4, only its first 4 bytes reach buffer.
		/// </summary>
		public static void GetBytes(object val, [In, Out] byte[] buffer, int offset, int bufsize) {
			if (val == null)
				throw new ArgumentNullException("val");
			int len = SizeOf(val);
			IntPtr buf = System.Runtime.InteropServices.Marshal.AllocHGlobal(len);
			try {
				// The block is freshly allocated and holds nothing to release, so false is passed.
				Marshal.StructureToPtr(val, buf, false);
				Marshal.Copy(buf, buffer, offset, Math.Min(len, bufsize));
			} finally {
				Marshal.FreeHGlobal(buf);
			}
		}

		/// <summary>
		/// PtrToStructure reads the type's marshaled size from the block, so count must be at least
		/// that size.
		/// </summary>
		public static object GetStruct(byte[] buffer, int offset, int count, Type struct_type) {
			IntPtr buf = Marshal.AllocHGlobal(count);
			object val = null;
			try {
				Marshal.Copy(buffer, offset, buf, count);
				val = Marshal.PtrToStructure(buf, struct_type);
			}
			finally {
				Marshal.FreeHGlobal(buf);
			}
			return val;
		}
	}
}
