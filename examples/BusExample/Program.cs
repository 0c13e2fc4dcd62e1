/*
 * Drives two simulated devices on a SimulatedLinkBus through BrilavikLinkTransport and prints each
 * frame the transport reports along with each decoded reply. The devices are added and the bus is
 * opened before the transport is built on it. Each device is asked for its version, state and
 * address. The first device then gets a new address and mode, is read back, and has its monitor
 * bytes decoded by its device type. A last request goes to an ID that no device owns.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using SpotManager.BrilavikLink;
using Stubs;

namespace BusExample
{
    /// <summary>
    /// Two simulated devices on the stand-in bus (stubs/SimulatedLinkBus.cs), asked through
    /// BrilavikLinkTransport as a caller asks real ones.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // Main is synchronous, so it blocks on the task, and an exception from Run arrives
            // wrapped in an AggregateException.
            Run().Wait();
        }

        private static async Task Run()
        {
            var bus = new SimulatedLinkBus();
            bus.Devices.Add(new SimulatedLinkBus.Device(0x01, 0x00001001) { Monitor = new byte[] { 24, 35, 41 } });
            bus.Devices.Add(new SimulatedLinkBus.Device(0x04, 0x00004002) { AppVersion = new BrilavikLinkVersion(2, 1), Monitor = new byte[] { 12, 0xFF, 38, 44 } });
            await bus.Open();

            var transport = new BrilavikLinkTransport(bus);
            transport.MasterLinkMonitor_Event += (sender, e) =>
                Console.WriteLine($"  {e.Direction} try {e.Retry} {e.OkString,-3} {e.Command,-16} {e.DeviceIDHex} {e.DataString}");

            foreach (SimulatedLinkBus.Device device in bus.Devices)
            {
                // The module passed with each request is the object whose ComQuality is printed
                // afterwards; the later requests pass null instead.
                var module = new BrilavikLinkModule(BrilavikLinkDevices.GetDeviceTypeDef(device.DeviceType), device.DeviceID);
                BrilavikLinkCmdFrame state = await transport.SendUnicast(BrilavikLinkCommands.Request_VersionState(device.DeviceType, device.DeviceID), module);
                BrilavikLinkCmdFrame addressMode = await transport.SendUnicast(BrilavikLinkCommands.Request_AddressModeGet(device.DeviceType, device.DeviceID), module);
                // In a VersionState reply, indices 2 and 3 hold the application version and index
                // 6 the app state. In an AddressModeGet reply, indices 4 and 5 hold the address as
                // a big-endian 16-bit value and index 6 holds the mode.
                Console.WriteLine($"{module}: application V{state.Arguments[2]}.{state.Arguments[3]}, {(BrilavikLinkCommands.AppState)state.Arguments[6]}, " +
                    $"address {BrilavikLinkDevices.ReadIntFromByteArray(addressMode.Arguments, 4, 2, false)}, mode {addressMode.Arguments[6]}, com quality {module.ComQuality}%");
            }

            SimulatedLinkBus.Device spot = bus.Devices[0];
            // In this layout 10 is the address and 1 the mode, which the following AddressModeGet
            // is expected to return.
            await transport.SendUnicast(BrilavikLinkCommands.Request_AddressModeSet(spot.DeviceType, spot.DeviceID, 0, 10, 1, 0), null);
            BrilavikLinkCmdFrame readBack = await transport.SendUnicast(BrilavikLinkCommands.Request_AddressModeGet(spot.DeviceType, spot.DeviceID), null);
            Console.WriteLine($"After AddressModeSet: address {BrilavikLinkDevices.ReadIntFromByteArray(readBack.Arguments, 4, 2, false)}, mode {readBack.Arguments[6]}");

            BrilavikLinkCmdFrame monitor = await transport.SendUnicast(BrilavikLinkCommands.Request_Monitor(spot.DeviceType, spot.DeviceID), null);
            foreach (var monitorRef in BrilavikLinkDevices.GetDeviceTypeDef(spot.DeviceType).MonitorTypes)
            {
                // Each monitor type's bytes start at its Index in the reply, so the arguments are
                // skipped to that offset before the value is read. The warning flag is set when
                // the value lies outside the type's limits.
                string value = BrilavikLinkDevices.GetMonitorTypeValue(monitorRef.RefID, monitor.Arguments.Skip(monitorRef.Index).ToArray(), out bool warning);
                Console.WriteLine($"  {BrilavikLinkDevices.GetMonitorTypeHeader(monitorRef.RefID),-14} {value}{(warning ? " (warning)" : "")}");
            }

            Console.WriteLine("Asking an ID that is not on the bus:");
            BrilavikLinkCmdFrame none = await transport.SendUnicast(BrilavikLinkCommands.Request_VersionState(0x01, 0x0000DEAD), null);
            // A missing reply comes back as null and is printed that way.
            Console.WriteLine($"Reply: {(none == null ? "null" : none.ToString())}");

            transport.Dispose();
        }
    }
}
