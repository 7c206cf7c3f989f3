namespace Flare.Native;

/// <summary>
/// Whether results are ordered, and if so how. Stored as a byte.
/// </summary>
public enum Ordering : byte
{
    None = 0,
    Forward = 1,
    Backward = 2,
    Arrival = 3,
}
