/*
 * Base status payload pairing a device type with an optional device ID and a success flag; unlike
 * its subclasses' extra fields, all three stay settable after construction.
 */
namespace SpotManager.BrilavikLink
{
	public class BrilavikLinkMasterGenericStatusEventArgs
	{
		private uint? deviceID;
		private bool ok;
		private Devices.DeviceTypeDef deviceTypeDef;
		
		public uint? DeviceID { get { return deviceID; } set { deviceID = value; } }
		public bool Ok { get { return ok; } set { ok = value; } }
		public Devices.DeviceTypeDef DeviceType { get { return deviceTypeDef; } set { deviceTypeDef = value; } }

		public BrilavikLinkMasterGenericStatusEventArgs(Devices.DeviceTypeDef deviceTypeDef,uint? deviceID,bool ok )
		{
			this.deviceID = deviceID;
			this.deviceTypeDef = deviceTypeDef;
			this.ok = ok;
		}
	}
}
