/*
 * Builds a 96-character alphanumeric service-account password, drawing each character from a
 * cryptographic random source.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Seq.Administration.Util;

public static class PasswordGenerator
{
    public static string GenerateServiceAccountPassword()
    {
        const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        const int length = 96;
        var sb = new StringBuilder(length);

        var buffer = new byte[4];
        using (var rng = new RNGCryptoServiceProvider())
        {
            for (var i = 0; i < length; i++)
            {
                rng.GetBytes(buffer);

                // Four fresh random bytes per character become a non-negative int, and modulo 62
                // picks an index, so 125 % 62 = 1 gives 'b'.
                var randomValue = Math.Abs(BitConverter.ToInt32(buffer, 0));

                sb.Append(chars[randomValue % chars.Length]);
            }
        }

        return sb.ToString();
    }
}
