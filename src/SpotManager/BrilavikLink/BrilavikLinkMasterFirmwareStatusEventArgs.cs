/*
 * Immutable event payload carrying a device address, a progress percentage and a firmware update
 * stage; the constructor stores them unchecked, so nothing enforces a range on percentage.
 */
namespace SpotManager.BrilavikLink
{
	public class BrilavikLinkMasterFirmwareStatusEventArgs
	{
		public enum FirmwareUpdateState{ ERASE, PROGRAM, REBOOT, INIT, OK, FAIL, UPGRADE_NOT_ACCEPTED}

		private int address;
		private int percentage;
		private FirmwareUpdateState state;

		public int Address { get { return address; } }
		public int Percentage { get { return percentage; } }
		public FirmwareUpdateState State { get { return state; } }

		public BrilavikLinkMasterFirmwareStatusEventArgs(int address,int percentage,FirmwareUpdateState state)
		{
			this.address = address;
			this.percentage = percentage;
			this.state = state;
		}
	}
}
