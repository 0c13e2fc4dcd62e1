/*
 * Holds the version data from a device's state report. Two small value holders carry major/minor
 * and type/major byte pairs. An event payload extends the generic status with the application
 * state and the boot, application and LED table versions. All values are set once in constructors
 * and are read-only afterwards.
 */
using System;

namespace SpotManager.BrilavikLink
{
	public class BrilavikLinkVersion
	{

		private byte major;
		private byte minor;

		public byte Major { get { return major; } }
		public byte Minor { get { return minor; } }

		public BrilavikLinkVersion( byte major, byte minor)
		{
			this.major = major;
			this.minor = minor;
		}
	}
	public class BrilavikLinkLedTableVersion
	{

		private byte major;
		private byte type;

		public byte Major { get { return major; } }
		public byte Type{ get { return type; } }

		/// <summary>
		/// Takes type before major, the reverse of the property order, so callers must pass the
		/// arguments in this order.
		/// </summary>
		public BrilavikLinkLedTableVersion( byte type, byte major)
		{
			this.major = major;
			this.type = type;
		}
	}

	public class BrilavikLinkMasterStateStatusEventArgs : BrilavikLinkMasterGenericStatusEventArgs
	{
		private BrilavikLinkCommands.AppState appState;
		private BrilavikLinkVersion appVersion;
		private BrilavikLinkVersion bootVersion;
		private BrilavikLinkLedTableVersion ledTableVersion;
		public BrilavikLinkCommands.AppState AppState { get { return appState; } }
		public BrilavikLinkVersion AppVersion { get { return appVersion; } }
		public BrilavikLinkVersion BootVersion { get { return bootVersion; } }
		public BrilavikLinkLedTableVersion LedTableVersion { get { return ledTableVersion; } }

		/// <summary>
		/// The boot version comes before the app version among the parameters.
		/// </summary>
		public BrilavikLinkMasterStateStatusEventArgs(Devices.DeviceTypeDef deviceTypeDef, uint? deviceID, bool ok, BrilavikLinkCommands.AppState appState, BrilavikLinkVersion bootVersion, BrilavikLinkVersion appVersion, BrilavikLinkLedTableVersion ledTableVersion) : base(deviceTypeDef,deviceID, ok)
		{
			this.appState = appState;
			this.appVersion = appVersion;
			this.bootVersion = bootVersion;
			this.ledTableVersion = ledTableVersion;
		}
	}
}
