/*
 * Holds a two-byte device version and orders versions by Major and then Minor. Major is stored
 * raw, but its getter subtracts 100 from values 101 to 254 while BrilavikOptions.ShowHidden is
 * set. Every comparison, Total, the hash and the text form use that adjusted value.
 */
using SpotManager.Export;
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace SpotManager.BrilavikLink
{
    [Serializable]
    public class BrilavikDeviceVersion
    {
        private byte major;

        [XmlAttributeAttribute("Major")]
        public byte Major
        {
            // Example: a stored major of 103 reads as 3 when ShowHidden is on and as 103
            // otherwise; 100 and 255 are never adjusted.
            get { if ((major > 100) && (major < 255) && BrilavikOptions.ShowHidden) return (byte)(major - 100); else return major; }
            set { major = value; }
        }

        [XmlAttributeAttribute("Minor")]
        public byte Minor { get; set; }

        [IgnoreDataMember]
        [XmlIgnore]
        public ushort Total => (ushort)((Major << 8) + Minor);

        [IgnoreDataMember]
        [XmlIgnore]
        public uint Total32 => (uint)(Major + (ushort)(Minor << 8));

        public BrilavikDeviceVersion()
        {
        }

        public BrilavikDeviceVersion(byte major, byte minor)
        {
            Major = major;
            Minor = minor;
        }

        public bool Compare(BrilavikDeviceVersion cmp)
        {
            return ((cmp.Major == Major) && (cmp.Minor == Minor));
        }

        /// <summary>
        /// A null bound is treated as open, so IsWithin(null, max) checks only the upper limit;
        /// both bounds are inclusive.
        /// </summary>
        public bool IsWithin(BrilavikDeviceVersion minVersion, BrilavikDeviceVersion maxVersion)
        {
            if (minVersion != null)
                if (IsLowerThan(minVersion)) return false;

            if (maxVersion != null)
                if (IsHigherThan(maxVersion)) return false;

            return true;
        }

        public bool IsLowerThan(BrilavikDeviceVersion cmp)
        {
            if (cmp.Major > Major) return true;
            if ((cmp.Major == Major) && cmp.Minor > Minor) return true;
            return false;
        }

        public bool IsLowerOrEqualThan(BrilavikDeviceVersion cmp)
        {
            if (cmp.Major > Major) return true;
            if ((cmp.Major == Major) && cmp.Minor >= Minor) return true;
            return false;
        }

        public bool IsHigherThan(BrilavikDeviceVersion cmp)
        {
            if (cmp.Major < Major) return true;
            if ((cmp.Major == Major) && cmp.Minor < Minor) return true;
            return false;
        }

        public bool IsHigherOrEqualThan(BrilavikDeviceVersion cmp)
        {
            if (cmp.Major < Major) return true;
            if ((cmp.Major == Major) && cmp.Minor <= Minor) return true;
            return false;
        }

        public override string ToString()
        {
            // Unset or unknown versions are shown as a dash.
            if (((Major == 0) && (Minor == 0)) || ((Major == 255) && (Minor == 255)))
                return "-";

            return string.Format("V{0}.{1}", Major, Minor);
        }

        /// <summary>
        /// After the exact-type check, equality is the same as Compare, which agrees with
        /// GetHashCode because both come from the same adjusted Major and Minor via Total.
        /// </summary>
        public override bool Equals(Object obj)
        {
            // If parameter is null return false.
            if ((obj == null) || !this.GetType().Equals(obj.GetType()))
            {
                return false;
            }

            // Return true if the fields match:
            return Compare(obj as BrilavikDeviceVersion);
        }

        public override int GetHashCode()
        {
            return Total;
        }
    }
}
