/*
 * Reads a plain or .tsf-encrypted Intel HEX file with 16-bit addresses into a 64 KiB image filled
 * with 0xFF, rounds the used range to whole pages and writes a trailer into the last bytes of
 * FirmwareBuffer. Only data records are applied, so segment and linear address records have no
 * effect and every record maps by its own 16-bit address. Without addCrc the trailer is a 16-bit
 * subtractive checksum. With addCrc the image is fixed at 32 KiB and ends with the last used
 * address and a CRC from Crc.CalcCrc.
 */
using System;
using System.IO;
using System.Linq;
using SpotManager.Logging;
using SpotManager.Security;
using static SelraLin.Utils;

namespace SpotManager.FileManagement
{
	public class FirmwareHexRead
	{

		// Internal store of firmware buffer
		private byte[] firmware_buffer;
		private ushort pageSize;
		/// <summary>
		/// The ushort bounds limit this reader to the 64 KiB buffer; both are inclusive after
		/// rounding.
		/// </summary>
		private ushort startAddress;
		private ushort endAddress;

		public byte[] FirmwareBuffer
		{
			get { return firmware_buffer; }
		}

		public ushort PageSize
		{
			get { return pageSize; }
		}

		public ushort StartAddress
		{
			get { return startAddress; }
		}

		public ushort EndAddress
		{
			get { return endAddress; }
		}

		public FirmwareHexRead(ushort pageSize)
		{
			this.pageSize = pageSize;
		}


		public bool FirmwareFileConvert(string fileName, bool addCrc = false)
		{
			bool hasBytes = false;
			// A missing file returns false without logging.
			if (File.Exists(fileName))
			{
				StreamReader myFile = null;
				try
				{
					if (fileName.EndsWith(".tsf"))
					{
						using (FileStream s = new FileStream(fileName, FileMode.Open, FileAccess.Read))
						{
							// Decrypted content may take up to 1 MiB, although only the first 64
							// KiB of addresses are kept.
							var decrypt = new byte[1024 * 1024];
							var mem = new MemoryStream(decrypt);
							int length = CryptFiles.CryptStream(VerySecretPassword(fileName), s, mem, false);
							myFile = new StreamReader(new MemoryStream(decrypt, 0, length));
						}
					}
					else
					{
						myFile = new StreamReader(fileName);

					}
				}
				catch (Exception e)
				{
					Log.Instance.LogInfo("FirmwareFileConvert file read fail: " + e.Message);
					return false;
				}

				int buffer_length = 1024 * 64;
				var buffer = Enumerable.Repeat<byte>(0xFF, buffer_length).ToArray();

				int startAddress = buffer_length;
				int endAddress = 0;
				string s_data;

				while ((s_data = myFile.ReadLine()) != null)
				{
					if (s_data.Length == 0 || s_data[0] == 0) continue;

					var fileLine = new FirmwareLineRead(s_data);

					if (fileLine.IsValid)
					{
						// Data records that would run past 64 KiB, or that are empty, are skipped
						// without error.
						if (fileLine.RecordType == FirmwareLineRead.RecordTypes.Data && fileLine.Address + fileLine.Length <= buffer.Length && fileLine.Length > 0)
						{
							Buffer.BlockCopy(fileLine.Data, 0, buffer, fileLine.Address, fileLine.Length);

							if (startAddress > fileLine.Address)
								startAddress = fileLine.Address;

							if (endAddress < fileLine.Address + fileLine.Length)
								endAddress = fileLine.Address + fileLine.Length;

							hasBytes = true;
						}
					}
					else
					{
						// An invalid line stops reading, and the method returns false whatever was
						// already loaded.
						hasBytes = false;
						Log.Instance.LogInfo("Incorrect firmware line in file: " + fileName);
						break;
					}
				}

				//Clear up the file open
				myFile.Close();
				myFile.Dispose();

				if (hasBytes)
				{
					this.startAddress = (ushort)((startAddress / pageSize) * pageSize);
					if (addCrc)
					{
						// CRC mode always produces a 0x8000-byte image; image bytes at 0x8000 and
						// above are left out by the copy below.
						this.endAddress = 0x7FFF;
					}
					else
					{
						// Rounds the exclusive end up to a page boundary minus one: pageSize 128
						// and end 300 give 383.
						this.endAddress = (ushort)((((endAddress - 1) / pageSize + 1) * pageSize) - 1);
					}

					firmware_buffer = new byte[this.endAddress + 1];

					Buffer.BlockCopy(buffer, 0, firmware_buffer, 0, firmware_buffer.Length);

					if (!addCrc)
					{
						// Starts at 0xFFFF and subtracts every byte except the last two; the uint
						// may wrap, but only its low 16 bits are stored, high byte first. For
						// example, bytes summing to 0x100 give 0xFEFF, stored as 0xFE then 0xFF.
						uint sum = 0xFFFF;
						for (int i = 0; i < firmware_buffer.Length - 2; i++)
							sum -= firmware_buffer[i];

						// The checksum replaces whatever image bytes were in the final two
						// positions.
						firmware_buffer[firmware_buffer.Length - 2] = (byte)(sum >> 8);
						firmware_buffer[firmware_buffer.Length - 1] = (byte)sum;
					}
					else
					{
						// Finds the highest index below the 4-byte trailer that holds a byte other
						// than 0xFF; an all-0xFF image leaves it at 0, so the CRC then covers one
						// byte.
						ushort stopAddress = 0;
						for (ushort i = 0; i < firmware_buffer.Length - 4; i++)
						{
							if (firmware_buffer[i] != 0xFF)
								stopAddress = i;
						}

						// The CRC covers bytes 0 through stopAddress inclusive, starting from
						// 0x0000.
						ushort crc = Crc.CalcCrc(firmware_buffer.Take(stopAddress + 1).ToArray(), 0x0000);

						// The CRC is stored low byte first at length-2, and stopAddress low byte
						// first at length-4, so both are little-endian.
						firmware_buffer[firmware_buffer.Length - 1] = (byte)(crc >> 8);
						firmware_buffer[firmware_buffer.Length - 2] = (byte)(crc);

						firmware_buffer[firmware_buffer.Length - 3] = (byte)(stopAddress >> 8);
						firmware_buffer[firmware_buffer.Length - 4] = (byte)stopAddress;
					}
				}
			}
			return hasBytes;
		}

		private string VerySecretPassword(string filePath)
		{
			var filename = Path.GetFileName(filePath);
			var password = "#" + Path.GetFileNameWithoutExtension(filename);
			if (password.Contains("_"))
				password = password.Substring(0, password.IndexOf("_"));
			return password;
		}
	}
}
