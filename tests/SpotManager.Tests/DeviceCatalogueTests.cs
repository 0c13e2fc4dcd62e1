/*
 * Checks the device catalogue held in the static BrilavikLinkDevices.BRILAVIKLinkDefinition. The
 * tests cover type names, monitor and config values turned between bytes and display text, byte
 * conversion by type name and endianness, and reading, writing, exporting and filling the
 * catalogue. The catalogue is shared by every test, so DeviceCatalogueTests removes in Dispose any
 * monitor and config types it added. DeviceCatalogueFileTests instead saves the built-in
 * definition and its device type list and puts both back. xUnit builds a new instance for each
 * test, so Dispose runs after every one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SpotManager.BrilavikLink;
using SpotManager.BrilavikLink.Devices;
using Xunit;

namespace SpotManager.Tests
{
    /// <summary>
    /// Job 4: device types, monitor and config values from the catalogue. Types a test adds are
    /// taken out again.
    /// </summary>
    public class DeviceCatalogueTests : IDisposable
    {
        /// <summary>
        /// Records the types this test added so that Dispose can take them out of the shared lists.
        /// </summary>
        private readonly List<MonitorType> addedMonitorTypes = new List<MonitorType>();
        private readonly List<ConfigType> addedConfigTypes = new List<ConfigType>();

        public void Dispose()
        {
            addedMonitorTypes.ForEach(t => BrilavikLinkDevices.BRILAVIKLinkDefinition.MonitorTypeRefs.MonitorTypeList.Remove(t));
            addedConfigTypes.ForEach(t => BrilavikLinkDevices.BRILAVIKLinkDefinition.ConfigTypeRefs.ConfigTypeList.Remove(t));
        }

        /// <summary>
        /// Registers the type in the shared catalogue and records it for Dispose; adding it
        /// straight to the list would leave it there for later tests.
        /// </summary>
        private void Add(MonitorType monitorType)
        {
            BrilavikLinkDevices.BRILAVIKLinkDefinition.MonitorTypeRefs.MonitorTypeList.Add(monitorType);
            addedMonitorTypes.Add(monitorType);
        }

        private void Add(ConfigType configType)
        {
            BrilavikLinkDevices.BRILAVIKLinkDefinition.ConfigTypeRefs.ConfigTypeList.Add(configType);
            addedConfigTypes.Add(configType);
        }

        [Fact]
        public void DeviceTypeNamesAndDefinitions()
        {
            // Type 0x81 gets the name of 0x01 with a GC_ prefix, 0xFC has a name of its own, and
            // an unknown 0x30 falls back to its decimal number, "48".
            Assert.Equal("MoodSpot 1000L", BrilavikLinkDevices.GetDeviceTypeName(0x01));
            Assert.Equal("GC_MoodSpot 1000L", BrilavikLinkDevices.GetDeviceTypeName(0x81));
            Assert.Equal("GroupCastLevel0", BrilavikLinkDevices.GetDeviceTypeName(0xFC));
            Assert.Equal("48", BrilavikLinkDevices.GetDeviceTypeName(0x30));
            Assert.Equal(3, BrilavikLinkDevices.GetDeviceTypeDef(0x01).ModeList.Count);
            // An unknown type returns the one shared EmptyDeviceTypeDef instance, not null and not
            // a new object.
            Assert.Same(BrilavikLinkDevices.EmptyDeviceTypeDef, BrilavikLinkDevices.GetDeviceTypeDef(0x30));
        }

        [Fact]
        public void MonitorValueIsScaledToTwoDecimalsUnlessRoundIsSet()
        {
            // The fifth argument divides the raw value: 10 / 3 = 3.333…, which is shown with two
            // decimals as 3.33, while Round = 1 gives 3.3.
            Add(new MonitorType(0x70, "Third", "V", "byte", 3));
            Add(new MonitorType(0x71, "Third", "V", "byte", 3) { Round = 1 });

            // Built-in ref 2 divides by ten, so 35 becomes 3.5 with its unit A.
            Assert.Equal("3.5A", BrilavikLinkDevices.GetMonitorTypeValue(2, new byte[] { 35 }, out bool warning));
            Assert.False(warning);
            Assert.Equal("3.33V", BrilavikLinkDevices.GetMonitorTypeValue(0x70, new byte[] { 10 }, out _));
            Assert.Equal("3.3V", BrilavikLinkDevices.GetMonitorTypeValue(0x71, new byte[] { 10 }, out _));
            // The decimal overload scales the same way as the byte one.
            Assert.Equal("3.5A", BrilavikLinkDevices.GetMonitorTypeValue(2, 35m, out _));
        }

        [Fact]
        public void MonitorValueShowsItemsBitmapsAndHeaders()
        {
            Add(new MonitorType(0x72, "Flags", "", "bitmap8"));

            // For ref 2, 0xFF shows as "-" rather than as a scaled number.
            Assert.Equal("-", BrilavikLinkDevices.GetMonitorTypeValue(2, new byte[] { 0xFF }, out _));
            // bitmap8 lists the set bits numbered from 1: 5 is binary 101, so b1 and b3. No bits
            // set gives "-".
            Assert.Equal("b1, b3", BrilavikLinkDevices.GetMonitorTypeValue(0x72, new byte[] { 5 }, out _));
            Assert.Equal("-", BrilavikLinkDevices.GetMonitorTypeValue(0x72, new byte[] { 0 }, out _));
            Assert.Equal("24V", BrilavikLinkDevices.GetMonitorTypeValue(1, new byte[] { 24 }, out _));
            // An unknown ref gives an empty string. A header is the name with the unit in
            // parentheses, or the name alone when the unit is empty.
            Assert.Equal("", BrilavikLinkDevices.GetMonitorTypeValue(0x99, new byte[] { 24 }, out _));
            Assert.Equal("Current (A)", BrilavikLinkDevices.GetMonitorTypeHeader(2));
            Assert.Equal("Flags", BrilavikLinkDevices.GetMonitorTypeHeader(0x72));
        }

        [Fact]
        public void MonitorValueOutsideMinMaxIsAWarning()
        {
            Add(new MonitorType(0x73, "Level", "%", "byte") { Min = 10, Max = 100 });

            Assert.Equal("150%", BrilavikLinkDevices.GetMonitorTypeValue(0x73, new byte[] { 150 }, out bool high));
            BrilavikLinkDevices.GetMonitorTypeValue(0x73, new byte[] { 50 }, out bool inside);
            // The decimal variant reports the warning the same way and returns the value as a
            // number.
            Assert.Equal(5m, BrilavikLinkDevices.GetMonitorTypeValueDecimal(0x73, new byte[] { 5 }, out bool low));

            Assert.True(high);
            Assert.False(inside);
            Assert.True(low);
        }

        [Fact]
        public void MonitorValueByDeviceTypeReadsAtTheRefIndex()
        {
            DeviceTypeDef spot = BrilavikLinkDevices.GetDeviceTypeDef(0x01);

            // The first argument indexes the device type's monitor list, and the value is read at
            // that ref's Index in the data. When the data is too short, the result is null.
            Assert.Equal(35m, BrilavikLinkDevices.GetMonitorTypeValueByDevType(1, new byte[] { 24, 35, 41 }, spot));
            Assert.Null(BrilavikLinkDevices.GetMonitorTypeValueByDevType(2, new byte[] { 24, 35 }, spot));
            // Returns the RefID at a list index, or null past the end of the list.
            Assert.Equal(3, BrilavikLinkDevices.GetMonitorTypeIdxToRef(2, spot));
            Assert.Null(BrilavikLinkDevices.GetMonitorTypeIdxToRef(3, spot));
        }

        [Fact]
        public void ConfigValuesRoundTripBetweenDisplayAndStorage()
        {
            Add(new ConfigType(0x70, "Dim", "V", "byte", "", "", 10));

            // Ref 1 shows 2 as 250mA, yet its display and storage values pass 3 through unchanged,
            // so the shown text and the numeric value are separate mappings.
            Assert.Equal("250mA", BrilavikLinkDevices.GetConfigTypeValue(1, new byte[] { 2 }));
            Assert.Equal("Current set (mA)", BrilavikLinkDevices.GetConfigTypeHeader(1));
            Assert.Equal(3m, BrilavikLinkDevices.GetConfigTypeDisplayValue(1, 3));
            Assert.Equal(new byte[] { 3 }, BrilavikLinkDevices.GetConfigTypeStorageValue(1, 3m));

            // The seventh argument divides, so 25 is shown as 2.5, and storage multiplies 2.5 back
            // to 25.
            Assert.Equal("2.5V", BrilavikLinkDevices.GetConfigTypeValue(0x70, new byte[] { 25 }));
            Assert.Equal(2.5m, BrilavikLinkDevices.GetConfigTypeDisplayValue(0x70, 25));
            Assert.Equal(2.5m, BrilavikLinkDevices.GetConfigTypeDisplayValue(0x70, new byte[] { 25 }));
            Assert.Equal(new byte[] { 25 }, BrilavikLinkDevices.GetConfigTypeStorageValue(0x70, 2.5m));

            // An unknown ref passes values through unchanged and has no ConfigTypeRef.
            Assert.Equal(7m, BrilavikLinkDevices.GetConfigTypeDisplayValue(0x99, new byte[] { 7 }));
            Assert.Equal(new byte[] { 7 }, BrilavikLinkDevices.GetConfigTypeStorageValue(0x99, 7m));
            Assert.Null(BrilavikLinkDevices.GetConfigTypeRef(0x99));
        }

        [Fact]
        public void ConfigValueIsWrittenAtTheRefIndexOfTheDeviceType()
        {
            DeviceTypeDef twoChannel = BrilavikLinkDevices.GetDeviceTypeDef(0x04);
            var data = new List<byte>() { 0, 0 };

            // On the two-channel type, config index 1 writes byte 1 of the data. Index 2 is past
            // its config list, so the call returns false and leaves the data as it is.
            Assert.True(BrilavikLinkDevices.SetConfigTypeDisplayValueByDevType(1, data, 2, twoChannel));
            Assert.False(BrilavikLinkDevices.SetConfigTypeDisplayValueByDevType(2, data, 2, twoChannel));

            Assert.Equal(new byte[] { 0, 2 }, data);
            Assert.Equal(2m, BrilavikLinkDevices.GetConfigTypeDisplayValueByDevType(1, data.ToArray(), twoChannel));

            Add(new ConfigType(0x74, "Delay", "ms", "int", "", ""));
            // A hand-built type with one "int" config at index 0 shows a multi-byte write: -2
            // replaces all four bytes, low byte first.
            var wide = new DeviceTypeDef() { ConfigTypes = new List<ConfigTypeRef>() { new ConfigTypeRef(0, 0x74) } };
            var wideData = new List<byte>() { 0xAA, 0xAA, 0xAA, 0xAA };
            Assert.True(BrilavikLinkDevices.SetConfigTypeDisplayValueByDevType(0, wideData, -2, wide));
            Assert.Equal(new byte[] { 0xFE, 0xFF, 0xFF, 0xFF }, wideData);
        }

        [Fact]
        public void MultiByteValuesByTypeAndEndianness()
        {
            // Values are read little-endian by default, and passing false reads big-endian, so 34
            // 12 gives either 0x1234 or 0x3412.
            Assert.Equal(-1m, BrilavikLinkDevices.ConvertValByType(new byte[] { 0xFF, 0xFF }, "short"));
            Assert.Equal((decimal)0x1234, BrilavikLinkDevices.ConvertValByType(new byte[] { 0x34, 0x12 }, "ushort"));
            Assert.Equal((decimal)0x3412, BrilavikLinkDevices.ConvertValByType(new byte[] { 0x34, 0x12 }, "ushort", false));
            Assert.Equal((decimal)0x80000001, BrilavikLinkDevices.ConvertValByType(new byte[] { 1, 0, 0, 0x80 }, "uint"));
            Assert.Equal(-2m, BrilavikLinkDevices.ConvertValByType(new byte[] { 0xFE, 0xFF, 0xFF, 0xFF }, "int"));
            Assert.Equal(-1m, BrilavikLinkDevices.ConvertValByType(new byte[] { 0xFF }, "sbyte"));
            // Fewer bytes than the type's width are accepted and read as given.
            Assert.Equal((decimal)0x34, BrilavikLinkDevices.ConvertValByType(new byte[] { 0x34 }, "ushort"));

            // Writing uses the type's width, in the same default order, with false for big-endian.
            Assert.Equal(new byte[] { 0x12, 0x34 }, BrilavikLinkDevices.ConvertArrayByType(0x1234, "ushort", false));
            Assert.Equal(new byte[] { 0xFE, 0xFF, 0xFF, 0xFF }, BrilavikLinkDevices.ConvertArrayByType(-2, "int"));
            Assert.Equal(new byte[] { 0x01, 0, 0, 0x80 }, BrilavikLinkDevices.ConvertArrayByType(0x80000001, "uint"));
            Assert.Equal(new byte[] { 0xFF }, BrilavikLinkDevices.ConvertArrayByType(-1, "sbyte"));

            // Bytes 1 and 2 are 01 02, and true reads them low byte first as 0x0201. Asking past
            // the end of the array throws ArgumentOutOfRangeException.
            Assert.Equal((decimal)0x0201, BrilavikLinkDevices.ReadIntFromByteArray(new byte[] { 0, 1, 2 }, 1, 2, true));
            Assert.Throws<ArgumentOutOfRangeException>(() => BrilavikLinkDevices.ReadIntFromByteArray(new byte[] { 0, 1 }, 1, 2, true));
            // A count of 0 gives null.
            Assert.Null(BrilavikLinkDevices.WriteIntFromByteArray(5, 0, true));
        }
    }

    /// <summary>
    /// Job 5: the catalogue written, read, exported and filled. The built-in catalogue is put back
    /// after each test.
    /// </summary>
    public class DeviceCatalogueFileTests : IDisposable
    {
        /// <summary>
        /// Device type 6 with a "byte" config of Multiplier 10 at index 0 (ref 1) and one of
        /// Divider 10 at index 1 (ref 2).
        /// </summary>
        internal const string ScaledCatalogue = @"<BRILAVIKLinkDefinitions>
  <DeviceTypes ID=""6"" Name=""Scaled"">
    <ConfigTypeRef Index=""0"" RefID=""1"" />
    <ConfigTypeRef Index=""1"" RefID=""2"" />
  </DeviceTypes>
  <ConfigTypes>
    <ConfigType RefID=""1"" Name=""Power"" Type=""byte"" Multiplier=""10"" />
    <ConfigType RefID=""2"" Name=""Level"" Type=""byte"" Divider=""10"" />
  </ConfigTypes>
</BRILAVIKLinkDefinitions>";

        /// <summary>
        /// The definition and its device type list are both saved because ReadDeviceTypes replaces
        /// the whole definition, while FillDeviceTypes replaces the list on the current one.
        /// Dispose puts both back.
        /// </summary>
        private readonly BRILAVIKLinkDefinitions builtIn = BrilavikLinkDevices.BRILAVIKLinkDefinition;
        private readonly List<DeviceTypeDef> builtInTypes = BrilavikLinkDevices.BRILAVIKLinkDefinition.DeviceTypes;
        /// <summary>
        /// Each instance gets its own directory, so tests that write files never share paths.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "SpotManagerTests-" + Guid.NewGuid().ToString("N"));

        public DeviceCatalogueFileTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            BrilavikLinkDevices.BRILAVIKLinkDefinition = builtIn;
            builtIn.DeviceTypes = builtInTypes;
            Directory.Delete(dir, true);
        }

        [Fact]
        public void WrittenCatalogueIsReadBackWithItsChanges()
        {
            string path = Path.Combine(dir, "devices.xml");
            List<DeviceTypeDef> reloaded = null;
            // The handler is attached only around the read and detached in finally, because the
            // event is static and would otherwise stay subscribed for later tests.
            BrilavikLinkDevices.ReloadDeviceTypesEvent handler = (sender, list) => reloaded = list;

            Assert.True(BrilavikLinkDevices.WriteBRILAVIKLinkDefinitions(builtIn, path));
            // The file is edited on disk so that the read-back name proves the file was loaded,
            // not the built-in data.
            File.WriteAllText(path, File.ReadAllText(path).Replace("\"MoodSpot 1000L\"", "\"Renamed 1000L\""));
            BrilavikLinkDevices.ReloadDeviceTypes_Event += handler;
            try
            {
                Assert.True(BrilavikLinkDevices.ReadDeviceTypes(path));
            }
            finally
            {
                BrilavikLinkDevices.ReloadDeviceTypes_Event -= handler;
            }

            // Reading creates a new definition object, and mode, monitor and config data survive
            // the write and read unchanged.
            Assert.NotSame(builtIn, BrilavikLinkDevices.BRILAVIKLinkDefinition);
            Assert.Equal("Renamed 1000L", BrilavikLinkDevices.GetDeviceTypeName(0x01));
            Assert.Same(BrilavikLinkDevices.BRILAVIKLinkDefinition.DeviceTypes, reloaded);
            Assert.Equal(builtInTypes.Count, reloaded.Count);
            Assert.Equal("Two channel warm cold mode", BrilavikLinkDevices.GetDeviceTypeDef(0x01).ModeList[2].Name);
            Assert.Equal("3.5A", BrilavikLinkDevices.GetMonitorTypeValue(2, new byte[] { 35 }, out _));
            Assert.Equal("250mA", BrilavikLinkDevices.GetConfigTypeValue(1, new byte[] { 2 }));
        }

        [Fact]
        public void ScaledConfigAbove255IsStoredDividedDown()
        {
            string path = Path.Combine(dir, "scaled.xml");
            File.WriteAllText(path, ScaledCatalogue);
            Assert.True(BrilavikLinkDevices.ReadDeviceTypes(path));
            var module = new BrilavikLinkModule(BrilavikLinkDevices.GetDeviceTypeDef(0x06), 1);

            // Multiplier 10 stores 1200 as 1200 / 10 = 120 (0x78), which fits in a byte, and
            // reading multiplies it back to 1200.
            Assert.Equal(new byte[] { 0x78 }, BrilavikLinkDevices.GetConfigTypeStorageValue(1, 1200));
            module.ConfigSetByRef(1, 1200);

            Assert.Equal(120, module.ConfigParameters[0]);
            Assert.Equal(1200m, module.ConfigGetByRef(1));
        }

        [Fact]
        public void MalformedOrMissingFileKeepsTheCatalogue()
        {
            string path = Path.Combine(dir, "bad.xml");
            File.WriteAllText(path, "<BRILAVIKLinkDefinitions><DeviceTypes>");

            // A cut-off XML file, a missing file and an empty path each return false and leave the
            // current definition in place.
            Assert.False(BrilavikLinkDevices.ReadDeviceTypes(path));
            Assert.False(BrilavikLinkDevices.ReadDeviceTypes(Path.Combine(dir, "none.xml")));
            Assert.False(BrilavikLinkDevices.WriteBRILAVIKLinkDefinitions(builtIn, ""));

            Assert.Same(builtIn, BrilavikLinkDevices.BRILAVIKLinkDefinition);
        }

        [Fact]
        public void JsonExportHasAFilePerDeviceType()
        {
            // Writes one .tde file per device type ID, named by the ID in decimal (65 for 0x41),
            // plus the montypes, cfgtypes and version files.
            BrilavikLinkDevices.GenerateJson(dir);

            Assert.True(File.Exists(Path.Combine(dir, "1.tde")));
            Assert.True(File.Exists(Path.Combine(dir, "65.tde")));
            Assert.Contains("\"Name\":\"MoodSpot 1000L\"", File.ReadAllText(Path.Combine(dir, "1.tde")));
            Assert.Contains("\"Name\":\"BRILAVIK-TwoChannel\"", File.ReadAllText(Path.Combine(dir, "4.tde")));
            Assert.Contains("\"Current\"", File.ReadAllText(Path.Combine(dir, "montypes.tde")));
            Assert.Contains("\"Current set\"", File.ReadAllText(Path.Combine(dir, "cfgtypes.tde")));
            Assert.Equal("{\"Version\":\"1.0\"}", File.ReadAllText(Path.Combine(dir, "version.tde")));
            // One file per distinct ID (0x04 is listed twice), plus the three shared files.
            Assert.Equal(builtInTypes.Count - 1 + 3, Directory.GetFiles(dir).Length);
        }

        [Fact]
        public void FilledDeviceTypesReplaceTheList()
        {
            // Sets names for the given IDs and adds 0x30 as a new type. Filled entries have no
            // ModeList, and types missing from the dictionary, such as 0x02, keep their names.
            BrilavikLinkDevices.FillDeviceTypes(new Dictionary<byte, string>() { { 0x01, "Filled" }, { 0x30, "New" } });

            Assert.Equal("Filled", BrilavikLinkDevices.GetDeviceTypeName(0x01));
            Assert.Equal("New", BrilavikLinkDevices.GetDeviceTypeName(0x30));
            Assert.Null(BrilavikLinkDevices.GetDeviceTypeDef(0x01).ModeList);
            Assert.Equal("MoodSpot2000L", BrilavikLinkDevices.GetDeviceTypeName(0x02));
        }
    }
}
