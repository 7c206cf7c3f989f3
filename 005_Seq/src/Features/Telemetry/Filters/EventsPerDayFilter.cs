/*
 * Serilog filter that lets through at most a fixed number of events per UTC calendar day, judged
 * by each event's own timestamp. The day and its counter are shared mutable state, guarded by a
 * lock.
 */
using System;
using Serilog.Core;
using Serilog.Events;

namespace Seq.Features.Telemetry.Filters;

class EventsPerDayFilter : ILogEventFilter
{
    readonly int _eventsPerDayLimit;

    DateTime? _utcToday;
    int _eventsToday;

    readonly object _sync = new();

    public EventsPerDayFilter(int eventsPerDayLimit)
    {
        // Zero is accepted and makes the filter reject every event.
        if (eventsPerDayLimit < 0) throw new ArgumentOutOfRangeException(nameof(eventsPerDayLimit));

        _eventsPerDayLimit = eventsPerDayLimit;
    }
    
    public bool IsEnabled(LogEvent logEvent)
    {
        lock (_sync)
        {
            var utcNow = logEvent.Timestamp.UtcDateTime.Date;
            // Events dated before the day being counted are dropped rather than rolling the
            // counter back, so a late event cannot reopen a day that has already passed.
            if (_utcToday != null && utcNow < _utcToday)
                return false;

            // A newer day resets the count. For example, with a limit of 100, the 101st event on
            // one day is dropped, and the first event of the next day is let through.
            if (_utcToday != utcNow)
            {
                _utcToday = utcNow;
                _eventsToday = 0;
            }

            if (_eventsToday < _eventsPerDayLimit)
            {
                // Emit.
                ++_eventsToday;
                return true;
            }

            return false;
        }
    }
}
