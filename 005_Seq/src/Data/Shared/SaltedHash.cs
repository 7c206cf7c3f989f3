/*
 * Carries a salt alongside hash bytes. Both arrays are null until assigned.
 */
namespace Seq.Data.Shared;

public class SaltedHash
{
    public byte[] Salt { get; set; } = null!;
    public byte[] Hash { get; set; } = null!;
}
