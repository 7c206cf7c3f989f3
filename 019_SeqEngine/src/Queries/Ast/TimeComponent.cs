/*
 * One count-and-unit piece of a time value. DumpFormat prints the count followed by the unit
 * suffix. ToDuration converts it through the matching Duration factory. Both handle the same seven
 * units, from nanoseconds to days.
 */
using System;
using System.Globalization;
using Seq.Engine.Time;

namespace Seq.Engine.Queries.Ast;

public class TimeComponent
{
    public TimeComponent(TimeUnit unit, long count)
    {
        Unit = unit;
        Count = count;
    }

    public string DumpFormat
    {
        get
        {
            string? suffix;
            // Minutes use `m` and microseconds `us`, so a count of 5 prints `5m` for Minute and
            // `5us` for Microsecond.
            switch (Unit)
            {
                case TimeUnit.Nanosecond:
                    suffix = "ns";
                    break;
                case TimeUnit.Microsecond:
                    suffix = "us";
                    break;
                case TimeUnit.Millisecond:
                    suffix = "ms";
                    break;
                case TimeUnit.Second:
                    suffix = "s";
                    break;
                case TimeUnit.Minute:
                    suffix = "m";
                    break;
                case TimeUnit.Hour:
                    suffix = "h";
                    break;
                case TimeUnit.Day:
                    suffix = "d";
                    break;
                // An unlisted unit still prints, with a placeholder suffix, so dumping does not
                // fail where ToDuration would.
                default:
                    suffix = "<unspecified>";
                    break;
            }
            // A negative count keeps its sign, e.g. -3 hours prints `-3h`.
            return Count.ToString(CultureInfo.InvariantCulture) + suffix;
        }
    }

    public Duration ToDuration()
    {
        switch (Unit)
        {
            case TimeUnit.Nanosecond:
                return Duration.FromNanoseconds(Count);
            case TimeUnit.Microsecond:
                return Duration.FromMicroseconds(Count);
            case TimeUnit.Millisecond:
                return Duration.FromMilliseconds(Count);
            case TimeUnit.Second:
                return Duration.FromSeconds(Count);
            case TimeUnit.Minute:
                return Duration.FromMinutes(Count);
            case TimeUnit.Hour:
                return Duration.FromHours(Count);
            case TimeUnit.Day:
                return Duration.FromDays(Count);
            default:
                throw new InvalidOperationException($"{this} is not representable as a Duration");
        }
    }

    public TimeUnit Unit { get; }
    public long Count { get; }
}
