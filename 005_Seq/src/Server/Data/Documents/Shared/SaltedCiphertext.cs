/*
 * Pairs a salt with ciphertext bytes; either may be null.
 */
namespace Seq.Server.Data.Documents.Shared
{
    public class SaltedCiphertext
    {
        public byte[]? Salt { get; set; }

        public byte[]? Ciphertext { get; set; }
    }
}
