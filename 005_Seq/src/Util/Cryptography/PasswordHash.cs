/*
 * Derives and checks PBKDF2 password hashes in two formats told apart by length: 20-byte SHA-1
 * hashes at 10,000 iterations and 64-byte SHA-512 hashes at 500,000 iterations. Calculate always
 * produces the 64-byte format. Validate recomputes with whichever format the stored hash's length
 * indicates, and MustUpgradeHash flags 20-byte hashes.
 */
using System;
using System.Data;
using System.Security.Cryptography;

namespace Seq.Util.Cryptography;

static class PasswordHash
{
    const int SaltSize = 16;
    const int HashSizeV1 = 20;
    const int HashIterV1 = 10000;
    const int HashSizeV2 = 64;
    const int HashIterV2 = 500_000;

    /// <summary>
    /// Each call returns 16 new bytes from a cryptographic random generator.
    /// </summary>
    public static byte[] GenerateSalt()
    {
        var salt = new byte[SaltSize];
        using var prng = RandomNumberGenerator.Create();
        prng.GetBytes(salt);
        return salt;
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

        return Rfc2898DeriveBytes.Pbkdf2(password, salt, HashIterV2, HashAlgorithmName.SHA512, HashSizeV2);
    }

    static byte[] CalculateV1(string password, byte[] salt)
    {
        if (password == null)
            throw new ArgumentNullException(nameof(password));
        if (salt == null)
            throw new ArgumentNullException(nameof(salt));

        return Rfc2898DeriveBytes.Pbkdf2(password, salt, HashIterV1, HashAlgorithmName.SHA1, HashSizeV1);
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
        // Hash length selects the scheme, so the recomputed hash always matches the expected
        // length and ConstantTimeEquals never throws here. Lengths other than 20 or 64 fail
        // validation.
        if (expected.Length == HashSizeV1)
        {
            actual = CalculateV1(password, salt);
        }
        else if (expected.Length == HashSizeV2)
        {
            actual = Calculate(password, salt);
        }
        else
        {
            return false;
        }

        return ConstantTimeEquals(actual, expected);
    }

    public static bool MustUpgradeHash(byte[] passwordHash)
    {
        switch (passwordHash.Length)
        {
            case HashSizeV1:
                return true;
            case HashSizeV2:
                return false;
            default:
                // Lengths other than 20 or 64 throw here, whereas Validate returns false for them.
                throw new InvalidOperationException("Unexpected hash size for upgrade.");
        }
    }

    public static bool ConstantTimeEquals(byte[] lhs, byte[] rhs)
    {
        if (lhs == null)
            throw new ArgumentNullException(nameof(lhs));
        if (rhs == null)
            throw new ArgumentNullException(nameof(rhs));
        if (lhs.Length != rhs.Length)
            throw new InvalidOperationException("Unequal-length values supplied for comparison.");

        // Every byte pair is XORed and ORed into the result with no early exit, so any difference
        // leaves a nonzero result and the loop's length depends only on the array length.
        int result = 0;
        var i = lhs.Length;
        while (i > 0)
        {
            --i;
            result |= rhs[i] ^ lhs[i];
        }

        return result == 0;
    }
}
