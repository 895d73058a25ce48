using System;
using System.Runtime.InteropServices;
using DaldeVia.Luna.Interfaces.Streams;

namespace DaldeVia.Luna.CommonFS
{
    /// <summary>
    /// En-tête de format du conteneur commun : signature, version et début des données
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CommonFSFormatHeader
    {
        public ulong fsSignature;
        public int fsFormatVersion;
        /// <summary>
        /// Taille de la zone réservée entre l'en-tête et les données
        /// </summary>
        public int fsOffsetBegin;
    }

    /// <summary>
    /// En-tête d'information : le factory qui sait ouvrir le contenu
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CommonFSInformationHeader
    {
        public Guid fsFactoryGuid;
        public int fsFactoryMajorVersion;
        public int fsFactoryMinorVersion;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CommonFSHeaderData
    {
        public CommonFSFormatHeader formatHeader;
        public CommonFSInformationHeader fsInformationHeader;
    }

    /// <summary>
    /// En-tête placé au début d'un conteneur CommonFS
    /// </summary>
    public class CommonFSHeader
    {
        public const ulong Signature = 0x5346534E4D4D4F43; // "COMMNFSF"
        public const int FormatVersion = 1;

        public static int HeaderSize
        {
            get { return Marshal.SizeOf(typeof(CommonFSHeaderData)); }
        }

        public CommonFSHeaderData Header;

        public CommonFSHeader()
        {
            Header.formatHeader.fsSignature = Signature;
            Header.formatHeader.fsFormatVersion = FormatVersion;
            Header.formatHeader.fsOffsetBegin = 16;
        }

        public CommonFSHeader(byte[] data)
        {
            Header = (CommonFSHeaderData)MiniStructGetter.GetStruct(data, 0, HeaderSize, typeof(CommonFSHeaderData));
        }

        public virtual bool ValidCommonHeader
        {
            get
            {
                return Header.formatHeader.fsSignature == Signature
                    && Header.formatHeader.fsFormatVersion == FormatVersion
                    && Header.formatHeader.fsOffsetBegin >= 0;
            }
        }

        public virtual void WriteHeader(IDSBasicStream stream)
        {
            MiniStructGetter.WriteBlock(stream, Header);
        }
    }
}
