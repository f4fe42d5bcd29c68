using System;
using System.Security.Cryptography;
using System.Text;

namespace Security
{
    public class Sha1
    {
        /// <summary>
        /// Computes the SHA-1 hash of the UTF-8 bytes of the text as a lowercase hexadecimal string.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns>System.String.</returns>
        public static string GetSha1Hash(string text)
        {
            var provider = new SHA1CryptoServiceProvider();
            string sha1 = null;
            var textBytes = Encoding.UTF8.GetBytes(text);
            var shaBytes = provider.ComputeHash(textBytes);
            provider.Dispose();
            foreach (var b in shaBytes)
            {
                var hex = Convert.ToString(b, 16);
                // Convert.ToString drops leading zeros, so 0x0A gives "a"; padding it to "0a"
                // keeps every byte at two digits and the result at 40 characters.
                if (hex.Length == 1)
                {
                    hex = string.Format("0{0}", hex);
                }

                sha1 += hex;
            }

            return sha1;
        }
    }
}
