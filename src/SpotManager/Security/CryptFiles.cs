using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SpotManager.Security
{
    /// <summary>
    /// The .tsf file format: the plain file encrypted with AES, key and IV derived from a
    /// password.
    /// </summary>
    public static class CryptFiles
    {
        private static readonly byte[] Salt = Encoding.ASCII.GetBytes("BrilavikLink.tsf");

        /// <summary>
        /// Encrypts or decrypts all of input into output and returns the number of bytes written.
        /// A wrong password or a damaged file throws CryptographicException.
        /// </summary>
        public static int CryptStream(string password, Stream input, Stream output, bool encrypt)
        {
            using (Aes aes = Aes.Create())
            using (Rfc2898DeriveBytes deriveBytes = new Rfc2898DeriveBytes(password, Salt, 1000))
            {
                aes.Key = deriveBytes.GetBytes(32);
                aes.IV = deriveBytes.GetBytes(16);

                ICryptoTransform transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor();
                using (CryptoStream cryptoStream = new CryptoStream(input, transform, CryptoStreamMode.Read))
                {
                    byte[] buffer = new byte[4096];
                    int total = 0;
                    int read;
                    while ((read = cryptoStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        total += read;
                    }
                    return total;
                }
            }
        }
    }
}
