using System;
using Flare.Events.Filters.Expressions;
using Superpower;
using Superpower.Model;
using Superpower.Parsers;
using Superpower.Tokenizers;

namespace Flare.Queries.Parser {
    /// <summary>
    /// A coarse measure of time.
    /// </summary>
    internal class TimeValue {
        /// <summary>
        /// Unit of whatever.
        /// </summary>
        public TimeUnit Unit { get; set;}

        /// <summary>
        /// Amount of whatsit.
        /// </summary>
        public long Count { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="TimeValue"/> class.
        /// </summary>
        public TimeValue(TimeUnit unit, long count) {
            Unit = unit;
            Count = count;
        }

        /// <summary>
        /// Prints something more or less reasonable.
        /// </summary>
        public override string ToString() {
            string unitStr;

            switch (Unit) {
                case TimeUnit.Nanosecond:
                    unitStr = "ns";
                    break;
                case TimeUnit.Microsecond:
                    unitStr = "us";
                    break;
                case TimeUnit.Millisecond:
                    unitStr = "ms";
                    break;
                case TimeUnit.Second:
                    unitStr = "s";
                    break;
                case TimeUnit.Minute:
                    unitStr = "m";
                    break;
                case TimeUnit.Hour:
                    unitStr = "h";
                    break;
                case TimeUnit.Day:
                    unitStr = "d";
                    break;
                default:
                    unitStr = "<unspecified>";
                    break;
            }

            // Concatenation puts the count first, so five minutes prints as "5m"; a negative count
            // keeps its sign, as in "-5m".
            return Count + unitStr;
        }

        /// <summary>
        /// Converts to a timespan, if representable.
        /// </summary>
        /// <returns>A timespan.</returns>
        /// <exception cref="InvalidOperationException"><see cref="Unit"/> cannot be turned into a time span.</exception>
        public TimeSpan ToTimeSpan() {
            // Each unit maps to the matching TimeSpan factory; a count too large for TimeSpan
            // makes the factory throw.
            switch (Unit) {
                case TimeUnit.Nanosecond:
                    // Nanoseconds go through milliseconds as a double: 1500 ns becomes 0.0015 ms,
                    // and TimeSpan then keeps only whole ticks of 100 ns.
                    return TimeSpan.FromMilliseconds(Count / 1e6);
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
                    // Only an unrecognised unit reaches this point; the message reuses ToString,
                    // which prints "<unspecified>" for such a unit.
                    throw new InvalidOperationException($"{this} is not representable as a TimeSpan");
            }
        }
    }
}
