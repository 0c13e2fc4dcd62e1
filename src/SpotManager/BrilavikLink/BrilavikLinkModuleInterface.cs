/*
 * Declares read-only properties for a module's identity, versions, mode, status bytes and
 * configuration bytes, plus a separate interface with a settable list of child modules, so that
 * modules can be arranged as a tree.
 */
using System;
using System.Collections.Generic;


namespace SpotManager.BrilavikLink
{
    /// <summary>
    /// BrilavikLink module interface
    /// </summary>
    public interface IBrilavikLinkModuleExport
    {
        uint DeviceID { get; }
        /// <summary>
        /// These two nullable values can be absent, unlike DeviceID, which always has a number.
        /// </summary>
        uint? ParentDeviceID { get; }
        ushort? Address { get; }
        ushort DeviceTypeID { get; }
        BrilavikDeviceVersion Version { get; }
        BrilavikDeviceVersion BootVersion { get; }
        BrilavikDeviceVersion LedTableVersion { get; }
        BrilavikDeviceVersion ProtocolVersion { get; }
        byte Mode { get; }
        byte DmxFail { get; }
        string ModuleText { get; }
        int ModuleLevel { get; }
        bool IsBookmarked { get; }
        byte[] ConfigParameters { get; }
    }

    /// <summary>
    /// Module level interface
    /// </summary>
    public interface IModuleLevel
    {
        List<BrilavikLinkModule> ChildModules { get; set; }
    }
}
