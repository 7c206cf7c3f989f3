/*
 * Turns a TimeSpan into a short moniker using the largest unit in which it is a whole, nonzero
 * count; spans under one millisecond become 0d.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Seq.Features.Alerting;

static class DurationMoniker
{
    public static string FromTimeSpan(TimeSpan timeSpan)
    {
        if (timeSpan == TimeSpan.Zero || Math.Abs(timeSpan.Ticks) < TimeSpan.FromMilliseconds(1).Ticks)
            return "0d";

        // Units are tried from days down, so 90 minutes skips 1.5 hours and gives 90m; if no unit
        // fits, as with 1.5 ms, First throws.
        return new[]
            {
                    Component(timeSpan.TotalDays, "d"),
                    Component(timeSpan.TotalHours, "h"),
                    Component(timeSpan.TotalMinutes, "m"),
                    Component(timeSpan.TotalSeconds, "s"),
                    Component(timeSpan.TotalMilliseconds, "ms")
                }
                .First(c => c != "");
    }

    static string Component(double value, string moniker)
    {
        if (Math.Abs(value) < double.Epsilon || Math.Abs(value - (int)value) > double.Epsilon)
            return "";

        return ((int)value).ToString(CultureInfo.InvariantCulture) + moniker;
    }
}
