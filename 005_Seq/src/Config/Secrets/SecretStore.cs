/*
 * Each setting key is used as a file name under one folder, and IPortableEncryption converts
 * values to and from the stored text. Writes create the folder on demand and overwrite any earlier
 * file for the same key. Reads and listings treat a missing folder or file as "no secret" and do
 * not fail.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Seq.Features.Encryption;

namespace Seq.Config.Secrets;

/// <summary>
/// One file per setting key in the secrets folder, holding the value encrypted with the secret key.
/// </summary>
class SecretStore : ISecretStore
{
    readonly string _secretsPath;
    readonly IPortableEncryption _encryption;

    public SecretStore(string secretsPath, IPortableEncryption encryption)
    {
        _secretsPath = secretsPath;
        _encryption = encryption;
    }

    public IEnumerable<string> GetKeys()
    {
        // When the folder doesn't exist, this returns an empty sequence rather than throwing.
        // Otherwise each file name is reported as a key.
        return Directory.Exists(_secretsPath)
            ? Directory.GetFiles(_secretsPath).Select(Path.GetFileName).OfType<string>().ToList()
            : [];
    }

    public void SetSecret(string key, string secretValue)
    {
        Directory.CreateDirectory(_secretsPath);
        File.WriteAllText(Path.Combine(_secretsPath, key), _encryption.EncryptToPackedString(secretValue));
    }

    public bool TryGetSecret(string key, [MaybeNullWhen(false)] out string secretValue)
    {
        var path = Path.Combine(_secretsPath, key);
        // A missing file yields false. So does a Decrypt result of null, because the return value
        // only tests the decrypted string.
        secretValue = File.Exists(path) ? _encryption.Decrypt(File.ReadAllText(path)) : null;
        return secretValue != null;
    }

    public void ClearSecret(string key)
    {
        File.Delete(Path.Combine(_secretsPath, key));
    }
}
