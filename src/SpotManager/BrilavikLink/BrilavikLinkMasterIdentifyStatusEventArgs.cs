/*
 * Adds no data, only forwarding type, ID and flag so that identify results get a distinct type.
 */
namespace SpotManager.BrilavikLink
{
	public class BrilavikLinkMasterIdentifyStatusEventArgs : BrilavikLinkMasterGenericStatusEventArgs
	{
		public BrilavikLinkMasterIdentifyStatusEventArgs(Devices.DeviceTypeDef deviceTypeDef, uint? deviceID, bool ok) : base(deviceTypeDef,deviceID, ok)
		{
		}
	}
}
