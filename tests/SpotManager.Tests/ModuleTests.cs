/*
 * Checks BrilavikLinkModule: which modes and DMX fail entries its firmware version admits, and how
 * config, mode, address, DMX fail and text are flagged dirty against stored values. It also covers
 * address range, link quality, tree visibility and the timer, plus BrilavikDeviceVersion ordering
 * and formatting. Tests that change the static RefList, the shared definition or its config type
 * list restore them in finally, because every test reads that state.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SpotManager.BrilavikLink;
using SpotManager.BrilavikLink.Devices;
using Xunit;

namespace SpotManager.Tests
{
    /// <summary>
    /// Job 6: a module's state, and the device versions it is filtered by.
    /// </summary>
    public class ModuleTests
    {
        /// <summary>
        /// The count sets the mode's channel width, which the end address test relies on.
        /// </summary>
        private static List<ChannelDef> Channels(int count)
        {
            return Enumerable.Range(1, count).Select(i => new ChannelDef("Ch" + i)).ToList();
        }

        /// <summary>
        /// Mode 1 and the Hold fail entry need version 2.0, so a module on older firmware must not
        /// offer them.
        /// </summary>
        private static readonly DeviceTypeDef VersionedType = new DeviceTypeDef()
        {
            DeviceTypeID = 0x05,
            Name = "Versioned",
            ModeList = new List<ModeDef>()
            {
                new ModeDef(0, Channels(12)),
                new ModeDef(1, Channels(13), "Thirteen", new BrilavikDeviceVersion(2, 0)),
            },
            DmxFailList = new List<DmxFailDef>() { new DmxFailDef(1, "Hold", new BrilavikDeviceVersion(2, 0)) },
        };

        private static readonly DeviceTypeDef PlainType = new DeviceTypeDef()
        {
            DeviceTypeID = 0x07,
            Name = "Plain",
            ModeList = new List<ModeDef>() { new ModeDef(0, Channels(1)), new ModeDef(1, Channels(2)) },
            DmxFailList = new List<DmxFailDef>() { new DmxFailDef(0), new DmxFailDef(1), new DmxFailDef(2) },
        };

        [Fact]
        public void ModesAndDmxFailsFollowTheFirmwareVersion()
        {
            var module = new BrilavikLinkModule(VersionedType, 1);

            // A new module's version is below 2.0, so only mode 0 is offered and the fail list is
            // empty.
            Assert.Equal(new[] { 0 }, module.GetModeList().Select(m => m.ID));
            Assert.Empty(module.GetDmxFailList());
            Assert.False(module.DmxFailPowerUpIsDirty);

            module.Version = new BrilavikDeviceVersion(2, 0);

            Assert.Equal(new[] { 0, 1 }, module.GetModeList().Select(m => m.ID));
            Assert.Equal("Hold", module.GetDmxFailList().Single().Name);
            // Once the version admits Hold, both DMX fail settings are expected to be flagged
            // dirty.
            Assert.True(module.DmxFailPowerUpIsDirty);
            Assert.True(module.DmxFailNormalIsDirty);

            // ModuleText is listed as unavailable below protocol 1.3 and leaves the list at 1.3.
            module.ProtocolVersion = new BrilavikDeviceVersion(1, 2);
            Assert.Contains(nameof(module.ModuleText), module.UnAvailableFields);
            module.ProtocolVersion = new BrilavikDeviceVersion(1, 3);
            Assert.DoesNotContain(nameof(module.ModuleText), module.UnAvailableFields);
        }

        [Fact]
        public void ConfigSetByRefIsDirtyUntilSetBack()
        {
            var module = new BrilavikLinkModule(BrilavikLinkDevices.GetDeviceTypeDef(0x04), 1);
            List<int> refList = BrilavikLinkModule.RefList;
            try
            {
                // A new module counts as dirty until ClearDirtyConfig takes its current config as
                // the stored values.
                Assert.True(module.IsConfigDirty());
                module.ClearDirtyConfig();
                Assert.False(module.IsConfigDirty());

                module.ConfigSetByRef(2, 1);
                Assert.True(module.IsDirtyByRef(2));
                Assert.False(module.IsDirtyByRef(1));
                Assert.Equal(1m, module.ConfigGetByRef(2));

                // Setting ref 2 back to its stored 0 clears the flag, because dirtiness compares
                // against the stored value rather than remembering that a write happened.
                module.ConfigSetByRef(2, 0);
                Assert.False(module.IsConfigDirty());

                // With RefList { 1, 2 }, Config1 maps to ref 1 at slot index 0. Config3 has no
                // third list entry and reads 0.
                BrilavikLinkModule.RefList = new List<int>() { 1, 2 };
                module.Config1 = 3;
                Assert.Equal(3m, module.ConfigGetByRef(1));
                Assert.Equal(3m, module.Config1);
                Assert.True(module.IsDirtyByIndex(0));
                Assert.Equal(0m, module.Config3);
            }
            finally
            {
                BrilavikLinkModule.RefList = refList;
            }
        }

        [Fact]
        public void ConfigPropertyComparesWithTheDisplayValue()
        {
            BRILAVIKLinkDefinitions builtIn = BrilavikLinkDevices.BRILAVIKLinkDefinition;
            List<int> refList = BrilavikLinkModule.RefList;
            string path = Path.GetTempFileName();
            try
            {
                // The scaled catalogue replaces the shared definition that supplies device type
                // 0x06, and the built-in one is restored in finally.
                File.WriteAllText(path, DeviceCatalogueFileTests.ScaledCatalogue);
                Assert.True(BrilavikLinkDevices.ReadDeviceTypes(path));
                BrilavikLinkModule.RefList = new List<int>() { 2 };
                var module = new BrilavikLinkModule(BrilavikLinkDevices.GetDeviceTypeDef(0x06), 1);
                module.ConfigSetByRef(2, 1.2m);
                module.ClearDirtyConfig();

                // The property takes the display value: 12 is stored as raw 120 in slot 1 and
                // reads back as 12. It differs from the stored 1.2, so slot 1 is dirty.
                module.Config1 = 12;

                Assert.Equal(120, module.ConfigParameters[1]);
                Assert.Equal(12m, module.Config1);
                Assert.True(module.IsDirtyByIndex(1));
            }
            finally
            {
                BrilavikLinkDevices.BRILAVIKLinkDefinition = builtIn;
                BrilavikLinkModule.RefList = refList;
                File.Delete(path);
            }
        }

        [Fact]
        public void MultiByteConfigFillsConsecutiveSlots()
        {
            var wide = new ConfigType(0x70, "Wide", "", "ushort", "", "");
            // Ref 0x70 starts at slot 0 and, being a ushort, also covers slot 1; ref 1 starts at
            // slot 2.
            var type = new DeviceTypeDef() { DeviceTypeID = 0x06, ConfigTypes = new List<ConfigTypeRef>() { new ConfigTypeRef(0, 0x70), new ConfigTypeRef(2, 1) } };
            BrilavikLinkDevices.BRILAVIKLinkDefinition.ConfigTypeRefs.ConfigTypeList.Add(wide);
            try
            {
                var module = new BrilavikLinkModule(type, 1);
                module.ClearDirtyConfig();

                module.ConfigSetByRef(0x70, 200);

                Assert.Equal(200m, module.ConfigGetByRef(0x70));
                // 200 is written low byte first: slot 0 gets 200 and slot 1 gets 0. Slot 2, which
                // holds ref 1, stays untouched and clean.
                Assert.Equal(new byte[] { 200, 0, 0 }, module.ConfigParameters.Take(3));
                Assert.True(module.IsDirtyByRef(0x70));
                Assert.False(module.IsDirtyByRef(1));
            }
            finally
            {
                BrilavikLinkDevices.BRILAVIKLinkDefinition.ConfigTypeRefs.ConfigTypeList.Remove(wide);
            }
        }

        [Fact]
        public void ModeAddressDmxFailAndTextAreDirtyAgainstTheirStoredValues()
        {
            var module = new BrilavikLinkModule(PlainType, 1);

            Assert.True(module.ModeIsDirty);
            module.ModeIsDirty = false;
            // ModeDeviceType holds the device type in the high byte and the mode in the low byte,
            // so 0x0701 is mode 1 of type 0x07. Then 0x0700 puts back the stored mode 0.
            module.ModeDeviceType = 0x0701;
            Assert.Equal(1, module.Mode);
            Assert.True(module.ModeIsDirty);
            module.ModeDeviceType = 0x0700;
            Assert.False(module.ModeIsDirty);

            module.Address = 10;
            module.AddressIsDirty = false;
            module.Address = 11;
            Assert.True(module.AddressIsDirty);
            module.Address = 10;
            Assert.False(module.AddressIsDirty);

            Assert.True(module.DmxFailPowerUpIsDirty);
            module.DmxFailPowerUpIsDirty = false;
            // DmxFail packs the normal entry in the high nibble and the power-up entry in the low
            // nibble, so normal 2 and power-up 1 give 0x21.
            module.DmxFailPowerUpDeviceType = 0x0701;
            module.DmxFailNormalDeviceType = 0x0702;
            Assert.True(module.DmxFailPowerUpIsDirty);
            Assert.Equal(0x21, module.DmxFail);
            Assert.Equal(0x0702, module.DmxFailNormalDeviceType);
            module.DmxFailPowerUpDeviceType = 0x0700;
            Assert.False(module.DmxFailPowerUpIsDirty);
            var seen = new List<int>();
            // DmxFail 0x30 means normal entry 3. DmxFailNormalDeviceType is raised once, with type
            // 0x07 in the high byte: 0x0703.
            module.PropertyChanged += (sender, e) => { if (e.PropertyName == "DmxFailNormalDeviceType") seen.Add(module.DmxFailNormalDeviceType); };
            module.DmxFail = 0x30;
            Assert.Equal(new[] { 0x0703 }, seen);

            module.ModuleText = "Hall";
            module.ModuleTextIsDirty = false;
            // The nul character is removed, giving Hall 2, which differs from the stored Hall.
            module.ModuleText = "Hall\0 2";
            Assert.Equal("Hall 2", module.ModuleText);
            Assert.True(module.ModuleTextIsDirty);
            module.ModuleText = "Hall";
            Assert.False(module.ModuleTextIsDirty);
            // Text is cut to 16 characters; this 19-character input keeps its first 16.
            module.ModuleText = "A text of twenty ch";
            Assert.Equal("A text of twenty", module.ModuleText);
        }

        [Fact]
        public void AddressTotalSplitsIntoAddressAndBus()
        {
            var module = new BrilavikLinkModule(BrilavikLinkDevices.GetDeviceTypeDef(0x01), 1);

            // AddressTotal counts 512 addresses per bus. 1034 = 2 × 512 + 10, so Address is 10 and
            // BusAddress is 2.
            module.AddressTotal = 1034;

            Assert.Equal((ushort)10, module.Address);
            Assert.Equal(2, module.BusAddress);
            Assert.Equal((ushort)1034, module.AddressTotal);
        }

        [Fact]
        public void AddressRangeEndsAt512()
        {
            var module = new BrilavikLinkModule(VersionedType, 1);
            Assert.Null(module.EndAddress);
            Assert.True(module.IsAddressRangeValid);

            module.Address = 500;
            // EndAddress is Address plus the mode's channel count: 500 + 12 = 512 is still valid.
            // Mode 1 gives 500 + 13 = 513, past the 512 limit.
            Assert.Equal((ushort)512, module.EndAddress);
            Assert.True(module.IsAddressRangeValid);

            module.Mode = 1;
            Assert.Equal((ushort)513, module.EndAddress);
            Assert.False(module.IsAddressRangeValid);

            // Mode 7 is not in the type's list and adds no channels, so EndAddress equals Address.
            module.ModeOverrule = 7;
            Assert.Equal((ushort)500, module.EndAddress);
        }

        [Fact]
        public void ComQualityFallsFasterWithEachFail()
        {
            var module = new BrilavikLinkModule(BrilavikLinkDevices.GetDeviceTypeDef(0x01), 1);
            var quality = new List<int>();

            // Three fails in a row are expected to give 75, 50 and 33. One success then raises
            // quality to 40 and resets QualityFails to 0.
            for (int i = 0; i < 3; i++)
            {
                module.SetComQuality(false);
                quality.Add(module.ComQuality);
            }
            module.SetComQuality(true);
            quality.Add(module.ComQuality);

            Assert.Equal(new[] { 75, 50, 33, 40 }, quality);
            Assert.Equal(0, module.QualityFails);
        }

        [Fact]
        public void LevelAndVisibilityFollowTheParents()
        {
            DeviceTypeDef type = BrilavikLinkDevices.GetDeviceTypeDef(0x01);
            var top = new BrilavikLinkModule(type, 1);
            var middle = new BrilavikLinkModule(type, 2) { ParentDevice = top };
            var bottom = new BrilavikLinkModule(type, 3) { ParentDevice = middle };

            // ModuleLevel counts the parents above a module, so bottom has two. ParentDeviceID is
            // the parent's ID, given as the constructor's second argument.
            Assert.Equal(2, bottom.ModuleLevel);
            Assert.Equal(1u, middle.ParentDeviceID);
            Assert.True(bottom.IsVisible);

            // Collapsing an ancestor hides every module below it, not only its direct children,
            // while the collapsed module itself stays visible.
            top.Expand = false;

            Assert.False(bottom.IsVisible);
            Assert.True(top.IsVisible);
        }

        [Fact]
        public void TimerRedrawsWhileIdentifyingAndCountsDownTheUplink()
        {
            var module = new BrilavikLinkModule(BrilavikLinkDevices.GetDeviceTypeDef(0x01), 1);
            module.IsIdentify = 1;
            module.UpLinkDisable = 2;

            // While IsIdentify is set, the timer asks for an image redraw, and it asks once more
            // after AppState becomes Bootloader. The call after that requests nothing.
            Assert.Equal(BrilavikLinkModule.UpdateState.Image, module.Timer());
            module.AppState = BrilavikLinkCommands.AppState.Bootloader;
            Assert.Equal(BrilavikLinkModule.UpdateState.Image, module.Timer());
            Assert.Equal(BrilavikLinkModule.UpdateState.None, module.Timer());

            // Sixty-one ticks in all bring UpLinkDisable from 2 down to 0.
            for (int i = 0; i < 58; i++)
                module.Timer();
            Assert.Equal(0, module.UpLinkDisable);
        }

        [Fact]
        public void DeviceVersionsCompareByMajorThenMinor()
        {
            var version = new BrilavikDeviceVersion(1, 2);

            Assert.True(version.IsLowerThan(new BrilavikDeviceVersion(1, 3)));
            Assert.True(version.IsHigherThan(new BrilavikDeviceVersion(0, 9)));
            Assert.False(version.IsHigherThan(new BrilavikDeviceVersion(1, 2)));
            Assert.True(version.IsLowerOrEqualThan(new BrilavikDeviceVersion(1, 2)));
            Assert.True(version.IsHigherOrEqualThan(new BrilavikDeviceVersion(1, 2)));
            // A null bound leaves that side open, and the bounds are inclusive: 1.2 lies within a
            // range ending at 1.2.
            Assert.True(version.IsWithin(null, new BrilavikDeviceVersion(1, 2)));
            Assert.False(version.IsWithin(new BrilavikDeviceVersion(2, 0), null));
            Assert.Equal(new BrilavikDeviceVersion(1, 2), version);
            Assert.False(version.Equals(null));
            // The hash packs major into the high byte and minor into the low byte, so 1.2 gives
            // 0x0102.
            Assert.Equal(0x0102, version.GetHashCode());

            Assert.Equal("V1.2", version.ToString());
            // 0.0 and 255.255 both print as a dash; other versions print as V, major, dot, minor.
            Assert.Equal("-", new BrilavikDeviceVersion(0, 0).ToString());
            Assert.Equal("-", new BrilavikDeviceVersion(255, 255).ToString());
            Assert.Equal("V105.0", new BrilavikDeviceVersion(105, 0).ToString());
        }
    }
}
