/*
 * XML-mapped types for monitored values. MonitorType holds a value's scaling, limits and optional
 * named items, and MonitorTypeItem names one discrete value. MonitorTypeRef ties an index to a
 * MonitorType RefID within an optional device version range, and MonitorTypes wraps the list as
 * repeated MonitorType elements. CheckRefVersionAvailable is the only logic; everything else
 * relies on XmlSerializer calling the parameterless constructors and then setting whichever
 * attributes are present.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System;

namespace SpotManager.BrilavikLink.Devices
{
	[Serializable]
	public class MonitorType
	{

		[XmlAttribute("RefID")]
		public int RefID { get; set; }

		[XmlAttribute("Name")]
		public string Name { get; set; }

		[XmlAttribute("Type")]
		public string Type { get; set; }

		[XmlAttribute("Unit")]
		public string Unit { get; set; }

		[XmlAttribute("Divider")]
		public double Divider { get; set; }

		[XmlAttribute("Multiplier")]
		public double Multiplier { get; set; }

		[XmlAttribute("Min")]
		public int Min { get; set; }

		[XmlAttribute("Max")]
		public int Max { get; set; }

		[XmlAttribute("Advanced")]
		public int Advanced { get; set; }

		/// <summary>
		/// DefaultValue(-1) makes XmlSerializer leave the Round attribute out of its output when it
		/// equals -1, matching the initializer.
		/// </summary>
		[DefaultValue(-1), XmlAttribute("Round")]
		public int Round { get; set; } = -1;

		[XmlAttribute("BitmapPrefix")]
		public string BitmapPrefix { get; set; }

		[XmlElement("MonitorItem")]
		public List<MonitorTypeItem> MonitorItems { get; set; }

		/// <summary>
		/// XmlSerializer uses this constructor, so Divider and Multiplier stay 1 and Round stays -1
		/// when their attributes are absent.
		/// </summary>
		public MonitorType()
		{
			Divider = 1;
			Multiplier = 1;
			Min = 0;
			Max = 0;
		}

		/// <summary>
		/// Leaves Min, Max and Advanced at 0 and Round at -1; a null monitorItems leaves
		/// MonitorItems null rather than empty.
		/// </summary>
		public MonitorType(int refID, string name, string unit, string type, int divider = 1, int multiplier = 1, List<MonitorTypeItem> monitorItems = null)
		{
			RefID = refID;
			Name = name;
			Unit = unit;
			Type = type;
			Divider = divider;
			Multiplier = multiplier;
			MonitorItems = monitorItems;
		}
	}


	[Serializable]
	public class MonitorTypeItem
	{
		public enum StatusType
		{
			Normal = 0,
			Warning = -1,
			Error = -2
		}

		[XmlAttribute("Name")]
		public string Name { get; set; }

		[XmlAttribute("Value")]
		public decimal Value { get; set; }

		[XmlAttribute("Type")]
		public decimal Type { get; set; }

		public MonitorTypeItem()
		{ }

		/// <summary>
		/// Widens the byte and sbyte arguments into the decimal properties, so a constructed item
		/// has a Value from 0 to 255 and a Type from -128 to 127.
		/// </summary>
		public MonitorTypeItem(string name, byte value, sbyte type = 0)
		{
			Name = name;
			Value = value;
			Type = type;
		}
	}


	[Serializable]
	public class MonitorTypeRef
	{

		[XmlAttribute("Index")]
		public int Index { get; set; }

		[XmlAttribute("RefID")]
		public int RefID { get; set; }

		[XmlElement("MinVersion")]
		public BrilavikDeviceVersion MinVersion { get; set; }

		[XmlElement("MaxVersion")]
		public BrilavikDeviceVersion MaxVersion { get; set; }

		[XmlAttribute("ActivityType")]
		public int ActivityType { get; set; }

		[XmlAttribute("ActivityValue")]
		public int ActivityValue { get; set; }

		[XmlAttribute("Type")]
		public int Type { get; set; }

		[XmlAttribute("Arg")]
		public string Arg { get; set; }

		public MonitorTypeRef()
		{ }

		public MonitorTypeRef(int index, int refID)
		{
			Index = index;
			RefID = refID;
		}

		public MonitorTypeRef(int index, int refID, BrilavikDeviceVersion minVersion, BrilavikDeviceVersion maxVersion)
			: this(index, refID)
		{
			MinVersion = minVersion;
			MaxVersion = maxVersion;
		}

		/// <summary>
		/// Returns RefID when version.Total lies within the inclusive range of the bounds that are
		/// set, a null bound leaving that side open, and null otherwise; for example MinVersion
		/// Total 100, MaxVersion null and version Total 150 yields RefID. A null version throws
		/// unless both bounds are null.
		/// </summary>
		public int? CheckRefVersionAvailable(BrilavikDeviceVersion version)
		{
			if ((MinVersion == null || version.Total >= MinVersion.Total) && (MaxVersion == null || version.Total <= MaxVersion.Total))
				return RefID;

			return null;
		}
	}

	public class MonitorTypes
	{
		[XmlElement("MonitorType")]
		public List<MonitorType> MonitorTypeList { get; set; }

		/// <summary>
		/// Kept out of both XML and data-contract output; returns 0 while MonitorTypeList is null.
		/// </summary>
		[IgnoreDataMember, XmlIgnore]
		public int Count
		{
			get
			{
				if (MonitorTypeList != null)
					return MonitorTypeList.Count;

				return 0;
			}
		}

		public MonitorTypes()
		{ }
	}
}
