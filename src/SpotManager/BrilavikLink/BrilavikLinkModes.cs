/*
 * Mode numbers: M1 to M16 map to 0 to 15, and Max is 254.
 */
namespace SpotManager.BrilavikLink
{
	public class BrilavikLinkModes
	{
		public enum Mode
		{
			M1 = 0,
			M2 = 1,
			M3 = 2,
			M4 = 3,
			M5 = 4,
			M6 = 5,
			M7 = 6,
			M8 = 7,
			M9 = 8,
			M10 = 9,
			M11 = 10,
			M12 = 11,
			M13 = 12,
			M14 = 13,
			M15 = 14,
			M16 = 15,
			Max = 254
		}
	}
}
