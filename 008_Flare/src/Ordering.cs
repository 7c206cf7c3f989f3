/*
 * A one-byte sort direction, either ascending or descending.
 */
namespace Flare;

public enum Ordering : byte
{
    Ascending = 0,
    Descending = 1
}
