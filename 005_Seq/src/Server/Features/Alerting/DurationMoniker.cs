/*
 * Formats a TimeSpan as the largest single unit that represents it as a whole number. For example,
 * 90 minutes gives "90m" because 1.5 hours isn't whole, while 2 hours gives "2h". Spans under a
 * millisecond give "0d".
 */
using System;
using System.Linq;

namespace Seq.Server.Features.Alerting
{
    static class DurationMoniker
    {
        public static string FromTimeSpan(TimeSpan timeSpan)
        {
            if (timeSpan == TimeSpan.Zero || Math.Abs(timeSpan.Ticks) < TimeSpan.FromMilliseconds(1).Ticks)
                return "0d";

            return new[] { Component(timeSpan.TotalDays, "d"), Component(timeSpan.TotalHours, "h"), Component(timeSpan.TotalMinutes, "m"), Component(timeSpan.TotalSeconds, "s"), Component(timeSpan.TotalMilliseconds, "ms") }
                .First(c => c != "");
        }

        static string Component(double value, string moniker)
        {
            // A unit is skipped when its total is zero or has a fractional part; otherwise the
            // integer count gets the unit suffix.
            if (Math.Abs(value) < Double.Epsilon || Math.Abs(value - (int)value) > Double.Epsilon)
                return "";

            return ((int) value).ToString(System.Globalization.CultureInfo.InvariantCulture) + moniker;
        }
    }
}
