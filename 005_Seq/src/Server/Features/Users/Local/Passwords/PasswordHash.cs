/*
 * Derives and checks salted PBKDF2 password hashes. The hash length tells the two schemes apart:
 * 20 bytes for SHA-1 with 10,000 iterations, and 64 bytes for SHA-512 with 500,000 iterations. New
 * hashes always use the second scheme. Validate accepts hashes of either length, and
 * MustUpgradeHash marks 20-byte hashes so a caller can replace them with a new hash from
 * Calculate.
 */
using System;
using System.Security.Cryptography;

namespace Seq.Server.Features.Users.Local.Passwords;

static class PasswordHash
{
    const int SaltSize = 16;
        
    const int HashSizeV1 = 20, HashIterV1 = 10000;
    const int HashSizeV2 = 64, HashIterV2 = 500_000;

    public static byte[] GenerateSalt()
    {
        var saltBytes = new byte[SaltSize];
        // A cryptographic random generator fills the 16 salt bytes.
        using var provider = RandomNumberGenerator.Create();
        provider.GetBytes(saltBytes);
        return saltBytes;
    }
        
    public static byte[] Calculate(string password, byte[] salt)
    {
        return CalculateV2(password, salt);
    }

    static byte[] CalculateV2(string password, byte[] salt)
    {
        if (password == null)
            throw new ArgumentNullException(nameof(password));
        if (salt == null)
            throw new ArgumentNullException(nameof(salt));
            
        using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, HashIterV2, HashAlgorithmName.SHA512);
        // The byte count requested from PBKDF2 is the hash length, and Validate and
        // MustUpgradeHash use that length to tell the scheme.
        return pbkdf2.GetBytes(HashSizeV2);
    }
    
    [Obsolete]
    static byte[] CalculateV1(string password, byte[] salt)
    {
        if (password == null)
            throw new ArgumentNullException(nameof(password));
        if (salt == null)
            throw new ArgumentNullException(nameof(salt));
            
        // This constructor overload uses PBKDF2 with HMAC-SHA1, so only 20-byte hashes stored
        // under this scheme are recreated here.
        using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, HashIterV1);

#pragma warning disable 612
        return pbkdf2.GetBytes(HashSizeV1);
#pragma warning restore 612
    }

    public static bool Validate(string password, byte[] salt, byte[] expected)
    {
        if (password == null)
            throw new ArgumentNullException(nameof(password));
        if (salt == null)
            throw new ArgumentNullException(nameof(salt));
        if (expected == null)
            throw new ArgumentNullException(nameof(expected));

        byte[] actual;

        // The stored hash's length picks the scheme: 20 bytes recomputes with the older scheme, 64
        // with the current one, and any other length is a mismatch rather than an error.
        if (expected.Length == HashSizeV1)
        {
#pragma warning disable 612
            actual = CalculateV1(password, salt);
#pragma warning restore 612
        }
        else if (expected.Length == HashSizeV2)
        {
            actual = Calculate(password, salt);
        }
        else
        {
            return false;
        }
                
        if (actual.Length != expected.Length)
            throw new InvalidOperationException("Unexpected hash size.");
            
        // Compare all bytes before returning to avoid timing attacks.
        var delta = 0;
        var i = actual.Length;
        while (i > 0)
        {
            --i;
            // Each byte pair is XORed and ORed into delta, so one differing byte leaves delta
            // non-zero. The loop covers the full length wherever the first difference lies.
            delta |= expected[i] ^ actual[i];
        }
        return delta == 0;
    }

    public static bool MustUpgradeHash(byte[] passwordHash)
    {
        // Unlike Validate, an unknown length throws here instead of returning false.
        return passwordHash.Length switch
        {
            HashSizeV1 => true,
            HashSizeV2 => false,
            _ => throw new InvalidOperationException("Unexpected hash size.")
        };
    }
}
