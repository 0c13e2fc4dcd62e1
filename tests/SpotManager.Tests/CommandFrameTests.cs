/*
 * Checks how command frames are built, written as text and parsed back by CheckCommandFrame. A
 * request is written as a start character followed by hex fields for the sequence number, device
 * type, device ID, command, argument count, arguments and checksum, then a carriage return; a
 * response differs in its start character. Request builders take their sequence number from the
 * shared BrilavikLinkSequence.Counter, so any test that reads the number sets the counter first.
 * DmxFrameTests covers DMX, code and driver frames, and the DMX frame draws on the same counter.
 */
using System.Collections.Generic;
using System.Linq;
using SelraLin.BrilavikLink;
using SpotManager.BrilavikLink;
using Xunit;

namespace SpotManager.Tests
{
    /// <summary>
    /// Job 1: command frames built, written and read back.
    /// </summary>
    public class CommandFrameTests
    {
        [Fact]
        public void RequestIsWrittenAndReadBack()
        {
            BrilavikLinkCmdFrame request = BrilavikLinkCommands.Request_Identify(0x01, 0x12345678, 3);
            request.SeqID = 5;

            // Traced, the text is & then 05 for the sequence, 01 for the type, 12345678 for the
            // ID, 0A for the command, 01 for the argument count, 03 for the argument and D7 for
            // the checksum. The checksum is the complement of the low byte of the byte sum:
            // 05+01+12+34+56+78+0A+01+03 = 0x128, whose low byte 0x28 complements to 0xD7.
            Assert.Equal("&0501123456780A0103D7\r", request.ToString());
            Assert.Equal(0xD7, request.Checksum);
            // GetText pads the command name to 16 characters and the device type name to 20, then
            // adds the ID as eight hex digits.
            Assert.Equal("Identify".PadRight(16) + " " + "MoodSpot 1000L".PadRight(20) + " 12345678 ", request.GetText());

            // The carriage return is trimmed here to show that parsing does not need it; the later
            // tests pass it in.
            BrilavikLinkCmdFrame parsed = BrilavikLinkCommands.CheckCommandFrame(request.ToString().TrimEnd('\r'));
            Assert.True(parsed.IsValid);
            Assert.False(parsed.IsResponse);
            Assert.Equal(5, parsed.SeqID);
            Assert.Equal(0x01, parsed.DeviceType);
            Assert.Equal(0x12345678u, parsed.DeviceID);
            Assert.Equal(BrilavikLinkCommands.CmdFrame_Cmds.Identify, parsed.Command);
            Assert.Equal(new byte[] { 3 }, parsed.Arguments);
        }

        [Fact]
        public void ResponseIsMarkedByItsStartCharacter()
        {
            BrilavikLinkCmdFrame response = BrilavikLinkCommands.Response_VersionState(0x02, 9, 0xAB, BrilavikLinkCommands.AppState.Bootloader,
                new BrilavikLinkVersion(1, 2), new BrilavikLinkVersion(3, 4), new BrilavikLinkLedTableVersion(5, 6), new BrilavikLinkVersion(7, 8));

            BrilavikLinkCmdFrame parsed = BrilavikLinkCommands.CheckCommandFrame(response.ToString());

            Assert.True(parsed.IsValid);
            Assert.True(parsed.IsResponse);
            // The builder's values come out in this order: the first two versions, the LED table
            // version, the app state (Bootloader as 2), then the last version.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 2, 7, 8 }, parsed.Arguments);
        }

        [Fact]
        public void FrameWithoutDeviceIdIsWrittenAsBroadcast()
        {
            BrilavikLinkCmdFrame frame = BrilavikLinkCommands.Request_LockBaudRate(0x01, BrilavikLinkCommands.Lock_Baudrate.Lock);

            // With no device ID the frame is a broadcast: GetText names it that way, and the
            // written frame carries an ID that parses back as 0.
            Assert.Null(frame.DeviceID);
            Assert.EndsWith(" Broadcast", frame.GetText());
            BrilavikLinkCmdFrame parsed = BrilavikLinkCommands.CheckCommandFrame(frame.ToString());
            Assert.True(parsed.IsValid);
            Assert.Equal(0u, parsed.DeviceID);
            Assert.Equal(new byte[] { 60 }, parsed.Arguments);
        }

        [Fact]
        public void EncryptedCodeSecureFrameIsMaskedAndItsChecksumFitsTheSentBytes()
        {
            // In this frame's arguments the data comes first and the 16-bit value follows, high
            // byte first.
            BrilavikLinkCmdFrame frame = BrilavikLinkCommands.Request_CodeSecureFrame(0x10, 0x01020304, 0x1234, new byte[] { 0xAA, 0xBB, 0xCC, 0xDD });
            frame.SeqID = 5;

            Assert.True(frame.IsEncrypted);
            Assert.Equal(new byte[] { 0xAA, 0xBB, 0xCC, 0xDD, 0x12, 0x34 }, frame.Arguments);
            // Command byte 81 marks the frame as encrypted, and the arguments go out masked.
            // Checksum E9 is taken over the masked bytes:
            // 05+10+01+02+03+04+81+06+BB+BC+DF+D4+07+3F = 0x416, whose low byte 0x16 complements
            // to 0xE9.
            Assert.Equal("&05100102030481" + "06" + "BBBCDFD4073F" + "E9\r", frame.ToString());

            BrilavikLinkCmdFrame parsed = BrilavikLinkCommands.CheckCommandFrame(frame.ToString());
            Assert.True(parsed.IsValid);
            // Parsing keeps the masked bytes as they arrived, so the parsed arguments differ from
            // the plain ones while the checksums match.
            Assert.Equal(new byte[] { 0xBB, 0xBC, 0xDF, 0xD4, 0x07, 0x3F }, parsed.Arguments);
            Assert.Equal(frame.Checksum, parsed.Checksum);
        }

        [Fact]
        public void DamagedOrShortFramesAreNotValid()
        {
            // Some broken input gives null and some gives a frame with IsValid false, so a caller
            // has to check for both.
            Assert.Null(BrilavikLinkCommands.CheckCommandFrame(null));
            Assert.Null(BrilavikLinkCommands.CheckCommandFrame("&0G"));
            Assert.False(BrilavikLinkCommands.CheckCommandFrame("&0501123456").IsValid);
            // This is the valid frame with its checksum off by one.
            Assert.False(BrilavikLinkCommands.CheckCommandFrame("&0501123456780A0103D6").IsValid);
            // The length field promises more data than the frame holds.
            Assert.False(BrilavikLinkCommands.CheckCommandFrame("&0501123456780A0503D7").IsValid);
        }

        [Fact]
        public void RequestsTakeTheSharedSequenceNumberAndResponsesDoNot()
        {
            // 255 is the top of the byte range, so the second request shows the counter wrapping
            // to 0.
            BrilavikLinkSequence.Counter = 255;

            BrilavikLinkCmdFrame first = BrilavikLinkCommands.Request_Monitor(0x01, 1);
            BrilavikLinkCmdFrame second = BrilavikLinkCommands.Request_Monitor(0x01, 1);
            BrilavikLinkCmdFrame response = BrilavikLinkCommands.Response_Null(0x01, 0x42);

            Assert.Equal(255, first.SeqID);
            Assert.Equal(0, second.SeqID);
            // A response keeps the sequence number it is given and does not advance the counter,
            // which ends at 1 after the two requests.
            Assert.Equal(0x42, response.SeqID);
            Assert.Equal(1, BrilavikLinkSequence.Counter);
        }

        [Fact]
        public void RequestArgumentLayouts()
        {
            // The AddressModeSet layout is the first value as four bytes, the 16-bit address high
            // byte first, the mode, the next value, then any extra bytes.
            Assert.Equal(new byte[] { 0, 0, 0, 7, 0x01, 0x02, 3, 0x21, 9 },
                BrilavikLinkCommands.Request_AddressModeSet(1, 2, 7, 0x0102, 3, 0x21, new byte[] { 9 }).Arguments);
            Assert.Equal(new byte[] { 0x12, 0x34, 0xAA }, BrilavikLinkCommands.Request_CodeFrame(1, 2, 0x1234, new byte[] { 0xAA }).Arguments);
            Assert.Equal(new byte[] { 0x13, 0x05, 4 }, BrilavikLinkCommands.Request_ReadRegisters(1, 2, 0x0305, 2, 4).Arguments);
            // Text longer than 16 bytes is cut to 16 arguments.
            Assert.Equal(16, BrilavikLinkCommands.Request_WriteText(1, 2, new byte[20]).Arguments.Length);
            Assert.Single(BrilavikLinkCommands.Response_Withdraw(1, 1, 2).Arguments);
            // One value gives one argument, and ten values give twelve.
            Assert.Equal(12, BrilavikLinkCommands.Response_Withdraw(1, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10).Arguments.Length);
        }
    }

    /// <summary>
    /// Job 2: DMX, code and driver frames.
    /// </summary>
    public class DmxFrameTests
    {
        [Fact]
        public void DmxFrameIsWrittenWithTheSharedSequenceNumber()
        {
            // The DMX frame takes its number from the shared counter when it is built and keeps it
            // in the static SeqID, which parsing also sets.
            BrilavikLinkSequence.Counter = 7;
            var frame = new BrilavikLinkDmxFrame(new List<BrilavikLinkDmxFrame.DmxFrameSequence>()
            {
                new BrilavikLinkDmxFrame.DmxFrameSequence() { Address = 0x0001, Data = new byte[] { 10, 20, 30 } },
                new BrilavikLinkDmxFrame.DmxFrameSequence() { Address = 0x0100, Data = new byte[] { 1, 2, 3, 4, 5 } },
            });

            // Length counts the address and data bytes of every sequence plus one: (2+3) + (2+5) +
            // 1 = 13, written as 0D.
            Assert.Equal(13, frame.Length);
            Assert.Equal(7, BrilavikLinkDmxFrame.SeqID);
            Assert.Equal(8, BrilavikLinkSequence.Counter);
            // Checksum 9E is the complement of the low byte of the sum
            // 07+0D+00+01+0A+14+1E+01+00+01+02+03+04+05 = 0x61.
            Assert.Equal("$070D" + "00010A141E" + "01000102030405" + "9E\r", frame.ToString());
        }

        [Fact]
        public void DmxFrameIsParsedBackAsOneSequence()
        {
            BrilavikLinkSequence.Counter = 7;
            string text = new BrilavikLinkDmxFrame(new List<BrilavikLinkDmxFrame.DmxFrameSequence>()
            {
                new BrilavikLinkDmxFrame.DmxFrameSequence() { Address = 0x0001, Data = new byte[] { 10, 20, 30 } },
            }).ToString();
            // Setting the static number to 1 shows that parsing sets it back to the 7 in the text.
            BrilavikLinkDmxFrame.SeqID = 1;

            BrilavikLinkDmxFrame parsed = BrilavikLinkCommands.CheckDmxFrame(text);

            Assert.True(parsed.IsValid);
            Assert.Equal(7, BrilavikLinkDmxFrame.SeqID);
            Assert.Equal(6, parsed.Length);
            Assert.Equal(0x0001, parsed.DmxFrameSequences.Single().Address);
            Assert.Equal(new byte[] { 10, 20, 30 }, parsed.DmxFrameSequences.Single().Data);
            Assert.Equal(text, parsed.ToString());

            // Parsing does not split sequences, so the second address 01 00 and its data run on
            // into the first sequence's data.
            BrilavikLinkDmxFrame two = BrilavikLinkCommands.CheckDmxFrame("$070D" + "00010A141E" + "01000102030405" + "9E\r");
            Assert.True(two.IsValid);
            Assert.Equal(new byte[] { 10, 20, 30, 1, 0, 1, 2, 3, 4, 5 }, two.DmxFrameSequences.Single().Data);

            // A single changed data byte breaks the checksum. The next frame is cut off before its
            // checksum.
            Assert.False(BrilavikLinkCommands.CheckDmxFrame(text.Replace("0A141E", "0B141E")).IsValid);
            Assert.False(BrilavikLinkCommands.CheckDmxFrame("$070600010A14").IsValid);
            Assert.Null(BrilavikLinkCommands.CheckDmxFrame(null));
        }

        [Fact]
        public void CodeFrameIsWritten()
        {
            var frame = new BrilavikLinkCodeFrame(BrilavikLinkDevices.DeviceTypes.MoodSpot1000L, 0x1234, new byte[] { 1, 2 });
            var empty = new BrilavikLinkCodeFrame(BrilavikLinkDevices.DeviceTypes.MoodSpot1000L, 0x1234, null);

            // The text is % then type 01, address 1234, the data, and checksum B5, the complement
            // of 01+12+34+01+02 = 0x4A. With null data only the header is written, and its sum
            // 0x47 gives B8.
            Assert.Equal("%0112340102B5\r", frame.ToString());
            Assert.Equal(BrilavikLinkDevices.DeviceTypes.MoodSpot1000L, empty.DeviceType);
            Assert.Equal("%011234B8\r", empty.ToString());
        }

        [Fact]
        public void DriverFrameIsParsedFromBytes()
        {
            // After # come sequence 03, one byte that carries DmxFail and DmxChannels, the ID
            // 0A0B0C0D, one argument per channel, and checksum 99. The checksum is the complement
            // of the low byte of the sum 0x166.
            BrilavikLinkDmxDriverFrame parsed = BrilavikLinkCommands.CheckDmxDriverFrame("#03090A0B0C0D64C899");

            Assert.True(parsed.IsValid);
            Assert.Equal(3, parsed.SeqID);
            Assert.Equal(1, parsed.DmxFail);
            Assert.Equal(2, parsed.DmxChannels);
            Assert.Equal(0x0A0B0C0Du, parsed.DeviceID);
            Assert.Equal(new byte[] { 100, 200 }, parsed.Arguments);

            // Only the checksum differs from the valid frame.
            Assert.False(BrilavikLinkCommands.CheckDmxDriverFrame("#03090A0B0C0D64C898").IsValid);
            // Two channels are promised but only one is there before the checksum.
            Assert.False(BrilavikLinkCommands.CheckDmxDriverFrame("#03090A0B0C0D6499").IsValid);
        }

        [Fact]
        public void DriverFrameIsBuilt()
        {
            var frame = new BrilavikLinkDmxDriverFrame(new List<BrilavikLinkDmxDriverFrame.DmxFrameSequence>()
            {
                new BrilavikLinkDmxDriverFrame.DmxFrameSequence() { Address = 0x0001, Data = new byte[] { 5, 6 } },
            });

            Assert.Equal(2, frame.SeqID);
            // As in the DMX frame, Length is the two address bytes plus the two data bytes plus
            // one.
            Assert.Equal(5, frame.Length);
            Assert.Equal("#040500010506F9\r", frame.ToString());
        }

        [Fact]
        public void DmxFailParseFallsBackToOff()
        {
            // Known codes map to their modes; any other code, such as 3, falls back to Off.
            Assert.Equal(BrilavikLinkDmxFail.Mode.Hold, BrilavikLinkDmxFail.Parse(1));
            Assert.Equal(BrilavikLinkDmxFail.Mode.Wave, BrilavikLinkDmxFail.Parse(0x0F));
            Assert.Equal(BrilavikLinkDmxFail.Mode.Off, BrilavikLinkDmxFail.Parse(3));
        }
    }
}
