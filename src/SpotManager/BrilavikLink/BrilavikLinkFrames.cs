using System;
using System.Collections.Generic;
using System.Linq;
using SelraLin.BrilavikLink;
using SpotManager.Logging;

// this Frame byte stream (BrilavikLinkFrame a.k.a BrilavikLink.Link Frame) sits on top of the Payload Frame byte stream (BrilavikLinkPayloadFrame)

namespace SpotManager.BrilavikLink
{
    /// <summary>
    /// Link DMX frame: '$', seq, length, then each sequence as a two-byte big-endian address and
    /// its data, then checksum and CR.
    /// </summary>
    public class BrilavikLinkDmxFrame
    {
        public class DmxFrameSequence
        {
            public ushort Address { get; set; }
            public byte[] Data { get; set; }
        }

        // the payload frame begins with a '$', ends at \r
        public const byte DmxStartReqByte = 0x24;

        // the payload frame begins with a '$', ends at \r
        public const byte DmxEndByte = 0x0D;

        public List<DmxFrameSequence> DmxFrameSequences { get { return _dmxFrameSequences; } }
        private List<DmxFrameSequence> _dmxFrameSequences = new List<DmxFrameSequence>();

        // calculated fields
        private byte length = 0;   // number of actual sequences received. Between 0-255. (.Link doesn't take advantage of the Length: 256 byte mode)
        public byte Length { get { return length; } }             // length of sequence frames

        // sequence numbers is a counter tracked by both the Controller (Chip) and the BrilavikLink .Link driver to ensure packets are processed in order 
        private static byte seqID = 0x01;
        public static byte SeqID
        {
            get { return seqID; }
            set { seqID = value; }
        }

        // each payload frame must get a response
        public bool IsResponse { get { return false; } }

        public byte Checksum
        {
            get
            {
                byte checksum = 0xFF;
                checksum -= seqID;
                // Length enters the checksum along with seq, addresses and data, so any change to
                // the length formula changes the checksum too.
                checksum -= length;
                if (_dmxFrameSequences != null)
                {
                    foreach (DmxFrameSequence dfs in _dmxFrameSequences)
                    {
                        checksum -= (byte)(dfs.Address >> 8);
                        checksum -= (byte)(dfs.Address);
                        // Data must be non-null here, unlike ToString which tolerates null Data.
                        for (int i = 0; i < dfs.Data.Length; i++)
                        {
                            checksum -= dfs.Data[i];
                        }
                    }
                }
                return checksum;
            }
        }

        public bool IsValid { get { return isValid; } set { isValid = value; } }
        private bool isValid = false;

        public BrilavikLinkDmxFrame(List<DmxFrameSequence> dmxFrameSequences)
        {
            // new written frame
            if (dmxFrameSequences != null)
            {
                _dmxFrameSequences = dmxFrameSequences;
                // Example: two sequences of 3 and 5 data bytes give (3+2)+(5+2)+1 = 13 (0x0D).
                length = (byte)(dmxFrameSequences.Sum(dfs => dfs.Data.Length + 2) + 1);
                // Post-increment: this frame takes the current counter and the next frame gets one
                // more, wrapping at 255 if the counter is a byte.
                seqID = BrilavikLinkSequence.Counter++;                  // this should be the only place where sequence numbers in Link are incremented
            }
        }

        /// <summary>
        /// Parses seq, length, one sequence and the checksum. The layout does not mark where a
        /// sequence ends, so the first address takes every byte up to the checksum as its data.
        /// IsValid is true when the checksum matches.
        /// </summary>
        public BrilavikLinkDmxFrame(byte[] bfr)
        {
            // map frame parsed back to payload frame class
            if (bfr != null && bfr.Length >= 5)
            {
                seqID = bfr[0];
                length = bfr[1];

                // length counts the bytes after itself: address, data and checksum
                if (length >= 3 && bfr.Length >= 2 + length)
                {
                    DmxFrameSequence dfs = new DmxFrameSequence();
                    dfs.Address = (ushort)((bfr[2] << 8) + bfr[3]);
                    dfs.Data = new byte[length - 3];
                    Array.Copy(bfr, 4, dfs.Data, 0, dfs.Data.Length);
                    _dmxFrameSequences.Add(dfs);

                    if (Checksum == bfr[1 + length])
                    {
                        isValid = true;
                    }
                }
            }
        }

        public override string ToString()
        {
            // bfrStr is the .Link frame wrapper on top of the payload Frame
            string bfrStr = $"{((char)DmxStartReqByte).ToString()}";

            // payload frame begins with a '$', ends at \r
            bfrStr += (seqID).ToString("X2");
            // Length is written as one hex byte, so totals above 255 cannot be represented and
            // were already wrapped in the constructor.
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

            // Checksum is read after all fields are appended; the static seqID at that moment is
            // used, which matches the one written above only if no other frame was built in
            // between.
            bfrStr += Checksum.ToString("X2");
            bfrStr += $"{((char)DmxEndByte).ToString()}";

            return bfrStr;
        }

        public string GetText()
        {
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

    /// <summary>
    /// Code frame: '%', device type, big-endian address, data bytes, checksum, CR; Address 0 and
    /// Broadcast are the defaults.
    /// </summary>
    public class BrilavikLinkCodeFrame
    {
        public const byte CmdStartReqByte = 0x25;

        // the payload frame begins with a '%', ends at \r
        public const byte CmdEndByte = 0x0D;

        public BrilavikLinkDevices.DeviceTypes DeviceType
        {
            get { return deviceType; }
            set { deviceType = value; }
        }
        private BrilavikLinkDevices.DeviceTypes deviceType = BrilavikLinkDevices.DeviceTypes.Broadcast;

        public ushort Address
        {
            get { return address; }
            set { address = value; }
        }
        private ushort address = 0;

        public byte[] Data
        {
            get { return data; }
            set { data = value; }
        }
        private byte[] data;

        // each code message should only ever get a response from the Controller (Chip) of the target board: not from all boards
        public bool IsResponse { get { return false; } }

        /// <summary>
        /// Always reports valid because code frames are only built locally, never parsed.
        /// </summary>
        public bool IsValid { get { return true; } }

        public byte Checksum
        {
            get
            {
                byte checksum = 0xFF;
                // The device type is truncated to one byte in both the checksum and the text, so
                // values above 255 would wrap.
                checksum -= (byte)deviceType;
                checksum -= (byte)(address >> 8);
                checksum -= (byte)(address);
                if (data != null)
                {
                    for (int i = 0; i < data.Length; i++)
                    {
                        checksum -= data[i];
                    }
                }
                return checksum;
            }
        }

        public BrilavikLinkCodeFrame(BrilavikLinkDevices.DeviceTypes deviceType, ushort address, byte[] data)
        {
            // With null data the frame carries no data bytes.
            this.deviceType = deviceType;
            this.address = address;
            this.data = data;
        }
        public override string ToString()
        {
            // bfrStr is the .Link frame wrapper on top of the payload Frame
            string bfrStr = $"{((char)CmdStartReqByte).ToString()}";

            // payload frame begins with a '%', ends at \r
            bfrStr += ((byte)deviceType).ToString("X2");
            bfrStr += ((byte)(address >> 8)).ToString("X2");
            bfrStr += ((byte)(address)).ToString("X2");

            if (data != null)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    bfrStr += data[i].ToString("X2");
                }
            }

            bfrStr += Checksum.ToString("X2");
            bfrStr += $"{((char)CmdEndByte).ToString()}";

            return bfrStr;
        }
    }
}
