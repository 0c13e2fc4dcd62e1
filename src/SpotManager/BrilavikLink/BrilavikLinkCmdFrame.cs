using SelraLin.BrilavikLink;
using SpotManager.Export;
using System;

namespace SpotManager.BrilavikLink
{
    /// <summary>
    /// BrilavikLinkCmdFrame Text format example:
    /// &XXDDDDDDDDCCLNNN..NNXXUUUU[NNNN<cr> or @XXDDDDDDDDCCLNNN..NNXXUUUU[NNNN<cr>
    ///|  X = countbyte
    ///| | X = device type
    ///| |   D = device address
    ///| |             X = command
    ///| |               L = length of NNN..N field
    ///| |                 N = Optional data bytes
    ///| |                    X = checksum (increment of all the previous bytes)
    ///| |                      U = Option, (low byte) if +-100 only available in option1 mode, (high byte) must be a correct firmware version
    ///| |                           N = low byte of the protocol number, data type and min/max indicator
    ///| |                            N = high byte of the protocol number
    ///| |                             <cr> = carriage return character
    ///| |                          
    /// </summary>
    public class BrilavikLinkCmdFrame
    {
        public const int CmdMaxCharLength = 280;
        public const byte CmdStartRspByte = 0x40;
        public const byte CmdStartReqByte = 0x26;
        public const byte CmdEndByte = 0x0D;

        #region private
        private BrilavikLinkCommands.CmdFrame_Cmds command;
        private uint? deviceID = null;
        private byte[] args = null;
        private bool isResponse = false;
        private bool isValid = false;
        private bool isEncrypted = false;
        private byte deviceType = (byte)BrilavikLinkDevices.DeviceTypes.Broadcast;
        private byte seqID = 1;
        #endregion

        public byte DeviceType { get { return deviceType; } set { deviceType = value; } }
        public BrilavikLinkCommands.CmdFrame_Cmds Command { get { return command; } set { command = value; } }
        public uint? DeviceID { get { return deviceID; } set { deviceID = value; } }
        public byte[] Arguments { get { return args; } set { args = value; } }
        public bool IsResponse { get { return isResponse; } set { isResponse = value; } }
        public bool IsValid { get { return isValid; } set { isValid = value; } }
        public bool IsEncrypted { get { return isEncrypted; } set { isEncrypted = value; } }
        public byte SeqID { get { return seqID; } set { seqID = value; } }

        /// <summary>
        /// Request frames take the next shared sequence number. Response frames keep 1 until SeqID
        /// is set.
        /// </summary>
        public BrilavikLinkCmdFrame(bool isReponse)
        {
            isResponse = isReponse;
            if (!isReponse)
            {
                seqID = BrilavikLinkSequence.Counter;
                BrilavikLinkSequence.Counter++;
            }
        }

        /// <summary>
        /// Binary layout: [0] seq, [1] type, [2..5] id high byte first, [6] command, [7] length,
        /// then the data, then the checksum. Nine bytes is the minimum with no data; 3 data bytes
        /// need 12 bytes, with the checksum at [11]. Shorter input leaves IsValid false.
        /// </summary>
        public BrilavikLinkCmdFrame(byte[] bfr)
        {
            if (bfr != null && bfr.Length >= 9)
            {
                seqID = bfr[0];
                deviceType = bfr[1];
                // DeviceID is always set here, so a parsed zero id is 0, never null.
                deviceID = ((uint)bfr[2] << 24) + ((uint)bfr[3] << 16) + ((uint)bfr[4] << 8) + bfr[5];
                command = (BrilavikLinkCommands.CmdFrame_Cmds)bfr[6];
                int argLen = bfr[7];
                if (argLen == 0 || bfr.Length - 9 >= argLen)
                {
                    if (argLen > 0)
                    {
                        args = new byte[argLen];
                        for (int i = 0; i < argLen; i++)
                            args[i] = bfr[8 + i];
                    }
                    else
                    {
                        args = null;
                    }

                    // IsEncrypted is still false, so the data is checked exactly as received.
                    if (Checksum == bfr[8 + argLen])
                        isValid = true;
                }
            }
        }

        public string GetText()
        {
            string output = Command.ToString().PadRight(16, ' ');
            try
            {
                output += " " + BrilavikLinkDevices.GetDeviceTypeName(deviceType).PadRight(20, ' ');
                // A null or zero id is shown as Broadcast.
                output += " " + (DeviceID != null && DeviceID != 0 ? ((int)DeviceID).ToString("X8") + " " : "Broadcast");

            }
            catch (Exception ex)
            {
                SpotManager.Logging.Log.Instance.LogError("Fail in BrilavikLinkCmdFrame: " + ex.Message);
            }
            return output;
        }

        /// <summary>
        /// Derive the checksum from the data in the message
        /// </summary>
        /// <returns>Checksum byte</returns>
        public byte Checksum
        {
            get
            {
                // Compute the checksum
                byte Check = (byte)(0xFF - seqID - deviceType - (byte)command);
                if (deviceID != null)
                {
                    Check -= (byte)(deviceID >> 24);
                    Check -= (byte)(deviceID >> 16);
                    Check -= (byte)(deviceID >> 8);
                    Check -= (byte)deviceID;
                }

                // Compute the arguments length and checksum
                if (args != null)
                {
                    // simple counter mode
                    byte key0 = 0;
                    byte key1 = 0;
                    // Data bytes are masked as they are sent. Odd indexes XOR with seqID+i+1 and
                    // even indexes with deviceType+i+1. For seqID 5 and type 0x10, byte 0 uses
                    // 0x11 and byte 1 uses 0x07. This must match the loop in ToString, or the
                    // checksum will not fit the sent bytes.
                    if (isEncrypted)
                    {
                        key0 = seqID;
                        key1 = deviceType;
                    }

                    int argLen = args.Length;
                    Check -= (byte)(argLen);
                    int i;

                    for (i = 0; i < argLen; i++)
                    {
                        byte arg = args[i];
                        if (isEncrypted)
                        {
                            if ((i % 2) == 1)
                                arg ^= (byte)(key0 + i + 1);
                            else
                                arg ^= (byte)(key1 + i + 1);
                        }
                        Check -= arg;
                    }
                }
                return Check;
            }
        }

        /// <summary>
        /// XXDDDDDDDDCCLNNN..NNXXUUUU[NNNN<cr>
        ///  X = countbyte
        /// | X = device type
        /// |   D = device address
        /// |             X = command
        /// |               L = length of NNN..N field
        /// |                 N = Optional data bytes
        /// |                    X = checksum (increment of all the previous bytes)
        /// |                      U = Option, (low byte) if +-100 only available in option1 mode, (high byte) must be a correct firmware version
        /// |                           N = low byte of the protocol number, data type and min/max indicator
        /// |                            N = high byte of the protocol number
        /// |                             <cr> = carriage return character
        /// |                          
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Start character, then each byte as two uppercase hex digits, with a carriage return
            // at the end. The length field is the data count, written before any masking.
            string toText = (IsResponse ? ((char)CmdStartRspByte) : ((char)CmdStartReqByte)).ToString();
            toText += seqID.ToString("X2");
            toText += deviceType.ToString("X2");
            if (deviceID != null)
            {
                toText += ((byte)(deviceID >> 24)).ToString("X2");
                toText += ((byte)(deviceID >> 16)).ToString("X2");
                toText += ((byte)(deviceID >> 8)).ToString("X2");
                toText += ((byte)(deviceID)).ToString("X2");
            }
            else
            {
                toText += "00000000";
            }
            toText += ((byte)command).ToString("X2");

            // Check arguments
            toText += args != null ? args.Length.ToString("X2") : "00";

            byte key0 = 0;
            byte key1 = 0;
            if (isEncrypted)
            {
                key0 = seqID;
                key1 = deviceType;
            }


            if (args != null)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    byte arg = args[i];
                    if (isEncrypted)
                    {
                        if ((i % 2) == 1)
                            arg ^= (byte)(key0 + i + 1);
                        else
                            arg ^= (byte)(key1 + i + 1);
                    }
                    toText += arg.ToString("X2");
                }
            }

            // Details
            toText += Checksum.ToString("X2");
            toText += ((char)CmdEndByte).ToString();
            return toText;
        }
    }
}
