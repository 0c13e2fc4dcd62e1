/*
 * Holds the catalogue of device, monitor and config types and turns raw device bytes into readable
 * values and back. The built-in tables are gathered into one static definition,
 * BRILAVIKLinkDefinition, which every lookup reads at call time. ReadDeviceTypes can replace that
 * definition from an XML file and FillDeviceTypes can replace its device list, so both change what
 * later lookups return. Byte decoding goes through ConvertValByType and ReadIntFromByteArray;
 * encoding goes through ConvertArrayByType and the WriteIntFromByteArray overloads. GenerateJson
 * writes the current definition out as one JSON file per device type plus files for the monitor
 * types, config types and version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;
using SpotManager.BrilavikLink.Devices;
using SpotManager.Logging;

namespace SpotManager.BrilavikLink
{
    /// <summary>
    /// Static holder only: all state lives in static fields, so a change made through one call is
    /// seen by every other caller in the process.
    /// </summary>
    public class BrilavikLinkDevices
    {
        /// <summary>
        /// Returned by GetDeviceTypeDef for any ID with no match, so that method never returns
        /// null. It is one shared, public, mutable instance, so a change made to it by one caller
        /// is seen by every later unknown-ID lookup.
        /// </summary>
        public static DeviceTypeDef EmptyDeviceTypeDef = new DeviceTypeDef() {
            DeviceTypeID = 0, Name = "Unknown device", Modes = null
        };

        /// <summary>
        /// Each GroupCast member is its base type plus GroupCastMin, for example
        /// GroupCastMoodSpot1000L 0x81 = MoodSpot1000L 0x01 + 0x80. GetDeviceTypeName falls back to
        /// these names when an ID is not in the catalogue.
        /// </summary>
        public enum DeviceTypes
        {
            Unknown = 0x00,
            MoodSpot1000L = 0x01,
            MoodSpot2000L = 0x02,
            MoodSpotRGBW = 0x03,
            BRILAVIKTwoChannel = 0x04,
            Level2Max = 0x40,
            SokuAC1 = 0x41,
            LC16CM = 0x42,
            LevelFreeMax = 0x60,
            Level1Max = 0x70,
            Level0Max = 0x7C,
            /// <summary>
            /// GetDeviceTypeName uses this value as the offset to map a groupcast ID back to a
            /// catalogue entry.
            /// </summary>
            GroupCastMin = 0x80,
            GroupCastMoodSpot1000L = 0x81,
            GroupCastMoodSpot2000L = 0x82,
            GroupCastMoodSpotRGBW = 0x83,
            GroupCastBRILAVIKTwoChannel = 0x84,
            GroupCastBRILAVIK_Link_Driver = 0xE1,
            GroupCastBRILAVIK_Link_DmxSplitter = 0xF1,
            GroupCastLevel0 = 0xFC,
            GroupCastLevel1 = 0xFD,
            GroupCastLevel2 = 0xFE,
            Broadcast = 0xFF
        };

        /// <summary>
        /// Built-in device catalogue. Every lookup takes the first entry whose DeviceTypeID
        /// matches, so order matters: ID 0x04 appears twice, and the earlier entry, which has
        /// modes, monitor refs and config refs, is the one that is found. Static initializers run
        /// in textual order, so this list must stay above BRILAVIKLinkDefinition, or that field
        /// would capture null.
        /// </summary>
        private static List<DeviceTypeDef> DeviceTypeDefs = new List<DeviceTypeDef>() {
            new DeviceTypeDef() {
                DeviceTypeID = 0x00,
                Name = "Wildcard",
                Modes = null,
            },
            new DeviceTypeDef() {
                DeviceTypeID = 0x01,
                Name = "MoodSpot 1000L",
                ModeList = new List<ModeDef>() {
                    new ModeDef(0x00, new List<ChannelDef>() {
                        new ChannelDef("Intensity"),
                        new ChannelDef("Color warm->cold") }, "Warm cold mode"),
                    new ModeDef(0x01, new List<ChannelDef>() {
                        new ChannelDef("Intensity") }, "Intensity only mode"),
                    new ModeDef(0x02, new List<ChannelDef>() {
                        new ChannelDef("Cold white"),
                        new ChannelDef("Warm white") }, "Two channel warm cold mode"),
                },
                MonitorTypes = new List<MonitorTypeRef>() {
                    new MonitorTypeRef(0,1),
                    new MonitorTypeRef(1,2),
                    new MonitorTypeRef(2,3),
                }
            },
            new DeviceTypeDef() {
                DeviceTypeID = 0x02,
                Name = "MoodSpot 2000L",
                ModeList = new List<ModeDef>() {
                     new ModeDef(0x00, new List<ChannelDef>() {
                        new ChannelDef("Intensity"),
                        new ChannelDef("Color warm->cold") }),
                    new ModeDef(0x01, new List<ChannelDef>() {
                        new ChannelDef("Intensity") }),
                    new ModeDef(0x02, new List<ChannelDef>() {
                        new ChannelDef("Cold white"),
                        new ChannelDef("Warm white") }, "Two channel warm cold mode"),
                },
                MonitorTypes = new List<MonitorTypeRef>() {
                    new MonitorTypeRef(0,1),
                    new MonitorTypeRef(1,2),
                    new MonitorTypeRef(2,3),
                }
            },
            new DeviceTypeDef() {
                DeviceTypeID = 0x03,
                Name = "MoodSpot RGBW",
                ModeList = new List<ModeDef>() {
                    new ModeDef(0x00, new List<ChannelDef>() {
                        new ChannelDef("Master"),
                        new ChannelDef("Red"),
                        new ChannelDef("Green"),
                        new ChannelDef("Blue"),
                        new ChannelDef("White") }),
                    new ModeDef(0x01, new List<ChannelDef>() {
                        new ChannelDef("Red"),
                        new ChannelDef("Green"),
                        new ChannelDef("Blue"),
                        new ChannelDef("White") })
                },
                MonitorTypes = new List<MonitorTypeRef>() {
                    new MonitorTypeRef(0,1),
                    new MonitorTypeRef(1,2),
                    new MonitorTypeRef(2,3),
                }
            },
            new DeviceTypeDef() {
                DeviceTypeID = 0x04,
                Name = "BRILAVIK-TwoChannel",
                ModeList = new List<ModeDef>() {
                    new ModeDef(0x00, new List<ChannelDef>() {
                        new ChannelDef("Channel1"),
                        new ChannelDef("Channel2") }),
                    new ModeDef(0x01, new List<ChannelDef>() {
                        new ChannelDef("Master"),
                        new ChannelDef("Channel1"),
                        new ChannelDef("Channel2") }),
                    new ModeDef(0x02, new List<ChannelDef>() {
                        new ChannelDef("Channel1"),
                        new ChannelDef("Channel2") }),
                    new ModeDef(0x03, new List<ChannelDef>() {
                        new ChannelDef("Channel1"),
                        new ChannelDef("Channel2") }),
                    new ModeDef(0x04, new List<ChannelDef>() {
                        new ChannelDef("Channel1"),
                        new ChannelDef("Channel2") }),
                    new ModeDef(0x05, new List<ChannelDef>() {
                        new ChannelDef("Channel1") }),
                    new ModeDef(0x06, new List<ChannelDef>() {
                        new ChannelDef("Channel1") }),
                    new ModeDef(0x0F, new List<ChannelDef>(),"Analog"),
                },
                MonitorTypes = new List<MonitorTypeRef>() {
                    new MonitorTypeRef(0,1),
                    new MonitorTypeRef(1,3),
                    new MonitorTypeRef(2,5),
                    new MonitorTypeRef(3,6),
                },
                ConfigTypes = new List<ConfigTypeRef>() {
                    new ConfigTypeRef(0,1),
                    new ConfigTypeRef(1,2),
                }
            },
            new DeviceTypeDef() {
                DeviceTypeID = 0x41,
                Name = "SokuAC1",
                Modes = null
            },
            new DeviceTypeDef() {
                DeviceTypeID = 0x42,
                Name = "LC16CM",
                Modes = null
            },
            new DeviceTypeDef() {
                DeviceTypeID = 0x46,
                Name = "LC16CMII",
                Modes = null
            },
            new DeviceTypeDef() {
                DeviceTypeID = 0x61,
                Name = "BrilavikLink Driver",
                Modes = null,
                MonitorTypes = new List<MonitorTypeRef>() {
                    new MonitorTypeRef(0,1),
                }
            },
            new DeviceTypeDef() {
                DeviceTypeID = 0x71,
                Name = "BrilavikLink Splitter",
                Modes = null
            },
            new DeviceTypeDef() {
                DeviceTypeID = 0x13,
                Name = "RCU_Z14244",
                Modes = null
            },
            new DeviceTypeDef() {
                DeviceTypeID = 0x11,
                Name = "BRILAVIKControl1V",
                Modes = null
            },
            new DeviceTypeDef() {
                DeviceTypeID = 0x12,
                Name = "BRILAVIKControl3V",
                Modes = null
            },
            new DeviceTypeDef() {
                DeviceTypeID = 0x14,
                Name = "MoodSpot WD3000",
                Modes = null
            },
            new DeviceTypeDef() {
                DeviceTypeID = 0x15,
                Name = "MoodSpot TW3000",
                Modes = null
            },
            new DeviceTypeDef() {
                DeviceTypeID = 0x04,
                Name = "BRILAVIKTwoChannel",
                Modes = null
            },
            new DeviceTypeDef() {
                DeviceTypeID = 0x05,
                Name = "BRILAVIKDriveCC4",
                Modes = null
            },
            new DeviceTypeDef() {
                DeviceTypeID = 0x06,
                Name = "BRILAVIKDriveCV4",
                Modes = null
            },
            new DeviceTypeDef() {
                DeviceTypeID = 0x07,
                Name = "MoodSpotII_TW1000",
                Modes = null
            },
            new DeviceTypeDef() {
                DeviceTypeID = 0x08,
                Name = "MoodSpotII_TW2000",
                Modes = null
            },
            new DeviceTypeDef() {
                DeviceTypeID = 0x09,
                Name = "MoodSpotII_RGBW",
                Modes = null
            },
            new DeviceTypeDef() {
                DeviceTypeID = 0x0a,
                Name = "BRILAVIKDriveCC2",
                Modes = null
            },
            new DeviceTypeDef() {
                DeviceTypeID = 0x0b,
                Name = "MoodSpotIIa_TW1000",
                Modes = null
            },
            new DeviceTypeDef() {
                DeviceTypeID = 0x0c,
                Name = "MoodSpotIIa_TW2000",
                Modes = null
            },
            new DeviceTypeDef() {
                DeviceTypeID = 0x0d,
                Name = "MoodSpotIIa_RGBW",
                Modes = null
            },
            new DeviceTypeDef() {
                DeviceTypeID = 0x0e,
                Name = "BRILAVIKToDMX",
                Modes = null
            },
            new DeviceTypeDef() {
                DeviceTypeID = 0x0f,
                Name = "IZILC6MKIII",
                Modes = null
            },
            new DeviceTypeDef() {
                DeviceTypeID = 0x10,
                Name = "IZILC6MKIIIpwm",
                Modes = null
            },
        };

        /// <summary>
        /// Built-in monitor catalogue, keyed by RefID. Device entries point at these RefIDs through
        /// their MonitorTypeRef lists. The item lists attach names to particular raw readings, and
        /// GetMonitorTypeValue shows such a name in place of a number.
        /// </summary>
        private static MonitorTypes MonitorTypes = new MonitorTypes() {
            MonitorTypeList = new List<MonitorType>() {
                new MonitorType(0x01, "Voltage", "V", "byte", 1, 1),
                new MonitorType(0x02, "Current", "A", "byte", 10, 1, new List<MonitorTypeItem>() {
                    new MonitorTypeItem("-",0xFF,0 ),

                }),
                new MonitorType(0x03, "Temp", "°C", "byte", 1, 1, new List<MonitorTypeItem>() {
                    new MonitorTypeItem("-",0xFF,0 ),
                }),
                new MonitorType(0x04, "Current", "A", "byte", 10, 1, new List<MonitorTypeItem>() {
                    new MonitorTypeItem("-",0xFF,0 ),
                }),
                new MonitorType(0x05, "Temp Ch1", "°C", "byte", 1, 1, new List<MonitorTypeItem>() {
                    new MonitorTypeItem("-",0xFF,0 ),
                }),
                new MonitorType(0x06, "Temp Ch2", "°C", "byte", 1, 1, new List<MonitorTypeItem>() {
                    new MonitorTypeItem("-",0xFF,0 ),
                }),
            }
        };

        /// <summary>
        /// Built-in config catalogue, keyed by RefID. Each item list names the selectable settings,
        /// so GetConfigTypeValue shows the item name and the display and storage conversions leave
        /// the raw code unscaled.
        /// </summary>
        private static ConfigTypes ConfigTypes = new ConfigTypes() {
            ConfigTypeList = new List<ConfigType>() {
                new ConfigType(0x01, "Current set", "mA", "byte", "Selection of the current", "Power", 1, 1, new List<ConfigTypeItem>() {
                    new ConfigTypeItem("150mA", 0x00), new ConfigTypeItem("200mA", 0x01), new ConfigTypeItem("250mA", 0x02),
                    new ConfigTypeItem("300mA", 0x03), new ConfigTypeItem("350mA", 0x04), new ConfigTypeItem("400mA", 0x05),
                    new ConfigTypeItem("450mA", 0x06), new ConfigTypeItem("500mA", 0x07)}),
                new ConfigType(0x02, "PWM mode", "", "byte", "Selection of the PWM mode", "Mode", 1, 1, new List<ConfigTypeItem>() {
                    new ConfigTypeItem("Hybrid Dimming", 0x00), new ConfigTypeItem("PWM Dimming only", 0x01), new ConfigTypeItem("Analog Dimming only", 0x02)})
            }
        };

        /// <summary>
        /// The live definition that every getter reads. ReadDeviceTypesStream replaces it as a
        /// whole, and FillDeviceTypes replaces its DeviceTypes list. Any code holding the old
        /// instance keeps the old content.
        /// </summary>
        public static BRILAVIKLinkDefinitions BRILAVIKLinkDefinition = new BRILAVIKLinkDefinitions() {
            Version = "1.0",
            DeviceTypes = DeviceTypeDefs,
            MonitorTypeRefs = MonitorTypes,
            ConfigTypeRefs = ConfigTypes,
        };

        /// <summary>
        /// Holds the most recently deserialized definition. ReadDeviceTypes reads its DeviceTypes
        /// to raise the reload event after a successful load.
        /// </summary>
        private static BRILAVIKLinkDefinitions xmlBRILAVIKLinkDefinition = new BRILAVIKLinkDefinitions();

        /// <summary>
        /// Builds a column header of the form "Name (Unit)", or just the name when the unit is
        /// empty; a type named "Voltage" with unit "V" gives "Voltage (V)". An unknown refID gives
        /// an empty string.
        /// </summary>
        public static String GetMonitorTypeHeader(int refID)
        {
            string unitVal = String.Empty;
            var list = BRILAVIKLinkDefinition.MonitorTypeRefs.MonitorTypeList;
            if (list != null)
            {
                MonitorType monitorType = list.FirstOrDefault(mtl => mtl.RefID == refID);
                if (monitorType != null)
                {
                    if (!string.IsNullOrEmpty(monitorType.Unit))
                    {
                        unitVal = $"{monitorType.Name} ({monitorType.Unit})";
                    }
                    else
                    {
                        unitVal = $"{monitorType.Name}";
                    }
                }

            }

            return unitVal;
        }

        /// <summary>
        /// Decodes the raw number without scaling or item names. The result is null only when refID
        /// is unknown or the list is missing. Empty data makes ConvertValByType throw, because it
        /// reads data[0].
        /// </summary>
        public static decimal? GetMonitorTypeValueDecimal(int refID, byte[] data, out bool warning)
        {
            warning = false;
            var list = BRILAVIKLinkDefinition.MonitorTypeRefs.MonitorTypeList;
            if (list != null)
            {
                MonitorType monitorType = list.FirstOrDefault(mtl => mtl.RefID == refID);
                if (monitorType != null)
                {
                    decimal val = ConvertValByType(data, monitorType.Type);
                    // Min equal to Max turns the range check off, so a type with both left at 0
                    // never warns.
                    if (monitorType.Min != monitorType.Max)
                    {
                        if (val < monitorType.Min || val > monitorType.Max)
                        {
                            warning = true;
                        }
                    }

                    return val;
                }
            }

            return null;
        }

        /// <summary>
        /// Formats a reading for display in three stages, with the first non-empty result winning:
        /// a named item whose Value equals the decoded number, then a bit list for bitmap types,
        /// then the number scaled and followed by the unit with no space between them. An unknown
        /// refID gives an empty string and no warning.
        /// </summary>
        public static string GetMonitorTypeValue(int refID, byte[] data, out bool warning)
        {
            string value = string.Empty;
            warning = false;
            var list = BRILAVIKLinkDefinition.MonitorTypeRefs.MonitorTypeList;
            if (list != null)
            {
                MonitorType monitorType = list.FirstOrDefault(mtl => mtl.RefID == refID);
                if (monitorType != null)
                {
                    decimal val = ConvertValByType(data, monitorType.Type);
                    if (monitorType.Min != monitorType.Max)
                    {
                        if (val < monitorType.Min || val > monitorType.Max)
                        {
                            warning = true;
                        }
                    }

                    // An item match replaces the number entirely, so the scaling and the unit are
                    // not applied to it.
                    if (monitorType.MonitorItems != null)
                    {
                        var item = monitorType.MonitorItems.FirstOrDefault(mt => mt.Value == val);
                        if (item != null)
                        {
                            value = item.Name;
                        }
                    }

                    // Bitmap types list their set bits with one-based numbers. A value of 5 has
                    // bits 0 and 2 set and, with the default prefix, gives "b1, b3"; a value of 0
                    // gives "-".
                    if (String.IsNullOrEmpty(value) && IsBitmap(monitorType.Type))
                    {
                        if (val > 0)
                        {
                            string prefix = "b";
                            if (!string.IsNullOrEmpty(monitorType.BitmapPrefix))
                            {
                                prefix = monitorType.BitmapPrefix;
                            }

                            bool first = true;
                            // The loop runs over 32 bits, which covers bitmap32, the widest bitmap
                            // that ConvertValByType decodes.
                            for (int i = 0; i < 32; i++)
                            {
                                if ((((UInt32)val) & (1 << i)) > 0)
                                {
                                    if (!first)
                                    {
                                        value += ", ";
                                    }
                                    value += $"{prefix}{i + 1}";
                                    first = false;
                                }
                            }
                        }
                        else
                        {
                            value = "-";
                        }
                    }

                    // Scaling applies only when the Divider is non-zero and the pair is not the
                    // identity. With Multiplier 1, Divider 10 and raw 25 the text is "2.5" plus
                    // the unit. A negative Round falls back to two decimals, and the number is
                    // formatted with the current culture.
                    if (String.IsNullOrEmpty(value))
                    {
                        // A zero Divider skips scaling, so the raw value is shown rather than
                        // dividing by zero.
                        if ((monitorType.Divider != 0) && (monitorType.Divider != 1 || monitorType.Multiplier != 1))
                        {
                            double newValue = ((double)val * monitorType.Multiplier) / monitorType.Divider;
                            newValue = Math.Round(newValue, monitorType.Round >= 0 ? monitorType.Round : 2);
                            value = newValue.ToString() + monitorType.Unit;
                        }
                        else
                        {
                            value = val.ToString() + monitorType.Unit;
                        }
                    }
                }

            }

            return value;
        }

        /// <summary>
        /// Resolves the idx-th monitor slot of a device to its monitor type and decodes the bytes
        /// that start at that slot's Index. devType must not be null and idx must not be negative.
        /// The result is null when the slot, the type or the data is missing.
        /// </summary>
        public static decimal? GetMonitorTypeValueByDevType(int idx, byte[] data, DeviceTypeDef devType)
        {
            decimal? dval = null;
            var list = BRILAVIKLinkDefinition.MonitorTypeRefs.MonitorTypeList;
            if (list != null && devType.MonitorTypes != null && idx < devType.MonitorTypes.Count)
            {
                MonitorTypeRef mtr = devType.MonitorTypes[idx];
                if (mtr != null)
                {
                    int refID = mtr.RefID;
                    var monitorType = list.FirstOrDefault(fd => fd.RefID == refID);
                    if (monitorType != null)
                    {
                        // Only the start offset is checked against the length. A multi-byte type
                        // whose tail is cut off is decoded from its first byte alone, through the
                        // fallback in ConvertValByType.
                        if (data.Length > mtr.Index)
                        {
                            // Skip copies the bytes from the slot's offset onward, so
                            // ConvertValByType can always read from position 0.
                            dval = ConvertValByType(data.Skip(mtr.Index).ToArray(), monitorType.Type );
                        }
                    }
                }
            }

            return dval;
        }

        /// <summary>
        /// Maps a device's monitor slot position to a monitor RefID, which the header and
        /// formatting methods take. Unlike the ByDevType getters, this one accepts a null devType
        /// and returns null for it.
        /// </summary>
        public static int? GetMonitorTypeIdxToRef(int idx, DeviceTypeDef devType)
        {
            if (BRILAVIKLinkDefinition.MonitorTypeRefs.MonitorTypeList != null)
            {
                if (devType?.MonitorTypes != null && idx < devType?.MonitorTypes.Count)
                {
                    MonitorTypeRef mtr = devType.MonitorTypes[idx];
                    if (mtr != null)
                    {
                        return mtr.RefID;
                    }

                }
            }

            return null;
        }

        /// <summary>
        /// Same staged formatting as the byte[] overload, for a value that has already been
        /// decoded, for example one from GetMonitorTypeValueByDevType. Both overloads must be kept
        /// in step when the display rules change.
        /// </summary>
        public static string GetMonitorTypeValue(int refID, decimal val, out bool warning)
        {
            string value = string.Empty;
            warning = false;
            var list = BRILAVIKLinkDefinition.MonitorTypeRefs.MonitorTypeList;
            if (list != null)
            {
                MonitorType monitorType = list.FirstOrDefault(mtl => mtl.RefID == refID);
                if (monitorType != null)
                {
                    if (monitorType.Min != monitorType.Max)
                    {
                        if (val < monitorType.Min || val > monitorType.Max)
                        {
                            warning = true;
                        }
                    }

                    if (monitorType.MonitorItems != null)
                    {
                        var item = monitorType.MonitorItems.FirstOrDefault(mt => mt.Value == val);
                        if (item != null)
                        {
                            value = item.Name;
                        }
                    }

                    if (String.IsNullOrEmpty(value) && IsBitmap(monitorType.Type))
                    {
                        if (val > 0)
                        {
                            string prefix = "b";
                            if (!string.IsNullOrEmpty(monitorType.BitmapPrefix))
                            {
                                prefix = monitorType.BitmapPrefix;
                            }

                            bool first = true;
                            for (int i = 0; i < 32; i++)
                            {
                                if ((((UInt32)val) & (1 << i)) > 0)
                                {
                                    if (!first)
                                    {
                                        value += ", ";
                                    }
                                    value += $"{prefix}{i + 1}";
                                    first = false;
                                }
                            }
                        }
                        else
                        {
                            value = "-";
                        }
                    }

                    if (String.IsNullOrEmpty(value))
                    {
                        if ((monitorType.Divider != 0) && (monitorType.Divider != 1 || monitorType.Multiplier != 1))
                        {
                            double newValue = ((double)val * monitorType.Multiplier) / monitorType.Divider;
                            newValue = Math.Round(newValue, monitorType.Round >= 0 ? monitorType.Round : 2);
                            value = newValue.ToString() + monitorType.Unit;
                        }
                        else
                        {
                            value = val.ToString() + monitorType.Unit;
                        }
                    }
                }

            }

            return value;
        }

        /// <summary>
        /// Same header format as GetMonitorTypeHeader, taken from the config catalogue.
        /// </summary>
        public static String GetConfigTypeHeader(int refID)
        {
            string unitVal = String.Empty;
            var list = BRILAVIKLinkDefinition.ConfigTypeRefs.ConfigTypeList;
            if (list != null)
            {
                ConfigType configType = list.FirstOrDefault(mtl => mtl.RefID == refID);
                if (configType != null)
                {
                    if (!string.IsNullOrEmpty(configType.Unit))
                    {
                        unitVal = $"{configType.Name} ({configType.Unit})";
                    }
                    else
                    {
                        unitVal = $"{configType.Name}";
                    }
                }
            }
            return unitVal;
        }

        /// <summary>
        /// Returns the config type itself, so callers can read its items, unit or scaling; null
        /// when refID is unknown.
        /// </summary>
        public static ConfigType GetConfigTypeRef(int refID)
        {
            var list = BRILAVIKLinkDefinition.ConfigTypeRefs.ConfigTypeList;
            if (list != null)
            {
                ConfigType configType = list.FirstOrDefault(mtl => mtl.RefID == refID);
                if (configType != null)
                {
                    return configType;
                }
            }
            return null;
        }

        /// <summary>
        /// Assembles an unsigned integer from bytes bytes starting at startIndex. For data {0x34,
        /// 0x12} with bytes = 2, little endian reads data[0] into the low byte, giving 0x1234, and
        /// big endian gives 0x3412. Up to 8 bytes fit in the result, and bytes = 0 returns 0.
        /// </summary>
        public static UInt64 ReadIntFromByteArray(byte[] data, int startIndex, int bytes, bool littleEndian)
        {
            int lastByte = bytes - 1;

            // The whole span must lie inside data; otherwise ArgumentOutOfRangeException is thrown
            // before any byte is read.
            if (data.Length < startIndex + bytes)
            {
                throw new ArgumentOutOfRangeException("startIndex", "Data array is too small to read a " +
                                         bytes.ToString() + "-byte value at offset " + startIndex.ToString() + ".");
            }

            UInt64 returnValue = 0;
            for (int i = 0; i < bytes; i++)
            {
                // Loop step i always fills byte i of the result, counting from the low end. Only
                // the source offset flips with endianness: big endian reads from the last byte
                // backwards.
                int offset = startIndex + (littleEndian ? i : lastByte - i);
                returnValue |= ((UInt64)data[offset] << (8 * i));
            }

            return returnValue;
        }

        /// <summary>
        /// Encodes the integer part of a decimal into a new array of the given width, keeping only
        /// the low bytes; a width below 1 returns null. Callers such as ConvertArrayByType pass
        /// widths 2 or 4.
        /// </summary>
        public static byte[] WriteIntFromByteArray(decimal data, int bytes, bool littleEndian)
        {
            if(bytes < 1)
            {
                return null;
            }

            int lastByte = bytes - 1;

            byte[] returnArray = new byte[bytes];

            for (int i = 0; i < bytes; i++)
            {
                // The value is cast to long before shifting, so a uint above int.MaxValue fits,
                // and any fraction is truncated. For a 2-byte write of 0x1234, little endian gives
                // {0x34, 0x12}.
                returnArray[littleEndian ? i : lastByte - i] = (byte)( ((long)data) >> (i*8) );
            }

            return returnArray;
        }

        /// <summary>
        /// In-place variant that writes into an existing list at start. It returns false only for a
        /// width below 1. The list must already hold start + bytes elements, because the List
        /// indexer does not grow it and throws instead.
        /// </summary>
        public static bool WriteIntFromByteArray(decimal val, int bytes, bool littleEndian, List<byte> data, int start)
        {
            if (bytes < 1)
            {
                return false;
            }

            int lastByte = bytes - 1;

            for (int i = 0; i < bytes; i++)
            {

                // Same byte placement as the array overload: step i writes the i-th lowest byte,
                // at the mirrored position when big endian.
                data[start+(littleEndian ? i : lastByte - i)] = (byte)(((long)val) >> (i * 8));
            }

            return true;
        }

        /// <summary>
        /// Decodes the start of data according to a type name. Casting the UInt64 back to the
        /// target type gives sign: {0xFF, 0xFF} is -1 for "short" and 65535 for "ushort". Names
        /// with no branch, such as "byte", and multi-byte types with too few bytes fall through to
        /// the unsigned first byte.
        /// </summary>
        public static decimal ConvertValByType(byte[] data, string type, bool littleEndian = true)
        {
            if (type == "sbyte")
            {
                // The sbyte branch reads one signed byte, so 0xFF gives -1, where the fallback
                // would give 255.
                return (sbyte)data[0];
            }
            else if (type == "short" && data.Length >= 2)
            {
                return (Int16)ReadIntFromByteArray(data, 0, 2, littleEndian);
            }
            else if (type == "ushort" && data.Length >= 2)
            {
                return (UInt16)ReadIntFromByteArray(data, 0, 2, littleEndian);
            }
            else if (type == "int" && data.Length >= 4)
            {
                return (Int32)ReadIntFromByteArray(data, 0, 4, littleEndian);
            }
            else if (type == "uint" && data.Length >= 4)
            {
                return (UInt32)ReadIntFromByteArray(data, 0, 4, littleEndian);
            }
            else if (type == "bitmap8")
            {
                return data[0];
            }
            else if (type == "bitmap16" && data.Length >= 2)
            {
                return (UInt16)ReadIntFromByteArray(data, 0, 2, littleEndian);
            }
            else if (type == "bitmap32" && data.Length >= 4)
            {
                return (UInt32)ReadIntFromByteArray(data, 0, 4, littleEndian);
            }

            // Fallback for "byte", "bitmap8"-like single-byte names and short data. Empty data
            // throws here, because element 0 does not exist.
            return data[0];
        }

        /// <summary>
        /// Only these three names trigger the bit-list display in GetMonitorTypeValue.
        /// </summary>
        public static bool IsBitmap(string type)
        {
            return type == "bitmap8" || type == "bitmap16" || type == "bitmap32";
        }

        /// <summary>
        /// Byte width used when writing config values. It must agree with the widths that
        /// ConvertValByType reads, or a value written and then read back would shift. Bitmap and
        /// unknown names count as one byte.
        /// </summary>
        public static int GetTypeLength(string type)
        {
            if (type == "short")
            {
                return 2;
            }
            else if (type == "ushort")
            {
                return 2;
            }
            else if (type == "int")
            {
                // This length is used by SetConfigTypeDisplayValueByDevType when it writes into
                // device data. ConvertValByType and ConvertArrayByType also treat "int" as 4
                // bytes.
                return 4;
            }
            else if (type == "uint")
            {
                return 4;
            }

            return 1;
        }

        /// <summary>
        /// Encodes a value for storage as the inverse of ConvertValByType for the same type name,
        /// little endian by default.
        /// </summary>
        public static byte[] ConvertArrayByType(decimal data, string type, bool littleEndian = true)
        {
            // An sbyte value is cast to sbyte, then byte, so -1 is stored as 0xFF. The reader
            // turns 0xFF back into -1.
            if (type == "sbyte")
            {
                return(new byte[] { (byte)(sbyte)data });
            }
            else if (type == "short")
            {
                return WriteIntFromByteArray(data, 2, littleEndian);
            }
            else if (type == "ushort")
            {
                return WriteIntFromByteArray(data, 2, littleEndian);
            }
            else if (type == "int")
            {
                return WriteIntFromByteArray(data, 4, littleEndian);
            }
            else if (type == "uint")
            {
                return WriteIntFromByteArray(data, 4, littleEndian);
            }

            // Single-byte fallback; the cast keeps only the low byte of the integer part, so 300
            // is stored as 44.
            return new byte[] { (byte)data };
        }

        /// <summary>
        /// Raw decoded config value without item lookup or scaling; null for an unknown refID.
        /// </summary>
        public static decimal? GetConfigTypeValueDecimal(int refID, byte[] data)
        {
            var list = BRILAVIKLinkDefinition.ConfigTypeRefs.ConfigTypeList;
            if (list != null)
            {
                ConfigType configType = list.FirstOrDefault(mtl => mtl.RefID == refID);
                if (configType != null)
                {
                    return ConvertValByType(data, configType.Type );
                }

            }

            return null;
        }

        /// <summary>
        /// Formats a config value as an item name when one matches, otherwise as the scaled number
        /// followed by the unit. It has no range warning and no bitmap stage, and always rounds to
        /// two decimals.
        /// </summary>
        public static string GetConfigTypeValue(int refID, byte[] data)
        {
            string value = string.Empty;
            var list = BRILAVIKLinkDefinition.ConfigTypeRefs.ConfigTypeList;
            if (list != null)
            {
                ConfigType configType = list.FirstOrDefault(mtl => mtl.RefID == refID);
                if (configType != null)
                {
                    decimal val = ConvertValByType(data, configType.Type);

                    if (configType.ConfigItems != null)
                    {
                        var item = configType.ConfigItems.FirstOrDefault(mt => mt.Value == val);
                        if (item != null)
                        {
                            value = item.Name;
                        }
                    }

                    if (String.IsNullOrEmpty(value))
                    {
                        // The same non-zero, non-identity rule as the monitor path; with
                        // Multiplier 1 and Divider 10, raw 25 shows as "2.5" plus the unit.
                        if ((configType.Divider != 0) && (configType.Divider != 1 || configType.Multiplier != 1))
                        {
                            double newValue = ((double)val * configType.Multiplier) / configType.Divider;
                            // Config values have no Round setting here, so two decimals are fixed.
                            newValue = Math.Round(newValue, 2);
                            value = newValue.ToString() + configType.Unit;
                        }
                        else
                        {
                            value = val.ToString() + configType.Unit;
                        }
                    }
                }

            }

            return value;
        }

        /// <summary>
        /// Converts a raw config number to the value an editor shows. For example, raw 25 with
        /// Multiplier 1 and Divider 10 gives 2.5. An unknown refID, a zero Divider or an identity
        /// pair returns val unchanged.
        /// </summary>
        public static decimal GetConfigTypeDisplayValue(int refID, int val)
        {
            decimal retVal = val;
            var list = BRILAVIKLinkDefinition.ConfigTypeRefs.ConfigTypeList;
            if (list != null)
            {
                ConfigType configType = list.FirstOrDefault(mtl => mtl.RefID == refID);
                if (configType != null)
                {
                    // Types with items keep their raw selection code, because the code identifies
                    // an item rather than a quantity and scaling it would break the item match.
                    if (configType.ConfigItems == null || configType.ConfigItems.Count == 0)
                    {
                        if (configType.Divider != 0)
                        {
                            if (configType.Divider != 1 || configType.Multiplier != 1)
                            {
                                retVal = (decimal) Math.Round(((double) val * configType.Multiplier) / configType.Divider,
                                    2);
                            }
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns the value decoded at the device's idx-th config slot, with no scaling applied.
        /// devType must not be null and idx must not be negative; a missing slot, type or data
        /// gives null.
        /// </summary>
        public static decimal? GetConfigTypeDisplayValueByDevType(int idx, byte[] data, DeviceTypeDef devType)
        {
            decimal? dval = null;
            var list = BRILAVIKLinkDefinition.ConfigTypeRefs.ConfigTypeList;
            if (list != null)
            {
                if (devType.ConfigTypes != null && idx < devType.ConfigTypes.Count)
                {
                    ConfigTypeRef mtr = devType.ConfigTypes[idx];
                    if (mtr != null)
                    {
                        int refID = mtr.RefID;
                        var configType = list.FirstOrDefault(fd => fd.RefID == refID);
                        if (configType != null)
                        {
                            if (data.Length > mtr.Index)
                            {
                                dval = ConvertValByType(data.Skip(mtr.Index).ToArray(), configType.Type );
                            }
                        }
                    }
                }
            }

            return dval;
        }

        /// <summary>
        /// Byte-array counterpart of the int overload. Null or empty data returns 0 before any
        /// lookup, so ConvertValByType never sees an empty array here.
        /// </summary>
        public static decimal GetConfigTypeDisplayValue(int refID, byte[] data)
        {
            if(data == null || data.Length == 0)
            {
                return 0;
            }

            // Starts from the first byte alone, and that byte is what is returned for an unknown
            // refID, a type with items, a zero Divider or an identity pair. Only the scaled path
            // uses the fully decoded value.
            decimal retVal = data[0];
            var list = BRILAVIKLinkDefinition.ConfigTypeRefs.ConfigTypeList;
            if (list != null)
            {
                ConfigType configType = list.FirstOrDefault(mtl => mtl.RefID == refID);
                if (configType != null)
                {
                    decimal storeVal = ConvertValByType(data, configType.Type);
                    if (configType.ConfigItems == null || configType.ConfigItems.Count == 0)
                    {
                        if (configType.Divider != 0)
                        {
                            if (configType.Divider != 1 || configType.Multiplier != 1)
                            {
                                retVal = (decimal) Math.Round(((double)storeVal * configType.Multiplier) / configType.Divider, 2);
                            }
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Inverse of the display conversion: multiplies by Divider and divides by Multiplier, so
        /// display 2.5 with Multiplier 1 and Divider 10 becomes 25. The result is then encoded in
        /// the type's width. An unknown refID returns the integer part of val as a single byte.
        /// </summary>
        public static byte[] GetConfigTypeStorageValue(int refID, decimal val)
        {
            // The unscaled path keeps only the low byte of the integer part, for example 300
            // becomes 44, before the type's width is applied.
            byte storeVal = (byte)(long)val;
            var list = BRILAVIKLinkDefinition.ConfigTypeRefs.ConfigTypeList;
            if (list != null)
            {
                ConfigType configType = list.FirstOrDefault(mtl => mtl.RefID == refID);
                if (configType != null)
                {
                    if (configType.ConfigItems == null || configType.ConfigItems.Count == 0)
                    {
                        if (configType.Divider != 0)
                        {
                            if (configType.Divider != 1 || configType.Multiplier != 1)
                            {
                                // The scaled result is also narrowed to one byte, so stored values
                                // above 255 wrap.
                                storeVal = (byte) Math.Round(((double) val * configType.Divider) / configType.Multiplier, 2);
                            }
                        }
                    }

                    // ConvertArrayByType widens this byte to 2 or 4 bytes for multi-byte types, so
                    // the upper bytes of the result are always zero.
                    return ConvertArrayByType(storeVal, configType.Type);
                }
            }
            return new byte[] { storeVal };
        }

        /// <summary>
        /// Resolves a name in three steps: a direct catalogue match, then a groupcast match on the
        /// ID minus 0x80 with a "GC_" prefix, then the enum name. 0x81 gives "GC_MoodSpot 1000L"
        /// and 0xFF gives "Broadcast". Any exception is logged and "?" is returned.
        /// </summary>
        public static string GetDeviceTypeName(byte deviceTypeID)
        {
            string retVal = "?";
            try
            {
                DeviceTypeDef dt = BRILAVIKLinkDefinition.DeviceTypes.FirstOrDefault(dtd => dtd.DeviceTypeID == deviceTypeID);
                if (dt == null)
                {
                    // ID 0x80 matches the wildcard entry 0x00 and becomes "GC_Wildcard".
                    dt = BRILAVIKLinkDefinition.DeviceTypes.FirstOrDefault(dtd => (dtd.DeviceTypeID + (int)DeviceTypes.GroupCastMin) == deviceTypeID);
                    if (dt == null)
                    {
                        // An enum cast of an undefined value formats as its decimal number, so an
                        // ID with no catalogue entry and no enum name shows as digits.
                        retVal = ((BrilavikLinkDevices.DeviceTypes)deviceTypeID).ToString();
                    }
                    else
                    {
                        retVal = "GC_" + dt.Name;
                    }
                }
                else
                {
                    retVal = dt.Name;
                }
            }
            catch (Exception e)
            {
                Log.Instance.LogError($"Fail GetDeviceTypeName: {e.Message}");
            }
            return retVal;
        }

        /// <summary>
        /// Writes val into the device's config data at the idx-th slot, little endian, with the
        /// width given by GetTypeLength. It returns true only when the write ran. Only the start
        /// offset is checked against Count, so the list must already be long enough for the whole
        /// width.
        /// </summary>
        public static bool SetConfigTypeDisplayValueByDevType(int idx, List<byte> data, decimal val, DeviceTypeDef devType)
        {
            bool retVal = false;
            var list = BRILAVIKLinkDefinition.ConfigTypeRefs.ConfigTypeList;
            if (list != null)
            {
                if (devType.ConfigTypes != null && idx < devType.ConfigTypes.Count)
                {
                    ConfigTypeRef mtr = devType.ConfigTypes[idx];
                    if (mtr != null)
                    {
                        int refID = mtr.RefID;
                        var configType = list.FirstOrDefault(fd => fd.RefID == refID);
                        if (configType != null)
                        {
                            // With Count no greater than Index nothing is written and false is
                            // returned.
                            if (data.Count > mtr.Index)
                            {
                                retVal = WriteIntFromByteArray(val, GetTypeLength(configType.Type), true, data, mtr.Index);
                            }
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Replaces the device list with name-only entries, so later lookups find no modes, monitor
        /// refs or config refs for these IDs. The monitor and config catalogues are kept, and the
        /// reload event is not raised.
        /// </summary>
        public static void FillDeviceTypes(Dictionary<byte, string> deviceTypes)
        {
            BRILAVIKLinkDefinition.DeviceTypes = deviceTypes.Select(s => new DeviceTypeDef() {DeviceTypeID = s.Key, Name = s.Value}).ToList();
        }

        // devicetype has to be less than 127 (MSB set to one indicates groupcast members)
        public static DeviceTypeDef GetDeviceTypeDef(ushort deviceTypeID)
        {
            // The first entry with the ID wins, which for 0x04 is the built-in entry that has
            // modes.
            DeviceTypeDef retVal = BRILAVIKLinkDefinition.DeviceTypes.FirstOrDefault(dtd => dtd.DeviceTypeID == deviceTypeID);
            if (retVal == null)
            {
                retVal = EmptyDeviceTypeDef;
            }
            
            return retVal;
        }

        /// <summary>
        /// Serializes the given definition to XML in memory before touching the file, so a
        /// serialization failure leaves any existing file as it was. An empty fileName returns
        /// false without writing, and exceptions are logged and give false.
        /// </summary>
        public static bool WriteBRILAVIKLinkDefinitions(BRILAVIKLinkDefinitions brilavikLinkDefinitions, string fileName)
        {
            bool retval = false;

            try
            {
                Log.Instance.LogInfo("Write DeviceTypes: " + fileName);
                var mySerializer = new XmlSerializer(typeof(BRILAVIKLinkDefinitions));
               
                using (StringWriter myWriter = new StringWriter())
                {
                    mySerializer.Serialize(myWriter, brilavikLinkDefinitions);
                    // The serialized text is written only when a file name is given; otherwise the
                    // method still returns false.
                    if (!string.IsNullOrEmpty(fileName) && myWriter != null)
                    {
                        File.WriteAllText(fileName, myWriter.ToString());
                        retval = true;
                    }
                }

            }
            catch (Exception e)
            {
                Log.Instance.LogError($"Fail WriteDeviceTypes: {e.Message}");
            }


            return retval;
        }


        /// <summary>
        /// Deserializes definitions from XML text and makes them the live definition, so every
        /// later lookup sees the file's content in place of the built-in tables. It returns true
        /// only after the swap.
        /// </summary>
        private static bool ReadDeviceTypesStream(string text)
        {
            bool retval = false;
            try
            {
                Log.Instance.LogInfo("Read stream devicetypes");
                var mySerializer = new XmlSerializer(typeof(BRILAVIKLinkDefinitions));
                // DTD processing is prohibited and no resolver is set, so documents with a DTD are
                // rejected and external resources are not loaded.
                var readerSettings = new XmlReaderSettings() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (StringReader myReader = new StringReader(text))
                using (XmlReader xmlReader = XmlReader.Create(myReader, readerSettings))
                {
                    xmlBRILAVIKLinkDefinition = mySerializer.Deserialize(xmlReader) as BRILAVIKLinkDefinitions;
                    // Both fields are set to the same instance: the live one for lookups, and the
                    // stored one that ReadDeviceTypes reads to raise the event.
                    BRILAVIKLinkDefinition = xmlBRILAVIKLinkDefinition;
                    retval = true;
                }
            }
            catch (Exception e)
            {
                Log.Instance.LogError($"Fail ReadDeviceTypes: {e.Message} => {e.InnerException.Message}");
            }

            return retval;
        }

        /// <summary>
        /// Raises the reload event with a null sender, since the class has no instance. The
        /// null-conditional call makes this a no-op when nothing is subscribed.
        /// </summary>
        protected static void OnMasterLinkStatusEvent(List<DeviceTypeDef> args)
        {
            ReloadDeviceTypes_Event?.Invoke(null, args);
        }

        /// <summary>
        /// Loads definitions from a file. A missing or empty file returns false and leaves the
        /// current definitions in place. Subscribers are notified only after a successful swap.
        /// </summary>
        public static bool ReadDeviceTypes(string fileName)
        {
            bool retval = false;

            try
            {
                Log.Instance.LogInfo("Read DeviceTypes: " + fileName);
                if (File.Exists(fileName))
                {
                    string text = File.ReadAllText(fileName);
                    if (!string.IsNullOrEmpty(text))
                    {
                        retval = ReadDeviceTypesStream(text);
                        if (retval)
                        {
                            // The event carries the newly loaded device list, read from the field
                            // set during deserialization.
                            OnMasterLinkStatusEvent(xmlBRILAVIKLinkDefinition.DeviceTypes);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Instance.LogError($"Fail ReadDeviceTypes file: {e.Message}");
            }


            return retval;
        }

        /// <summary>
        /// Signature for listeners that rebuild their state when the device catalogue is reloaded;
        /// the sender is always null.
        /// </summary>
        public delegate void ReloadDeviceTypesEvent(object sender, List<DeviceTypeDef> data);
        public static event ReloadDeviceTypesEvent ReloadDeviceTypes_Event;

        /// <summary>
        /// Exports the live definition as JSON into path, creating the directory when it is
        /// missing. Existing files with the same names are overwritten.
        /// </summary>
        public static void GenerateJson(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            var list = BRILAVIKLinkDefinition.DeviceTypes;

            var jsonSettings = new JsonSerializerSettings();
            // Null properties are left out of the JSON, so device entries without modes or refs
            // produce shorter files.
            jsonSettings.NullValueHandling = NullValueHandling.Ignore;

            foreach (var entry in list.GroupBy(g => g.DeviceTypeID).Select(s => s.First()))
            {
                var rawText = JsonConvert.SerializeObject(entry, Newtonsoft.Json.Formatting.None, jsonSettings);
                // Each device type goes to its own file named after its numeric ID. Of entries
                // with the same ID only the first is written, the one that lookups find.
                File.WriteAllText(Path.Combine(path, $"{entry.DeviceTypeID}.tde"), rawText);
            }

            var monitorTypesText = JsonConvert.SerializeObject(BRILAVIKLinkDefinition.MonitorTypeRefs, Newtonsoft.Json.Formatting.None, jsonSettings);
            File.WriteAllText(Path.Combine(path, $"montypes.tde"), monitorTypesText);

            var configTypesText = JsonConvert.SerializeObject(BRILAVIKLinkDefinition.ConfigTypeRefs, Newtonsoft.Json.Formatting.None,
                jsonSettings);
            File.WriteAllText(Path.Combine(path, $"cfgtypes.tde"), configTypesText);

            // The version file is built by string concatenation rather than the serializer, giving
            // a single Version field.
            File.WriteAllText(Path.Combine(path, $"version.tde"), "{\"Version\":\"" + BRILAVIKLinkDefinition.Version + "\"}" );
        }
    }
}
