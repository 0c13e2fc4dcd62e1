/*
 * XML-serialisable definitions of a device type: config and monitor refs, modes with their
 * channels, and DMX fail entries. Entries may carry a MinVersion and MaxVersion. Version filters
 * compare BrilavikDeviceVersion.Total inclusively, and a null bound is open. DeviceTypeDef groups
 * these lists. From its numeric type ID and the range constants in
 * BrilavikLinkDevices.DeviceTypes, it derives a level band and a group ID. ConfigTypes holds the
 * ConfigType list.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace SpotManager.BrilavikLink.Devices
{
    #region Schema
    /*
  <?xml version="1.0" encoding="utf-8" standalone="yes"?>
  <DeviceTypeDef>
    <Name>DeviceName</Name>
    <ID>255</ID>
    <Modes>
      <Mode ID="0">
      </Mode>
    </Modes>
    <ConfigReadRef>0</ConfigReadRef>
  </DeviceTypeDef>
    */


    //     <ConfigType RefID="1" Name="Fan" Unit="RPM" Type="Numeric" Divider="1"/>
    //<ConfigType RefID="2" Name="Kepp alive" Unit="s" Type="Numeric" Divider="1" Min="0" Max="255"/>
    //<ConfigType RefID="3" Name="Temp Min" Unit="°C" Type="Numeric" Divider="10" Min="0" Max="65535"/>
    //<ConfigType RefID="4" Name="Val Min" Unit="V" Type="Numeric" Divider="100" Min="0" Max="65535"/>
    //<ConfigType RefID="5" Name="Overheat" Unit="-" Type="Sel,TempSel" Divider="1" Min="0" Max="255">
    //    <ConfigItem Name="I105DEG" Value="105" />
    //    <ConfigItem Name="Customer" Value="0" />
    //</ConfigType>
    //<ConfigType RefID="6" Name="IP Addr" Unit="-" Type="IP" Divider="0" Min="0" Max="7"/>
    [Serializable]
    public class ConfigType
    {
        /// <summary>
        /// Id carried by the RefID of ConfigTypeRef entries, and returned by
        /// CheckRefVersionAvailable when the ref fits a version.
        /// </summary>
        [XmlAttribute("RefID")]
        public int RefID { get; set; }
        [XmlAttribute("Name")]
        public string Name { get; set; }
        [XmlAttribute("Description")]
        public String Description { get; set; }
        [XmlAttribute("Category")]
        public String Category { get; set; }
        /// <summary>
        /// Kept as a raw string; sample values such as "Sel,TempSel" hold several comma-separated
        /// parts, and nothing here splits them.
        /// </summary>
        [XmlAttribute("Type")]
        public string Type { get; set; }
        [XmlAttribute("Unit")]
        public string Unit { get; set; }
        /// <summary>
        /// XmlSerializer builds objects through the parameterless constructor, so an absent
        /// attribute keeps the constructor default: 1 for Divider and Multiplier, 1 for Step,
        /// 0..255 for Min and Max.
        /// </summary>
        [XmlAttribute("Divider")]
        public double Divider { get; set; }
        [XmlAttribute("Multiplier")]
        public double Multiplier { get; set; }
        [XmlAttribute("Min")]
        public int Min { get; set; }
        [XmlAttribute("Max")]
        public int Max { get; set; }
        [XmlAttribute("Step")]
        public int Step { get; set; }

        [XmlElement("ConfigItem")]
        public List<ConfigTypeItem> ConfigItems { get; set; }

        [XmlAttribute("Advanced")]
        public int Advanced { get; set; }

        /// <summary>
        /// Defaults that apply both to deserialised objects and to the other constructor.
        /// </summary>
        public ConfigType()
        {
            Divider = 1;
            Multiplier = 1;
            Step = 1;
            Min = 0;
            Max = 255;
        }

        /// <summary>
        /// Leaves Min, Max and Step at their defaults. The int divider and multiplier are widened
        /// to double.
        /// </summary>
        public ConfigType(int refID, string name, string unit, string type, string description, string category, int divider = 1, int multiplier = 1, List<ConfigTypeItem> configItems = null) : this()
        {
            RefID = refID;
            Name = name;
            Unit = unit;
            Type = type;
            Divider = divider;
            Multiplier = multiplier;
            ConfigItems = configItems;
            Category = category;
            Description = description;
        }
    }

    //<ConfigType RefID="5" Name="Overheat" Unit="-" Type="Sel" Divider="1">
    //    <ConfigItem Name="I105DEG" Value="105" />
    //    <ConfigItem Name="Customer" Value="0" />
    //</ConfigType>
    [Serializable]
    public class ConfigTypeItem
    {
        [XmlAttribute("Name")]
        public string Name { get; set; }
        /// <summary>
        /// Stored as decimal, so XML may hold any decimal value. The code constructor below accepts
        /// only a byte, limiting code-built items to 0..255.
        /// </summary>
        [XmlAttribute("Value")]
        public decimal Value { get; set; }            // Value

        public ConfigTypeItem()
        {
        }

        public ConfigTypeItem(string name, byte value)
        {
            Name = name;
            Value = value;
        }


    }

    /// <summary>
    /// Has no XmlRoot, so XmlSerializer uses the class name as the root element.
    /// </summary>
    public class ConfigTypes
    {
        [XmlElement("ConfigType")]
        public List<ConfigType> ConfigTypeList { get; set; }
        /// <summary>
        /// Gives 0 when the list is null; being ignored, it is never serialised.
        /// </summary>
        [XmlIgnore]
        [IgnoreDataMember]
        public int Count
        {
            get
            {
                if (ConfigTypeList != null)
                {
                    return ConfigTypeList.Count;
                }
                return 0;
            }
        }
    }

    /// <summary>
    /// Maps a slot Index to a ConfigType RefID, optionally limited to a firmware version range.
    /// </summary>
    [Serializable]
    public class ConfigTypeRef
    {
        [XmlAttribute("Index")]
        public int Index { get; set; }
        [XmlAttribute("RefID")]
        public int RefID { get; set; }

        [XmlElement("MinVersion")]
        public BrilavikDeviceVersion MinVersion { get; set; }
        [XmlElement("MaxVersion")]
        public BrilavikDeviceVersion MaxVersion { get; set; }

        [XmlAttribute("VTrig")]
        public int VTrig { get; set; }
        [XmlAttribute("ETrig")]
        public int ETrig { get; set; }

        [XmlAttribute("Arg")]
        public string Arg { get; set; }

        public ConfigTypeRef() { }
        public ConfigTypeRef(int index, int refID)
        {
            Index = index;
            RefID = refID;
        }

        public ConfigTypeRef(int index, int refID, BrilavikDeviceVersion minVersion, BrilavikDeviceVersion maxVersion): this(index, refID)
        {
            MinVersion = minVersion;
            MaxVersion = maxVersion;
        }

        /// <summary>
        /// Returns RefID when version.Total lies within both bounds, inclusive, and null otherwise.
        /// version must not be null. For example, MinVersion.Total 100, no MaxVersion and
        /// version.Total 120 give the RefID; a version.Total of 99 gives null.
        /// </summary>
        public int? CheckRefVersionAvailable(BrilavikDeviceVersion version)
        {
            if((MinVersion == null || version.Total >= MinVersion.Total) &&
                    (MaxVersion == null || version.Total <= MaxVersion.Total))
            {
                return RefID;
            }

            return null;
        }

    }

    // <ID>3</ID>
    //  <Modes>
    //    <Mode ID="0">
    //    <Mode ID="2">
    //  </Modes>
    // <DmxFails>
    //    <DmxFail ID="0">
    //    <DmxFail ID="1" Name="MyName">
    //    <DmxFail ID="2">
    // <MonitorTypes>
    //    <Ref Index="0" RefID="1"/>
    //    <Ref Index="1" RefID="2"/>
    // </MonitorTypes>

    #region Modes
    [Serializable]
    [XmlInclude(typeof(ChannelDef))]
    public class ModeDef
    {
        /// <summary>
        /// A null or empty name makes Name fall back to "M" plus ID + 1, so mode 0 shows as "M1".
        /// Because the getter supplies this, serialisation writes Name="M1" even if no name was
        /// set.
        /// </summary>
        string name;

        [XmlAttribute("ID")]
        public int ID { get; set; }
        [XmlAttribute("Name")]
        public string Name
        {
            get
            {
                if (string.IsNullOrEmpty(name))
                {
                    return string.Format("M{0}", ID + 1);
                }
                return name;
            }
            set { name = value; }
        }

        [XmlElement("MinVersion")]
        public BrilavikDeviceVersion MinVersion { get; set; }
        [XmlElement("MaxVersion")]
        public BrilavikDeviceVersion MaxVersion { get; set; }

        [XmlIgnore]
        [IgnoreDataMember]
        public int ChannelCount
        {
            get
            {
                if (Channels != null)
                {
                    return Channels.Count;
                }
                return 0;
            }
        }

        [XmlElement("Channel")]
        public List<ChannelDef> Channels { get; set; }

        public ModeDef() { }

        /// <summary>
        /// The id is a byte, so modes built in code have IDs 0..255.
        /// </summary>
        public ModeDef(byte id, List<ChannelDef> channels, string name = null, BrilavikDeviceVersion minVersion = null, BrilavikDeviceVersion maxVersion = null)
        {
            ID = id;
            Channels = channels;
            this.name = name;
            MinVersion = minVersion;
            MaxVersion = maxVersion;
        }

    }

    [Serializable]
    [XmlInclude(typeof(ModeDef))]
    [XmlRoot("Modes")]
    public class Modes
    {
        [XmlElement("Mode")]
        public List<ModeDef> Mode { get; set; }

        /// <summary>
        /// With a null version or null Mode, it returns the same Mode list instance unfiltered.
        /// Otherwise it returns a new list of the modes whose bounds contain version.Total,
        /// inclusive.
        /// </summary>
        public List<ModeDef> ModeVersion(BrilavikDeviceVersion version)
        {
            var res = Mode;
            if (Mode != null && version != null)
            {
                res = Mode.Where(m => (m.MinVersion == null || m.MinVersion.Total <= version.Total) && (m.MaxVersion == null || m.MaxVersion.Total >= version.Total)).ToList();
            }
            return res;
        }

        /// <summary>
        /// Linear scan by ID; Mode must not be null, because foreach over null throws.
        /// </summary>
        public bool ContainsKey(byte mode)
        {
            foreach (var item in Mode)
            {
                if (item.ID == mode)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Yields the channel count of the first mode with this ID. For a mode 2 with 4 channels,
        /// TryGetValue(2, out n) gives true and n = 4; an unknown ID gives false and 0. Like
        /// ContainsKey, it needs a non-null Mode.
        /// </summary>
        public bool TryGetValue(byte mode, out int modeChannels)
        {
            foreach (var item in Mode)
            {
                if (item.ID == mode)
                {
                    modeChannels = item.ChannelCount;
                    return true;
                }
            }

            modeChannels = 0;
            return false;
        }
    }

    #endregion

    #region Channels
    [Serializable]
    [XmlInclude(typeof(ChannelValueDef))]
    public class ChannelDef
    {
        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("Type")]
        public string Type { get; set; }

        /// <summary>
        /// IsNullable lets a null entry in the list serialise as an xsi:nil Value element.
        /// </summary>
        [XmlElement("Value", IsNullable = true)]
        public List<ChannelValueDef> ChannelValues { get; set; }

        public ChannelDef() { }
        public ChannelDef(string name) { Name = name; }
    }

    [Serializable]
    public class ChannelValueDef
    {
        [XmlAttribute("Name")]
        public string Name { get; set; }

        /// <summary>
        /// The nullable bounds are serialised through the string properties below: null becomes an
        /// empty attribute, and an empty or missing attribute reads back as null.
        /// </summary>
        [XmlIgnore]
        public int? Min { get; set; }
        [XmlAttribute(AttributeName = "Min")]
        public string Minimum
        {
            get { return Min.HasValue ? Min.ToString() : ""; }
            // Int32.Parse throws FormatException for non-numeric text, so a bad Min attribute
            // fails deserialisation.
            set { Min = string.IsNullOrEmpty(value) ? null : (int?)Int32.Parse(value); }
        }

        [XmlIgnore]
        public int? Max { get; set; }
        [XmlAttribute(AttributeName = "Max")]
        public string Maximum
        {
            get { return Max.HasValue ? Max.ToString() : ""; }
            set { Max = string.IsNullOrEmpty(value) ? null : (int?)Int32.Parse(value); }
        }

        public ChannelValueDef() { }
        public ChannelValueDef(string name) { Name = name; }
    }

    #endregion

    #region DMXFails

    [Serializable]
    [XmlInclude(typeof(DmxFailDef))]
    [XmlRoot("DmxFails")]
    public class DmxFails
    {
        [XmlElement("DmxFail")]
        public List<DmxFailDef> DmxFail { get; set; }

        /// <summary>
        /// Same version filter as ModeVersion, and likewise returns the unfiltered list instance
        /// when version or DmxFail is null.
        /// </summary>
        public List<DmxFailDef> DmxFailVersion(BrilavikDeviceVersion version)
        {
            var res = DmxFail;
            if (DmxFail != null && version != null)
            {
                res = DmxFail.Where(m => (m.MinVersion == null || m.MinVersion.Total <= version.Total) && (m.MaxVersion == null || m.MaxVersion.Total >= version.Total)).ToList();
            }
            return res;
        }

        /// <summary>
        /// Despite the parameter name, it matches DmxFail IDs. DmxFail must not be null.
        /// </summary>
        public bool ContainsKey(byte mode)
        {
            foreach (var item in DmxFail)
            {
                if (item.ID == mode)
                {
                    return true;
                }
            }

            return false;
        }
    }

    [Serializable]
    public class DmxFailDef
    {
        /// <summary>
        /// A null or empty name makes Name fall back to "D" plus ID + 1, so ID 0 shows as "D1"; the
        /// fallback is also what gets serialised.
        /// </summary>
        string name;

        [XmlAttribute("ID")]
        public int ID { get; set; }
        [XmlAttribute("Name")]
        public string Name
        {
            get
            {
                if (string.IsNullOrEmpty(name))
                {
                    return string.Format("D{0}", ID + 1);
                }
                return name;
            }
            set { name = value; }
        }

        [XmlElement("MinVersion")]
        public BrilavikDeviceVersion MinVersion { get; set; }
        [XmlElement("MaxVersion")]
        public BrilavikDeviceVersion MaxVersion { get; set; }

        public DmxFailDef() { }
        public DmxFailDef(byte id, string name = null, BrilavikDeviceVersion minVersion = null, BrilavikDeviceVersion maxVersion = null)
        {
            ID = id;
            this.name = name;
            MinVersion = minVersion;
            MaxVersion = maxVersion;
        }

    }

    #endregion

    [XmlRoot(ElementName = "DeviceTypeDef", IsNullable = false)]
    [XmlType("DeviceType")]
    [XmlInclude(typeof(Modes))]
    [XmlInclude(typeof(MonitorTypes))]
    public class DeviceTypeDef
    {
        /// <summary>
        /// A stored 0 means no group; the getter then derives one from DeviceTypeID.
        /// </summary>
        byte deviceTypeGroupID = 0;
        [XmlAttribute("Name")]
        public string Name { get; set; }        // Human readable

        [XmlAttribute("FirmwareName")]
        public string FirmwareName { get; set; }      // For compare and Exe name. Like Lum

        [XmlAttribute("ID")]
        public ushort DeviceTypeID { get; set; }        // The ID

        /// <summary>
        /// Level-free types use their own ID as the group. Other types use DeviceTypeID +
        /// GroupCastMin, cast to byte, so the sum wraps past 255. A derived value is serialised
        /// like a stored one, so re-saving writes it into the file.
        /// </summary>
        [XmlAttribute("GroupID")]
        public byte DeviceTypeGroupID
        {
            get
            {
                if (deviceTypeGroupID == 0)
                {
                    if (IsLevelFree)
                    {
                        return (byte)DeviceTypeID;
                    }
                    else
                    {
                        return (byte)(DeviceTypeID + (int)BrilavikLinkDevices.DeviceTypes.GroupCastMin);
                    }
                }
                return deviceTypeGroupID;
            }
            set { deviceTypeGroupID = value; }
        }   // If old files without groups

        //<Modes>
        //<Mode ID="0">
        //<Mode ID="2">
        //</Modes>
        [XmlElement("Modes")]
        public Modes Modes { get; set; }            // Configuration modes for write

        /// <summary>
        /// A null Modes wrapper makes this getter return null. The setter creates the wrapper on
        /// first use.
        /// </summary>
        [XmlIgnore]
        [IgnoreDataMember]
        public List<ModeDef> ModeList
        {
            get { return Modes?.Mode; }
            set
            {
                if (Modes == null)
                {
                    Modes = new Modes();
                }
                Modes.Mode = value;
            }
        }
        //<DmxFails>
        //<DmxFail ID="0">
        //<DmxFail ID="1" Name="MyName">
        //<DmxFail ID="2">
        //</DmxFails>
        [XmlElement("DmxFails")]
        public DmxFails DmxFails { get; set; }          // Dmx fails for info

        /// <summary>
        /// Same lazy wrapper handling as ModeList, for DmxFails.
        /// </summary>
        [XmlIgnore]
        [IgnoreDataMember]
        public List<DmxFailDef> DmxFailList
        {
            get { return DmxFails?.DmxFail; }
            set
            {
                if (DmxFails == null)
                {
                    DmxFails = new DmxFails();
                }
                DmxFails.DmxFail = value;
            }
        }
        //<MonitorTypes>
        //    < MonitorType Index="0" RefID="1">
        //     <Ref Index = "1" RefID="2"/>
        //    </MonitorTypes>
        [XmlElement("MonitorTypeRef")]
        public List<MonitorTypeRef> MonitorTypes { get; set; }          // Available monitor types for read

        /// <summary>
        /// Serialised like MonitorTypes above, as ConfigTypeRef elements repeated directly under
        /// the root with no wrapper element.
        /// </summary>
        [XmlElement("ConfigTypeRef")]
        public List<ConfigTypeRef> ConfigTypes { get; set; }          // Available config types for read

        /// <summary>
        /// Each level test uses the previous band's max as its exclusive lower end. With ascending
        /// constants, Level2, LevelFree, Level1 and Level0 cover consecutive ID bands.
        /// </summary>
        [XmlIgnore]
        [IgnoreDataMember]
        public bool IsLevel0
        {
            get
            {
                return DeviceTypeID > (ushort)BrilavikLinkDevices.DeviceTypes.Level1Max && DeviceTypeID <= (ushort)BrilavikLinkDevices.DeviceTypes.Level0Max;
            }
        }

        [XmlIgnore]
        [IgnoreDataMember]
        public bool IsLevel1
        {
            get
            {
                return DeviceTypeID > (ushort)BrilavikLinkDevices.DeviceTypes.LevelFreeMax && DeviceTypeID <= (ushort)BrilavikLinkDevices.DeviceTypes.Level1Max;
            }
        }

        [XmlIgnore]
        [IgnoreDataMember]
        public bool IsLevel2
        {
            get
            {
                return DeviceTypeID <= (ushort)BrilavikLinkDevices.DeviceTypes.Level2Max;
            }
        }

        [XmlIgnore]
        [IgnoreDataMember]
        public bool IsLevelFree
        {
            get
            {
                return DeviceTypeID > (ushort)BrilavikLinkDevices.DeviceTypes.Level2Max && DeviceTypeID <= (ushort)BrilavikLinkDevices.DeviceTypes.LevelFreeMax;
            }
        }

        /// <summary>
        /// Name may be null, so this can return null.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
        /// <summary>
        /// Gives the slot count as highest Index + 1, so gaps still count: indexes 0, 1 and 4 give
        /// 5. With no refs it gives 0.
        /// </summary>
        public int GetMaxConfigTypesSize()
        {
            if (ConfigTypes == null || ConfigTypes.Count == 0)
            {
                return 0;
            }
            return ConfigTypes.Max(m => m.Index) + 1;
        }

        /// <summary>
        /// Same slot count as GetMaxConfigTypesSize, taken over the monitor refs.
        /// </summary>
        public int GetMaxMonitorTypesSize()
        {
            if (MonitorTypes == null || MonitorTypes.Count == 0)
            {
                return 0;
            }
            return MonitorTypes.Max(m => m.Index) + 1;
        }

    }

    #endregion
}
