/*
 * Holds the PC-side model of one bus module: its ID, versions, tree position, address, mode,
 * DMX-fail and text settings, a 16-byte config block and a rolling communication quality. The
 * device type passed to the constructor decides which config RefIDs, modes and DMX-fail entries
 * apply. UpdateMetData reruns on every version change to filter those lists and to show or hide
 * fields through UnAvailableFields. Each editable value keeps a stored copy of what the module
 * last held, and its dirty flag compares against that copy. Changes are reported through
 * PropertyChanged and the static Dirty and Select events. When SynchronizeInvoke is set and the
 * caller is on another thread, the notification is sent through it.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using SpotManager.BrilavikLink.Devices;
using SpotManager.Logging;

namespace SpotManager.BrilavikLink
{


    /// <summary>
    /// These attributes make XmlSerializer write the class under the element name ModuleData. They
    /// also tell it about the listed types so members of those types can be serialized.
    /// </summary>
    [
        XmlRoot(ElementName = "ModuleData", IsNullable = false),
        XmlType("BrilavikLinkModule")
        , XmlInclude(typeof(DmxFails))
        , XmlInclude(typeof(Modes))
        , XmlInclude(typeof(MonitorTypes))
        , XmlInclude(typeof(BrilavikDeviceVersion))
        , XmlInclude(typeof(BrilavikLinkCommands))
        , XmlInclude(typeof(BrilavikLinkDmxFail))
        , XmlInclude(typeof(DeviceTypeDef))
    ]

    public class BrilavikLinkModule : INotifyPropertyChanged, IBrilavikLinkModuleExport
    {

        #region General


        /// <summary>
        /// Maps a config RefID to the byte position in configParameters where its value starts. If
        /// ToDictionary throws on a duplicate RefID, the constructor keeps this empty initial
        /// dictionary, so every by-ref config access becomes a no-op and IsConfigDirty reports
        /// false.
        /// </summary>
        public Dictionary<int, int> deviceTypeRefToIndex = new Dictionary<int, int>();

        /// <summary>
        /// When this is null, notifications are raised on the calling thread and the static Dirty
        /// and Select events are not raised at all.
        /// </summary>
        [XmlIgnore]
        public System.ComponentModel.ISynchronizeInvoke SynchronizeInvoke { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;


        /// <summary>
        /// deviceType is assigned first because the DeviceType getter used on the next lines reads
        /// that field. The version field already holds 0.0 from its initializer, so the
        /// UpdateMetData call at the end filters against version 0.0 until Version is set.
        /// </summary>
        public BrilavikLinkModule(DeviceTypeDef deviceType, uint? deviceID)
        {

            this.deviceType = deviceType;
            try
            {
                // ConfigTypes being null gives null here, which the next check replaces with an
                // empty map.
                deviceTypeRefToIndex = DeviceType.ConfigTypes?.ToDictionary(k => k.RefID, v => v.Index);
                if (deviceTypeRefToIndex == null)
                {
                    deviceTypeRefToIndex = new Dictionary<int, int>();
                }
            }
            catch (Exception ex)
            {
                // Reached when two config types share a RefID. The map stays as the empty
                // dictionary from the field initializer.
                Log.Instance.LogInfo($"Double config index or ref detected in {deviceID}: {ex.Message}");
            }


            if (deviceID != null)
            {
                DeviceID = (uint)deviceID;
            }
            else
            {
                // With default unchecked arithmetic the int sum can wrap negative, and the uint
                // cast restores the true sum. The ID therefore lies between 1 and 4294967292 and
                // is never 0.
                DeviceID = (uint)(rnd.Next(1, int.MaxValue) + rnd.Next(0, int.MaxValue));
                Log.Instance.LogInfo("Slave Debug Module: " + DeviceID.ToString("X8"));
            }
            UpdateMetData();
        }

        /// <summary>
        /// Counts Timer calls since the last Timer(true), which resets it to 0.
        /// </summary>
        protected int timerPrs;
        protected bool selected;
        protected bool selectedConfig;
        protected uint deviceID;

        public bool Offline;
        public bool Withdraw;

        /// <summary>
        /// Returns the list instance itself. UpdateMetData clears that instance and may replace it
        /// with a new one, so callers should fetch it again after a version change.
        /// </summary>
        public List<DmxFailDef> GetDmxFailList()
        {
            return dmxFailList;
        }

        private List<DmxFailDef> dmxFailList = new List<DmxFailDef>();

        public List<ModeDef> GetModeList()
        {
            return modeList;
        }

        private List<ModeDef> modeList = new List<ModeDef>();
        private bool attention;

        /// <summary>
        /// Filters the device type's DMX-fail and mode definitions down to those whose version
        /// window contains Version, then toggles field availability. The dirty fields are written
        /// directly, so no notification is raised and no stored value is captured here.
        /// Availability and dirty state change only when a field moves between available and
        /// unavailable. A repeat call with the same result leaves the flags alone.
        /// </summary>
        public void UpdateMetData()
        {
            var dmxFails = DeviceType.DmxFailList?.Where(df => this.Version.IsWithin(df.MinVersion, df.MaxVersion));
            dmxFailList.Clear();
            // When DeviceType.DmxFailList is null, dmxFails is null and the comparison null > 0 is
            // false, so the list stays empty.
            if (dmxFails?.Count() > 0)
                dmxFailList = dmxFails.ToList();
            if (dmxFailList.Count > 0)
            {
                // The power-up name serves as the marker for both DMX-fail fields, which are
                // always added and removed as a pair. Newly available fields start dirty, because
                // their stored values are unknown.
                if (UnAvailableFields.Contains(nameof(DmxFailPowerUpDeviceType)))
                {
                    UnAvailableFields.Remove(nameof(DmxFailPowerUpDeviceType));
                    UnAvailableFields.Remove(nameof(DmxFailNormalDeviceType));
                    dmxFailNormalIsDirty = dmxFailPowerUpIsDirty = true;
                }
            }
            else
            {
                // Hidden fields are marked not dirty so they do not hold the module in an
                // out-of-sync state.
                if (!UnAvailableFields.Contains(nameof(DmxFailPowerUpDeviceType)))
                {
                    UnAvailableFields.Add(nameof(DmxFailPowerUpDeviceType));
                    UnAvailableFields.Add(nameof(DmxFailNormalDeviceType));
                    dmxFailNormalIsDirty = dmxFailPowerUpIsDirty = false;
                }
            }

            // Same filtering as for DMX-fail, applied to the mode list and the ModeDeviceType
            // field.
            var modes = DeviceType.ModeList?.Where(d => this.Version.IsWithin(d.MinVersion, d.MaxVersion));
            modeList.Clear();
            if (modes?.Count() > 0)
                modeList = modes.ToList();
            if (modeList.Count > 0)
            {
                if (UnAvailableFields.Contains(nameof(ModeDeviceType)))
                {
                    UnAvailableFields.Remove(nameof(ModeDeviceType));
                    modeIsDirty = true;
                }
            }
            else
            {
                if (!UnAvailableFields.Contains(nameof(ModeDeviceType)))
                {
                    UnAvailableFields.Add(nameof(ModeDeviceType));
                    modeIsDirty = false;
                }
            }
        }

        /// <summary>
        /// Raises PropertyChanged and then the static Select event, and only when the value
        /// actually changes.
        /// </summary>
        [XmlIgnore]
        public bool Selected
        {
            get { return selected; }
            set
            {
                if (selected != value)
                {
                    selected = value;
                    NotifyPropertyChanged("Selected");
                    OnSelectChanged(new EventArgs());
                }
            }
        }
        /// <summary>
        /// Static, so one subscription receives selection changes from every module. The sender
        /// identifies which module changed.
        /// </summary>
        public static event SelectEventHandler Select;

        public delegate void SelectEventHandler(object sender, EventArgs e);


        /// <summary>
        /// Like Selected, but raises only PropertyChanged and no Select event.
        /// </summary>
        [XmlIgnore]
        public bool SelectedConfig
        {
            get { return selectedConfig; }
            set
            {
                if (selectedConfig != value)
                {
                    selectedConfig = value;
                    NotifyPropertyChanged("SelectedConfig");
                }
            }
        }

        #endregion



        #region Needed for InfoProvider

        /// <summary>
        /// Holds the names of properties that do not apply to this module. UpdateMetData fills it
        /// for the DMX-fail and mode fields, and the ProtocolVersion setter fills it for
        /// ModuleText.
        /// </summary>
        [XmlIgnore]
        public virtual List<string> UnAvailableFields { get; } = new List<string>();

        /// <summary>
        /// Each read creates a new blank 24x24 bitmap. Subclasses override this to draw status.
        /// </summary>
        [XmlIgnore]
        public virtual Image Image => new Bitmap(24, 24);

        [XmlIgnore]
        public virtual Image AttentionImage => null;

        /// <summary>
        /// A change raises the notification for AttentionImage rather than for Attention, so
        /// bindings refresh the image.
        /// </summary>
        [XmlIgnore]
        public bool Attention
        {
            get { return attention; }
            set
            {
                if (attention != value)
                {
                    attention = value;
                    NotifyPropertyChanged("AttentionImage");
                }
            }
        }

        [XmlIgnore]
        public virtual bool IsDirty { get { return false; } }

        /// <summary>
        /// Builds the hint text from DeviceTypeName, which gives "??" when no device type is set.
        /// </summary>
        public virtual string GetDirtyTooltip()
        {
            return "The configuration of the " + DeviceTypeName + " is not in sync with the real module.\nPress write to update te module.";
        }

        #endregion

        #region Modulegegevens

        public uint DeviceID
        {
            get { return deviceID; }
            set
            {
                if (deviceID != value)
                {
                    deviceID = value;
                    NotifyPropertyChanged("DeviceID");
                }
            }
        }

        /// <summary>
        /// The setter compares array references, not contents. Assigning the same array after
        /// editing its bytes raises no notification.
        /// </summary>
        [XmlIgnore]
        public byte[] ProductionData
        {
            get { return productionData; }
            set
            {
                if (productionData != value)
                {
                    productionData = value;
                    NotifyPropertyChanged("ProductionData");
                }
            }
        }
        protected byte[] productionData = new byte[16];

        protected BrilavikLinkModule parentDevice;
        /// <summary>
        /// Setting a parent recomputes only this module's ModuleLevel. Modules below keep their old
        /// level until their own ParentDevice is set again.
        /// </summary>
        public BrilavikLinkModule ParentDevice
        {
            get { return parentDevice; }
            set
            {
                if (parentDevice != value)
                {
                    parentDevice = value;
                    int counter = 0;
                    // counter starts at 0 and grows by one per ancestor. For root <- A <- this,
                    // the level is 2.
                    ModuleLevel = GetModuleLevel(this, ref counter);
                    NotifyPropertyChanged("ParentDevice");
                }
            }
        }
        public uint? ParentDeviceID => parentDevice != null ? parentDevice.DeviceID : (uint?)null;


        uint? realParentDeviceID;
        /// <summary>
        /// Always raises a notification for Image, even when the value is unchanged.
        /// </summary>
        public uint? RealParentDeviceID
        {
            get { return realParentDeviceID; }
            set
            {
                realParentDeviceID = value;
                NotifyPropertyChanged("Image");
            }
        }
        /// <summary>
        /// Lifted comparisons make a null or 0 real parent count as not dirty. For example, real
        /// parent 5 with no ParentDevice gives 5 != null, so the flag is dirty.
        /// </summary>
        [XmlIgnore]
        public bool ParentDeviceIDDirty => realParentDeviceID > 0 && realParentDeviceID != ParentDeviceID;

        protected BrilavikDeviceVersion version = new BrilavikDeviceVersion(0, 0);
        /// <summary>
        /// Acts only when Compare returns false. It then stores the value, notifies, and refilters
        /// the mode and DMX-fail lists through UpdateMetData.
        /// </summary>
        public BrilavikDeviceVersion Version
        {
            get { return version; }
            set
            {
                if (Version.Compare(value) == false)
                {
                    version = value;
                    NotifyPropertyChanged("Version");
                    UpdateMetData();
                }
            }
        }
        protected BrilavikDeviceVersion bootVersion = new BrilavikDeviceVersion(0, 0);
        public BrilavikDeviceVersion BootVersion
        {
            get { return bootVersion; }
            set
            {
                if (BootVersion.Compare(value) == false)
                {
                    bootVersion = value;
                    NotifyPropertyChanged("BootVersion");
                }
            }
        }

        protected BrilavikDeviceVersion ledTableVersion = new BrilavikDeviceVersion(0, 0);
        public BrilavikDeviceVersion LedTableVersion
        {
            get { return ledTableVersion; }
            set
            {
                if (LedTableVersion.Compare(value) == false)
                {
                    ledTableVersion = value;
                    NotifyPropertyChanged("LedTableVersion");
                }
            }
        }

        /// <summary>
        /// Starts at 1.0. ModuleText becomes available only for protocol versions above 1.2 and is
        /// listed in UnAvailableFields otherwise.
        /// </summary>
        protected BrilavikDeviceVersion protocolVersion = new BrilavikDeviceVersion(1, 0);
        public BrilavikDeviceVersion ProtocolVersion
        {
            get { return protocolVersion; }
            set
            {
                if (ProtocolVersion.Compare(value) == false)
                {
                    protocolVersion = value;
                    if (ProtocolVersion?.IsHigherThan(new BrilavikDeviceVersion(1, 2)) == true)
                    {
                        if (UnAvailableFields.Contains(nameof(ModuleText)))
                        {
                            UnAvailableFields.Remove(nameof(ModuleText));
                        }
                    }
                    else
                    {
                        if (!UnAvailableFields.Contains(nameof(ModuleText)))
                        {
                            UnAvailableFields.Add(nameof(ModuleText));
                        }
                    }
                    NotifyPropertyChanged("ProtocolVersion");
                }
            }
        }

        /// <summary>
        /// Looks up the monitor type whose RefID is 8 and reads the MonitorParameters byte at its
        /// Index. Lifted comparisons against a null index are false, so a missing type, null
        /// parameters or an index past the array end all give 0. For example, index 3 with a 4-byte
        /// array returns byte 3.
        /// </summary>
        public int? HwRevision
        {
            get
            {
                int? index = DeviceType?.MonitorTypes?.FirstOrDefault(f => f.RefID == 8)?.Index;
                return index >= 0 && this.MonitorParameters?.Length > index
                    ? (int)MonitorParameters[index.Value]
                    : 0;
            }
        }

        /// <summary>
        /// Same lookup as HwRevision, but for the monitor type with RefID 7.
        /// </summary>
        public int? PcbRevision
        {
            get
            {
                int? index = DeviceType?.MonitorTypes?.FirstOrDefault(f => f.RefID == 7)?.Index;
                return index >= 0 && this.MonitorParameters?.Length > index
                    ? (int)MonitorParameters[index.Value]
                    : 0;
            }
        }



        protected BrilavikLinkCommands.AppState appState;
        /// <summary>
        /// A real change resets the isIdentify and isSpotOn counters to 0. This ends any identify
        /// state that Timer reacts to. It also raises notifications for both AppState and Image.
        /// </summary>
        public BrilavikLinkCommands.AppState AppState
        {
            get { return appState; }
            set
            {
                if (appState != value)
                {
                    appState = value;
                    isIdentify = 0;
                    isSpotOn = 0;
                    NotifyPropertyChanged("AppState");
                    NotifyPropertyChanged("Image");
                }

            }
        }

        /// <summary>
        /// Raw monitor bytes, read by HwRevision and PcbRevision. The setter raises no
        /// notification.
        /// </summary>
        protected byte[] monitorParameters;
        public byte[] MonitorParameters
        {
            get { return monitorParameters; }
            set
            {
                monitorParameters = value;
            }
        }
        /// <summary>
        /// Equals the number of ConfigN properties, Config1 through Config24.
        /// </summary>
        public const int MaxStaticRefs = 24;
        /// <summary>
        /// configParametersCopy keeps each byte's value from before its first edit, so ConfigSet
        /// can tell when an edit returns to it. Every dirty flag starts true, so a new module
        /// counts as out of sync until ClearDirtyConfig runs.
        /// </summary>
        protected byte[] configParameters = new byte[16];
        protected byte[] configParametersCopy = new byte[16];
        protected bool[] configParametersDirty = { true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true };
        /// <summary>
        /// One flag per config byte, set by MarkReceivedConfig when values arrive from the module.
        /// </summary>
        protected bool[] configParameterReceived = new bool[16];
        /// <summary>
        /// The setter swaps the array without touching the dirty flags, the saved copies or
        /// notifications.
        /// </summary>
        public byte[] ConfigParameters
        {
            get { return configParameters; }
            set
            {
                configParameters = value;
            }
        }

        /// <summary>
        /// Marks every config byte as in sync and notifies Config1 through Config16 and Image. It
        /// does not touch configParametersCopy, because ConfigSet refreshes that copy on the next
        /// first edit.
        /// </summary>
        public void ClearDirtyConfig()
        {
            for (int i = 0; i < configParametersDirty.Length; i++)
            {
                configParametersDirty[i] = false;
                NotifyPropertyChanged("Config" + (i + 1));
            }
            NotifyPropertyChanged("Image");
        }

        /// <summary>
        /// Marks the first amount slots as received, clamped to 16. A zero or negative amount
        /// changes nothing.
        /// </summary>
        public void MarkReceivedConfig(int amount)
        {
            int bound = amount;
            if (amount > configParameterReceived.Length)
            {
                bound = configParameterReceived.Length;
            }
            for (int i = 0; i < bound; i++)
            {
                configParameterReceived[i] = true;
            }
        }


        public void ClearReceivedConfig()
        {
            for (int i = 0; i < configParameterReceived.Length; i++)
            {
                configParameterReceived[i] = false;
            }
        }

        /// <summary>
        /// Counts the config types valid for this Version and requires that many leading received
        /// flags to be set. It checks the first Count flags, not the types' own Index values. It
        /// returns true when there are no such types or more than 16. Duplicate RefIDs in the
        /// filtered set make ToDictionary throw, and nothing here catches it. Example: with 5 valid
        /// types, the result is true once MarkReceivedConfig(5) has run.
        /// </summary>
        public bool IsConfigInitialised()
        {

            var configs = deviceType.ConfigTypes?.Where(w => this.Version.IsWithin(w.MinVersion, w.MaxVersion)).ToDictionary(k => k.RefID, v => v.Index);
            if (configs?.Count > 0 && configs?.Count > 0 && configs.Count <= configParameterReceived.Length)
            {
                return configParameterReceived.Take(configs.Count).All(cp => cp);
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// A module with no config map entries is never config-dirty, even though its dirty flags
        /// start true.
        /// </summary>
        public bool IsConfigDirty()
        {
            if (deviceTypeRefToIndex.Count > 0)
            {
                return configParametersDirty.Any(cp => cp);
            }
            return false;
        }

        public bool IsUpdated
        {
            get; set;
        }

        /// <summary>
        /// Flags every config byte as out of sync, for example to force a full rewrite, and
        /// notifies Config1 through Config16 and Image.
        /// </summary>
        public void MarkConfigDirty()
        {
            for (int i = 0; i < configParametersDirty.Length; i++)
            {
                configParametersDirty[i] = true;
                NotifyPropertyChanged("Config" + (i + 1));
            }
            NotifyPropertyChanged("Image");
        }
        public int ConfigCount()
        {
            return deviceTypeRefToIndex.Count;
        }


        /// <summary>
        /// Unknown RefIDs report not dirty.
        /// </summary>
        public bool IsDirtyByRef(int refID)
        {
            return deviceTypeRefToIndex.ContainsKey(refID) && configParametersDirty[deviceTypeRefToIndex[refID]];
        }

        /// <summary>
        /// Indexes at or beyond 16 report not dirty.
        /// </summary>
        public bool IsDirtyByIndex(int index)
        {
            return index < configParametersDirty.Length && configParametersDirty[index];
        }

        /// <summary>
        /// Writes newValue byte by byte starting at index and keeps per-byte dirty state against
        /// the saved copy. The first change to a clean byte saves the old value and marks it dirty.
        /// A change back to the saved value clears the flag. Any other change keeps it dirty.
        /// Example: byte 5 is clean at 10; setting 12 saves 10 and marks it dirty; setting 14 stays
        /// dirty; setting 10 again clears it.
        /// </summary>
        public void ConfigSet(int index, int? refID, byte[] newValue)
        {
            // A null array counts as length 0, so any index returns here without changes.
            if (index >= (configParameters?.Length ?? 0))
            {
                return;
            }
            // Each byte of a multi-byte value goes to its own slot, from index on.
            for (int i = 0; i < newValue.Length && index < configParameters.Length; i++, index++)
            {
                // Bytes equal to the current value are skipped completely, so they raise no
                // notification or Dirty event. Bytes past the end of the array are dropped by the
                // loop bound.
                if (newValue[i] != configParameters[index])
                {
                    if (configParametersDirty[index] == false)
                    {
                        configParametersCopy[index] = configParameters[index];
                        configParametersDirty[index] = true;
                        NotifyPropertyChanged("Image");
                    }
                    else if (newValue[i] == configParametersCopy[index])
                    {
                        configParametersDirty[index] = false;
                        NotifyPropertyChanged("Image");
                    }
                    configParameters[index] = newValue[i];
                    NotifyPropertyChanged("Config" + (index + 1));
                    // Raised once per changed byte, so a 2-byte value that changes both bytes
                    // fires Dirty twice.
                    OnDirtyChanged(new EventArgs());
                }
            }
        }

        /// <summary>
        /// Converts the display value to its storage bytes with GetConfigTypeStorageValue and
        /// writes them at the RefID's byte position. Unknown RefIDs are ignored.
        /// </summary>
        public void ConfigSetByRef(int refID, decimal value)
        {
            if (deviceTypeRefToIndex.ContainsKey(refID))
            {
                int index = deviceTypeRefToIndex[refID];
                ConfigSet(index, refID, BrilavikLinkDevices.GetConfigTypeStorageValue(refID, value));
            }
        }

        /// <summary>
        /// Passes every byte from the RefID's position to the end, and the converter reads what it
        /// needs. An unknown RefID returns 0, which looks the same as a stored zero.
        /// </summary>
        public decimal ConfigGetByRef(int refID)
        {
            if (deviceTypeRefToIndex.ContainsKey(refID))
            {
                int index = deviceTypeRefToIndex[refID];
                return BrilavikLinkDevices.GetConfigTypeDisplayValue(refID, configParameters.Skip(index)?.ToArray());
            }
            return 0;
        }

        /// <summary>
        /// Static, so every module resolves ConfigN through the same list: position 0 is Config1,
        /// and so on. The byte casts below cut RefIDs above 255; for example, 300 becomes 44.
        /// </summary>
        public static List<int> RefList = new List<int>();

        /// <summary>
        /// Writes only when the RefList position, the RefID mapping and ConfigTypes all exist and
        /// the displayed value differs. Rewriting an equal value therefore converts nothing and
        /// raises no events.
        /// </summary>
        public void ConfigSetterByRefList(byte idx, decimal value)
        {
            if (RefList?.Count > idx)
            {
                byte refId = (byte)RefList[idx];
                if (deviceTypeRefToIndex.TryGetValue(refId, out int i))
                {
                    if ((ConfigGetterByRefList(idx) != value) && DeviceType.ConfigTypes != null)
                    {
                        ConfigSet(i, refId, BrilavikLinkDevices.GetConfigTypeStorageValue(refId, value));
                    }
                }
            }
        }

        /// <summary>
        /// Returns 0 when the position is outside RefList, the RefID has no byte position, or the
        /// device type has no config types.
        /// </summary>
        private decimal ConfigGetterByRefList(byte idx)
        {
            if (RefList?.Count > idx)
            {
                byte refId = (byte)RefList[idx];
                if (DeviceType.ConfigTypes != null && deviceTypeRefToIndex.TryGetValue(refId, out int i))
                {
                    return BrilavikLinkDevices.GetConfigTypeDisplayValue(refId, configParameters.Skip(i)?.ToArray());
                }
            }
            return 0;
        }
        /// <summary>
        /// Config1 through Config24 expose RefList positions 0 through 23 as bindable decimal
        /// values. They are virtual so subclasses can replace them.
        /// </summary>
        public virtual decimal Config1
        {
            get => ConfigGetterByRefList(0);
            set => ConfigSetterByRefList(0, value);
        }
        public virtual decimal Config2
        {
            get => ConfigGetterByRefList(1);
            set => ConfigSetterByRefList(1, value);
        }

        public virtual decimal Config3
        {
            get => ConfigGetterByRefList(2);
            set => ConfigSetterByRefList(2, value);
        }
        public virtual decimal Config4
        {
            get => ConfigGetterByRefList(3);
            set => ConfigSetterByRefList(3, value);
        }
        public virtual decimal Config5
        {
            get => ConfigGetterByRefList(4);
            set => ConfigSetterByRefList(4, value);
        }
        public virtual decimal Config6
        {
            get => ConfigGetterByRefList(5);
            set => ConfigSetterByRefList(5, value);
        }
        public virtual decimal Config7
        {
            get => ConfigGetterByRefList(6);
            set => ConfigSetterByRefList(6, value);
        }
        public virtual decimal Config8
        {
            get => ConfigGetterByRefList(7);
            set => ConfigSetterByRefList(7, value);
        }
        public virtual decimal Config9
        {
            get => ConfigGetterByRefList(8);
            set => ConfigSetterByRefList(8, value);
        }
        public virtual decimal Config10
        {
            get => ConfigGetterByRefList(9);
            set => ConfigSetterByRefList(9, value);
        }
        public virtual decimal Config11
        {
            get => ConfigGetterByRefList(10);
            set => ConfigSetterByRefList(10, value);
        }
        public virtual decimal Config12
        {
            get => ConfigGetterByRefList(11);
            set => ConfigSetterByRefList(11, value);
        }
        public virtual decimal Config13
        {
            get => ConfigGetterByRefList(12);
            set => ConfigSetterByRefList(12, value);
        }
        public virtual decimal Config14
        {
            get => ConfigGetterByRefList(13);
            set => ConfigSetterByRefList(13, value);
        }
        public virtual decimal Config15
        {
            get => ConfigGetterByRefList(14);
            set => ConfigSetterByRefList(14, value);
        }
        public virtual decimal Config16
        {
            get => ConfigGetterByRefList(15);
            set => ConfigSetterByRefList(15, value);
        }
        public virtual decimal Config17
        {
            get => ConfigGetterByRefList(16);
            set => ConfigSetterByRefList(16, value);
        }
        public virtual decimal Config18
        {
            get => ConfigGetterByRefList(17);
            set => ConfigSetterByRefList(17, value);
        }
        public virtual decimal Config19
        {
            get => ConfigGetterByRefList(18);
            set => ConfigSetterByRefList(18, value);
        }
        public virtual decimal Config20
        {
            get => ConfigGetterByRefList(19);
            set => ConfigSetterByRefList(19, value);
        }
        public virtual decimal Config21
        {
            get => ConfigGetterByRefList(20);
            set => ConfigSetterByRefList(20, value);
        }
        public virtual decimal Config22
        {
            get => ConfigGetterByRefList(21);
            set => ConfigSetterByRefList(21, value);
        }
        public virtual decimal Config23
        {
            get => ConfigGetterByRefList(22);
            set => ConfigSetterByRefList(22, value);
        }
        public virtual decimal Config24
        {
            get => ConfigGetterByRefList(23);
            set => ConfigSetterByRefList(23, value);
        }


        #endregion

        #region Modulesettings

        protected byte mode;
        [Browsable(false)]
        public virtual byte Mode
        {
            get { return mode; }
            set
            {
                if (mode != value)
                    if (deviceType.Modes?.ContainsKey(value) == true)
                    {
                        mode = value;
                        NotifyPropertyChanged("ModeDeviceType");
                    }
            }
        }

        /// <summary>
        /// Writes the field directly, skipping the Modes check and any notification.
        /// </summary>
        public byte ModeOverrule { set { mode = value; } }

        /// <summary>
        /// Holds the mode last known to match the module. It is captured when ModeIsDirty is set to
        /// false from outside this class.
        /// </summary>
        protected byte? storedMode;
        private bool modeDirtySetLocaly;

        /// <summary>
        /// Packs the device type ID above the low byte. For example, DeviceTypeID 0x12 with mode 3
        /// gives 0x1203, or 4611. The setter uses only the low byte and computes the dirty flag
        /// against storedMode before the mode is applied.
        /// </summary>
        public virtual int ModeDeviceType
        {
            get { return Mode + (DeviceTypeID << 8); }
            set
            {
                byte newMode = (byte)(value & 0xFF);
                if (Mode != newMode)
                {
                    // The flag stays raised around the assignment so the ModeIsDirty setter does
                    // not treat it as a sync and overwrite storedMode with the old mode.
                    modeDirtySetLocaly = true;
                    ModeIsDirty = storedMode != newMode;
                    modeDirtySetLocaly = false;
                    NotifyPropertyChanged("Image");
                    OnDirtyChanged(new EventArgs());
                }
                Mode = newMode;
            }
        }

        /// <summary>
        /// Starts true, so a new module's mode counts as unconfirmed.
        /// </summary>
        private bool? modeIsDirty = true;
        [XmlIgnore]
        public virtual bool? ModeIsDirty
        {
            get { return modeIsDirty; }
            set
            {
                if (modeIsDirty != value)
                {
                    modeIsDirty = value;
                    if (value == false && !modeDirtySetLocaly)  // changed by PC
                    {
                        storedMode = mode;
                    }
                    NotifyPropertyChanged("Image");
                    NotifyPropertyChanged("ModeDeviceType");
                }
            }
        }

        public bool? adressModeIsBusy;

        [XmlIgnore]
        public virtual bool? AdressModeIsBusy
        {
            get { return adressModeIsBusy; }
            set
            {
                if (adressModeIsBusy != value)
                {
                    adressModeIsBusy = value;
                    NotifyPropertyChanged("AdressMode");
                    NotifyPropertyChanged("ModeDeviceType");
                }
            }
        }

        protected ushort? address;

        /// <summary>
        /// Recomputes AddressIsDirty against storedAddress and notifies on every assignment, even
        /// when the value is unchanged.
        /// </summary>
        public virtual ushort? Address
        {
            get { return address; }
            set
            {
                if (address != value)
                {
                    address = value;
                }
                AddressIsDirty = storedAddress != address;
                NotifyPropertyChanged("Address");
                NotifyPropertyChanged("Image");
            }
        }
        [XmlIgnore]
        public virtual ushort? AddressLocal => address;

        /// <summary>
        /// Passes straight through to Address, so it follows the same dirty tracking.
        /// </summary>
        [XmlIgnore]
        public virtual ushort? AddressDisplay
        {
            get => Address;
            set => Address = value;
        }


        /// <summary>
        /// Adds the value stored for the current mode in deviceType.Modes to the start address. For
        /// example, address 100 with a mode value of 6 gives 106. A null address stays null, and a
        /// mode with no entry returns the start address unchanged.
        /// </summary>
        [XmlIgnore]
        public virtual ushort? EndAddress => address.HasValue && deviceType.Modes != null && deviceType.Modes.TryGetValue(mode, out int modeValue)
                                                        ? (ushort)(address + modeValue)
                                                        : address;

        protected byte busAddress;
        public virtual byte BusAddress
        {
            get { return busAddress; }
            // Any change of bus address counts as dirty, with no comparison against a stored
            // value.
            set
            {
                if (busAddress != value)
                {
                    busAddress = value;
                    AddressIsDirty = true;
                    NotifyPropertyChanged("BusAddress");
                }
            }
        }

        /// <summary>
        /// Combines the 9-bit address with the bus address shifted above it. For example, bus 2 and
        /// address 100 give 2*512+100 = 1124. The setter splits it back: 1124 &amp; 0x1FF = 100 and
        /// 1124 &gt;&gt; 9 = 2. Bus values of 128 or more do not fit and wrap in the ushort cast,
        /// while the setter can produce at most 127. Assigning null sets the address to 0, leaves
        /// busAddress as it is, and skips all notifications and dirty checks.
        /// </summary>
        public virtual ushort? AddressTotal
        {
            get
            {
                if (address == null)
                {
                    return address;
                }
                else
                {
                    int tmp = address ?? 0;
                    int bus = busAddress << 9;
                    tmp = tmp + bus;
                    return (ushort)tmp;
                }
            }
            set
            {
                if (value == null)
                {
                    address = 0;
                }
                else
                {
                    address = (ushort)((ushort)value & 0x01FF);
                    busAddress = (byte)((ushort)value >> 9);
                    NotifyPropertyChanged("AddressDisplay");
                }
            }
        }

        protected bool addressTotalFromModule;

        public bool AddressTotalFromModule
        {
            get { return addressTotalFromModule; }
            set { addressTotalFromModule = value; }
        }

        protected bool? addressIsDirty;
        protected ushort? storedAddress;
        /// <summary>
        /// Setting false, from any caller, records the current address as storedAddress. Later
        /// Address assignments are compared against it.
        /// </summary>
        public virtual bool? AddressIsDirty
        {
            get { return addressIsDirty; }
            set
            {
                if (addressIsDirty != value)
                {
                    addressIsDirty = value;
                    if (value == false)
                    {
                        storedAddress = address;
                    }
                    NotifyPropertyChanged("AdressMode");
                    NotifyPropertyChanged("ModeDeviceType");
                    OnDirtyChanged(new EventArgs());
                }
            }
        }

        /// <summary>
        /// Packs two 4-bit settings: the low nibble is the power-up behaviour and the high nibble
        /// is the normal behaviour.
        /// </summary>
        protected byte dmxFail;

        public byte DmxFail
        {
            get { return dmxFail; }
            set
            {
                if (dmxFail != value)
                {
                    dmxFail = value;
                    NotifyPropertyChanged("DmxFailPowerUpDeviceType");
                    NotifyPropertyChanged("DmxFailNormalDeviceType");
                }
            }
        }
        protected byte? storedDmxFailPowerUp;
        private bool dmxFailDirtySetLocaly;

        /// <summary>
        /// Follows the same pattern as ModeIsDirty. Setting false from outside makes the current
        /// power-up nibble the stored baseline.
        /// </summary>
        public bool? DmxFailPowerUpIsDirty
        {
            get { return dmxFailPowerUpIsDirty; }
            set
            {
                if (dmxFailPowerUpIsDirty != value)
                {
                    dmxFailPowerUpIsDirty = value;
                    if (value == false && !dmxFailDirtySetLocaly)  // changed by PC
                    {
                        storedDmxFailPowerUp = DmxFailPowerUp;
                    }
                    NotifyPropertyChanged("Image");
                    NotifyPropertyChanged("DmxFailPowerUpDeviceType");
                    OnDirtyChanged(new EventArgs());
                }
            }
        }

        /// <summary>
        /// The setter keeps the high nibble and adds the value, so it expects 0 to 15. For example,
        /// dmxFail 0x30 with 2 set gives 0x32. Larger values carry into the normal nibble. The
        /// setter raises no notification.
        /// </summary>
        public byte DmxFailPowerUp
        {
            get { return (byte)(dmxFail & 0x0F); }
            set { dmxFail = (byte)((dmxFail & 0xF0) + value); }
        }

        /// <summary>
        /// Same packing as ModeDeviceType, but only the low nibble of the incoming value is used.
        /// For example, DeviceTypeID 0x12 with power-up 2 gives 0x1202.
        /// </summary>
        public virtual int DmxFailPowerUpDeviceType
        {
            get { return DmxFailPowerUp + (DeviceTypeID << 8); }
            set
            {
                byte newMode = (byte)(value & 0x0F);
                if (DmxFailPowerUp != newMode)
                {
                    dmxFailDirtySetLocaly = true;
                    this.DmxFailPowerUpIsDirty = storedDmxFailPowerUp != newMode;
                    dmxFailDirtySetLocaly = false;
                    NotifyPropertyChanged("Image");
                }
                DmxFailPowerUp = newMode;
            }
        }

        private bool? dmxFailPowerUpIsDirty = true;
        private bool? dmxFailNormalIsDirty = true;

        public bool? DmxFailNormalIsDirty
        {
            get { return dmxFailNormalIsDirty; }
            set
            {
                if (dmxFailNormalIsDirty != value)
                {
                    dmxFailNormalIsDirty = value;
                    if (value == false && !dmxFailDirtySetLocaly)  // changed by PC
                    {
                        storedDmxFailNormal = DmxFailNormal;
                    }
                    NotifyPropertyChanged("Image");
                    NotifyPropertyChanged("DmxFailNormalDeviceType");
                    OnDirtyChanged(new EventArgs());
                }
            }
        }

        /// <summary>
        /// Reads the high nibble; for example, 0x32 gives 3. The setter shifts the value into the
        /// high nibble, and the byte cast drops bits beyond 8.
        /// </summary>
        public byte DmxFailNormal
        {
            get { return (byte)((dmxFail & 0xF0) >> 4); }
            set { dmxFail = (byte)((dmxFail & 0x0F) + (value << 4)); }
        }
        protected byte? storedDmxFailNormal;
        /// <summary>
        /// Mirrors DmxFailPowerUpDeviceType for the high nibble, with the same local-flag handling
        /// around the dirty check.
        /// </summary>
        public virtual int DmxFailNormalDeviceType
        {
            get { return DmxFailNormal + (DeviceTypeID << 8); }
            set
            {
                byte newMode = (byte)(value & 0x0F);
                if (DmxFailNormal != newMode)
                {
                    dmxFailDirtySetLocaly = true;
                    this.DmxFailNormalIsDirty = storedDmxFailNormal != newMode;
                    dmxFailDirtySetLocaly = false;
                    NotifyPropertyChanged("Image");
                }
                DmxFailNormal = newMode;
            }
        }

        /// <summary>
        /// storedModuleText is the last text known to match the module, kept without NUL characters
        /// so it compares directly with ModuleText.
        /// </summary>
        private bool? moduleTextIsDirty = true;
        protected string storedModuleText;

        public bool? ModuleTextIsDirty
        {
            get { return moduleTextIsDirty; }
            set
            {
                if (moduleTextIsDirty != value)
                {
                    moduleTextIsDirty = value;
                    if (value == false && ModuleText != null)  // Geladen of naar module verzonden
                    {
                        storedModuleText = ModuleText.Replace("\0", string.Empty);
                    }
                    NotifyPropertyChanged("ModuleText");
                    OnDirtyChanged(new EventArgs());
                }
            }
        }


        protected string moduleText = string.Empty;
        /// <summary>
        /// Cuts the text to 16 characters and then removes NULs, so padded text ends up shorter.
        /// For example, "Stage" followed by three NULs becomes "Stage". The dirty field is written
        /// directly, without going through ModuleTextIsDirty, and then a single notification and
        /// Dirty event are raised.
        /// </summary>
        public string ModuleText
        {
            get { return moduleText; }
            set
            {
                if (value != moduleText)
                {
                    if (!string.IsNullOrEmpty(value) && value.Length > 16)
                    {
                        moduleText = value.Substring(0, 16);
                    }
                    else
                    {
                        moduleText = value;
                    }
                    if(moduleText != null)
                    {
                        moduleText = moduleText.Replace("\0", string.Empty);
                    }
                    if (moduleText == storedModuleText)
                    {
                        moduleTextIsDirty = false;
                    }
                    else
                    {
                        moduleTextIsDirty = true;
                    }
                    NotifyPropertyChanged("ModuleText");
                    OnDirtyChanged(new EventArgs());
                }
            }
        }

        /// <summary>
        /// The range is invalid only when EndAddress is above 0x200 (512). For example, 510 with a
        /// mode value of 6 ends at 516 and is invalid, while exactly 512 is valid. A null
        /// EndAddress makes the comparison false, so it counts as valid.
        /// </summary>
        public virtual bool IsAddressRangeValid => !(EndAddress > 0x200);

        #endregion
        #region Datamonitoring



        /// <summary>
        /// The setter stores value*60 and the getter returns that product, so setting 5 reads back
        /// as 300. Timer reads this counter to decide on image refreshes.
        /// </summary>
        protected int isIdentify;
        [Browsable(false), XmlIgnore]
        public virtual int IsIdentify
        {
            get { return isIdentify; }
            set { isIdentify = value * 60; }
        }

        protected bool isUpdating;
        [Browsable(false), XmlIgnore]
        public virtual bool IsUpdating
        {
            get { return isUpdating; }
            set
            {
                if (isUpdating != value)
                {
                    isUpdating = value;
                    NotifyPropertyChanged("Image");
                }
            }
        }

        public bool IsBookmarked
        {
            get; set;
        }

        protected int isSpotOn;
        /// <summary>
        /// Scaled by 60 in the same way as IsIdentify, and reset to 0 on any AppState change.
        /// </summary>
        [Browsable(false), XmlIgnore]
        public virtual int IsSpotOn
        {
            get { return isSpotOn; }
            set { isSpotOn = value * 60; }
        }

        protected bool comOK = true;
        [XmlIgnore]
        public virtual bool ComOK
        {
            get { return comOK; }
            set
            {
                if (comOK != value)
                {
                    comOK = value;
                    NotifyPropertyChanged("Image");
                }
            }
        }

        /// <summary>
        /// A percentage from 0 to 100 of the successful samples in qualityBfr, recomputed by
        /// SetComQuality.
        /// </summary>
        private int comQuality;
        [XmlIgnore]
        public virtual int ComQuality => comQuality;

        private const int maxQualityBfr = 20;
        /// <summary>
        /// Starts with three successes, so a new module reports 100 until samples arrive. It grows
        /// to at most maxQualityBfr entries and is then reused as a ring.
        /// </summary>
        private List<int> qualityBfr = new List<int>() { 1, 1, 1 };
        private int qualityIndex;
        private int qualitySuccesses;
        private int qualityFails;
        /// <summary>
        /// Appends until the buffer holds 20 entries, then overwrites the oldest one. When the
        /// count reaches 20, 20 % 20 resets qualityIndex to 0, which is the oldest slot.
        /// </summary>
        private void AddQuality(bool ok)
        {
            if (qualityBfr.Count < maxQualityBfr)
            {
                qualityBfr.Add(ok ? 1 : 0);
                qualityIndex = qualityBfr.Count % maxQualityBfr;
            }
            else
            {
                qualityBfr[qualityIndex] = ok ? 1 : 0;
                qualityIndex = (qualityIndex + 1) % maxQualityBfr;
            }
        }
        /// <summary>
        /// Weights streaks by adding 1, 2, 3 and then 4 samples per call for consecutive results of
        /// the same kind, and a result of the other kind restarts the streak. Example from a new
        /// buffer [1,1,1]: one failure adds one 0 and gives 300/4 = 75, and a second failure adds
        /// two 0s and gives 300/6 = 50. Integer division rounds down.
        /// </summary>
        public void SetComQuality(bool ok)
        {
            if (ok)
            {
                qualityFails = 0;
                if (qualitySuccesses < 4)
                {
                    qualitySuccesses++;
                }
                for (int i = 0; i < qualitySuccesses; i++)
                {
                    AddQuality(true);
                }
            }
            else
            {
                qualitySuccesses = 0;
                if (qualityFails < 4)
                {
                    qualityFails++;
                }
                for (int i = 0; i < qualityFails; i++)
                {
                    AddQuality(false);
                }
            }
            int comQualityTmp = (qualityBfr.Sum() * 100) / qualityBfr.Count;
            if (comQualityTmp != comQuality)
            {
                comQuality = comQualityTmp;
                NotifyPropertyChanged(nameof(ComQuality));
            }
        }

        protected bool expand = true;
        public virtual bool Expand
        {
            get { return expand; }
            set
            {
                if (expand != value)
                {
                    expand = value;
                    NotifyPropertyChanged("Expand");
                }
            }
        }

        /// <summary>
        /// A module is visible only when every ancestor is expanded. Its own Expand flag does not
        /// affect its own visibility.
        /// </summary>
        private bool GetModuleVisible(BrilavikLinkModule module)
        {
            var vis = true;
            if (module.ParentDevice != null)
            {
                if (!module.ParentDevice.Expand)
                {
                    return false;
                }
                vis = GetModuleVisible(module.ParentDevice);
            }
            return vis;
        }

        public virtual bool IsVisible => GetModuleVisible(this);

        /// <summary>
        /// Walks the parent chain and adds one per ancestor. It returns 0 for a root module.
        /// </summary>
        private int GetModuleLevel(BrilavikLinkModule module, ref int level)
        {
            if (module.ParentDevice != null)
            {
                level += 1;
                return GetModuleLevel(module.ParentDevice, ref level);
            }
            return level;
        }

        protected int moduleLevel;
        /// <summary>
        /// Changed only by the ParentDevice setter, and raises no notification.
        /// </summary>
        public virtual int ModuleLevel
        {
            get { return moduleLevel; }
            private set
            {
                if (moduleLevel != value)
                {
                    moduleLevel = value;
                }
            }
        }

        protected int? sortOrderNr = 0;
        public virtual int? SortOrderNr
        {
            get { return sortOrderNr; }
            set
            {
                if (sortOrderNr != value)
                {
                    sortOrderNr = value;
                }
            }
        }

        /// <summary>
        /// Replaced by the constructor argument. DeviceTypeID and DeviceTypeName fall back to 0 and
        /// "??" if it is null.
        /// </summary>
        private DeviceTypeDef deviceType = BrilavikLinkDevices.EmptyDeviceTypeDef;
        public DeviceTypeDef DeviceType => deviceType;

        public ushort DeviceTypeID => deviceType?.DeviceTypeID ?? 0;

        public string DeviceTypeName => deviceType?.Name ?? "??";

        [Browsable(false)]
        public virtual List<byte> BroadcastDeviceTypes
        {
            get => broadcastDeviceTypes;
        }

        /// <summary>
        /// Starts with a single entry, the broadcast device type, and the getter returns this same
        /// list instance.
        /// </summary>
        private List<byte> broadcastDeviceTypes = new List<byte>() { (byte)BrilavikLinkDevices.DeviceTypes.Broadcast };


        /// <summary>
        /// Counted in Timer ticks. Timer decrements it, the setter multiplies by 60 and the getter
        /// divides by 60 rounding down. For example, setting 2 stores 120, and after 61 Timer calls
        /// the getter reports 59/60 = 0.
        /// </summary>
        private int upLinkDisable;

        public virtual int UpLinkDisable
        {
            get => upLinkDisable / 60;
            set => upLinkDisable = value * 60;
        }

        /// <summary>
        /// When called off the SynchronizeInvoke thread, it re-invokes itself through Invoke, which
        /// blocks until the target thread has run it. Failures there are logged and not rethrown.
        /// </summary>
        protected void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                if (SynchronizeInvoke != null && SynchronizeInvoke.InvokeRequired)
                {
                    var d = new Action<string>(NotifyPropertyChanged);

                    try
                    {
                        SynchronizeInvoke.Invoke(d, new object[] { info });
                    }
                    catch (Exception ex)
                    {
                        Log.Instance.LogError($"NotifyPropertyChanged fail: {ex.Message} ({info})");
                    }
                }
                else
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(info));
                }
            }
        }

        public delegate void DirtyEventHandler(object sender, EventArgs e);

        /// <summary>
        /// Raises nothing when SynchronizeInvoke is null. Subscribers receive a new EventArgs
        /// rather than the one passed in.
        /// </summary>
        protected virtual void OnDirtyChanged(EventArgs e)
        {
            if (Dirty != null && SynchronizeInvoke != null)
            {
                if (SynchronizeInvoke.InvokeRequired)
                {
                    var d = new Action<EventArgs>(OnDirtyChanged);
                    try
                    {
                        SynchronizeInvoke.Invoke(d, new object[] { e });
                    }
                    catch (Exception ex)
                    {
                        Log.Instance.LogError($"Dirty fail: {ex.Message} ({e})");
                    }
                }
                else
                {
                    Dirty(this, new EventArgs());
                }
            }
        }
        /// <summary>
        /// Static, so one handler receives dirty changes from all modules, and the sender
        /// identifies which one changed.
        /// </summary>
        public static event DirtyEventHandler Dirty;

        /// <summary>
        /// Marshals like OnDirtyChanged and is likewise skipped when SynchronizeInvoke is null.
        /// </summary>
        protected virtual void OnSelectChanged(EventArgs e)
        {
            if (Select != null && SynchronizeInvoke != null)
            {
                if (SynchronizeInvoke.InvokeRequired)
                {
                    var d = new Action<EventArgs>(OnSelectChanged);
                    try
                    {
                        SynchronizeInvoke.Invoke(d, new object[] { e });
                    }
                    catch (Exception ex)
                    {
                        Log.Instance.LogError($"Select fail: {ex.Message} ({e})");
                    }
                }
                else
                {
                    Select(this, new EventArgs());
                }
            }
        }

        protected bool discoverReady;
        [XmlIgnore]
        public bool DiscoverReady
        {
            get => discoverReady;
            set
            {
                if (discoverReady != value)
                {
                    discoverReady = value;
                    // Notifies Image, because discovery state affects the drawn image.
                    NotifyPropertyChanged(nameof(Image));
                }
            }
        }

        /// <summary>
        /// Tells the caller how much of the display to refresh after a Timer tick. This base class
        /// returns only None or Image.
        /// </summary>
        public enum UpdateState
        {
            None,
            Image,
            Row,
            Grid
        }

        /// <summary>
        /// Shared by all instances and used here only to invent IDs in the constructor.
        /// </summary>
        private static Random rnd = new Random();
        /// <summary>
        /// Remembers whether identify was active on the previous tick, so one more Image update
        /// follows after it ends.
        /// </summary>
        private bool blinkActive;

        /// <summary>
        /// Resets or advances timerPrs and counts upLinkDisable down toward 0. It returns Image
        /// while isIdentify is positive and on the first call after it returns to 0, so the image
        /// can revert. Subclasses override this and can return Row or Grid.
        /// </summary>
        public virtual UpdateState Timer(bool sync = false)
        {
            UpdateState update = UpdateState.None;
            if (sync)
            {
                timerPrs = 0;
            }
            else
            {
                timerPrs++;
            }

            if (upLinkDisable > 0)
            {
                upLinkDisable--;
            }

            var isIdentifiedNow = isIdentify > 0;
            if(blinkActive || isIdentifiedNow)
            {
                update = UpdateState.Image;
            }
            blinkActive = isIdentifiedNow;

            return update;
        }


        /// <summary>
        /// Finds the public property by name through reflection. Single throws if no property or
        /// more than one property has that name, and a null item throws on GetType.
        /// </summary>
        public static object GetPropertyValue(object item, string propertyName)
        {
            return item.GetType().GetProperties().Single(pi => pi.Name == propertyName).GetValue(item, null);
        }


        public virtual bool IsNewForParent { get { return false; } }

        /// <summary>
        /// Appends the ID as 8 hex digits; for example, ID 6699 gives "00001A2B".
        /// </summary>
        public override string ToString()
        {
            return this.DeviceType.ToString() + " : " + this.DeviceID.ToString("X8");
        }

        /// <summary>
        /// The list can be replaced and is not linked to ParentDevice. Keeping the two in step is
        /// up to the code that builds the tree.
        /// </summary>
        protected List<BrilavikLinkModule> childModules = new List<BrilavikLinkModule>();
        public List<BrilavikLinkModule> ChildModules
        {
            get => childModules;
            set => childModules = value;
        }

        /// <summary>
        /// Length of the current failure streak, capped at 4 by SetComQuality and reset by any
        /// success.
        /// </summary>
        [XmlIgnore]
        public int QualityFails
        {
            get { return qualityFails; }
        }
        #endregion
    }
}
