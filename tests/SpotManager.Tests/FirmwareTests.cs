/*
 * Checks how firmware images are read into a buffer. The inputs are Intel HEX files read by
 * FirmwareHexRead and FirmwareExtHexRead, encrypted .tsf files, zip and .izu packages holding an
 * XORed .hxx, raw .bin files, and the same files served over HTTP. Inputs are made with
 * FirmwareExtHexRead.GenerateHexFile in a per-instance temporary directory, which Dispose deletes.
 * Gaps in HEX images are filled with 0xFF, and depending on the reader and its options the image
 * ends with a checksum or with a stop address and CRC.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SpotManager.FileManagement;
using SpotManager.Security;
using Xunit;

namespace SpotManager.Tests
{
    /// <summary>
    /// Jobs 7 and 8: firmware HEX files and packages.
    /// </summary>
    public class FirmwareTests : IDisposable
    {
        /// <summary>
        /// The key that Xor cycles through to mask .hxx contents.
        /// </summary>
        private const string XorKey = "XOR_KEY_PLACEHOLDER";
        private readonly string dir = Path.Combine(Path.GetTempPath(), "SpotManagerTests-" + Guid.NewGuid().ToString("N"));

        public FirmwareTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Writes the data as a HEX file at the given start address and fails the test if
        /// generation fails.
        /// </summary>
        private string HexFile(string name, byte[] data, ushort start = 0)
        {
            string path = Path.Combine(dir, name);
            Assert.True(FirmwareExtHexRead.GenerateHexFile(data, path, start));
            return path;
        }

        /// <summary>
        /// Makes a .tsf by encrypting a generated HEX file's text with the given password. The file
        /// name is chosen separately so that a name that does not match the password can be tested.
        /// </summary>
        private string TsfFile(string name, string password, byte[] data)
        {
            byte[] hexText = File.ReadAllBytes(HexFile("plain.hex", data));
            string path = Path.Combine(dir, name);
            using (var input = new MemoryStream(hexText))
            using (FileStream output = File.Create(path))
            {
                CryptFiles.CryptStream(password, input, output, true);
            }
            return path;
        }

        /// <summary>
        /// Byte i is XORed with key character i modulo the key length, so applying the mask twice
        /// gives the data back.
        /// </summary>
        private static byte[] Xor(byte[] data)
        {
            return data.Select((b, i) => (byte)(b ^ XorKey[i % XorKey.Length])).ToArray();
        }

        private string ZipFile(string name, string entryName, byte[] content)
        {
            string path = Path.Combine(dir, name);
            using (ZipArchive archive = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            using (Stream entry = archive.CreateEntry(entryName).Open())
            {
                entry.Write(content, 0, content.Length);
            }
            return path;
        }

        [Fact]
        public void HexFileIsReadWithAChecksumTail()
        {
            var reader = new FirmwareHexRead(64);

            Assert.True(reader.FirmwareFileConvert(HexFile("fw.hex", new byte[] { 1, 2, 3, 4 })));

            // With size 64 the image spans 0 to 63 and its last two bytes are a checksum, high
            // byte first. 1+2+3+4 plus 58 bytes of 0xFF at indices 4 to 61 sums to 0x39D0, whose
            // complement is 0xC62F.
            Assert.Equal(0, reader.StartAddress);
            Assert.Equal(63, reader.EndAddress);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 0xFF }, reader.FirmwareBuffer.Take(5));
            Assert.Equal(new byte[] { 0xC6, 0x2F }, reader.FirmwareBuffer.Skip(62));
        }

        [Fact]
        public void HexFileWithAddCrcEndsWithStopAddressAndCrc()
        {
            var reader = new FirmwareHexRead(64);

            Assert.True(reader.FirmwareFileConvert(HexFile("fw.hex", Encoding.ASCII.GetBytes("123456789")), addCrc: true));

            // With addCrc the image is extended to end at 0x7FFF, whatever size was given.
            Assert.Equal(0x7FFF, reader.EndAddress);
            // Stop address 8 low byte first, then the CRC-16/CCITT of "123456789" (0x31C3).
            Assert.Equal(new byte[] { 0x08, 0x00, 0xC3, 0x31 }, reader.FirmwareBuffer.Skip(0x7FFC));
        }

        [Fact]
        public async Task TsfFileIsDecryptedByBothReaders()
        {
            string path = TsfFile("LUM1_v2.tsf", "#LUM1", new byte[] { 9, 8, 7 });
            var hexReader = new FirmwareHexRead(64);
            var packageReader = new FirmwareExtHexRead(64);

            // Both readers recover the HEX text from the .tsf with the password that matches its
            // name.
            Assert.True(hexReader.FirmwareFileConvert(path));
            Assert.True(await packageReader.FirmwareFileConvert(path));

            Assert.Equal(new byte[] { 9, 8, 7, 0xFF }, hexReader.FirmwareBuffer.Take(4));
            Assert.Equal(new byte[] { 9, 8, 7, 0xFF }, packageReader.FirmwareBuffer.Take(4));
        }

        [Fact]
        public async Task TsfFileForAnotherNameIsRefused()
        {
            // The file is named LUM2 but encrypted with the #LUM1 password, so neither reader
            // accepts it.
            string path = TsfFile("LUM2.tsf", "#LUM1", new byte[] { 9, 8, 7 });

            Assert.False(new FirmwareHexRead(64).FirmwareFileConvert(path));
            Assert.False(await new FirmwareExtHexRead(64).FirmwareFileConvert(path));
        }

        [Fact]
        public async Task BadOrMissingHexFileIsRefused()
        {
            string bad = Path.Combine(dir, "bad.hex");
            // Both lines carry wrong checksums: the first sums to 0x0E, which needs F2, not F1.
            File.WriteAllLines(bad, new[] { ":0400000001020304F1", ":0400040001020304F0" });

            Assert.False(new FirmwareHexRead(64).FirmwareFileConvert(bad));
            Assert.False(new FirmwareHexRead(64).FirmwareFileConvert(Path.Combine(dir, "none.hex")));
            Assert.False(await new FirmwareExtHexRead(64).FirmwareFileConvert(bad));
            Assert.False(await new FirmwareExtHexRead(64).FirmwareFileConvert(Path.Combine(dir, "none.hex")));
        }

        [Fact]
        public void HexFileTakesOnlyDataRecords()
        {
            string path = Path.Combine(dir, "ext.hex");
            // Only the data record is placed; the extended address record and the end-of-file
            // record add no bytes.
            File.WriteAllLines(path, new[] { ":0400000001020304F2", ":020000040000FA", ":00000001FF" });
            var reader = new FirmwareHexRead(64);

            Assert.True(reader.FirmwareFileConvert(path));

            Assert.Equal(new byte[] { 1, 2, 3, 4, 0xFF }, reader.FirmwareBuffer.Take(5));
        }

        [Fact]
        public void HexLineIsCheckedAndSplit()
        {
            // The Intel HEX checksum is the two's complement of the byte sum:
            // 04+00+10+00+01+02+03+04 = 0x1E gives 0xE2.
            var line = new FirmwareLineRead(":0400100001020304E2");
            Assert.True(line.IsValid);
            Assert.Equal(0x10, line.Address);
            Assert.Equal(FirmwareLineRead.RecordTypes.Data, line.RecordType);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, line.Data);

            Assert.False(new FirmwareLineRead(":0400100001020304E3").IsValid);
            // The count promises four data bytes but only three follow, and the last line lacks
            // the leading colon.
            Assert.False(new FirmwareLineRead(":04001000010203E2").IsValid);
            Assert.False(new FirmwareLineRead("0400100001020304E2").IsValid);
        }

        [Fact]
        public async Task GeneratedHexFileIsReadBackAsAPackage()
        {
            byte[] data = Enumerable.Range(0, 40).Select(i => (byte)i).ToArray();
            var reader = new FirmwareExtHexRead(64);

            Assert.True(await reader.FirmwareFileConvert(HexFile("fw.hex", data, 0x90)));

            // Data at 0x90 to 0xB7 widens to whole 64-byte blocks: the start rounds down to 0x80
            // and the end rounds up to 0xBF.
            Assert.Equal(0x80u, reader.StartAddress);
            Assert.Equal(0xBFu, reader.EndAddress);
            Assert.Equal(data, reader.FirmwareBuffer.Skip(0x90).Take(40));
        }

        [Fact]
        public void GeneratedHexFileAbove64KiBKeepsItsAddresses()
        {
            // 0x11000 bytes cross the 64 KiB mark, which a 16-bit record address cannot reach
            // alone, so the later bytes depend on extended address records.
            byte[] data = Enumerable.Range(0, 0x11000).Select(i => (byte)(i / 251)).ToArray();

            byte[] buffer = FirmwareExtHexRead.HexStringConvert(File.ReadAllText(HexFile("big.hex", data, 0x20)));

            Assert.Equal(data, buffer.Skip(0x20));
        }

        [Fact]
        public void HexStringIsConvertedWithSegmentAddresses()
        {
            // The segment record sets a base of 0x0001 × 16 = 0x10, so the data record at 0x0004
            // lands at 0x14, and the buffer ends just after it at 0x16. Lines may end in \r\n or
            // in \n.
            string lines = ":0400100001020304E2\r\n:020000020001FB\n:02000400AABB95\n:00000001FF";

            byte[] buffer = FirmwareExtHexRead.HexStringConvert(lines);

            Assert.Equal(0x16, buffer.Length);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 0xAA, 0xBB }, buffer.Skip(0x10));
            // One bad checksum makes the whole conversion return null.
            Assert.Null(FirmwareExtHexRead.HexStringConvert(":0400100001020304E3"));
        }

        [Fact]
        public async Task ZipAndIzuPackagesHoldAnXoredHxx()
        {
            byte[] hxx = Xor(File.ReadAllBytes(HexFile("plain.hex", new byte[] { 5, 6 })));

            foreach (string name in new[] { "pkg.zip", "pkg.izu" })
            {
                var reader = new FirmwareExtHexRead(64);
                // A .zip or .izu name is opened as an archive, and the .hxx entry is found inside
                // a folder. An archive holding only a .hex entry is refused.
                Assert.True(await reader.FirmwareFileConvert(ZipFile(name, "fw/LUM1.hxx", hxx)));
                Assert.Equal(new byte[] { 5, 6, 0xFF }, reader.FirmwareBuffer.Take(3));
            }

            Assert.False(await new FirmwareExtHexRead(64).FirmwareFileConvert(ZipFile("other.zip", "fw.hex", hxx)));
        }

        [Fact]
        public async Task BinFileIsTakenAsItIs()
        {
            string path = Path.Combine(dir, "fw.bin");
            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
            var reader = new FirmwareExtHexRead(64);

            Assert.True(await reader.FirmwareFileConvert(path));

            Assert.Equal(new byte[] { 1, 2, 3 }, reader.FirmwareBuffer);
            // A .bin fills the buffer as given, with no padding, and EndAddress is its length, 3,
            // rather than the last index as it is for HEX images.
            Assert.Equal(3u, reader.EndAddress);
            Assert.False(await reader.FirmwareFileConvert(Path.Combine(dir, "none.bin")));
        }

        /// <summary>
        /// Serves the content once over HTTP on loopback and converts from that URL, whose last
        /// segment gives the file name and extension.
        /// </summary>
        private static async Task<bool> ConvertServed(FirmwareExtHexRead reader, string name, byte[] content)
        {
            // Port 0 lets the system pick a free port, which is read and released so that
            // HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                // Only one request is answered, so the reader has to fetch the file in a single
                // request.
                Task serve = listener.GetContextAsync().ContinueWith(t =>
                {
                    t.Result.Response.OutputStream.Write(content, 0, content.Length);
                    t.Result.Response.Close();
                });

                bool converted = await reader.FirmwareFileConvert($"http://127.0.0.1:{port}/{name}");

                // Awaiting the serve task surfaces any error raised while writing the response.
                await serve;
                return converted;
            }
        }

        [Fact]
        public async Task PackageIsDownloadedFromAnHttpAddress()
        {
            // The bytes of a .izu built on disk are sent as the response body.
            byte[] package = File.ReadAllBytes(ZipFile("pkg.izu", "LUM1.hxx", Xor(File.ReadAllBytes(HexFile("plain.hex", new byte[] { 7 })))));
            var reader = new FirmwareExtHexRead(64);

            Assert.True(await ConvertServed(reader, "pkg.izu", package));

            Assert.Equal(new byte[] { 7, 0xFF }, reader.FirmwareBuffer.Take(2));
        }

        [Fact]
        public async Task HexAndBinOverHttpReadAsFromDisk()
        {
            string bin = Path.Combine(dir, "fw.bin");
            File.WriteAllBytes(bin, new byte[] { 4, 5, 6 });

            foreach (string path in new[] { HexFile("fw.hex", new byte[] { 1, 2, 3 }, 0x10), bin })
            {
                var fromDisk = new FirmwareExtHexRead(64);
                var served = new FirmwareExtHexRead(64);

                Assert.True(await fromDisk.FirmwareFileConvert(path));
                Assert.True(await ConvertServed(served, Path.GetFileName(path), File.ReadAllBytes(path)));

                // Content fetched from a URL gives the same buffer and end address as the same
                // file read from disk.
                Assert.Equal(fromDisk.FirmwareBuffer, served.FirmwareBuffer);
                Assert.Equal(fromDisk.EndAddress, served.EndAddress);
            }
        }
    }
}
