// STAND-IN, not part of the project: a BrilavikLink bus with simulated devices, for the tests and
// the example. The real devices can't be had here. Each simulated device answers a request from
// its own state, with the project's own BrilavikLinkCommands.Response_* builders.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using SpotManager.BrilavikLink;
using SpotManager.Com;

namespace Stubs
{
    /// <summary>
    /// A BrilavikLink bus seen through ICom. A valid request to one of its devices (ID, and type
    /// unless the request's type is 0) is answered through Receive; broadcasts, unknown IDs and
    /// frames with a bad checksum get no reply.
    /// </summary>
    public class SimulatedLinkBus : ICom
    {
        /// <summary>
        /// One simulated device and its state.
        /// </summary>
        public class Device
        {
            public byte DeviceType;
            public uint DeviceID;
            public BrilavikLinkVersion BootVersion = new BrilavikLinkVersion(1, 0);
            public BrilavikLinkVersion AppVersion = new BrilavikLinkVersion(1, 0);
            public BrilavikLinkLedTableVersion LedTableVersion = new BrilavikLinkLedTableVersion(0, 1);
            public BrilavikLinkVersion ProtocolVersion = new BrilavikLinkVersion(1, 3);
            public BrilavikLinkCommands.AppState AppState = BrilavikLinkCommands.AppState.Application;
            public uint ParentID;
            public ushort Address;
            public byte Mode;
            public byte DmxFail;
            public byte[] Text = new byte[16];
            public byte[] Monitor = new byte[0];

            public Device(byte deviceType, uint deviceID)
            {
                DeviceType = deviceType;
                DeviceID = deviceID;
            }

            /// <summary>
            /// The reply to a request addressed to this device, built from its state.
            /// </summary>
            public BrilavikLinkCmdFrame Answer(BrilavikLinkCmdFrame request)
            {
                byte seq = request.SeqID;
                byte[] args = request.Arguments;
                switch (request.Command)
                {
                    case BrilavikLinkCommands.CmdFrame_Cmds.VersionStateReq:
                        return BrilavikLinkCommands.Response_VersionState(DeviceType, seq, DeviceID, AppState, BootVersion, AppVersion, LedTableVersion, ProtocolVersion);
                    case BrilavikLinkCommands.CmdFrame_Cmds.AddressModeSet:
                        ParentID = (uint)BrilavikLinkDevices.ReadIntFromByteArray(args, 0, 4, false);
                        Address = (ushort)BrilavikLinkDevices.ReadIntFromByteArray(args, 4, 2, false);
                        Mode = args[6];
                        DmxFail = args[7];
                        return BrilavikLinkCommands.Response_AddressModeSet(DeviceType, seq, DeviceID);
                    case BrilavikLinkCommands.CmdFrame_Cmds.AddressModeGet:
                        return BrilavikLinkCommands.Response_AddressModeGet(DeviceType, seq, DeviceID, ParentID, Address, Mode, DmxFail);
                    case BrilavikLinkCommands.CmdFrame_Cmds.WriteText:
                        Text = args;
                        return BrilavikLinkCommands.Response_WriteText(DeviceType, seq, DeviceID);
                    case BrilavikLinkCommands.CmdFrame_Cmds.TextRequest:
                        return BrilavikLinkCommands.Response_RequestText(DeviceType, seq, DeviceID, Text);
                    case BrilavikLinkCommands.CmdFrame_Cmds.Monitor:
                        return BrilavikLinkCommands.Response_Monitor(DeviceType, seq, DeviceID, Monitor);
                    default:
                        return new BrilavikLinkCmdFrame(true) { Command = request.Command, DeviceType = DeviceType, DeviceID = DeviceID, SeqID = seq };
                }
            }
        }

        private bool isOpen;

        public List<Device> Devices { get; } = new List<Device>();

        public int BaudRate { get; set; } = 115200;
        public string PortName { get; set; } = "SIM";
        public int FramingErrors { get; set; }
        public int OtherErrors { get; set; }
        public object Tag { get; set; }
        public object Owner { get; set; }
        public bool IsNetworkCom => false;

        public event ReceiveEvent Receive;

        public Task<bool> Open()
        {
            isOpen = true;
            return Task.FromResult(true);
        }

        public bool IsOpen()
        {
            return isOpen;
        }

        public Task Close()
        {
            isOpen = false;
            return Task.FromResult(0);
        }

        /// <summary>
        /// Puts text on the bus, and the addressed device's reply, if any, back on it.
        /// </summary>
        public Task<bool> Write(string text)
        {
            BrilavikLinkCmdFrame request = BrilavikLinkCommands.CheckCommandFrame(text.TrimEnd('\r'));
            if (request != null && request.IsValid && !request.IsResponse)
            {
                Device device = Devices.FirstOrDefault(d => d.DeviceID == request.DeviceID && (request.DeviceType == 0 || request.DeviceType == d.DeviceType));
                if (device != null)
                {
                    Deliver(device.Answer(request).ToString());
                }
            }
            return Task.FromResult(true);
        }

        public Task<bool> Write(byte[] bfr, int length)
        {
            return Write(Encoding.ASCII.GetString(bfr, 0, length));
        }

        /// <summary>
        /// Raises Receive with text as it arrives from the bus.
        /// </summary>
        public void Deliver(string text)
        {
            Receive?.Invoke(this, new ComReceiveEventArgs(text));
        }
    }
}
