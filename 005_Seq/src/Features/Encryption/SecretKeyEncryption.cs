/*
 * Encrypts and decrypts strings and streams with AES-256 under one key, using a fresh random
 * 16-byte IV for every encryption. String encryption returns either a SaltedCiphertext or a packed
 * string of base64 ciphertext, then '$', then base64 IV; Unpack splits the packed string back into
 * those two parts. Stream encryption writes the raw IV first and the ciphertext after it. Stream
 * decryption reads those 16 bytes back before decrypting the rest. Both paths configure Aes
 * identically, which lets output from one decrypt with the other's settings.
 */
using System.Security.Cryptography;
using System.Text;
using Seq.Data.Shared;

namespace Seq.Features.Encryption;

class SecretKeyEncryption : IPortableEncryption
{
    readonly byte[] _secretKey;

    /// <summary>
    /// Produces 32 random bytes (256 bits), matching the KeySize that CreateAlgorithm and
    /// DecryptBytes set.
    /// </summary>
    public static byte[] GenerateKey()
    {
        var key = new byte[32];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(key);
        return key;
    }

    public SecretKeyEncryption(byte[] secretKey)
    {
        _secretKey = secretKey ?? throw new ArgumentNullException(nameof(secretKey));
    }

    public string EncryptToPackedString(string plaintext)
    {
        if (plaintext == null) throw new ArgumentNullException(nameof(plaintext));
        if (plaintext == "") throw new ArgumentException("An empty string cannot be encrypted.");

        var encrypted = Encrypt(plaintext);
        // Base64 output never contains '$', so Unpack's split on it yields exactly two parts for
        // any value packed here.
        return Pack(encrypted.Ciphertext, encrypted.Salt);
    }

    public SaltedCiphertext Encrypt(string plaintext)
    {
        if (plaintext == null) throw new ArgumentNullException(nameof(plaintext));
        if (plaintext == "") throw new ArgumentException("An empty string cannot be encrypted.");

        // The key is fixed at 256 bits - so we need a random salt (IV)
        // to generate different ciphertexts for the same plaintext and key.
        var salt = GenerateSalt();

        // Plaintext goes in as UTF-8, and both Decrypt overloads decode UTF-8 to reverse it.
        var bytes = EncryptBytes(Encoding.UTF8.GetBytes(plaintext), _secretKey, salt);
        return new SaltedCiphertext()
        {
            Ciphertext = bytes,
            Salt = salt,
        };
    }

    public string Decrypt(string packedCiphertext)
    {
        if (packedCiphertext == null) throw new ArgumentNullException(nameof(packedCiphertext));
        // Throws ArgumentException unless there is exactly one '$', and Convert throws
        // FormatException for bad base64.
        Unpack(packedCiphertext, out var ciphertext, out var salt);

        var plaintextBuf = DecryptBytes(ciphertext, _secretKey, salt);
        return Encoding.UTF8.GetString(plaintextBuf);
    }

    public string Decrypt(SaltedCiphertext ciphertext)
    {
        if (ciphertext == null) throw new ArgumentNullException(nameof(ciphertext));

        var plaintextBuf = DecryptBytes(ciphertext.Ciphertext, _secretKey, ciphertext.Salt);
        return Encoding.UTF8.GetString(plaintextBuf);
    }

    public void Encrypt(Stream src, Stream dest)
    {
        if (src  == null) throw new ArgumentNullException(nameof(src));
        if (dest == null) throw new ArgumentNullException(nameof(dest));

        // The IV goes out unencrypted ahead of the ciphertext, and Decrypt(Stream, Stream) expects
        // exactly this order.
        var salt = GenerateSalt();
        dest.Write(salt);

        using var algo      = CreateAlgorithm(_secretKey, salt);
        using var xform     = algo.CreateEncryptor();
        // Disposing the CryptoStream at scope end writes the final padded block. Because leaveOpen
        // isn't passed, it also disposes dest.
        using var encStream = new CryptoStream(dest, xform, CryptoStreamMode.Write);
        src.CopyTo(encStream);
    }

    public void Decrypt(Stream src, Stream dest)
    {
        if (src  == null) throw new ArgumentNullException(nameof(src));
        if (dest == null) throw new ArgumentNullException(nameof(dest));

        // 128/8 = 16 bytes, one AES block, which is the IV length Encrypt(Stream, Stream) writes.
        var salt = new byte[128/8];

        // The whole IV must arrive from this single Read; a call that returns fewer than 16 bytes
        // throws.
        int bytesRead = src.Read(salt);
        if (bytesRead != salt.Length)
            throw new ArgumentException("Stream has insufficient data.");

        using var algo      = CreateAlgorithm(_secretKey, salt);
        using var xform     = algo.CreateDecryptor();
        // Decrypts everything that follows the IV; disposing this stream also disposes src.
        using var encStream = new CryptoStream(src, xform, CryptoStreamMode.Read);
        encStream.CopyTo(dest);
    }

    static SymmetricAlgorithm CreateAlgorithm(byte[] key, byte[] salt)
    {
        // The IV must be 16 bytes to fit the 128-bit block size.
        var algo = Aes.Create();
        algo.KeySize   = 256;
        algo.BlockSize = 128;
        algo.Key       = key;
        algo.IV        = salt;

        return algo;
    }

    static string Pack(byte[] ciphertext, byte[] salt)
    {
        return Convert.ToBase64String(ciphertext)
             + "$"
             + Convert.ToBase64String(salt);
    }

    static void Unpack(string payload, out byte[] ciphertext, out byte[] salt)
    {
        var components = payload.Split('$');
        if (components.Length != 2)
            throw new ArgumentException("The encrypted string is not in a recognized format.");

        ciphertext = Convert.FromBase64String(components[0]);
        salt       = Convert.FromBase64String(components[1]);
    }

    /// <summary>
    /// Each call returns 16 new random bytes for use as an AES IV.
    /// </summary>
    internal static byte[] GenerateSalt()
    {
        var salt = new byte[128/8];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(salt);
        return salt;
    }

    static byte[] EncryptBytes(byte[] plaintext, byte[] key, byte[] iv)
    {
        if (plaintext == null) throw new ArgumentNullException(nameof(plaintext));
        if (key       == null) throw new ArgumentNullException(nameof(key));
        if (iv        == null) throw new ArgumentNullException(nameof(iv));

        using var algo  = CreateAlgorithm(key, iv);
        using var xform = algo.CreateEncryptor();

        using var result = new MemoryStream();

        // The inner using disposes the CryptoStream before ToArray, which flushes the final padded
        // block into result; reading result earlier would leave that block out.
        using (var crypto = new CryptoStream(result, xform, CryptoStreamMode.Write))
            crypto.Write(plaintext, 0, plaintext.Length);

        return result.ToArray();
    }

    static byte[] DecryptBytes(byte[] ciphertext, byte[] key, byte[] iv)
    {
        if (ciphertext == null) throw new ArgumentNullException(nameof(ciphertext));
        if (key       == null) throw new ArgumentNullException(nameof(key));
        if (iv        == null) throw new ArgumentNullException(nameof(iv));

        // Settings match CreateAlgorithm, so output from EncryptBytes decrypts here with the same
        // key and IV.
        using var algo   = Aes.Create();
        algo.KeySize     = 256;
        algo.BlockSize   = 128;
        algo.Key         = key;
        algo.IV          = iv;
        using var xform  = algo.CreateDecryptor();
        using var source = new MemoryStream(ciphertext);
        using var crypto = new CryptoStream(source, xform, CryptoStreamMode.Read);

        var plaintextBuf = new MemoryStream();

        // Ciphertext whose padding doesn't check out, such as one read under the wrong key, throws
        // CryptographicException during this copy.
        crypto.CopyTo(plaintextBuf);
        return plaintextBuf.ToArray();
    }
}
