/*
 * Checks the XML signing helpers end to end. An in-memory document is signed and verified with a
 * fresh RSA key, signing it again still leaves a single Signature element, and editing signed text
 * makes verification fail. The file helpers must return false rather than throw when the key does
 * not match or the file is missing, and a failed signing attempt must leave the file unchanged.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using SpotManager.Export;
using Xunit;

namespace SpotManager.Tests
{
    /// <summary>
    /// Job 11: signed XML exports.
    /// </summary>
    public class SignTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own key; Dispose
        /// releases it.
        /// </summary>
        private readonly RSACryptoServiceProvider key = new RSACryptoServiceProvider(1024);
        /// <summary>
        /// A GUID in the name keeps each test's temp file apart; Dispose deletes it, and
        /// File.Delete does nothing if the file was never written.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), "signed-" + Guid.NewGuid().ToString("N") + ".xml");

        public void Dispose()
        {
            key.Dispose();
            File.Delete(path);
        }

        private XmlDocument SignedDocument()
        {
            // PreserveWhitespace keeps text nodes exactly as loaded, so whitespace is not lost
            // between signing and verifying.
            var doc = new XmlDocument() { PreserveWhitespace = true };
            doc.LoadXml("<Export><Spot ID=\"1\">Hall</Spot></Export>");
            BrilavikSign.SignXml(doc, key);
            return doc;
        }

        [Fact]
        public void SignedXmlIsVerifiedUntilItsTextChanges()
        {
            XmlDocument doc = SignedDocument();
            Assert.True(BrilavikSign.VerifyXml(doc, key));

            // Signing an already signed document must replace the signature rather than add a
            // second one, as the next assert checks.
            BrilavikSign.SignXml(doc, key);
            Assert.Single(doc.GetElementsByTagName("Signature"));
            Assert.True(BrilavikSign.VerifyXml(doc, key));

            doc.SelectSingleNode("//Spot").InnerText = "Kitchen";
            Assert.False(BrilavikSign.VerifyXml(doc, key));
        }

        [Fact]
        public void UnsignedXmlThrows()
        {
            var doc = new XmlDocument();
            doc.LoadXml("<Export/>");

            // A document with no signature makes verification throw instead of returning false,
            // and a null key is rejected with ArgumentException.
            Assert.Throws<CryptographicException>(() => BrilavikSign.VerifyXml(doc, key));
            Assert.Throws<ArgumentException>(() => BrilavikSign.SignXml(doc, null));
        }

        [Fact]
        public void FileSignedWithAnotherKeyOrMissingIsNotVerified()
        {
            SignedDocument().Save(path);

            // The file was signed with this test's random key, not the key VerifyXmlFile uses, so
            // it reports false; a path that does not exist also gives false.
            Assert.False(BrilavikSign.VerifyXmlFile(path));
            Assert.False(BrilavikSign.VerifyXmlFile(path + ".none"));
        }

        [Fact]
        public void SignXmlFileFailsWithoutItsKeyAndLeavesTheFile()
        {
            File.WriteAllText(path, "<Export><Spot ID=\"1\">Hall</Spot></Export>");

            Assert.False(BrilavikSign.SignXmlFile(path));
            Assert.False(BrilavikSign.SignXmlFile(path + ".none"));

            Assert.Equal("<Export><Spot ID=\"1\">Hall</Spot></Export>", File.ReadAllText(path));
        }
    }
}
