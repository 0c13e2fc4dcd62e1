namespace SelraLin
{
    /// <summary>
    /// Shared helpers.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Checksums over firmware images.
        /// </summary>
        public static class Crc
        {
            /// <summary>
            /// CRC-16 with the CCITT polynomial 0x1021, most significant bit first, starting from
            /// crc. Seeded with 0 this is the XMODEM variant: "123456789" gives 0x31C3.
            /// </summary>
            public static ushort CalcCrc(byte[] data, ushort crc)
            {
                foreach (byte b in data)
                {
                    crc ^= (ushort)(b << 8);
                    for (int i = 0; i < 8; i++)
                    {
                        crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                    }
                }
                return crc;
            }
        }
    }
}
