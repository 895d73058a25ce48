/*
 * Models a four-part version number (major, minor, build, revision) that can be built from a
 * dotted string, a System.Version, separate integers or two legacy doubles, and that compares and
 * serializes through System.Version. DoubleVersionDSSerializer writes the four parts to a stream
 * as integers and reads them back in the same order. Every property setter raises Modified, so
 * subscribers see each part change separately. Comparison and equality go through StandardVersion,
 * so two instances match when all four parts match.
 */
using System;
using System.IO;
using DaldeVia.Data;
using System.Xml.Serialization;
using DaldeVia.Luna.Interfaces.Streams;

namespace DaldeVia.Deployment.Driver
{
    public class DoubleVersionDSSerializer : AbstractValueType<DoubleVersion>
    {
        /// <summary>
        /// Reads the four integers in the same Major, Minor, Build, Revision order that ToStream
        /// writes them.
        /// </summary>
        public override DoubleVersion FromStream(IStreamObject Source)
        {
            if (Source == null || Source.Length < (8 * 2)) return new DoubleVersion(0, 0, 0, 0);
            Source.Position = 0;
            return new DoubleVersion(Source.ReadInt32(), Source.ReadInt32(), Source.ReadInt32(), Source.ReadInt32());
        }

        /// <summary>
        /// Writes the parts through StandardVersion, so it depends on System.Version accepting all
        /// four values.
        /// </summary>
        public override void ToStream(IStreamObject Target, DoubleVersion value)
        {
            Version v = value.StandardVersion;
            Target.WriteInt32(v.Major);
            Target.WriteInt32(v.Minor);
            Target.WriteInt32(v.Build);
            Target.WriteInt32(v.Revision);
        }
    }

    [DSAutoDataLayoutType(typeof(DoubleVersionDSSerializer))]
    [Serializable]
    public class DoubleVersion : IEquatable<DoubleVersion>, IComparable<DoubleVersion>
    {
        #region Champs

        /// <summary>
        /// Backing fields for the XML-visible properties; all start at 0, so a default instance is
        /// 0.0.0.0.
        /// </summary>
        private int _internalMajor = 0, _internalMinor = 0, _internalBuild = 0, _internalRevision = 0;

        #endregion Champs

        #region Propriétés

        [XmlAttribute]
        public int Major
        {
            get { return _internalMajor; }
            // Each set fires Modified on its own, so a caller setting all four parts gets four
            // events.
            set {
                _internalMajor = value;
                RaiseModified();
            }
        }

        [XmlAttribute]
        public int Minor
        {
            get { return _internalMinor; }
            set
            {
                _internalMinor = value;
                RaiseModified();
            }
        }

        [XmlAttribute]
        public int Build
        {
            get { return _internalBuild; }
            set
            {
                _internalBuild = value;
                RaiseModified();
            }
        }

        [XmlAttribute]
        public int Revision
        {
            get { return _internalRevision; }
            set
            {
                _internalRevision = value;
                RaiseModified();
            }
        }

        /// <summary>
        /// The Std_ properties forward to the main ones and are XML-ignored, so each part appears
        /// only once as an attribute.
        /// </summary>
        [XmlIgnore]
        public int Std_Major
        {
            get { return Major; }
            set { Major = value; }
        }

        [XmlIgnore]
        public int Std_Minor
        {
            get { return Minor; }
            set { Minor = value; }
        }

        [XmlIgnore]
        public int Std_Build
        {
            get { return Build; }
            set { Build = value; }
        }

        [XmlIgnore]
        public int Std_Revision
        {
            get { return Revision; }
            set { Revision = value; }
        }

        #endregion

        #region Overrides

        public override string ToString()
        {
            return string.Format(@"{0}.{1}.{2}.{3}", Major.ToString(), Minor.ToString(), Build.ToString(), Revision.ToString());
        }

        #endregion

        #region Constructeurs

        public DoubleVersion() : this(0) { }
        public DoubleVersion(string ver_string)
        {
            if (ver_string == null || ver_string == "") throw new ArgumentNullException("ver_string");
            string[] versions = ver_string.Split('.');
            if (versions.Length < 1) throw new ArgumentException("ver_string");
            this.Major = int.Parse(versions[0]);
            this.Minor = (versions.Length >= 2) ? int.Parse(versions[1]) : 0;
            this.Build = (versions.Length >= 3) ? int.Parse(versions[2]) : 0;
            this.Revision = (versions.Length >= 4) ? int.Parse(versions[3]) : 0;
        }

        /// <summary>
        /// System.Version reports -1 for an undefined Build or Revision, and Math.Max clamps those
        /// to 0, so new Version(2, 5) gives 2.5.0.0.
        /// </summary>
        public DoubleVersion(Version ver) : this(Math.Max(0, ver.Major), Math.Max(0, ver.Minor), Math.Max(0, ver.Build), Math.Max(0, ver.Revision)) { }
        public DoubleVersion(int major) : this(major, 0) { }
        public DoubleVersion(int major, int minor) : this(major, minor, 0) { }
        public DoubleVersion(int major, int minor, int build) : this(major, minor, build, 0) { }
        public DoubleVersion(int major, int minor, int build, int revision)
        {
            this.Major = major;
            this.Minor = minor;
            this.Build = build;
            this.Revision = revision;
        }

        #endregion

        #region Propriétés

        [XmlIgnore]
        public Version StandardVersion
        {
            get
            {
                // A new System.Version is built on every read, so changes to the parts always show
                // here.
                return new Version(Major, Minor, Build, Revision);
            }
        }

        #endregion

        #region Evénements

        public event EventHandler Modified;
        /// <summary>
        /// Raised with the sender set to this instance and empty arguments.
        /// </summary>
        protected virtual void RaiseModified()
        {
            if (this.Modified != null) this.Modified(this, EventArgs.Empty);
        }

        #endregion

        /// <summary>
        /// Equality is ordering equality, so Equals(null) is false because CompareTo(null) returns
        /// 1.
        /// </summary>
        public bool Equals(DoubleVersion other)
        {
            return CompareTo(other) == 0;
        }

        /// <summary>
        /// A non-null instance always sorts after null; otherwise System.Version decides part by
        /// part, major first.
        /// </summary>
        public int CompareTo(DoubleVersion other)
        {
            if (other == null) return 1;
            return this.StandardVersion.CompareTo(other.StandardVersion);
        }

        #region Internal

        private static System.Globalization.CultureInfo enUs = null;
        /// <summary>
        /// Created on first use and cached; en-US keeps the decimal separator a '.' whatever the
        /// current culture is.
        /// </summary>
        private static System.Globalization.CultureInfo EnUs
        {
            get
            {
                if (enUs == null) enUs = System.Globalization.CultureInfo.GetCultureInfo("en-US");
                return enUs;
            }
        }

        /// <summary>
        /// Splits the en-US text of a double at the '.', for example 1.25 gives 1 and 25; without a
        /// '.', such as 3.0 written as "3", the second part is 0.
        /// </summary>
        private static void ExtractInt(double value, out int i1, out int i2)
        {
            string val = value.ToString(EnUs);
            if (val.IndexOf('.') > -1)
            {
                i1 = int.Parse(val.Substring(0, val.IndexOf('.')));
                i2 = int.Parse(val.Substring(val.IndexOf('.') + 1));
            }
            else
            {
                i1 = int.Parse(val);
                i2 = 0;
            }
        }

        #endregion Internal


        #region Static

        /// <summary>
        /// The first double supplies Major and Minor and the second Build and Revision, so (1.2,
        /// 3.4) gives 1.2.3.4.
        /// </summary>
        public static DoubleVersion BuildFromLegacy(double a, double b)
        {
            int a1, a2, b1, b2;
            ExtractInt(a, out a1, out a2);
            ExtractInt(b, out b1, out b2);
            return new DoubleVersion(a1, a2, b1, b2);
        }

        #endregion Static

    }
}
