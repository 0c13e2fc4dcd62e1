/*
 * Parses one Intel HEX record line into its byte count, 16-bit address, record type and data. The
 * line is valid only when it starts with ':', decodes to exactly count + 5 bytes and its checksum
 * matches. RecordType stays Unknown unless the length check passes.
 */
using SpotManager.Helpers;

namespace SpotManager.FileManagement
{
	public class FirmwareLineRead
	{
		#region Variables & Parameters
		private int length;
		private int address;
		private byte[] data;
		private bool isValid;
		private RecordTypes recordType = RecordTypes.Unknown;

		public int Length
		{
			get { return length; }
		}

		public RecordTypes RecordType
		{
			get { return recordType; }
		}

		public int Address
		{
			get { return address; }
		}

		public byte[] Data
		{
			get { return data; }
		}

		public bool IsValid
		{
			get { return isValid; }
		}
		#endregion

		public FirmwareLineRead(string line)
		{
			if (line.StartsWith(":"))
			{
				// Non-hex characters make the decoder throw FormatException, which this
				// constructor does not catch.
				byte[] dataArray = Helper.HexToByteArray(line.Substring(1));
				if (dataArray != null && dataArray.Length > 1)
				{
					length = dataArray[0];
					// Count, two address bytes, type, data and checksum make count + 5 bytes; a
					// mismatch leaves the line invalid.
					if (dataArray.Length == length + 5)
					{
						address = (dataArray[1] << 8) + (dataArray[2] << 0);
						recordType = (RecordTypes)dataArray[3];

						data = new byte[length];
						System.Buffer.BlockCopy(dataArray, 4, data, 0, length);

						byte dataCheckSum = 0;
						// Subtracting every byte from zero must give the checksum byte: for
						// ":00000001FF", 0 - 1 gives 0xFF, so the end-of-file record is valid.
						for (int i = 0; i < length + 4; i++)
							dataCheckSum -= dataArray[i];

						isValid = (dataCheckSum == dataArray[length + 4]);
					}
				}
			}
		}

		public enum RecordTypes
		{
			Data = 0x00,
			EndOfFile = 0x01,
			ExtendedSegmentAddress = 0x02,
			StartSegmentAddress = 0x03,
			ExtendedLinearAddress = 0x04,
			StartLinearAddress = 0x05,
			Unknown = 0x06,
		} //8 Bit HEX File Record type
	}
}
