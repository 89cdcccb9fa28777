/*
 * Builds a string of the requested length from a 64-character alphabet, using cryptographic random
 * bytes fetched 128 at a time; a length of zero or less yields an empty string.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Garvivo.Processing
{
    public static class RandomString
    {
        const string RandomAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789_-";
        public static string Generate(int length)
        {
            RandomNumberGenerator rand = new RNGCryptoServiceProvider();

            StringBuilder result = new StringBuilder();
            byte[] bytes = new byte[128];

            // Initialize counters
            int i = 0;
            // Starting at the buffer end forces a fill before the first byte is read.
            int j = bytes.Length;
            while (i < length)
            {
                // Get more random bytes if needed
                if (j >= bytes.Length)
                {
                    rand.GetBytes(bytes);
                    j = 0;
                }

                // Apply the random byte if possible
                if (bytes[j] < RandomAlphabet.Length)
                {
                    result.Append(RandomAlphabet[bytes[j]]);
                    i++;
                }

                // Move to the next byte
                j++;
            }

            return result.ToString();
        }
    }
}
