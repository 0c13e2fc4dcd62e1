/*
 * Root object for XmlSerializer: a Version attribute that keeps the "1.0" field default when the
 * XML omits it, a flat list of DeviceTypes elements, and one MonitorTypes and one ConfigTypes
 * container.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SpotManager.BrilavikLink.Devices
{
	public class BRILAVIKLinkDefinitions
	{
		string version = "1.0";

		[XmlAttribute("Version")]
		public string Version
		{
			get
			{
				return version;
			}
			set
			{
				version = value;
			}
		}

		[XmlElement("DeviceTypes")]
		public List<DeviceTypeDef> DeviceTypes;

		[XmlElement("MonitorTypes")]
		public MonitorTypes MonitorTypeRefs;

		[XmlElement("ConfigTypes")]
		public ConfigTypes ConfigTypeRefs;

		public BRILAVIKLinkDefinitions()
		{
		}
	}
}
