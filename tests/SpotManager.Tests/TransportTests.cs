/*
 * Drives BrilavikLinkTransport against a SimulatedLinkBus that starts with one device of type 0x01
 * at ID 0x100, and records every frame the transport reports through its monitor event. The tests
 * split that log into sent and received entries and check retries, reply matching, the module's
 * link quality, broadcasts, stream framing, checksum rejection, detaching on dispose and the
 * optional transmit dump file. Several tests script replies by handling the monitor event for each
 * outgoing frame and delivering text on the bus in response.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SpotManager.BrilavikLink;
using SpotManager.Export;
using Stubs;
using Xunit;

namespace SpotManager.Tests
{
    /// <summary>
    /// Job 3: BrilavikLinkTransport talking to devices on the simulated bus.
    /// </summary>
    public class TransportTests
    {
        private readonly SimulatedLinkBus bus = new SimulatedLinkBus();
        private readonly BrilavikLinkTransport transport;
        private readonly List<BrilavikLinkMasterMonitorEventArgs> monitor = new List<BrilavikLinkMasterMonitorEventArgs>();

        public TransportTests()
        {
            // This device answers version requests using the AppVersion set here; tests add
            // further devices when they need them.
            bus.Devices.Add(new SimulatedLinkBus.Device(0x01, 0x100) { AppVersion = new BrilavikLinkVersion(2, 5) });
            transport = new BrilavikLinkTransport(bus);
            // The handler is attached before any send, so every Tx and Rx entry is captured in
            // order.
            transport.MasterLinkMonitor_Event += (sender, e) => monitor.Add(e);
        }

        /// <summary>
        /// The log is split on the Rx flag, and the number of Sent entries shows how many tries a
        /// send made.
        /// </summary>
        private List<BrilavikLinkMasterMonitorEventArgs> Sent => monitor.Where(m => !m.Rx).ToList();

        private List<BrilavikLinkMasterMonitorEventArgs> Received => monitor.Where(m => m.Rx).ToList();

        [Fact]
        public async Task UnicastIsAnsweredAndMatched()
        {
            var module = new BrilavikLinkModule(BrilavikLinkDevices.GetDeviceTypeDef(0x01), 0x100);

            BrilavikLinkCmdFrame reply = await transport.SendUnicast(BrilavikLinkCommands.Request_VersionState(0x01, 0x100), module);

            Assert.NotNull(reply);
            Assert.True(reply.IsResponse);
            Assert.Equal(BrilavikLinkCommands.CmdFrame_Cmds.VersionStateReq, reply.Command);
            // These are the exact argument bytes of the simulated device's answer.
            Assert.Equal(new byte[] { 1, 0, 2, 5, 0, 1, 1, 1, 3 }, reply.Arguments);
            Assert.True(module.ComOK);
            // An answer on the first try gives ComOK true and a ComQuality of 100.
            Assert.Equal(100, module.ComQuality);
            Assert.False(module.IsUpdating);
            Assert.Single(Sent);
            BrilavikLinkMasterMonitorEventArgs rx = Assert.Single(Received);
            Assert.True(rx.Ok);
            Assert.Equal("CMD", rx.Type);
            // DeviceIDHex is the ID as eight hex digits, so 0x100 gives "00000100".
            Assert.Equal("00000100", rx.DeviceIDHex);
        }

        [Fact]
        public async Task RequestOfTypeZeroMatchesAReplyOfAnyType()
        {
            // Device type 0x00 in the request matches a reply of any type. The type 0x01 device's
            // answer is accepted on the first try, and a null module is allowed.
            BrilavikLinkCmdFrame reply = await transport.SendUnicast(BrilavikLinkCommands.Request_AddressModeGet(0x00, 0x100), null);

            Assert.Equal(0x01, reply.DeviceType);
            Assert.Single(Sent);
        }

        [Fact]
        public async Task AbsentDeviceIsTriedThreeTimes()
        {
            var module = new BrilavikLinkModule(BrilavikLinkDevices.GetDeviceTypeDef(0x01), 0x999);

            BrilavikLinkCmdFrame reply = await transport.SendUnicast(BrilavikLinkCommands.Request_VersionState(0x01, 0x999), module);

            Assert.Null(reply);
            // No device has ID 0x999, so three tries are logged with Retry 0, 1 and 2, nothing is
            // received, and the module ends with ComOK false and ComQuality 33.
            Assert.Equal(new[] { 0, 1, 2 }, Sent.Select(m => m.Retry));
            Assert.Empty(Received);
            Assert.False(module.ComOK);
            Assert.Equal(33, module.ComQuality);
        }

        [Fact]
        public async Task ReplyOfAnotherCommandIsNotAMatch()
        {
            // Each try is answered with the request's ID but another command.
            transport.MasterLinkMonitor_Event += (sender, e) =>
            {
                // Each try is answered with a Null response that carries its sequence ID. Because
                // the command is not Monitor, no answer counts as a match and all three tries are
                // sent. The last reply is still returned and leaves the module ComOK with quality
                // 33.
                if (!e.Rx)
                    bus.Deliver(BrilavikLinkCommands.Response_Null(0x01, e.BrilavikLinkCmdFrame.SeqID, 0x999).ToString());
            };
            var module = new BrilavikLinkModule(BrilavikLinkDevices.GetDeviceTypeDef(0x01), 0x999);

            BrilavikLinkCmdFrame reply = await transport.SendUnicast(BrilavikLinkCommands.Request_Monitor(0x01, 0x999), module);

            Assert.Equal(3, Sent.Count);
            Assert.Equal(BrilavikLinkCommands.CmdFrame_Cmds.Null, reply.Command);
            Assert.True(module.ComOK);
            Assert.Equal(33, module.ComQuality);
        }

        [Fact]
        public async Task MismatchThenSilenceLeavesTheModuleNotOk()
        {
            // Only the first try is answered, with another command.
            transport.MasterLinkMonitor_Event += (sender, e) =>
            {
                // Only try 0 gets the mismatched answer and tries 1 and 2 get silence. The send
                // returns null and ComOK is false, so a later silent try outweighs the earlier
                // mismatched answer.
                if (!e.Rx && e.Retry == 0)
                    bus.Deliver(BrilavikLinkCommands.Response_Null(0x01, e.BrilavikLinkCmdFrame.SeqID, 0x999).ToString());
            };
            var module = new BrilavikLinkModule(BrilavikLinkDevices.GetDeviceTypeDef(0x01), 0x999);

            Assert.Null(await transport.SendUnicast(BrilavikLinkCommands.Request_Monitor(0x01, 0x999), module));
            Assert.False(module.ComOK);
        }

        [Fact]
        public async Task BroadcastsAreWrittenAndGetNoReply()
        {
            BrilavikLinkCmdFrame broadcast = BrilavikLinkCommands.Request_LockBaudRate(0xFF, BrilavikLinkCommands.Lock_Baudrate.Lock);
            var dmx = new BrilavikLinkDmxFrame(new List<BrilavikLinkDmxFrame.DmxFrameSequence>()
            {
                new BrilavikLinkDmxFrame.DmxFrameSequence() { Address = 1, Data = new byte[] { 255 } },
            });

            // Broadcast sends return the length of the text written and wait for no reply. The DMX
            // frame is logged with type "DMX*".
            Assert.Equal(broadcast.ToString().Length, await transport.SendBroadcast(broadcast));
            Assert.Equal(dmx.ToString().Length, await transport.SendDmxBroadcast(dmx));

            Assert.Equal(new[] { "CMD", "DMX*" }, Sent.Select(m => m.Type));
            Assert.Empty(Received);
        }

        [Fact]
        public async Task SpecialcastReturnsTheFirstReply()
        {
            // A second device, of type 0x02 at 0x200, is added. Specialcast returns the first
            // reply it gets, and null when no device has the requested ID 0x300.
            bus.Devices.Add(new SimulatedLinkBus.Device(0x02, 0x200));

            BrilavikLinkCmdFrame reply = await transport.SendSpecialcast(BrilavikLinkCommands.Request_Monitor(0x02, 0x200));

            Assert.Equal(0x200u, reply.DeviceID);
            Assert.Null(await transport.SendSpecialcast(BrilavikLinkCommands.Request_Monitor(0x02, 0x300)));
        }

        [Fact]
        public async Task ReplySplitOverTwoReceivesAfterStrayBytesIsFramed()
        {
            transport.MasterLinkMonitor_Event += (sender, e) =>
            {
                if (!e.Rx)
                {
                    string text = BrilavikLinkCommands.Response_Null(0x01, e.BrilavikLinkCmdFrame.SeqID, 0x999).ToString();
                    // Two stray bytes come before the first seven characters of the reply, and the
                    // rest arrives in a second delivery. The transport must skip the noise and
                    // join both pieces into one frame.
                    bus.Deliver("xy" + text.Substring(0, 7));
                    bus.Deliver(text.Substring(7));
                }
            };

            BrilavikLinkCmdFrame reply = await transport.SendUnicast(BrilavikLinkCommands.Request_Null(0x01, 0x999), null);

            Assert.Equal(0x999u, reply.DeviceID);
            Assert.Single(Sent);
        }

        [Fact]
        public async Task ReplyWithBadChecksumOnlyReachesTheMonitor()
        {
            transport.MasterLinkMonitor_Event += (sender, e) =>
            {
                if (!e.Rx)
                {
                    string text = BrilavikLinkCommands.Response_Null(0x01, e.BrilavikLinkCmdFrame.SeqID, 0x999).ToString();
                    // The last two characters are replaced with "0\r", which breaks the checksum.
                    // Each of the three tries then logs an Rx entry with Ok false and no parsed
                    // frame, and the send returns null.
                    bus.Deliver(text.Substring(0, text.Length - 2) + "0\r");
                }
            };

            BrilavikLinkCmdFrame reply = await transport.SendUnicast(BrilavikLinkCommands.Request_Null(0x01, 0x999), null);

            Assert.Null(reply);
            Assert.Equal(3, Received.Count);
            Assert.All(Received, m => Assert.False(m.Ok));
            Assert.All(Received, m => Assert.Null(m.BrilavikLinkCmdFrame));
        }

        [Fact]
        public async Task DisposeDetachesFromThePort()
        {
            string reply = BrilavikLinkCommands.Response_Null(0x01, 1, 0x100).ToString();

            // After Dispose the transport drops its ICom reference. The short delay gives the
            // detach time to take effect before a late reply is delivered, and that reply must not
            // reach the monitor.
            transport.Dispose();
            await Task.Delay(100);
            bus.Deliver(reply);

            Assert.Null(transport.ICom);
            Assert.Empty(Received);
        }

        [Fact]
        public async Task TransmittedFramesAreDumpedWhenComTxToFileIsOn()
        {
            // The dump file is written to the working directory. BrilavikOptions is static and
            // shared across tests, so the finally block switches the option back off and removes
            // the file.
            File.Delete("ComTxDump.txt");
            BrilavikLinkCmdFrame broadcast = BrilavikLinkCommands.Request_Null(0xFF);
            try
            {
                await transport.SendBroadcast(broadcast);
                Assert.False(File.Exists("ComTxDump.txt"));

                BrilavikOptions.ComTxToFileEnable = true;
                await transport.SendBroadcast(broadcast);
                await transport.SendBroadcast(broadcast);

                // Dumped frames are appended back to back with no separator, so two sends give the
                // frame text twice.
                Assert.Equal(broadcast.ToString() + broadcast.ToString(), File.ReadAllText("ComTxDump.txt"));
            }
            finally
            {
                BrilavikOptions.ComTxToFileEnable = false;
                File.Delete("ComTxDump.txt");
            }
        }
    }
}
