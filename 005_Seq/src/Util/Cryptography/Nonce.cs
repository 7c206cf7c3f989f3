/*
 * Produces a random alphanumeric string of the requested length by drawing cryptographic random
 * bytes, Base64-encoding them and keeping only letters and digits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Seq.Util.Cryptography;

static class Nonce
{
    public static string Generate(int chars)
    {
        return new string(GenerateChars(chars).ToArray());
    }

    static IEnumerable<char> GenerateChars(int count)
    {
        int attempts = count;
        var data = new byte[128];

        using (var prng = RandomNumberGenerator.Create())
        {
            while (attempts > 0)
            {
                prng.GetBytes(data);

                // 128 bytes encode to 172 characters. Because '+', '/' and '=' are skipped, the
                // loop refills until count characters are produced, and a count of zero or less
                // yields an empty string.
                string b64 = Convert.ToBase64String(data);
                for (int i = 0; i < b64.Length && attempts > 0; ++i)
                {
                    char ch = b64[i];
                    if (char.IsLetterOrDigit(ch))
                    {
                        yield return ch;
                        --attempts;
                    }
                }
            }
        }
    }
}
