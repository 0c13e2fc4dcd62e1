/*
 * Builds and decodes the command frames of a device link protocol. Paired Request_ and Response_
 * factory methods each create a BrilavikLinkCmdFrame, passing false to its constructor for
 * requests and true for responses. Each then fills Command from CmdFrame_Cmds, DeviceType, usually
 * DeviceID, and an Arguments byte array whose layout is fixed per command, with multi-byte
 * integers written high byte first. Responses also take a seqID from the caller, while no request
 * builder here sets SeqID. The Check*Frame methods run the other way, turning a received text line
 * into a frame object or returning null when it cannot be decoded; the class has no fields, so
 * every method works only on its arguments.
 */
using System;
using System.Linq;

namespace SpotManager.BrilavikLink
{
    public class BrilavikLinkCommands
    {
        /// <summary>
        /// Cast to a byte and sent as the only argument of Request_LockBaudRate, so Unlock goes out
        /// as 0 and Lock as 60.
        /// </summary>
        public enum Lock_Baudrate
        {
            Unlock = 0,
            Lock = 60,
        }

        /// <summary>
        /// The numeric values are the command codes written into each frame's Command. Gaps in the
        /// numbering have no member, so a received code outside this list has no named value.
        /// Request and response builders for the same operation use the same code; the response
        /// flag passed to the frame constructor is what tells them apart.
        /// </summary>
        public enum CmdFrame_Cmds
        {
            Null = 0,
            VersionStateReq = 1,
            JumpToBoot = 2,
            JumpToApp = 3,
            CheckCrc = 4,

            SpotOn = 6,

            LockBaudRate = 7,

            Discover = 8,
            WithDraw = 9,

            Identify = 10,

            AddressModeSet = 11,

            Monitor = 12,

            AddressModeGet = 15,
            AddressTableReq = 16,

            DisableUplink = 17,

            FactoryDefault = 18,

            WriteText = 19,
            TextRequest = 20,

            SendControl = 25,


            WriteRegisters = 32,
            ReadRegisters = 33,


            Code = 128,
            CodeSecure = 129,

            WriteProductionData = 130,
            ReadProductionData = 131,
            WriteExternProductionData = 132,
            ReadExternProductionData = 133,



            UpdateEmitter = 134,
            SendEmitterData = 135,
            WriteEmitterTable = 136,

        }

        public enum CmdFrame_Result
        {
            Ok = 0,
            Error = 1,
        }

        public enum Version
        {
            Bootloader = 1,
            Application = 2,
            LED_Tables = 3,
        }

        /// <summary>
        /// Written as a single byte at index 6 of the Response_VersionState arguments, between the
        /// LED table fields and the protocol version.
        /// </summary>
        public enum AppState
        {
            Unknown = 0,
            Application = 1,
            Bootloader = 2,
        }

        /// <summary>
        /// Cast to a byte as the single argument of Request_Withdraw: Resume sends 0, Withdraw
        /// sends 1.
        /// </summary>
        public enum Withdraw
        {
            Resume = 0,
            Withdraw = 1,
        }

        /// <summary>
        /// Request builder that carries no payload, since Arguments is set to null rather than an
        /// empty array.
        /// </summary>
        public static BrilavikLinkCmdFrame Request_Null(byte deviceTypeID, UInt32? deviceID = null)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(false);
            ret.Command = CmdFrame_Cmds.Null;
            ret.DeviceType = deviceTypeID;
            ret.Arguments = null;
            // DeviceID is assigned only when a value is given; otherwise it keeps whatever the
            // frame constructor left there.
            if (deviceID != null)
                ret.DeviceID = deviceID.Value;
            return ret;
        }

        /// <summary>
        /// Unlike Request_Null, this assigns deviceID even when it is null and does not touch
        /// Arguments, so the argument array is whatever the constructor gives a response frame.
        /// </summary>
        public static BrilavikLinkCmdFrame Response_Null(byte deviceTypeID, byte seqID, UInt32? deviceID = null)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(true);
            ret.Command = CmdFrame_Cmds.Null;
            ret.DeviceType = deviceTypeID;
            ret.SeqID = seqID;
            ret.DeviceID = deviceID;
            return ret;
        }

        /// <summary>
        /// Sets no DeviceID, unlike most requests here; the only argument byte is the Lock_Baudrate
        /// value.
        /// </summary>
        public static BrilavikLinkCmdFrame Request_LockBaudRate(byte deviceTypeID, Lock_Baudrate baud)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(false);
            ret.Command = CmdFrame_Cmds.LockBaudRate;
            ret.DeviceType = deviceTypeID;
            ret.Arguments = new byte[1];
            ret.Arguments[0] = (byte)baud;
            return ret;
        }

        public static BrilavikLinkCmdFrame Response_LockBaudRate(byte deviceTypeID, byte seqID, UInt32? deviceID = null)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(true);
            ret.Command = CmdFrame_Cmds.LockBaudRate;
            ret.DeviceType = deviceTypeID;
            ret.SeqID = seqID;
            ret.DeviceID = deviceID;

            return ret;
        }

        /// <summary>
        /// Builds a 6-byte payload: major, minor, then start and end as two bytes each, high byte
        /// first. Example: major 1, minor 2, start 0x0800, end 0x7FFF gives 01 02 08 00 7F FF. The
        /// target is addressed through DeviceID.
        /// </summary>
        public static BrilavikLinkCmdFrame Request_JumpToBootloader(byte deviceTypeID,
            UInt32 targetAddress,
            byte major,
            byte minor,
            UInt16 start,
            UInt16 end)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(false);
            ret.Command = CmdFrame_Cmds.JumpToBoot;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = targetAddress;
            ret.Arguments = new byte[6];
            ret.Arguments[0] = major;
            ret.Arguments[1] = minor;
            // Shifting right by 8 keeps the high byte and masking with 0xff keeps the low byte, so
            // each UInt16 becomes exactly two bytes.
            ret.Arguments[2] = (byte)(start >> 8);
            ret.Arguments[3] = (byte)(start & 0xff);
            ret.Arguments[4] = (byte)(end >> 8);
            ret.Arguments[5] = (byte)(end & 0xff);
            return ret;
        }

        /// <summary>
        /// Reply carries the result as one raw byte. The jump, code, emitter and emitter-table
        /// responses all use this same one-byte result shape.
        /// </summary>
        public static BrilavikLinkCmdFrame Response_JumpToBootloader(byte deviceTypeID,
            byte seqID,
            UInt32 spotAddress,
            byte result)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(true);
            ret.Command = CmdFrame_Cmds.JumpToBoot;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = spotAddress;
            ret.SeqID = seqID;
            ret.Arguments = new byte[1];
            ret.Arguments[0] = result;
            return ret;
        }

        /// <summary>
        /// No arguments; only DeviceID selects which device receives the command.
        /// </summary>
        public static BrilavikLinkCmdFrame Request_JumpToApplication(byte deviceTypeID, UInt32 targetAddress)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(false);
            ret.Command = CmdFrame_Cmds.JumpToApp;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = targetAddress;
            return ret;
        }

        public static BrilavikLinkCmdFrame Response_JumpToApplication(byte deviceTypeID,
            byte seqID,
            UInt32 spotAddress,
            byte result)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(true);
            ret.Command = CmdFrame_Cmds.JumpToApp;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = spotAddress;
            ret.SeqID = seqID;
            ret.Arguments = new byte[1];
            ret.Arguments[0] = result;
            return ret;
        }


        /// <summary>
        /// Payload is a 2-byte address, high byte first, followed by the whole of bfr, so its
        /// length is bfr.Length + 2. bfr must not be null, because its Length is read before
        /// anything is copied.
        /// </summary>
        public static BrilavikLinkCmdFrame Request_CodeFrame(byte deviceTypeID,
            UInt32 targetAddress,
            UInt16 address,
            byte[] bfr)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(false);
            ret.Command = CmdFrame_Cmds.Code;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = targetAddress;
            ret.Arguments = new byte[bfr.Length + 2];

            // Example: address 0x1234 with a 3-byte bfr gives 12 34 b0 b1 b2, with the data copied
            // in from index 2 onward.
            ret.Arguments[0] = (byte)(address >> 8);
            ret.Arguments[1] = (byte)(address & 0xff);

            Buffer.BlockCopy(bfr, 0, ret.Arguments, 2, bfr.Length);
            return ret;
        }
        /// <summary>
        /// Same inputs as Request_CodeFrame but a different layout: bfr comes first and the 2-byte
        /// address is appended at the end, then IsEncrypted is set. No other builder in this class
        /// sets IsEncrypted.
        /// </summary>
        public static BrilavikLinkCmdFrame Request_CodeSecureFrame(byte deviceTypeID,
            UInt32 targetAddress,
            UInt16 address,
            byte[] bfr)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(false);
            ret.Command = CmdFrame_Cmds.CodeSecure;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = targetAddress;
            ret.Arguments = new byte[bfr.Length + 2];
            Buffer.BlockCopy(bfr, 0, ret.Arguments, 0, bfr.Length);

            // The address bytes land right after the data. Example: a 4-byte bfr with address
            // 0x0100 gives b0 b1 b2 b3 01 00.
            ret.Arguments[bfr.Length] = (byte)(address >> 8);
            ret.Arguments[bfr.Length + 1] = (byte)(address & 0xff);

            ret.IsEncrypted = true;
            return ret;
        }

        /// <summary>
        /// One-byte result reply for the Code command.
        /// </summary>
        public static BrilavikLinkCmdFrame Response_CodeFrame(byte deviceTypeID,
            byte seqID,
            UInt32 spotAddress,
            byte result)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(true);
            ret.Command = CmdFrame_Cmds.Code;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = spotAddress;
            ret.SeqID = seqID;
            ret.Arguments = new byte[1];
            ret.Arguments[0] = result;
            return ret;
        }
        /// <summary>
        /// Same shape as Response_CodeFrame; only the command code differs (CodeSecure), which is
        /// what separates the two replies.
        /// </summary>
        public static BrilavikLinkCmdFrame Response_CodeSecureFrame(byte deviceTypeID,
            byte seqID,
            UInt32 spotAddress,
            byte result)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(true);
            ret.Command = CmdFrame_Cmds.CodeSecure;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = spotAddress;
            ret.SeqID = seqID;
            ret.Arguments = new byte[1];
            ret.Arguments[0] = result;
            return ret;
        }

        /// <summary>
        /// No arguments; DeviceID alone selects the device.
        /// </summary>
        public static BrilavikLinkCmdFrame Request_UpdateEmitter(byte deviceTypeID, UInt32 targetAddress)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(false);
            ret.Command = CmdFrame_Cmds.UpdateEmitter;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = targetAddress;
            return ret;
        }

        public static BrilavikLinkCmdFrame Response_UpdateEmitter(byte deviceTypeID,
            byte seqID,
            UInt32 spotAddress,
            byte result)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(true);
            ret.Command = CmdFrame_Cmds.UpdateEmitter;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = spotAddress;
            ret.SeqID = seqID;
            ret.Arguments = new byte[1];
            ret.Arguments[0] = result;
            return ret;
        }

        /// <summary>
        /// Uses the same layout as Request_CodeFrame: a 2-byte address, high byte first, then bfr
        /// from index 2, under the SendEmitterData code.
        /// </summary>
        public static BrilavikLinkCmdFrame Request_SendEmitterDataFrame(byte deviceTypeID,
            UInt32 targetAddress,
            UInt16 address,
            byte[] bfr)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(false);
            ret.Command = CmdFrame_Cmds.SendEmitterData;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = targetAddress;
            ret.Arguments = new byte[bfr.Length + 2];

            ret.Arguments[0] = (byte)(address >> 8);
            ret.Arguments[1] = (byte)(address & 0xff);

            Buffer.BlockCopy(bfr, 0, ret.Arguments, 2, bfr.Length);
            return ret;
        }

        public static BrilavikLinkCmdFrame Response_SendEmitterDataFrame(byte deviceTypeID,
            byte seqID,
            UInt32 spotAddress,
            byte result)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(true);
            ret.Command = CmdFrame_Cmds.SendEmitterData;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = spotAddress;
            ret.SeqID = seqID;
            ret.Arguments = new byte[1];
            ret.Arguments[0] = result;
            return ret;
        }

        /// <summary>
        /// Sends only a 2-byte length, high byte first. Example: length 300 (0x012C) gives 01 2C.
        /// </summary>
        public static BrilavikLinkCmdFrame Request_WriteEmitterTable(byte deviceTypeID,
            UInt32 targetAddress,
            ushort length)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(false);
            ret.Command = CmdFrame_Cmds.WriteEmitterTable;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = targetAddress;
            ret.Arguments = new byte[2];
            ret.Arguments[0] = (byte)(length >> 8);
            ret.Arguments[1] = (byte)(length & 0xff);

            return ret;
        }

        public static BrilavikLinkCmdFrame Response_WriteEmitterTable(byte deviceTypeID,
            byte seqID,
            UInt32 spotAddress,
            byte result)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(true);
            ret.Command = CmdFrame_Cmds.WriteEmitterTable;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = spotAddress;
            ret.SeqID = seqID;
            ret.Arguments = new byte[1];
            ret.Arguments[0] = result;
            return ret;
        }

        /// <summary>
        /// targetAddress goes into DeviceID, while cmpAddress travels as a 4-byte argument.
        /// </summary>
        public static BrilavikLinkCmdFrame Request_Discover(byte deviceTypeID,
            UInt32 targetAddress,
            UInt32 cmpAddress)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(false);
            ret.Command = CmdFrame_Cmds.Discover;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = targetAddress;
            ret.Arguments = new byte[4];
            // Each shift moves one byte of cmpAddress into the low position, and the byte cast
            // keeps only those 8 bits. Example: 0x12345678 gives 12 34 56 78.
            ret.Arguments[0] = (byte)(cmpAddress >> 24);
            ret.Arguments[1] = (byte)(cmpAddress >> 16);
            ret.Arguments[2] = (byte)(cmpAddress >> 8);
            ret.Arguments[3] = (byte)(cmpAddress);

            return ret;
        }

        /// <summary>
        /// Always replies with a single zero argument byte.
        /// </summary>
        public static BrilavikLinkCmdFrame Response_Discover(byte deviceTypeID,
            byte seqID,
            UInt32 spotAddress)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(true);
            ret.Command = CmdFrame_Cmds.Discover;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = spotAddress;
            ret.SeqID = seqID;
            ret.Arguments = new byte[1];
            ret.Arguments[0] = 0;

            return ret;
        }

        /// <summary>
        /// Sends a single byte taken from the Withdraw enum.
        /// </summary>
        public static BrilavikLinkCmdFrame Request_Withdraw(byte deviceTypeID,
            UInt32 targetAddress,
            Withdraw withdraw)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(false);
            ret.Command = CmdFrame_Cmds.WithDraw;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = targetAddress;
            ret.Arguments = new byte[1];
            ret.Arguments[0] = (byte)withdraw;

            return ret;
        }

        /// <summary>
        /// The payload length depends on which optional values are present. With no parentAddress
        /// it is 1 zero byte. With parentAddress it is 8 bytes: parent address, address, mode and
        /// dmxFail. It grows to 10 bytes when minor is also given, adding major and minor, and to
        /// 12 bytes when pminor is given too, adding pmajor and pminor.
        /// </summary>
        public static BrilavikLinkCmdFrame Response_Withdraw(byte deviceTypeID,
            byte seqID,
            UInt32 spotAddress,
            UInt32? parentAddress = null,
            UInt16? address = null,
            byte? mode = null,
            byte? dmxFail = null,
            byte? major = null,
            byte? minor = null,
            byte? pmajor = null,
            byte? pminor = null)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(true);
            ret.Command = CmdFrame_Cmds.WithDraw;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = spotAddress;
            ret.SeqID = seqID;

            // Once parentAddress is given, address, mode and dmxFail are cast from nullable values
            // below, so they must be supplied as well or the cast throws
            // InvalidOperationException.
            if (parentAddress != null)
            {
                // Only minor is tested here, yet major is read inside this branch, so major must
                // be given whenever minor is. pmajor and pminor are looked at only inside this
                // branch, so without minor they are ignored and the payload stays at 8 bytes.
                if (minor != null)
                {
                    // Only pminor is checked, but pmajor is cast as well, so both must be supplied
                    // together.
                    if (pminor != null)
                    {
                        ret.Arguments = new byte[12];
                        ret.Arguments[10] = (byte)pmajor;
                        ret.Arguments[11] = (byte)pminor;
                    }
                    else
                        ret.Arguments = new byte[10];
                    // The array is sized first and the version bytes at 8 and above are written
                    // here; bytes 0 to 7 are filled afterwards, whichever length was chosen.
                    ret.Arguments[8] = (byte)major;
                    ret.Arguments[9] = (byte)minor;
                }
                else
                    ret.Arguments = new byte[8];

                // Lifted shifts on the nullable UInt32, each cast down to one byte, high byte
                // first. Example: parentAddress 0x0A0B0C0D, address 0x0102, mode 3, dmxFail 1 and
                // no minor gives 0A 0B 0C 0D 01 02 03 01.
                ret.Arguments[0] = (byte)(parentAddress >> 24);
                ret.Arguments[1] = (byte)(parentAddress >> 16);
                ret.Arguments[2] = (byte)(parentAddress >> 8);
                ret.Arguments[3] = (byte)(parentAddress);

                ret.Arguments[4] = (byte)(address >> 8);
                ret.Arguments[5] = (byte)(address);

                ret.Arguments[6] = (byte)mode;
                ret.Arguments[7] = (byte)dmxFail;
            }
            else
            {
                // Without a parent address, the reply is a single zero byte and all other optional
                // values are ignored.
                ret.Arguments = new byte[1];
                ret.Arguments[0] = 0;
            }
            return ret;
        }

        /// <summary>
        /// sec is sent as a single raw byte.
        /// </summary>
        public static BrilavikLinkCmdFrame Request_Identify(byte deviceTypeID,
            UInt32 targetAddress,
            byte sec)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(false);
            ret.Command = CmdFrame_Cmds.Identify;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = targetAddress;
            ret.Arguments = new byte[1];
            ret.Arguments[0] = sec;

            return ret;
        }

        /// <summary>
        /// Reply with no arguments set here.
        /// </summary>
        public static BrilavikLinkCmdFrame Response_Identify(byte deviceTypeID,
            byte seqID,
            UInt32 spotAddress)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(true);
            ret.Command = CmdFrame_Cmds.Identify;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = spotAddress;
            ret.SeqID = seqID;

            return ret;
        }

        /// <summary>
        /// Two bytes: sec, then comTest, which defaults to 0 when the caller leaves it out.
        /// </summary>
        public static BrilavikLinkCmdFrame Request_SpotOn(byte deviceTypeID,
            UInt32 targetAddress,
            byte sec,
            byte comTest = 0)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(false);
            ret.Command = CmdFrame_Cmds.SpotOn;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = targetAddress;
            ret.Arguments = new byte[2];
            ret.Arguments[0] = sec;
            ret.Arguments[1] = comTest;

            return ret;
        }

        public static BrilavikLinkCmdFrame Response_SpotOn(byte deviceTypeID,
            byte seqID,
            UInt32 spotAddress)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(true);
            ret.Command = CmdFrame_Cmds.SpotOn;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = spotAddress;
            ret.SeqID = seqID;

            return ret;
        }

        /// <summary>
        /// The first character of frame is a marker and the rest is handed to
        /// Helper.HexToByteArray; the resulting bytes are parsed by the frame constructor. Any
        /// exception is caught and gives null. That includes a null frame and an empty string,
        /// where Substring(1) throws, as well as anything the helper or the constructor throws. A
        /// null result from the helper also returns null.
        /// </summary>
        public static BrilavikLinkCmdFrame CheckCommandFrame(string frame)
        {
            BrilavikLinkCmdFrame cmd = null;
            byte[] data;
            try
            {
                data = SpotManager.Helpers.Helper.HexToByteArray(frame.Substring(1));
                if (data != null)
                {
                    cmd = new BrilavikLinkCmdFrame(data);
                    // Only '@' as the first character marks the frame as a response; any other
                    // marker leaves IsResponse false. This overrides anything the constructor set
                    // from the bytes.
                    cmd.IsResponse = frame[0] == '@';
                }
            }
            catch
            {
            }
            return cmd;
        }

        /// <summary>
        /// Same decoding path as CheckCommandFrame, but it builds a BrilavikLinkDmxFrame and
        /// ignores the marker character entirely, so no response flag is set.
        /// </summary>
        public static BrilavikLinkDmxFrame CheckDmxFrame(string frame)
        {
            BrilavikLinkDmxFrame cmd = null;
            byte[] data;
            try
            {
                data = SpotManager.Helpers.Helper.HexToByteArray(frame.Substring(1));
                if (data != null)
                {
                    cmd = new BrilavikLinkDmxFrame(data);
                }
            }
            catch
            {
            }
            return cmd;
        }
        /// <summary>
        /// Same as CheckDmxFrame except that the bytes are parsed as a BrilavikLinkDmxDriverFrame;
        /// every failure still gives null.
        /// </summary>
        public static BrilavikLinkDmxDriverFrame CheckDmxDriverFrame(string frame)
        {
            BrilavikLinkDmxDriverFrame cmd = null;
            byte[] data;
            try
            {
                data = SpotManager.Helpers.Helper.HexToByteArray(frame.Substring(1));
                if (data != null)
                {
                    cmd = new BrilavikLinkDmxDriverFrame(data);
                }
            }
            catch
            {
            }
            return cmd;
        }

        /// <summary>
        /// sec is sent as a single byte.
        /// </summary>
        public static BrilavikLinkCmdFrame Request_DisableUplink(byte deviceTypeID,
            UInt32 targetAddress,
            byte sec)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(false);
            ret.Command = CmdFrame_Cmds.DisableUplink;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = targetAddress;
            ret.Arguments = new byte[1];
            ret.Arguments[0] = sec;

            return ret;
        }

        /// <summary>
        /// Reply carries one argument byte left at its default of zero.
        /// </summary>
        public static BrilavikLinkCmdFrame Response_DisableUplink(byte deviceTypeID,
            byte seqID,
            UInt32 spotAddress)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(true);
            ret.Command = CmdFrame_Cmds.DisableUplink;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = spotAddress;
            ret.SeqID = seqID;
            ret.Arguments = new byte[1];

            return ret;
        }

        /// <summary>
        /// No arguments; the reply is built by Response_VersionState.
        /// </summary>
        public static BrilavikLinkCmdFrame Request_VersionState(byte deviceTypeID,
            UInt32 targetAddress)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(false);
            ret.Command = CmdFrame_Cmds.VersionStateReq;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = targetAddress;

            return ret;
        }

        /// <summary>
        /// Uses the VersionStateReq code for the reply as well. The payload is a fixed 9 bytes, in
        /// this order: boot major, boot minor, app major, app minor, LED table type, LED table
        /// major, appState, protocol major, protocol minor.
        /// </summary>
        public static BrilavikLinkCmdFrame Response_VersionState(byte deviceTypeID,
            byte seqID,
            UInt32 spotAddress,
            AppState appState,
            BrilavikLinkVersion bootVersion,
            BrilavikLinkVersion appVersion,
            BrilavikLinkLedTableVersion ledTableVersion,
            BrilavikLinkVersion protocolVersion)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(true);
            ret.Command = CmdFrame_Cmds.VersionStateReq;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = spotAddress;
            ret.SeqID = seqID;
            // The LED table contributes Type and Major but no minor, and appState sits between the
            // LED table and protocol bytes; a reader of this reply has to use these same offsets.
            ret.Arguments = new byte[] {
                bootVersion.Major,
                bootVersion.Minor,
                appVersion.Major,
                appVersion.Minor,
                ledTableVersion.Type,
                ledTableVersion.Major,
                (byte)appState,
                protocolVersion.Major,
                protocolVersion.Minor
            };

            return ret;
        }

        /// <summary>
        /// No arguments; the reply data comes back through Response_Monitor.
        /// </summary>
        public static BrilavikLinkCmdFrame Request_Monitor(byte deviceTypeID, UInt32 targetAddress)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(false);
            ret.Command = CmdFrame_Cmds.Monitor;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = targetAddress;
            return ret;
        }

        /// <summary>
        /// monitorVals is handed straight to Arguments with no length or null check, so the reply
        /// length is whatever the caller supplies.
        /// </summary>
        public static BrilavikLinkCmdFrame Response_Monitor(byte deviceTypeID,
            byte seqID,
            UInt32 spotAddress,
            byte[] monitorVals)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(true);
            ret.Command = CmdFrame_Cmds.Monitor;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = spotAddress;
            ret.SeqID = seqID;
            ret.Arguments = monitorVals;
            return ret;
        }



        /// <summary>
        /// No arguments, same shape as Request_Monitor but with the SendControl code.
        /// </summary>
        public static BrilavikLinkCmdFrame Request_SendCntrol(byte deviceTypeID, UInt32 targetAddress)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(false);
            ret.Command = CmdFrame_Cmds.SendControl;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = targetAddress;
            return ret;
        }

        /// <summary>
        /// Like Response_Monitor, this hands the caller's byte array straight to Arguments with no
        /// length check.
        /// </summary>
        public static BrilavikLinkCmdFrame Response_SendControl(byte deviceTypeID,
            byte seqID,
            UInt32 spotAddress,
            byte[] monitorVals)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(true);
            ret.Command = CmdFrame_Cmds.SendControl;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = spotAddress;
            ret.SeqID = seqID;
            ret.Arguments = monitorVals;
            return ret;
        }



        /// <summary>
        /// The payload is 8 fixed bytes plus an optional config tail: parent address (4 bytes),
        /// address (2 bytes), mode, dmxFail, then config copied from index 8. A null config adds
        /// nothing, so the payload stays at 8 bytes.
        /// </summary>
        public static BrilavikLinkCmdFrame Request_AddressModeSet(byte deviceTypeID,
            UInt32 targetAddress,
            UInt32 parentAddress,
            ushort address,
            byte mode,
            byte dmxFail,
            byte[] config = null)

        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(false);
            ret.Command = CmdFrame_Cmds.AddressModeSet;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = targetAddress;
            ret.Arguments = new byte[8 + (config != null ? config.Length : 0)];
            // Example: parentAddress 0x00000010, address 513 (0x0201), mode 1, dmxFail 0 and
            // config {0xAA} gives 00 00 00 10 02 01 01 00 AA.
            ret.Arguments[0] = (byte)(parentAddress >> 24);
            ret.Arguments[1] = (byte)(parentAddress >> 16);
            ret.Arguments[2] = (byte)(parentAddress >> 8);
            ret.Arguments[3] = (byte)(parentAddress);

            ret.Arguments[4] = (byte)(address >> 8);
            ret.Arguments[5] = (byte)(address);

            ret.Arguments[6] = mode;
            ret.Arguments[7] = dmxFail;
            if (config != null)
                Array.Copy(config, 0, ret.Arguments, 8, config.Length);

            return ret;
        }

        /// <summary>
        /// Reply with no arguments set here.
        /// </summary>
        public static BrilavikLinkCmdFrame Response_AddressModeSet(byte deviceTypeID,
            byte seqID,
            UInt32 spotAddress
             )
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(true);
            ret.Command = CmdFrame_Cmds.AddressModeSet;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = spotAddress;
            ret.SeqID = seqID;

            return ret;
        }

        public static BrilavikLinkCmdFrame Request_AddressModeGet(byte deviceTypeID,
            UInt32 targetAddress)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(false);
            ret.Command = CmdFrame_Cmds.AddressModeGet;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = targetAddress;

            return ret;
        }

        /// <summary>
        /// Writes exactly the same 8-byte layout plus optional config as Request_AddressModeSet, so
        /// code that reads an AddressModeGet reply can use the AddressModeSet offsets.
        /// </summary>
        public static BrilavikLinkCmdFrame Response_AddressModeGet(byte deviceTypeID,
            byte seqID,
            UInt32 spotAddress,
            UInt32 parentAddress,
            ushort address,
            byte mode,
            byte dmxFail,
             byte[] config = null)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(true);
            ret.Command = CmdFrame_Cmds.AddressModeGet;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = spotAddress;
            ret.SeqID = seqID;
            ret.Arguments = new byte[8 + (config != null ? config.Length : 0)];
            ret.Arguments[0] = (byte)(parentAddress >> 24);
            ret.Arguments[1] = (byte)(parentAddress >> 16);
            ret.Arguments[2] = (byte)(parentAddress >> 8);
            ret.Arguments[3] = (byte)(parentAddress);

            ret.Arguments[4] = (byte)(address >> 8);
            ret.Arguments[5] = (byte)(address);

            ret.Arguments[6] = mode;
            ret.Arguments[7] = dmxFail;
            if (config != null)
                Array.Copy(config, 0, ret.Arguments, 8, config.Length);
            return ret;
        }

        /// <summary>
        /// line is sent as the single argument byte.
        /// </summary>
        public static BrilavikLinkCmdFrame Request_AddressTableGet(byte deviceTypeID,
            UInt32 targetAddress,
            byte line)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(false);
            ret.Command = CmdFrame_Cmds.AddressTableReq;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = targetAddress;
            ret.Arguments = new byte[1];
            ret.Arguments[0] = line;
            return ret;
        }

        /// <summary>
        /// Always builds a 32-byte payload from the start of line. line must hold at least 32
        /// bytes, or Buffer.BlockCopy throws; any bytes beyond 32 are dropped.
        /// </summary>
        public static BrilavikLinkCmdFrame Response_AddressTableGet(byte deviceTypeID,
            byte seqID,
            UInt32 targetAddress,
            byte[] line)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(true);
            ret.Command = CmdFrame_Cmds.AddressTableReq;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = targetAddress;
            ret.SeqID = seqID;
            ret.Arguments = new byte[32];
            Buffer.BlockCopy(line, 0, ret.Arguments, 0, 32);

            return ret;
        }

        public static BrilavikLinkCmdFrame Request_FactoryDefault(byte deviceTypeID,
            UInt32 targetAddress)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(false);
            ret.Command = CmdFrame_Cmds.FactoryDefault;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = targetAddress;
            return ret;
        }

        public static BrilavikLinkCmdFrame Response_FactoryDefault(byte deviceTypeID,
            byte seqID,
            UInt32 spotAddress)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(true);
            ret.Command = CmdFrame_Cmds.FactoryDefault;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = spotAddress;
            ret.SeqID = seqID;
            ret.Arguments = new byte[1];

            return ret;
        }

        /// <summary>
        /// The payload is always exactly 16 bytes. It starts zero-filled, then receives up to the
        /// first 16 bytes of bfr, so shorter input is padded with zeros and longer input is cut
        /// off.
        /// </summary>
        public static BrilavikLinkCmdFrame Request_WriteText(byte deviceTypeID,
            UInt32 targetAddress,
            byte[] bfr)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(false);
            ret.Command = CmdFrame_Cmds.WriteText;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = targetAddress;

            ret.Arguments = Enumerable.Repeat<byte>(0, 16).ToArray();

            // Example: a 3-byte bfr gives those 3 bytes followed by 13 zeros, while a 20-byte bfr
            // keeps only its first 16 bytes.
            Buffer.BlockCopy(bfr, 0, ret.Arguments, 0, bfr.Length > 16 ? 16 : bfr.Length);
            return ret;
        }

        /// <summary>
        /// Reply carries one zero argument byte.
        /// </summary>
        public static BrilavikLinkCmdFrame Response_WriteText(byte deviceTypeID,
            byte seqID,
            UInt32 spotAddress)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(true);
            ret.Command = CmdFrame_Cmds.WriteText;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = spotAddress;
            ret.SeqID = seqID;
            ret.Arguments = new byte[1];

            return ret;
        }

        /// <summary>
        /// No arguments; the text comes back through Response_RequestText under the same
        /// TextRequest code.
        /// </summary>
        public static BrilavikLinkCmdFrame Request_ReadText(byte deviceTypeID,
            UInt32 targetAddress)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(false);
            ret.Command = CmdFrame_Cmds.TextRequest;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = targetAddress;
            return ret;
        }

        /// <summary>
        /// Copies all of bfr into a new array of the same length, with no 16-byte limit, unlike
        /// Request_WriteText.
        /// </summary>
        public static BrilavikLinkCmdFrame Response_RequestText(byte deviceTypeID,
            byte seqID,
            UInt32 spotAddress,
            byte[] bfr)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(true);
            ret.Command = CmdFrame_Cmds.TextRequest;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = spotAddress;
            ret.SeqID = seqID;
            ret.Arguments = new byte[bfr.Length];

            Array.Copy(bfr, 0, ret.Arguments, 0, bfr.Length);

            return ret;
        }

        /// <summary>
        /// externDevice chooses between the WriteExternProductionData and WriteProductionData
        /// codes. A null data gives an empty, non-null Arguments array, not null.
        /// </summary>
        public static BrilavikLinkCmdFrame Request_WriteProductionData(byte deviceTypeID,
            UInt32 targetAddress,
            byte[] data = null,
            bool externDevice = false)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(false);
            ret.Command = externDevice ? CmdFrame_Cmds.WriteExternProductionData : CmdFrame_Cmds.WriteProductionData;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = targetAddress;

            ret.Arguments = new byte[data != null ? data.Length : 0];

            if(data != null)
            Array.Copy(data, 0, ret.Arguments, 0, data.Length);
            return ret;
        }

        /// <summary>
        /// Uses the same externDevice choice as the request, so the reply code matches it; no
        /// arguments are set.
        /// </summary>
        public static BrilavikLinkCmdFrame Response_WriteProductionData(byte deviceTypeID,
            byte seqID,
            UInt32 spotAddress,
            bool externDevice = false)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(true);
            ret.Command = externDevice ? CmdFrame_Cmds.WriteExternProductionData : CmdFrame_Cmds.WriteProductionData;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = spotAddress;
            ret.SeqID = seqID;
            return ret;
        }

        /// <summary>
        /// No arguments; externDevice selects which read code is sent.
        /// </summary>
        public static BrilavikLinkCmdFrame Request_ReadProductionData(byte deviceTypeID,
            UInt32 targetAddress, bool externDevice = false)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(false);
            ret.Command = externDevice ? CmdFrame_Cmds.ReadExternProductionData : CmdFrame_Cmds.ReadProductionData;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = targetAddress;
            return ret;
        }

        /// <summary>
        /// Copies data into a new array of equal length, or an empty one when data is null. The
        /// command code again follows externDevice.
        /// </summary>
        public static BrilavikLinkCmdFrame Response_ReadProductionData(byte deviceTypeID,
            byte seqID,
            UInt32 spotAddress,
            byte[] data = null,
            bool externDevice = false)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(true);
            ret.Command = externDevice ? CmdFrame_Cmds.ReadExternProductionData : CmdFrame_Cmds.ReadProductionData;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = spotAddress;
            ret.SeqID = seqID;
            ret.Arguments = new byte[data != null ? data.Length : 0];

            if (data != null)
                Array.Copy(data, 0, ret.Arguments, 0, data.Length);

            return ret;
        }

        /// <summary>
        /// Arguments[0] packs the high byte of index and registerSize together. Arguments[1] is the
        /// low byte of index, and bfr follows from index 2. The two fields in byte 0 stay separate
        /// only while index is below 0x800 and registerSize below 32; otherwise their bits overlap
        /// or are lost in the byte cast.
        /// </summary>
        public static BrilavikLinkCmdFrame Request_WriteRegisters(byte deviceTypeID,
            UInt32 targetAddress,
            ushort index,
            byte registerSize,
            byte[] bfr)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(false);
            ret.Command = CmdFrame_Cmds.WriteRegisters;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = targetAddress;
            ret.Arguments = new byte[bfr.Length + 2];
            // Example: index 0x0123 and registerSize 2 give 0x01 + (2 << 3 = 0x10) = 0x11 for byte
            // 0 and 0x23 for byte 1.
            ret.Arguments[0] = (byte)((index >> 8) + (registerSize << 3));
            ret.Arguments[1] = (byte)(index & 0xff);

            Buffer.BlockCopy(bfr, 0, ret.Arguments, 2, bfr.Length);
            return ret;
        }

        public static BrilavikLinkCmdFrame Response_WriteRegisters(byte deviceTypeID,
            byte seqID,
            UInt32 spotAddress)
        {
            // Reply carries one zero argument byte.
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(true);
            ret.Command = CmdFrame_Cmds.WriteRegisters;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = spotAddress;
            ret.SeqID = seqID;
            ret.Arguments = new byte[1];

            return ret;
        }

        /// <summary>
        /// Three bytes: the same packed index and registerSize header as Request_WriteRegisters,
        /// then length as one byte, so at most 255.
        /// </summary>
        public static BrilavikLinkCmdFrame Request_ReadRegisters(byte deviceTypeID,
            UInt32 targetAddress,
           ushort index,
            byte registerSize,
            byte length)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(false);
            ret.Command = CmdFrame_Cmds.ReadRegisters;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = targetAddress;
            ret.Arguments = new byte[3];

            // Example: index 0x0005, registerSize 4 and length 8 give 0x20 (0x00 + 0x20), 0x05,
            // 0x08.
            ret.Arguments[0] = (byte)((index >> 8) + (registerSize << 3));
            ret.Arguments[1] = (byte)(index & 0xff);
            ret.Arguments[2] = length;

            return ret;
        }

        /// <summary>
        /// Copies all of registerData into a new array of equal length. registerData must not be
        /// null, because its Length is read to size that array.
        /// </summary>
        public static BrilavikLinkCmdFrame Response_ReadRegisters(byte deviceTypeID,
            byte seqID,
            UInt32 spotAddress,
           byte[] registerData)
        {
            BrilavikLinkCmdFrame ret = new BrilavikLinkCmdFrame(true);
            ret.Command = CmdFrame_Cmds.ReadRegisters;
            ret.DeviceType = deviceTypeID;
            ret.DeviceID = spotAddress;
            ret.SeqID = seqID;
            ret.Arguments = new byte[registerData.Length];
            Buffer.BlockCopy(registerData, 0, ret.Arguments, 0, registerData.Length);
            return ret;
        }
    }
}
