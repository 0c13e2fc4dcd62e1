/*
 * Checks two helpers: HexToByteArray reads two hex digits per byte in either case and drops an odd
 * last digit, and AddOrdinal adds English suffixes, with 11 to 13 taking th and zero returned
 * bare.
 */
using System.Linq;
using SpotManager.Helpers;
using Xunit;

namespace SpotManager.Tests
{
    /// <summary>
    /// Job 15: hex and ordinal helpers.
    /// </summary>
    public class HelperTests
    {
        [Fact]
        public void HexToByteArrayDropsAnOddLastDigit()
        {
            Assert.Equal(new byte[] { 0x0A, 0x1B }, Helper.HexToByteArray("0A1B"));
            // The trailing 2 has no partner digit, so this yields the same two bytes as 0A1B.
            Assert.Equal(new byte[] { 0x0A, 0x1B }, Helper.HexToByteArray("0a1b2"));
            Assert.Empty(Helper.HexToByteArray("F"));
        }

        [Fact]
        public void AddOrdinal()
        {
            Assert.Equal(
                new[] { "1st", "2nd", "3rd", "4th", "11th", "12th", "13th", "21st", "111th", "0" },
                new[] { 1, 2, 3, 4, 11, 12, 13, 21, 111, 0 }.Select(Helper.AddOrdinal));
        }
    }
}
