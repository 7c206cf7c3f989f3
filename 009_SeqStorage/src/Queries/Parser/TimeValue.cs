/*
 * A count of time units, with mutable unit and count. ToString writes the count followed by a
 * short unit suffix, and ToTimeSpan converts it to a TimeSpan, throwing for any unit outside the
 * seven listed.
 */
using System;

namespace Seq.Storage.Queries.Parser
{
    class TimeValue
    {
        public TimeValue(TimeUnit unit, long count)
        {
            Unit = unit;
            Count = count;
        }

        public TimeUnit Unit { get; set; }

        public long Count { get; set; }

        public override string ToString()
        {
            string unitString;
            switch (Unit)
            {
                case TimeUnit.Nanosecond:
                    unitString = "ns";
                    break;
                case TimeUnit.Microsecond:
                    unitString = "us";
                    break;
                case TimeUnit.Millisecond:
                    unitString = "ms";
                    break;
                case TimeUnit.Second:
                    unitString = "s";
                    break;
                case TimeUnit.Minute:
                    unitString = "m";
                    break;
                case TimeUnit.Hour:
                    unitString = "h";
                    break;
                case TimeUnit.Day:
                    unitString = "d";
                    break;
                default:
                    unitString = "<unspecified>";
                    break;
            }

            // Example: Count 5 with Unit Minute gives "5m"; an unlisted unit gives e.g.
            // "5<unspecified>".
            return Count + unitString;
        }

        public TimeSpan ToTimeSpan()
        {
            switch (Unit)
            {
                case TimeUnit.Nanosecond:
                    // Nano- and microsecond counts are turned into fractional milliseconds, e.g.
                    // 1500 microseconds becomes 1.5 ms.
                    return TimeSpan.FromMilliseconds(Count / 1000000.0);
                case TimeUnit.Microsecond:
                    return TimeSpan.FromMilliseconds(Count / 1000.0);
                case TimeUnit.Millisecond:
                    return TimeSpan.FromMilliseconds(Count);
                case TimeUnit.Second:
                    return TimeSpan.FromSeconds(Count);
                case TimeUnit.Minute:
                    return TimeSpan.FromMinutes(Count);
                case TimeUnit.Hour:
                    return TimeSpan.FromHours(Count);
                case TimeUnit.Day:
                    return TimeSpan.FromDays(Count);
                default:
                    // The message embeds this value's ToString text, so the unlisted unit appears
                    // there as "<unspecified>".
                    throw new InvalidOperationException(string.Format("{0} is not representable as a TimeSpan", this));
            }
        }
    }
}
