using System;
using System.Xml.Serialization;

namespace DaldeVia.Deployment.Driver
{
    /// <summary>
    /// Descriptor of one installed version of the DaldeVia runtime, kept by DriversManager as
    /// DaldeViaDeploymentDriver.xml (XmlSerializer) in that version's folder of the store.
    /// </summary>
    [Serializable]
    [XmlRoot("DaldeViaDeploymentDriver")]
    public class DaldeViaDeploymentDriver
    {
        /// <summary>
        /// Where the version is installed.
        /// </summary>
        public DaldeViaDeploymentDriverDriverInfo DriverInfo;

        /// <summary>
        /// Author, company, name and year of the version, as given to DriversManager.InstallDriver.
        /// </summary>
        public DaldeViaDeploymentDriverVersionInfo VersionInfo;
    }

    [Serializable]
    [XmlType(AnonymousType = true)]
    public class DaldeViaDeploymentDriverDriverInfo
    {
        public DaldeViaDeploymentDriverDriverInfoRuntimesDirectory RuntimesDirectory;
    }

    [Serializable]
    [XmlType(AnonymousType = true)]
    public class DaldeViaDeploymentDriverDriverInfoRuntimesDirectory
    {
        /// <summary>
        /// Full path of the folder holding this version's DaldeVia.Deployment.dll and its references.
        /// </summary>
        [XmlAttribute]
        public string value;
    }
}
