/*
 * Parse scans the Mode values for one whose byte equals the input, and bytes matching none of
 * them, such as 3, fall back to Off.
 */
using System;

namespace SpotManager.BrilavikLink
{
	public class BrilavikLinkDmxFail
	{
		public static Mode Parse(byte modeByte)
		{
			Mode retVal = Mode.Off;

			foreach (Mode e in Enum.GetValues(typeof(Mode)))
			{
				if ((byte)e == modeByte)
				{
					retVal = e;
					break;
				}
			}

			return retVal;
		}

		public enum Mode
		{
			Off = 0,
			Hold = 1,
			Max = 2,
			Wave = 0xf,
		}
	}
}
