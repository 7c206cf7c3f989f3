using System;

namespace Flare.Time
{
    /// <summary>
    /// UtcNow is wall time and can jump; MonotonicNow only moves forward.
    /// </summary>
    public interface IClock
    {
        DateTime UtcNow { get; }
        MonotonicTime MonotonicNow { get; }
        void Sleep(int millisecondsTimeout);
    }
}
