/*
 * Carries a salt alongside ciphertext bytes. Both arrays are null until assigned.
 */
namespace Seq.Data.Shared;

public class SaltedCiphertext
{
    public byte[] Salt { get; set; } = null!;
    public byte[] Ciphertext { get; set; } = null!;
}
