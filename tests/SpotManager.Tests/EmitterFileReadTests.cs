/*
 * Checks EmitterFileRead on small text tables written to a unique temporary file, which Dispose
 * deletes. A table holds comma-separated byte values, with ";" starting a comment and blank lines
 * skipped. Reading appends a 16-bit checksum and fails on a bad token or a missing file.
 */
using System;
using System.IO;
using SelraLin.FileManagement;
using Xunit;

namespace SpotManager.Tests
{
    /// <summary>
    /// Job 9: emitter tables.
    /// </summary>
    public class EmitterFileReadTests : IDisposable
    {
        private readonly string path = Path.Combine(Path.GetTempPath(), "emitter-" + Guid.NewGuid().ToString("N") + ".txt");

        public void Dispose()
        {
            File.Delete(path);
        }

        [Fact]
        public void TableIsReadWithItsChecksumHighByteFirst()
        {
            // The values 1 to 4 sum to 10, so the checksum 0xFFFF - 10 = 0xFFF5 follows, high byte
            // first. EndAddress 5 is the index of its last byte.
            File.WriteAllText(path, "; emitter table\n1, 2 ,3 ; first row\n\n   \n4\n");
            var reader = new EmitterFileRead(64);

            Assert.True(reader.ReadFile(path));

            Assert.Equal(new byte[] { 1, 2, 3, 4, 0xFF, 0xF5 }, reader.FirmwareBuffer);
            Assert.Equal(5, reader.EndAddress);
        }

        [Fact]
        public void BadTokenOrMissingFileIsRefused()
        {
            // An empty token between commas is refused, and so is 256, which is past the byte
            // range.
            File.WriteAllText(path, "1,,2\n");

            Assert.False(new EmitterFileRead(64).ReadFile(path));
            File.WriteAllText(path, "1,256\n");
            Assert.False(new EmitterFileRead(64).ReadFile(path));
            Assert.False(new EmitterFileRead(64).ReadFile(path + ".none"));
        }
    }
}
