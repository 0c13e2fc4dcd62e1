/*
 * Extends the generic status with a major and minor version byte pair, stored by the constructor
 * after the base fields and read-only afterwards.
 */
namespace SpotManager.BrilavikLink
{
	public class BrilavikLinkMasterVersionStatusEventArgs : BrilavikLinkMasterGenericStatusEventArgs
	{
		private byte major;
		private byte minor;

		public byte Major { get { return major; } }
		public byte Minor { get { return minor; } }

		public BrilavikLinkMasterVersionStatusEventArgs(Devices.DeviceTypeDef deviceTypeDef, uint? deviceID, bool ok, byte major, byte minor) :base(deviceTypeDef,deviceID, ok)
		{
			this.major = major;
			this.minor = minor;
		}
	}
}
