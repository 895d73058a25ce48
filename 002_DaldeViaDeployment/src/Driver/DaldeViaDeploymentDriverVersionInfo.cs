/*
 * Defines the version details inside the runtime descriptor that DriversManager reads and writes
 * with XmlSerializer. Each detail is its own class whose one value field is an XML attribute, so
 * each detail is written as an element named after its field, with a value attribute. A detail
 * left null is not written and reads back as null.
 */
using System;
using System.Xml.Serialization;

namespace DaldeVia.Deployment.Driver
{
    /// <summary>
    /// Version details of an installed DaldeVia runtime, stored in its DaldeViaDeploymentDriver
    /// descriptor. Each detail is an element with a value attribute.
    /// </summary>
    [Serializable]
    [XmlType(AnonymousType = true)]
    public class DaldeViaDeploymentDriverVersionInfo
    {
        public DaldeViaDeploymentDriverVersionInfoVersionAuthor VersionAuthor;
        public DaldeViaDeploymentDriverVersionInfoVersionComment VersionComment;
        public DaldeViaDeploymentDriverVersionInfoVersionCompany VersionCompany;
        /// <summary>
        /// The Guid is kept as a string, so reading the descriptor never checks that it has Guid
        /// form.
        /// </summary>
        public DaldeViaDeploymentDriverVersionInfoVersionGuid VersionGuid;
        public DaldeViaDeploymentDriverVersionInfoVersionIsBeta VersionIsBeta;
        public DaldeViaDeploymentDriverVersionInfoVersionName VersionName;
        public DaldeViaDeploymentDriverVersionInfoVersionYear VersionYear;
    }

    [Serializable]
    [XmlType(AnonymousType = true)]
    public class DaldeViaDeploymentDriverVersionInfoVersionAuthor
    {
        [XmlAttribute]
        public string value;
    }

    [Serializable]
    [XmlType(AnonymousType = true)]
    public class DaldeViaDeploymentDriverVersionInfoVersionComment
    {
        [XmlAttribute]
        public string value;
    }

    [Serializable]
    [XmlType(AnonymousType = true)]
    public class DaldeViaDeploymentDriverVersionInfoVersionCompany
    {
        [XmlAttribute]
        public string value;
    }

    [Serializable]
    [XmlType(AnonymousType = true)]
    public class DaldeViaDeploymentDriverVersionInfoVersionGuid
    {
        /// <summary>
        /// Guid in its string form.
        /// </summary>
        [XmlAttribute]
        public string value;
    }

    [Serializable]
    [XmlType(AnonymousType = true)]
    public class DaldeViaDeploymentDriverVersionInfoVersionIsBeta
    {
        /// <summary>
        /// This is false when the element has no value attribute.
        /// </summary>
        [XmlAttribute]
        public bool value;
    }

    [Serializable]
    [XmlType(AnonymousType = true)]
    public class DaldeViaDeploymentDriverVersionInfoVersionName
    {
        [XmlAttribute]
        public string value;
    }

    [Serializable]
    [XmlType(AnonymousType = true)]
    public class DaldeViaDeploymentDriverVersionInfoVersionYear
    {
        /// <summary>
        /// A value that is not an integer makes Deserialize throw InvalidOperationException, and
        /// GetDriverForVersion then treats the version as not installed.
        /// </summary>
        [XmlAttribute]
        public int value;
    }
}
