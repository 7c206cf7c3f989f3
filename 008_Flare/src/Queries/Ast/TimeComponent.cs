/*
 * Holds a count of one time unit. It renders a compact form such as 5m and converts to a TimeSpan.
 * In that conversion, 3 microseconds become 30 ticks. For 250 nanoseconds the integer division
 * gives 2 ticks, that is 200 ns.
 */
using System;
using System.Globalization;

namespace Flare.Queries.Ast
{
    public class TimeComponent
    {
        public TimeComponent(TimeUnit unit, long count)
        {
            Unit = unit;
            Count = count;
        }

        public TimeUnit Unit { get; }
        public long Count { get; }

        /// <summary>
        /// The count is formatted with the invariant culture so the text does not depend on the
        /// current culture. 250 with Millisecond gives 250ms, and an unlisted unit such as
        /// Unspecified gives 250&lt;unspecified&gt;.
        /// </summary>
        public string DumpFormat => Count.ToString(CultureInfo.InvariantCulture) + Unit switch
        {
            TimeUnit.Nanosecond => "ns",
            TimeUnit.Microsecond => "us",
            TimeUnit.Millisecond => "ms",
            TimeUnit.Second => "s",
            TimeUnit.Minute => "m",
            TimeUnit.Hour => "h",
            TimeUnit.Day => "d",
            _ => "<unspecified>"
        };

        /// <summary>
        /// Throws for units outside nanoseconds through days. Nanoseconds round down to whole
        /// 100-nanosecond ticks.
        /// </summary>
        public TimeSpan ToTimeSpan() => Unit switch
        {
            TimeUnit.Nanosecond => TimeSpan.FromTicks(Count / 100),
            TimeUnit.Microsecond => TimeSpan.FromTicks(Count * 10),
            TimeUnit.Millisecond => TimeSpan.FromMilliseconds(Count),
            TimeUnit.Second => TimeSpan.FromSeconds(Count),
            TimeUnit.Minute => TimeSpan.FromMinutes(Count),
            TimeUnit.Hour => TimeSpan.FromHours(Count),
            TimeUnit.Day => TimeSpan.FromDays(Count),
            _ => throw new InvalidOperationException($"{DumpFormat} is not representable as a time span")
        };
    }
}
