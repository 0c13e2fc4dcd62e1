/*
 * Describes one traffic entry for a monitor view: a text, success and direction flags, a
 * timestamp, a retry count and at most one attached frame. Each constructor overload sets only its
 * own frame kind. The display properties therefore test the frames in a fixed order and format
 * whichever one is present as text. With no frame they fall back to the leading character of Text
 * or to placeholder strings.
 */
using System;
using System.Linq;

namespace SpotManager.BrilavikLink
{
	public class BrilavikLinkMasterMonitorEventArgs
	{
		private string text;
		private bool ok;
		private int retry;
		private bool rx;
		private DateTime time;
		private BrilavikLinkCmdFrame brilavikLinkCmdFrame;
		private BrilavikLinkDmxFrame brilavikLinkDmxFrame;
		private BrilavikLinkDmxDriverFrame brilavikLinkDmxDriverFrame;

		public string Text { get { return text; } }
		public bool Ok { get { return ok; } }
		public int Retry { get { return retry; } }
		public string OkString { get { if (ok) return "OK"; else return "Err"; } }
		public string Direction { get { if (rx) return "Rx"; else return "Tx"; } }
		public bool Rx { get { return rx; }  }
		public DateTime Time { get { return time; } }
		public Object Tag { get; set; }
		/// <summary>
		/// Checks frames in the order command, driver, plain DMX. With no frame, a Text starting
		/// with '#' gives "DMX!", one starting with '&amp;' gives "CMD!", and anything else gives
		/// "-".
		/// </summary>
		public string Type
		{
			get
			{
				if (BrilavikLinkCmdFrame != null) return "CMD";
				if (BrilavikLinkDmxDriverFrame != null) return "DMX";
				if (BrilavikLinkDmxFrame != null) return "DMX*";
				if (!String.IsNullOrEmpty(Text) && Text.StartsWith('#'.ToString())) return "DMX!";
				if (!String.IsNullOrEmpty(Text) && Text.StartsWith('&'.ToString())) return "CMD!";
				return "-";
			}
		}

		public string DeviceType
		{
			get
			{
				if (BrilavikLinkCmdFrame != null) return BrilavikLinkCmdFrame?.DeviceType.ToString();
				if (BrilavikLinkDmxDriverFrame != null) return "-";
				return "?";
			}
		}

		public string SeqID
		{
			get
			{
				if (BrilavikLinkCmdFrame != null) return BrilavikLinkCmdFrame?.SeqID.ToString();
				if (BrilavikLinkDmxDriverFrame != null) return BrilavikLinkDmxDriverFrame?.SeqID.ToString();
				return "?";
			}
		}

		/// <summary>
		/// Formats the ID as eight uppercase hex digits, so 255 becomes 000000FF. A frame whose
		/// DeviceID is null falls through to the next check.
		/// </summary>
		public string DeviceIDHex
		{
			get
			{
				if (BrilavikLinkCmdFrame?.DeviceID != null) return BrilavikLinkCmdFrame?.DeviceID?.ToString("X8");
				if (BrilavikLinkDmxDriverFrame?.DeviceID != null) return BrilavikLinkDmxDriverFrame?.DeviceID?.ToString("X8");
				return "?";
			}
		}

		public string Command
		{
			get
			{
				if (BrilavikLinkCmdFrame != null) return BrilavikLinkCmdFrame?.Command.ToString();
				return "-";
			}
		}

		public string DataString
		{
			get
			{
				// BitConverter joins the bytes as hyphenated hex pairs, so {1, 171} becomes 01-AB;
				// null or empty arguments give "-".
				if (BrilavikLinkCmdFrame?.Arguments?.Count() > 0) return BitConverter.ToString(BrilavikLinkCmdFrame?.Arguments);
				return "-";
			}
		}
		public BrilavikLinkCmdFrame BrilavikLinkCmdFrame { get => brilavikLinkCmdFrame; }
		public BrilavikLinkDmxFrame BrilavikLinkDmxFrame { get => brilavikLinkDmxFrame; }
		public BrilavikLinkDmxDriverFrame BrilavikLinkDmxDriverFrame { get => brilavikLinkDmxDriverFrame; }

		public BrilavikLinkMasterMonitorEventArgs(string text, bool ok, bool rx, BrilavikLinkCmdFrame frame = null, DateTime? time = null, int retry = 0)
		{
			// A missing time is stamped with the local time at construction.
			this.time = (time ?? DateTime.Now);
			this.text = text;
			this.ok = ok;
			this.rx = rx;
			this.retry = retry;
			this.brilavikLinkCmdFrame = frame;
		}

		public BrilavikLinkMasterMonitorEventArgs(string text, bool ok, bool rx, BrilavikLinkDmxFrame frame = null, DateTime? time = null, int retry = 0)
		{
			this.time = (time ?? DateTime.Now);
			this.text = text;
			this.ok = ok;
			this.rx = rx;
			this.retry = retry;
			this.brilavikLinkDmxFrame = frame;
		}

		/// <summary>
		/// Driver frames take no retry argument, so their retry count is always zero.
		/// </summary>
		public BrilavikLinkMasterMonitorEventArgs(string text, bool ok, bool rx, BrilavikLinkDmxDriverFrame frame = null, DateTime? time = null)
		{
			this.time = (time ?? DateTime.Now);
			this.text = text;
			this.ok = ok;
			this.rx = rx;
			this.retry = 0;
			this.brilavikLinkDmxDriverFrame = frame;
		}
	}
}
