using SelraLin.Properties;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SelraLin.FileManagement
{
    /// <summary>
    /// Reads a text file of comma-separated decimal byte values. Text after ';' on a line is
    /// ignored, and blank lines are skipped.
    /// </summary>
    public class EmitterFileRead
    {
        private byte[] firmware_buffer;
        private ushort pageSize;
        private ushort startAddress;
        private ushort endAddress;

        /// <summary>
        /// De goed ingelezen buffer
        /// </summary>
        public byte[] FirmwareBuffer { get => firmware_buffer; }
        public ushort PageSize { get => pageSize; }
        public ushort StartAddress { get => startAddress; }
        public ushort EndAddress { get => endAddress; }

        public EmitterFileRead(ushort pageSize)
        {
            this.pageSize = pageSize;
        }

        /// <summary>
        /// Inlezen bestand, met checksum uitrekenen
        /// </summary>
        /// <param name="filePath">Pad van het bestand</param>
        /// <returns></returns>
        public bool ReadFile(string filePath)
        {
            // The whole read fails on the first token that does not parse as 0..255. This includes
            // an empty token, such as one left by a trailing comma.
            List<byte> byteList = new List<byte>();

            try
            {
                // Lees alle regels uit het bestand
                foreach (string line in File.ReadLines(filePath))
                {
                    // Split de regel op ';' en pak het eerste deel (voor commentaar)
                    string bytePart = line.Split(';').FirstOrDefault()?.Trim();

                    // Controleer of het bytePart niet leeg is
                    if (!string.IsNullOrEmpty(bytePart))
                    {
                        // Split bytePart op ',' en voeg elk deel toe aan de byteList
                        foreach (string byteString in bytePart.Split(','))
                        {
                            if (byte.TryParse(byteString.Trim(), out byte byteValue))
                            {
                                byteList.Add(byteValue);
                            }
                            else
                            {
                                System.Console.WriteLine($"Waarschuwing: Kan '{byteString}' niet converteren naar een byte.");
                                return false;
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine("Fout bij het lezen van het bestand: " + ex.Message);
                return false;
            }
            // Checksum is appended high byte first. For the bytes 1, 2, 3 the checksum is 0xFFF9,
            // so FF and F9 are appended.
            ushort checksum = CalculateChecksum(byteList);
            byteList.Add((byte)(checksum >> 8));
            byteList.Add((byte)(checksum & 0xFF));

            firmware_buffer = byteList.ToArray();
            // EndAddress includes the two checksum bytes. A file with no data gives a 2-byte
            // buffer and EndAddress 1.
            endAddress = (ushort)(firmware_buffer.Length - 1);
            return true;
        }

        /// <summary>
        /// Berekeningen
        /// </summary>
        /// <param name="byteList">Ingelezen lijst met bytes</param>
        /// <returns></returns>
        static ushort CalculateChecksum(List<byte> byteList)
        {
            ushort total = 0xFFFF;

            foreach (byte b in byteList)
            {
                total -= b;
            }

            return total;
        }
    }
}
