/*
 * Static helpers that turn hex text into bytes for record parsing and add English ordinal suffixes
 * to numbers.
 */
using System;
using System.Linq;
using SpotManager.Logging;

namespace SpotManager.Helpers
{
	public class Helper
	{
		public static byte[] HexToByteArray(string hex)
		{
			// An odd-length string loses its last character, so "ABC" decodes as the single byte
			// 0xAB, and an empty string gives an empty array.
			if (hex.Length % 2 != 0)
				hex = hex.Substring(0, hex.Length - 1);

			if (hex.Length % 2 == 0)
				return Enumerable.Range(0, hex.Length)
								 .Where(x => x % 2 == 0)
								 .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
								 .ToArray();
			else
				return null;
		}

		/// <summary>
		/// Zero and negative numbers come back without a suffix; a number ending in 11 to 13 takes
		/// "th", so 112 gives "112th" while 21 gives "21st".
		/// </summary>
		public static string AddOrdinal(int num)
		{
			if (num <= 0) return num.ToString();

			switch (num % 100)
			{
				case 11:
				case 12:
				case 13:
					return num.ToString() + "th";
			}

			switch (num % 10)
			{
				case 1:
					return num.ToString() + "st";
				case 2:
					return num.ToString() + "nd";
				case 3:
					return num.ToString() + "rd";
				default:
					return num.ToString() + "th";
			}
		}
	}

}
