namespace DaldeVia.Data.IO
{
    /// <summary>
    /// Base des arbres de flux : la copie de données d'un flux à l'autre.
    /// </summary>
    public abstract class BaseStreamTree
    {
        /// <summary>
        /// Copie count octets de source vers target, de leurs positions courantes, au travers du
        /// tampon donné. Retourne le nombre d'octets copiés.
        /// </summary>
        public static long ReadFromStream(MemBuffer buffer, IStreamObject target, IStreamObject source, long count)
        {
            long copied = 0;
            lock (buffer)
            {
                byte[] data = buffer.MemoryBuffer;
                int read;
                while (copied < count && (read = source.Read(data, 0, (int)System.Math.Min(data.Length, count - copied))) > 0)
                {
                    target.Write(data, 0, read);
                    copied += read;
                }
            }
            return copied;
        }
    }
}
