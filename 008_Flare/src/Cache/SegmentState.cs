namespace Flare.Cache;

/// <summary>
/// A cold segment is read from disk; a warming one is being loaded into memory, and a hot one is
/// served from memory.
/// </summary>
public enum SegmentState
{
    Cold,
    Warming,
    Hot
}
