using System;
using DaldeVia.Luna.Commons;
using DaldeVia.Luna.Interfaces.Streams;

namespace DaldeVia.Luna.CommonFS.Factories
{
    /// <summary>
    /// Factory de compatibilité du moteur Moon. Ce moteur n'est pas dans la compilation : il ne
    /// charge rien et refuse toute donnée par InvalidSignatureException, ce qui renvoie l'appelant
    /// vers son ouverture LunaFS.
    /// </summary>
    public class FactoryMoonFS : IFSFactory
    {
        public static readonly Guid FSFactoryGuid = new Guid("0b9e6f3a-52c7-4d19-a8e4-3f6d2c1b7e85");

        public virtual string FactoryName
        {
            get { return "MoonFS"; }
        }

        public virtual Guid FactoryGuid
        {
            get { return FSFactoryGuid; }
        }

        public virtual int FactoryMajorVersion
        {
            get { return 1; }
        }

        public virtual int FactoryMinorVersion
        {
            get { return 0; }
        }

        public virtual bool CanLoad(CommonFSHeader header)
        {
            return false;
        }

        public virtual void GenerateHeader(CommonFSHeader header)
        {
            header.Header.fsInformationHeader.fsFactoryGuid = FactoryGuid;
            header.Header.fsInformationHeader.fsFactoryMajorVersion = FactoryMajorVersion;
            header.Header.fsInformationHeader.fsFactoryMinorVersion = FactoryMinorVersion;
        }

        public virtual ICommonFS Construct(CommonFSHeader header, IDSBasicStream stream, bool readOnly, bool closeStreamOnClose)
        {
            throw new InvalidSignatureException("MoonFS");
        }

        public virtual ICommonFS CompatibilityConstruct(IDSBasicStream stream, bool readOnly, bool closeStreamOnClose)
        {
            throw new InvalidSignatureException("MoonFS");
        }
    }
}
