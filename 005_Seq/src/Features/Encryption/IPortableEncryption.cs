/*
 * Pairs each encryption form (packed string, SaltedCiphertext and stream copy) with a Decrypt of
 * the same shape, so output from one form goes back through its matching Decrypt.
 */
using System.IO;
using Seq.Data.Shared;

namespace Seq.Features.Encryption;

interface IPortableEncryption
{
    string EncryptToPackedString(string plaintext);
    string Decrypt(string packedCiphertext);
    SaltedCiphertext Encrypt(string plaintext);
    string Decrypt(SaltedCiphertext ciphertext);
    void Encrypt(Stream src, Stream dest);
    void Decrypt(Stream src, Stream dest);
}
