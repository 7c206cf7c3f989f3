/*
 * Decides whether an exception should be recorded, letting at most one through per window on the
 * monotonic clock while still passing every exception to an optional callback. ShouldRecord is the
 * negation of ShouldIgnore, and both advance the same window state, so calling either counts as
 * the single pass for that window.
 */
using Seq.Engine.Time;

namespace Seq.Util;

class DebouncingExceptionFilter
{
    readonly IClock _clock;
    readonly TimeSpan _debounceWindow;
    readonly Action<Exception> _onException;
    Instant? _lastEmitted;

    public DebouncingExceptionFilter(IClock clock, TimeSpan debounceWindow, Action<Exception> onException)
    {
        _clock = clock;
        _debounceWindow = debounceWindow;
        _onException = onException;
    }

    /// <summary>
    /// Uses a no-op callback, so only the window logic applies.
    /// </summary>
    public DebouncingExceptionFilter(IClock clock, TimeSpan debounceWindow) : this(clock, debounceWindow, _ => { })
    {
    }

    public bool ShouldIgnore(Exception e)
    {
        // The callback runs before the window check, so it also sees exceptions that are then
        // ignored.
        _onException(e);
        var now = _clock.MonotonicNow;
        if (_lastEmitted == null || _lastEmitted.Value.Add(_debounceWindow) <= now)
        {
            _lastEmitted = now;
            return false;
        }

        return true;
    }

    public bool ShouldRecord(Exception e)
    {
        return !ShouldIgnore(e);
    }
}
