/*
 * Loads firmware images from a local path or an http URL, optionally inside a zip or izu archive,
 * in .tsf encrypted, .hxx XOR-masked, raw .bin or plain Intel HEX form. The result goes into
 * FirmwareBuffer with page-aligned StartAddress and EndAddress. Hex text is parsed line by line
 * through FirmwareLineRead into a 1 MiB image pre-filled with 0xFF, and extended segment address
 * records are applied as an offset. The static HexStringConvert does the same parse on a string,
 * and GenerateHexFile writes bytes back out as Intel HEX. The instance properties are meaningful
 * only after FirmwareFileConvert returns true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using SpotManager.Logging;
using SpotManager.Security;

namespace SpotManager.FileManagement
{
	public class FirmwareExtHexRead
	{

		// Internal store of firmware buffer
		private byte[] firmware_buffer;
		/// <summary>
		/// Used to round StartAddress down and EndAddress up in FirmwareFileConvert; it must be
		/// non-zero, since the rounding divides by it.
		/// </summary>
		private ushort pageSize;
		/// <summary>
		/// Both bounds are inclusive byte addresses after rounding, except for .bin input, where
		/// EndAddress holds the byte count.
		/// </summary>
		private uint startAddress;
		private uint endAddress;
		/// <summary>
		/// XOR mask for .hxx content, applied one character per byte and repeated cyclically.
		/// </summary>
		private static string key = "XOR_KEY_PLACEHOLDER";

		public byte[] FirmwareBuffer
		{
			get { return firmware_buffer; }
		}

		public ushort PageSize
		{
			get { return pageSize; }
		}

		public uint StartAddress
		{
			get { return startAddress; }
		}

		public uint EndAddress
		{
			get { return endAddress; }
		}

		public FirmwareExtHexRead(ushort pageSize)
		{
			this.pageSize = pageSize;
		}

		/// <summary>
		/// Writes data as Intel HEX records of up to 16 bytes each. It adds an extended segment
		/// address record whenever the address crosses a 64 KiB boundary and ends with an
		/// end-of-file record. Any exception, including one from a null data array, makes it return
		/// false.
		/// </summary>
		public static bool GenerateHexFile(byte[] data, string filename, ushort start_address = 0)
		{
			try
			{
				List<string> lines = new List<string>();
				int segment = 0;

				for (int i = 0; i < data.Length; i += 16)
				{
					// start_address shifts every record, so data index i is written at address i +
					// start_address.
					int address = i + start_address;

					// Past each 64 KiB an extended segment address record gives the upper address bits.
					if (address >> 16 != segment)
					{
						segment = address >> 16;
						// The data bytes hold the segment base: for address 0x10000, segment 1
						// gives 0x10 0x00, which the readers turn back into 0x1000 * 16 = 0x10000.
						byte[] record = { 2, 0, 0, 2, (byte)(segment << 4), 0, 0 };
						// The checksum byte is still 0 while summing, so segment 1 sums to
						// 2+2+0x10 = 20, and 0x100 - 20 = 0xEC makes all seven bytes add to 0
						// modulo 256.
						record[6] = (byte)(0x100 - record.Sum(b => b));
						lines.Add(":" + BitConverter.ToString(record).Replace("-", ""));
					}

					// The last record may carry fewer than 16 bytes, and its length byte gives the
					// actual count.
					byte[] dataSubset = data.Skip(i).Take(16).ToArray();
					byte[] line = new byte[dataSubset.Length + 5];
					// Only the low 16 bits go into the record; the upper bits come from the
					// preceding segment record.
					ushort line_address = (ushort)address;

					line[0] = (byte)dataSubset.Length;
					line[1] = (byte)(line_address / 256);
					line[2] = (byte)(line_address % 256);
					line[3] = 0;

					Array.Copy(dataSubset, 0, line, 4, dataSubset.Length);

					byte checkSum = 0;
					for (int j = 0; j < line.Length - 1; j++)
						checkSum += line[j];

					// Two's complement of the byte sum, the same rule FirmwareLineRead checks by
					// subtracting every byte from zero.
					line[line.Length - 1] = (byte)((checkSum ^ 0xFF) + 1);

					string hexLine = ":" + BitConverter.ToString(line).Replace("-", "");
					lines.Add(hexLine);
				}

				lines.Add(":00000001FF");

				File.WriteAllLines(filename, lines);
			}
			catch
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Parses Intel HEX text into a byte array that starts at address 0 and ends at the highest
		/// written byte, with gaps filled with 0xFF. Returns null when no data record landed in the
		/// 1 MiB window or when any line fails validation.
		/// </summary>
		public static byte[] HexStringConvert(string lines)
		{
			bool hasBytes = false;

			int pageSize = 1024 * 1024;
			int startAddress = pageSize;
			int endAddress = 0;
			
			int offset = 0;

			var buffer = Enumerable.Repeat<byte>(0xFF, pageSize).ToArray();
			foreach (var data in lines.Replace("\r", "").Split('\n'))
			{
				// Skips blank lines, including the one left by a trailing newline, and lines whose
				// first character is NUL.
				if (data.Length == 0 || data[0] == 0)
					continue;

				var fileLine = new FirmwareLineRead(data);
				if (fileLine.IsValid)
				{
					if (fileLine.RecordType == FirmwareLineRead.RecordTypes.ExtendedSegmentAddress)
					{
						// The segment value times 16 becomes the offset added to every later data
						// record address, until the next segment record.
						offset = (((fileLine.Data[0] << 8) + fileLine.Data[1]) * 16);
						continue;
					}
					else if (fileLine.RecordType == FirmwareLineRead.RecordTypes.Data)
					{
						int address = fileLine.Address + offset;

						// Records that would run past 1 MiB, or that carry no bytes, are dropped
						// silently.
						if (address + fileLine.Length <= buffer.Length && fileLine.Length > 0)
						{
							Buffer.BlockCopy(fileLine.Data, 0, buffer, address, fileLine.Length);
							hasBytes = true;

							if (startAddress > address)
								startAddress = address;

							if (endAddress < address + fileLine.Length)
								endAddress = address + fileLine.Length;
						}
					}
				}
				else
				{
					// One invalid line discards everything read so far, so the method returns
					// null.
					hasBytes = false;
					Log.Instance.LogInfo("Incorrect firmware line in lines: " + data);
					break;
				}
			}

			if (hasBytes)
			{
				// The result always starts at address 0, and endAddress here is exclusive, one
				// past the last written byte.
				byte[] firmware_buffer = new byte[endAddress];
				Buffer.BlockCopy(buffer, 0, firmware_buffer, 0, firmware_buffer.Length);
				return firmware_buffer;
			}

			return null;
		}

		/// <summary>
		/// XORs each character with the key character at the same position modulo the key length;
		/// applying it twice with the same key restores the text.
		/// </summary>
		private static string xor(string text, string key)
		{
			StringBuilder encryptedValue = new StringBuilder();
			for (int n = 0; n < text.Length; n++)
			{
				encryptedValue.Append((char)(text[n] ^ key[n % key.Length]));
			}
			return encryptedValue.ToString();
		}

		/// <summary>
		/// Works in place and returns the same array, so the caller's byte array is itself
		/// unmasked.
		/// </summary>
		private static byte[] xor(byte[] buffer, string key)
		{
			for (int i = 0; i < buffer.Length; i++)
			{
				buffer[i] = (byte)(buffer[i] ^ key[i % key.Length]);
			}
			return buffer;
		}

		/// <summary>
		/// Returns false when the source is missing, a download or archive read throws, the archive
		/// has no hxx entry, a line is invalid or no data is found. On success, FirmwareBuffer and
		/// the address properties are set.
		/// </summary>
		public async Task<bool> FirmwareFileConvert(string fileName)
		{
			bool hasBytes = false;
			byte[] nonEncryptFileBytes = null;
			try
			{
				// Any name starting with "http", including https, is downloaded; anything else
				// must be an existing local file.
				if (fileName.StartsWith("http"))
				{
					using (WebClient webClient = new WebClient())
						nonEncryptFileBytes = await webClient.DownloadDataTaskAsync(fileName);

				}
				else if (File.Exists(fileName))
				{
					nonEncryptFileBytes = File.ReadAllBytes(fileName);
					if (nonEncryptFileBytes == null)
						return false;
				}
				else
				{
					return false;
				}

				// The extension test has no dot, so any name ending in zip or izu is opened as an
				// archive, and only its first entry whose name ends in hxx is used.
				if (fileName.EndsWith("zip") || fileName.EndsWith("izu"))
				{
					using (MemoryStream webZipStream = new MemoryStream(nonEncryptFileBytes))
					using (ZipArchive archive = new ZipArchive(webZipStream))
					{
						ZipArchiveEntry hxxEntry = archive.Entries.FirstOrDefault(f => f.FullName.EndsWith("hxx"));
						if (hxxEntry == null)
						{
							Log.Instance.LogError($"FirmwareFileConvert failed on file unzip '{fileName}'");
							return false;
						}

						byte[] allBytes = new byte[hxxEntry.Length];

						int fileLength = 0;
						using (var stream = hxxEntry.Open())
						{
							int nRead = 0;
							// ReadAsync may return fewer bytes than requested, so reading repeats
							// until it returns 0 or the entry is full, with at most 1024 attempts.
							for (int tries = 0; tries < 1024; tries++)
							{
								nRead = await stream.ReadAsync(allBytes, fileLength, (int)(hxxEntry.Length - fileLength));

								if (nRead == 0)
									break;


								fileLength += nRead;
							}
						}

						if (fileLength <= 0)
						{
							Log.Instance.LogError($"FirmwareFileConvert failed on file read '{hxxEntry.Name}'");
							return false;
						}

						Log.Instance.LogInfo($"FirmwareFileConvert unzip OK '{hxxEntry.Name}'");
						// When the entry name ends in .hxx, swapping it in sends the archived
						// content down the .hxx branch below.
						fileName = hxxEntry.Name;
						nonEncryptFileBytes = allBytes;
					}
				}
			}
			catch (Exception e)
			{
				Log.Instance.LogError($"FirmwareFileConvert failed on file read/download '{fileName}': {e.Message}");
				return false;
			}

			StreamReader myFile = null;
			try
			{
				if (fileName.EndsWith(".tsf"))
				{
					using (MemoryStream s = new MemoryStream(nonEncryptFileBytes))
					{
						// The decrypted output must fit in this fixed 1 MiB array; a larger output
						// makes the MemoryStream throw, which is caught and returns false.
						var decrypt = new byte[1024 * 1024];
						var mem = new MemoryStream(decrypt);
						// The password comes from VerySecretPassword, so it depends on the file
						// name; the reader sees only the length bytes CryptStream reports.
						int length = CryptFiles.CryptStream(VerySecretPassword(fileName), s, mem, false);
						myFile = new StreamReader(new MemoryStream(decrypt, 0, length));
					}
				}
				else if (fileName.EndsWith(".hxx"))
				{
					// The .hxx bytes are unmasked in place and then read as hex text.
					myFile = new StreamReader(new MemoryStream(xor(nonEncryptFileBytes, key), 0, nonEncryptFileBytes.Length));
				}
				else if (fileName.EndsWith(".bin"))
				{
					// Raw .bin content becomes the image as it stands: no hex parsing, no page
					// rounding, StartAddress unchanged and EndAddress set to the byte count.
					firmware_buffer = nonEncryptFileBytes;
					this.endAddress = (uint)firmware_buffer.Length;
					return true;
				}
				else
				{
					// Any other extension is read as plain Intel HEX text.
					myFile = new StreamReader(new MemoryStream(nonEncryptFileBytes));
				}
			}
			catch (Exception e)
			{
				Log.Instance.LogInfo("FirmwareFileConvert file read fail: " + e.Message);
				return false;
			}

			int buffer_length = 1024 * 1024;
			// Pre-filling with 0xFF makes every gap between records read as 0xFF.
			var buffer = Enumerable.Repeat<byte>(0xFF, buffer_length).ToArray();

			int startAddress = buffer_length;
			int endAddress = 0;
			int offset = 0;

			string s_data;

			try
			{
				while ((s_data = myFile.ReadLine()) != null)
				{
					if (s_data.Length == 0 || s_data[0] == 0) continue;

					var fileLine = new FirmwareLineRead(s_data);
					if (fileLine.IsValid)
					{
						if (fileLine.RecordType == FirmwareLineRead.RecordTypes.ExtendedSegmentAddress)
						{
							offset = (((fileLine.Data[0] << 8) + fileLine.Data[1]) * 16);
							continue;
						}
						else if (fileLine.RecordType == FirmwareLineRead.RecordTypes.Data)
						{
							int address = fileLine.Address + offset;

							if (address + fileLine.Length <= buffer.Length && fileLine.Length > 0)
							{
								Buffer.BlockCopy(fileLine.Data, 0, buffer, address, fileLine.Length);

								if (startAddress > address)
									startAddress = address;

								if (endAddress < address + fileLine.Length)
									endAddress = address + fileLine.Length;

								hasBytes = true;
							}
						}
					}
					else
					{
						// An invalid line stops parsing and makes the method return false,
						// discarding the records already read.
						hasBytes = false;
						Log.Instance.LogInfo("Incorrect firmware line in file: " + fileName);
						Console.WriteLine(myFile.ReadLine());
						break;
					}
				}
			}
			catch (Exception e)
			{
				Log.Instance.LogInfo("FirmwareFileConvert hex file read fail: " + e.Message);
				return false;
			}

			//Clear up the file open
			myFile.Close();
			myFile.Dispose();

			if (hasBytes)
			{
				// Rounds to whole pages with inclusive bounds: with pageSize 128, written bytes
				// from 200 up to 300 exclusive give StartAddress 128 and EndAddress ((299 / 128) +
				// 1) * 128 - 1 = 383.
				this.startAddress = (uint)((startAddress / pageSize) * pageSize);
				this.endAddress = (uint)((((endAddress - 1) / pageSize + 1) * pageSize) - 1);

				// The copy starts at address 0, not at StartAddress, so an index into
				// FirmwareBuffer equals the device address and the length is EndAddress + 1.
				firmware_buffer = new byte[this.endAddress + 1];

				Buffer.BlockCopy(buffer, 0, firmware_buffer, 0, firmware_buffer.Length);
			}
			return hasBytes;
		}
		/// <summary>
		/// Builds the .tsf password as "#" followed by the file name without directory or
		/// extension, cut before its first underscore.
		/// </summary>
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
