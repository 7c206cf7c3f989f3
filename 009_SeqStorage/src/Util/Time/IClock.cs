using System;

namespace Seq.Storage.Util.Time
{
    /// <summary>
    /// Source of the current time, so callers can be given a controlled clock.
    /// </summary>
    public interface IClock
    {
        DateTime UtcNow { get; }
    }
}
