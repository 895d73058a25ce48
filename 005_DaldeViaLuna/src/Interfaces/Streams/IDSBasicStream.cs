using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using DaldeVia.Luna.Interfaces.DbObjects;

namespace DaldeVia.Luna.Interfaces.Streams
{
    /// <summary>
    /// Représente une instance de gestion de données avec un comportement équivalent à la classe FileStream
    /// du framework .NET.
    /// </summary>
    public interface IDSBasicStream : IDSCloseableObject
    {
        #region " Support Methods "
        /// <summary>
        /// Lit un octet de données depuis le flux.
        /// </summary>
        int ReadByte();
        /// <summary>
        /// Ecrit un octet de données sur le flux.
        /// </summary>
        void WriteByte(byte value);
        /// <summary>
        /// Vide les données du tampon d'écriture.
        /// </summary>
        void Flush();
        /// <summary>
        /// Same meaning as the matching members of System.IO.Stream.
        /// </summary>
        bool CanRead { get; }
        bool CanWrite { get; }
        bool CanSeek { get; }
        Int64 Length { get; }
        void SetLength(Int64 newLength);
        /// <summary>
        /// Fixe ou récupère la position actuelle de l'objet.
        /// </summary>
        Int64 Position { get; set; }
        /// <summary>
        /// Same meaning as Stream.Seek: returns the new position, taken from origin.
        /// </summary>
        Int64 Seek(Int64 newPosition, SeekOrigin origin);
        /// <summary>
        /// Returns the number of bytes read. 0 means end of data, and the copy loops in
        /// MTBufferUtils rely on that.
        /// </summary>
        Int32 Read([In, Out] byte[] buffer, int offset, int count);
        void Write([In] byte[] buffer, int offset, int count);
        #endregion
    }

    /// <summary>
    /// Représente une instance de gestion de données pour le framework Ixrinor.
    /// </summary>
    public interface IDSStream : IDSCommitableObject, IDSBasicStream
    {
        #region " Methods "
        /// <summary>
        /// Bytes left to read from the current position.
        /// </summary>
        Int64 Readable { get; }
        /// <summary>
        /// Copies up to count bytes into target and returns how many were copied.
        /// </summary>
        Int64 CopyTo(IDSBasicStream target, Int64 count);
        void CopyFrom(IDSBasicStream source, Int64 count);
        #endregion
        #region " Attributes "
        bool ReadOnly { get; }
        bool Eof { get; }
        /// <summary>
        /// Whether Password has any effect on this stream.
        /// </summary>
        bool SupportEncryption { get; }
        bool SupportCompression { get; }
        /// <summary>
        /// Spécifie la méthode de compression à utiliser.
        /// </summary>
        byte CompressionMethod { get; set; }
        /// <summary>
        /// Password used for encryption, when SupportEncryption is true.
        /// </summary>
        string Password { get; set; }
        #endregion
    }
}
