/*
 * Marks a range end as open, included or excluded; zero means Unbounded.
 */
namespace Flare.Native;

public enum BoundType : byte
{
    Unbounded = 0,
    Inclusive = 1,
    Exclusive = 2,
}
