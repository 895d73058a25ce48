/*
 * Container factory under the RorqualFS name and GUID. When a container is created, it stamps its
 * GUID and version 1.0 into a CommonFSHeader. It accepts an existing header whose GUID matches and
 * whose major version is 1. Both construction paths return a LunaFS over the given stream, and
 * Construct does not read the header it receives.
 */
using System;
using DaldeVia.Luna.FS;
using DaldeVia.Luna.Interfaces.Streams;

namespace DaldeVia.Luna.CommonFS.Factories
{
    /// <summary>
    /// Factory de création des conteneurs : le moteur Rorqual n'étant pas dans la compilation, le
    /// conteneur commun porte un LunaFS, le même moteur ICommonFS sous son autre nom.
    /// </summary>
    public class FactoryRorqualFS : IFSFactory
    {
        /// <summary>
        /// Written into fsFactoryGuid by GenerateHeader and compared by CanLoad, so changing it
        /// would make existing containers stop matching.
        /// </summary>
        public static readonly Guid FSFactoryGuid = new Guid("6a3c52d1-0f4e-4b8e-9d1c-7e2b5f4a9c10");

        public virtual string FactoryName
        {
            get { return "RorqualFS"; }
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
            // The minor version is not compared: a header stamped 1.5 loads, while 2.0 or a
            // different GUID is refused.
            return header.Header.fsInformationHeader.fsFactoryGuid == FactoryGuid
                && header.Header.fsInformationHeader.fsFactoryMajorVersion == FactoryMajorVersion;
        }

        public virtual void GenerateHeader(CommonFSHeader header)
        {
            header.Header.fsInformationHeader.fsFactoryGuid = FactoryGuid;
            header.Header.fsInformationHeader.fsFactoryMajorVersion = FactoryMajorVersion;
            header.Header.fsInformationHeader.fsFactoryMinorVersion = FactoryMinorVersion;
        }

        public virtual ICommonFS Construct(CommonFSHeader header, IDSBasicStream stream, bool readOnly, bool closeStreamOnClose)
        {
            // The header goes unused; the stream, readOnly and closeStreamOnClose pass to LunaFS
            // unchanged, as in CompatibilityConstruct.
            return new LunaFS(stream, readOnly, closeStreamOnClose);
        }

        public virtual ICommonFS CompatibilityConstruct(IDSBasicStream stream, bool readOnly, bool closeStreamOnClose)
        {
            return new LunaFS(stream, readOnly, closeStreamOnClose);
        }
    }
}
