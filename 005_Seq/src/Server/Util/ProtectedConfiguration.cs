/*
 * Encrypts a string with the Windows data protection API at machine scope, using a freshly
 * generated salt as extra entropy, and decrypts it again with the stored salt.
 */
using Seq.Server.Data.Documents.Shared;
using Seq.Server.Features.Users;

namespace Seq.Server.Util
{
    using System.Security.Cryptography;
    using System.Text;

    static class ProtectedConfiguration
    {
        public static SaltedCiphertext Protect(string data)
        {
            var plaintext = Encoding.UTF8.GetBytes(data);
            var salt = PasswordHash.GenerateSalt();
            // LocalMachine scope ties the ciphertext to this machine; decrypting it elsewhere or
            // with a different salt fails.
            var ciphertext = ProtectedData.Protect(plaintext, salt, DataProtectionScope.LocalMachine);

            return new SaltedCiphertext {Ciphertext = ciphertext, Salt = salt};
        }

        public static string Unprotect(SaltedCiphertext saltedCiphertext)
        {
            var plaintext = ProtectedData.Unprotect(saltedCiphertext.Ciphertext, saltedCiphertext.Salt, DataProtectionScope.LocalMachine);
            // The text is encoded as UTF-8 on both sides, so it round-trips unchanged.
            return Encoding.UTF8.GetString(plaintext);
        }
    }
}
