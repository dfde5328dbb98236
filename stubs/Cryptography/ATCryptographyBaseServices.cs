// Stand-in for the host platform's data encryption (CALBEREL.Atlas.Cryptography): a reversible encryption of data
// values with AES and a fixed key of the stand-in. The text is base64 of a 9-byte header, the IV and the cipher
// text; the header makes the text start with "AAEAAAD/////", by which the module tells encrypted values from plain
// ones.
using System;
using System.Security.Cryptography;
using System.Text;

namespace CALBEREL.Atlas.Cryptography
{
    public static class ATCryptographyBaseServices
    {
        private static readonly byte[] s_header = { 0x00, 0x01, 0x00, 0x00, 0x00, 0xFF, 0xFF, 0xFF, 0xFF };
        private static readonly byte[] s_key = SHA256.HashData(Encoding.UTF8.GetBytes("UserPresence host stand-in data key"));
        private const int IvLength = 16;

        /// <summary>The encrypted text of a value (null is taken as empty).</summary>
        /// <param name="a_flag">false at every call in the module; the stand-in has one key and no variants.</param>
        public static string SimpleEncrypt2String(string a_text, bool a_flag)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = s_key;
                aes.GenerateIV();
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(a_text ?? string.Empty), aes.IV);
                byte[] data = new byte[s_header.Length + IvLength + cipher.Length];
                s_header.CopyTo(data, 0);
                aes.IV.CopyTo(data, s_header.Length);
                cipher.CopyTo(data, s_header.Length + IvLength);
                return Convert.ToBase64String(data);
            }
        }

        /// <summary>The value of an encrypted text; null or empty gives empty, a text that is not encrypted throws.</summary>
        public static string SimpleDecrypt2String(string a_text, bool a_flag)
        {
            if (string.IsNullOrEmpty(a_text))
                return string.Empty;
            byte[] data = Convert.FromBase64String(a_text);
            if (data.Length < s_header.Length + IvLength || !data.AsSpan(0, s_header.Length).SequenceEqual(s_header))
                throw new CryptographicException("The text is not an encrypted value.");
            using (Aes aes = Aes.Create())
            {
                aes.Key = s_key;
                byte[] plain = aes.DecryptCbc(data.AsSpan(s_header.Length + IvLength), data.AsSpan(s_header.Length, IvLength));
                return Encoding.UTF8.GetString(plain);
            }
        }
    }
}
