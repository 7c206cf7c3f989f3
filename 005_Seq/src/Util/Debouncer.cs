/*
 * Runs an action at most once per window, measured on the clock's monotonic time; calls that
 * arrive inside the window are dropped, not deferred.
 */
using Seq.Engine.Time;

namespace Seq.Util;

class Debouncer
{
    readonly IClock _clock;
    readonly TimeSpan _debounceWindow;
    Instant? _lastEmitted;

    public Debouncer(IClock clock, TimeSpan debounceWindow)
    {
        _clock = clock;
        _debounceWindow = debounceWindow;
    }

    public void Debounce(Action action)
    {
        var now = _clock.MonotonicNow;
        // Dropped calls don't restart the window, and the boundary is inclusive: with a 5s window
        // and a run at 0s, a call at 4.9s is skipped and one at 5s runs.
        if (_lastEmitted == null || _lastEmitted.Value.Add(_debounceWindow) <= now)
        {
            _lastEmitted = now;
            action();
        }
    }
}
