/*
 * Holds application option flags as XML elements. The constructor sets the values that stay in
 * place when a deserialized document omits an element: network writes and network support on,
 * every other flag off, SerialWrite 0, UserType from BrilavikOptions.UserTypeBasic and
 * AutoLoginPassword empty.
 */
using System.Xml.Serialization;

namespace SpotManager.Export
{
	public class BrilavikOption
	{
		[XmlElement("Signature")]
		public bool Signature { get; set; }

		[XmlElement("NetworkWrite")]
		public bool NetworkWrite { get; set; }

		[XmlElement("MonitorCom")]
		public bool MonitorCom { get; set; }

		[XmlElement("BroadcastFirmware")]
		public bool BroadcastFirmware { get; set; }

		[XmlElement("ComTxToFile")]
		public bool ComTxToFile { get; set; }

		[XmlElement("BroadcastTypes")]
		public bool BroadcastTypes { get; set; }

		[XmlElement("NetworkSupport")]
		public bool NetworkSupport { get; set; }

		/// <summary>
		/// UserType is a plain string, so any text read from the XML is accepted as it stands.
		/// </summary>
		[XmlElement("UserType")]
		public string UserType { get; set; }

		[XmlElement("TraceLog")]
		public bool TraceLog { get; set; }

		[XmlElement("ShowHidden")]
		public bool ShowHidden { get; set; }

		[XmlElement("SerialWrite")]
		public int SerialWrite { get; set; }

		[XmlElement("EmitterUpdate")]
		public bool EmitterUpdate { get; set; }

		[XmlElement("AutoLoginDefault")]
		public bool AutoLoginDefault { get; set; }

		[XmlElement("AutoLoginPassword")]
		public string AutoLoginPassword { get; set; }

		public BrilavikOption()
		{
			Signature = false;
			NetworkWrite = true;
			MonitorCom = false;
			BroadcastFirmware = false;
			ComTxToFile = false;
			BroadcastTypes = false;
			NetworkSupport = true;
			UserType = BrilavikOptions.UserTypeBasic;
			TraceLog = false;
			ShowHidden = false;
			SerialWrite = 0;
			EmitterUpdate = false;
			AutoLoginDefault = false;
			AutoLoginPassword = "";
		}
	}
}
