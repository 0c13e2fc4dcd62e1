/*
 * Spot model codes as int-backed enum values, with Unknown at 0xff.
 */
namespace SpotManager.BrilavikLink
{
    public class BrilavikLinkSpotTypes
    {
        public enum BrilavikLinkSpotType : int
        {
            Lum1000 = 0,
            Lum2000 = 1,
            RGBW = 2,
            SokuAC1 = 65,
            LC16CM = 66,
            Unknown = 0xff
        }

    }
}
