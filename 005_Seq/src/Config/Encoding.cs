using System;

namespace Seq.Config;

/// <summary>
/// Encodings of configuration values.
/// </summary>
static class Encoding
{
    /// <summary>
    /// A salted password hash as one Base64 value: the 16-byte salt, then the hash.
    /// </summary>
    public static class Base64SaltedHashEncoding
    {
        const int SaltSize = 16;

        public static (byte[] Hash, byte[] Salt) FromBase64(string encoded)
        {
            var bytes = Convert.FromBase64String(encoded);
            if (bytes.Length <= SaltSize)
                throw new ArgumentException("The value is not a Base64-encoded salted hash.", nameof(encoded));

            return (bytes[SaltSize..], bytes[..SaltSize]);
        }

        public static string ToBase64(byte[] hash, byte[] salt)
        {
            return Convert.ToBase64String([..salt, ..hash]);
        }
    }
}
