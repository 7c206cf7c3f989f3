namespace Flare.Native.Ffi;

/// <summary>
/// The statistics that the native side reports when a cursor is ended.
/// </summary>
public struct FlareQueryStatistics
{
    private readonly Key _lastReadKey;
    private readonly ulong _hitCount;
    private readonly ulong _missCount;

    /// <summary>
    /// Key.Empty when no row was read.
    /// </summary>
    public Key LastReadKey => _lastReadKey;

    public ulong HitCount => _hitCount;

    public ulong MissCount => _missCount;
}
