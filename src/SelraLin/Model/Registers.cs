using System;

namespace SelraLin.Model
{
    /// <summary>
    /// Flags to mask the register address
    /// </summary>
    [Flags]
    public enum RegisterType
    {
        /// <summary>
        /// Configuration setting
        /// </summary>
        ConfigSetting = 0x0001,

        /// <summary>
        /// Base setting
        /// </summary>
        BaseSetting = 0x0002,

        /// <summary>
        /// I/O Monitor
        /// </summary>
        IoMonitor = 0x0004,

        /// <summary>
        /// IO Actions
        /// </summary>
        IoAction = 0x0008,
        /// <summary>
        /// Poll Register
        /// </summary>
        PollRegister = 0x0010,

        /// <summary>
        /// Digital Input
        /// </summary>
        DigitalInputs = 0x0020,

        /// <summary>
        /// Encoders
        /// </summary>
        Encoders = 0x0040,

        /// <summary>
        /// Timers
        /// </summary>
        Timers = 0x0080,

        /// <summary>
        /// LEDs
        /// </summary>
        LedOutputs = 0x0100,

        /// <summary>
        /// Relays
        /// </summary>
        Relays = 0x0200,

        /// <summary>
        /// Slaves
        /// </summary>
        Slaves = 0x0400,

        /// <summary>
        /// Firmware information
        /// </summary>
        FwInfo = 0x0800,

        /// <summary>
        /// Register to read led dmx values 
        /// </summary>
        LedOutputsActual = 0x1000,
    }

    /// <summary>
    /// Register access levels
    /// </summary>
    public enum RegisterAccess
    {
        /// <summary>
        /// Read write config setting
        /// </summary>
        ReadWriteSetting = 0,

        /// <summary>
        /// Read setting
        /// </summary>
        ReadSetting = 1,

        /// <summary>
        /// read write state
        /// </summary>
        ReadWriteState = 2,

        /// <summary>
        /// read action state
        /// </summary>
        ReadActionState = 3,
    }
}
