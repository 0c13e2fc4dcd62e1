/*
 * Builds and parses a DMX driver message framed by '#' and a carriage return. One constructor
 * takes address-and-data sequences for an outgoing frame and derives its length byte. The other
 * decodes a received buffer into sequence number, fail flags, channel count, device ID and channel
 * data, and sets IsValid when the trailing checksum matches. Checksum is recomputed from the
 * current field values on every read, so ToString and the parser both depend on those fields being
 * set first.
 */
using SpotManager.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

// BrilavikLinkDmxDriver Message Structures
// DMX Input Data and Output Transmission

namespace SpotManager.BrilavikLink
{
    public class BrilavikLinkDmxDriverFrame
    {
        /// <summary>
        /// One addressed block of an outgoing frame; ToString writes Address as two big-endian
        /// bytes followed by Data.
        /// </summary>
        public class DmxFrameSequence
        {
            public ushort Address { get; set; }
            public byte[] Data { get; set; }
        }

        // the payload frame begins with a '#', ends at \r
        public const byte DmxStartReqByte = 0x23;
        public const byte DmxEndByte = 0x0D;

        public List<DmxFrameSequence> DmxFrameSequences { get { return _dmxFrameSequences; } }
        private List<DmxFrameSequence> _dmxFrameSequences = new List<DmxFrameSequence>();

        // calculated fields
        private byte length = 0;        // length of sequence frames
        public byte Length { get { return length; } }

        // sequence numbers are a counter tracked to ensure packets are processed in order.
        // if a packet is missed, repeated, or skipped, the seq # is incorrect, and packet can be discarded
        // only used in BrilavikLink.Link frame
        public byte SeqID
        {
            get { return seqID; }
            set { seqID = value; }
        }
        private byte seqID = 0x01;

        public byte DmxChannels
        {
            get { return dmxChannels; }
            set { dmxChannels = value; }
        }
        private byte dmxChannels = 1;                     

        public byte DmxFail
        {
            get { return dmxFail; }
            set { dmxFail = value; }
        }
        private byte dmxFail = 0;

        public uint? DeviceID
        {
            get { return deviceID; }
            set { deviceID = value; }
        }
        private uint? deviceID = null; 

        public byte[] Arguments
        {
            get { return args; }
            set { args = value; }
        }
        private byte[] args = null;  // dmx data bytes                    

        public bool IsResponse { get { return false; } }

        public byte Checksum
        {
            // Starts at 0xFF and subtracts each covered byte with byte wraparound. Example: SeqID
            // 0x01, DmxFail 1, DmxChannels 1, no DeviceID, Arguments {0x10} gives 0xFF - 0x01 -
            // 0x05 - 0x10 = 0xE9.
            get
            {
                byte checksum = 0xFF;
                checksum -= seqID;
                // Rebuilds the wire header byte. For 64 channels the shift gives 256, which the
                // byte cast drops, so the result matches a received byte whose channel bits are
                // zero.
                checksum -= (byte)(dmxFail + (dmxChannels << 2));
                if (deviceID != null)
                {
                    // The shifts take DeviceID's bytes most significant first, and each byte cast
                    // keeps the low eight bits; the null check above means the ?? fallback never
                    // applies.
                    checksum -= (byte)((deviceID >> 24) ?? 0x00);
                    checksum -= (byte)((deviceID >> 16) ?? 0x00);
                    checksum -= (byte)((deviceID >> 8) ?? 0x00);
                    checksum -= (byte)((deviceID >> 0) ?? 0x00);
                }
                if (args != null)
                {
                    for (int i = 0; i < args.Length; i++)
                    {
                        checksum -= args[i];
                    }
                }
                return checksum;
            }
        }

        public bool IsValid { get { return isValid; } set { isValid = value; } }
        private bool isValid = false;

        public BrilavikLinkDmxDriverFrame(List<DmxFrameSequence> dmxFrameSequences)
        {
            // new written frame
            if (dmxFrameSequences != null)
            {
                _dmxFrameSequences = dmxFrameSequences;
                // Each sequence counts two address bytes plus its data, and one more byte is
                // added. One sequence with three data bytes gives 3 + 2 + 1 = 6. The byte cast
                // wraps totals above 255, and every Data must be non-null here.
                length = (byte)(dmxFrameSequences.Sum(dfs => dfs.Data.Length + 2) + 1);
                seqID++;
            }
        }

        /// <summary>
        /// Expected layout: sequence number, then a byte holding the channel count in its upper six
        /// bits and the fail flags in its lower two, then a four-byte big-endian device ID, the
        /// channel data and the checksum.
        /// </summary>
        public BrilavikLinkDmxDriverFrame(byte[] bfr)
        {
            // map frame parsed back to payload frame class
            if (bfr != null && bfr.Length >= 9)
            {
                seqID = bfr[0];
                dmxFail = (byte)(bfr[1] & 0x03);
                dmxChannels = (byte)((bfr[1] & 0xFC) >> 2);

                // Six bits hold only 0 to 63, so a zero count encodes 64 channels.
                if (dmxChannels == 0)
                    dmxChannels = 64;

                deviceID = (((uint)bfr[2]) << 24) + (((uint)bfr[3]) << 16) + (((uint)bfr[4]) << 8) + bfr[5];

                // Six header bytes plus one checksum byte must leave room for every channel byte;
                // 4 channels need at least 11 bytes. After the mapping above, dmxChannels is never
                // zero here.
                if (dmxChannels == 0 || bfr.Length - 7 >= dmxChannels)
                {
                    if (dmxChannels > 0)
                    {
                        args = new byte[dmxChannels];
                        for (int i = 0; i < dmxChannels; i++)
                            args[i] = bfr[6 + i];
                    }
                    else
                    {
                        args = null;
                    }

                    // IsValid stays false on a short buffer or a mismatch; the fields decoded so
                    // far are kept either way.
                    if (Checksum == bfr[6 + dmxChannels])
                    {
                        isValid = true;
                    }
                }
            }
        }

        public override string ToString()
        {
            string bfrStr = $"{((char)DmxStartReqByte).ToString()}";

            // payload frame begins with a '#', ends at \r
            bfrStr += ((byte)(dmxChannels << 2)).ToString("X2");
            // Only the list constructor sets length, so a frame built from a received buffer
            // writes 00 here.
            bfrStr += (length).ToString("X2");

            // sequence frame
            foreach (DmxFrameSequence dfs in _dmxFrameSequences)
            {
                bfrStr += ((byte)(dfs.Address >> 8)).ToString("X2");
                bfrStr += ((byte)(dfs.Address)).ToString("X2");

                if (dfs.Data != null)
                {
                    for (int i = 0; i < dfs.Data.Length; i++)
                    {
                        bfrStr += dfs.Data[i].ToString("X2");
                    }
                }
            }

            // The checksum covers SeqID, DmxFail, DmxChannels, DeviceID and Arguments, not the
            // sequence bytes written above it.
            bfrStr += Checksum.ToString("X2");
            bfrStr += $"{((char)DmxEndByte).ToString()}";

            return bfrStr;
        }

        public string GetText()
        {
            // Returns a fixed label: "DMX" padded to 16 characters, then a space, 20 spaces and
            // "Broadcast ".
            string str = "DMX".PadRight(16, ' ');
            try
            {
                str += " " + "".PadRight(20, ' ');
                str += "Broadcast ";
            }
            catch (Exception ex)
            {
                Log.Instance.LogError("Fail in BrilavikLinkDmxFrame: " + ex.Message);
            }
            return str;
        }
    }
}
