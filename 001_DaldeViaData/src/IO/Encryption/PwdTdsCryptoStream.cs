using System.IO;
using System.Security.Cryptography;

namespace DaldeVia.Data.IO.Encryption
{
    /// <summary>
    /// Flux chiffré en TripleDES, clé et vecteur dérivés du mot de passe.
    /// </summary>
    public class PwdTdsCryptoStream : CryptoStream
    {
        private static readonly byte[] salt = { 0x44, 0x61, 0x6C, 0x64, 0x65, 0x56, 0x69, 0x61 };

        public PwdTdsCryptoStream(Stream stream, CryptoStreamMode mode, string password)
            : base(stream, CreateTransform(mode, password), mode)
        {
        }

        private static ICryptoTransform CreateTransform(CryptoStreamMode mode, string password)
        {
            using (Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(password ?? "", salt, 1000))
            using (TripleDES tds = TripleDES.Create())
            {
                byte[] k = key.GetBytes(24);
                byte[] iv = key.GetBytes(8);
                return mode == CryptoStreamMode.Write ? tds.CreateEncryptor(k, iv) : tds.CreateDecryptor(k, iv);
            }
        }
    }
}
