/*
 * Pairs a salt with hash bytes; either may be null.
 */
namespace Seq.Server.Data.Documents.Shared
{
    public class SaltedHash
    {
        public byte[]? Salt { get; set; }

        public byte[]? Hash { get; set; }
    }
}
