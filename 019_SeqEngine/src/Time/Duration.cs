using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Seq.Engine.Time;

/// <summary>
///   Represents a duration of time, stored to nanosecond precision.
/// </summary>
public readonly struct Duration : IComparable<Duration>, IComparable, IEquatable<Duration>
{
    /// <summary>
    /// Ticks are 100 ns units held as a decimal, so fractions of a tick keep sub-tick precision: 1
    /// ns is 0.01 ticks.
    /// </summary>
    public decimal Ticks { get; }

    /// <summary>
    /// There is no range check because MinValue and MaxValue are TimeSpan's limits, which cover the
    /// whole long range, so any long fits.
    /// </summary>
    public Duration(long ticks)
    {
        Ticks = ticks;
    }

    /// <summary>
    /// Values are bounded to the TimeSpan range, so the + and - operators, which come through here,
    /// throw ArgumentOutOfRangeException instead of wrapping. MinValue and MaxValue use the long
    /// constructor, so reading them here does not recurse.
    /// </summary>
    public Duration(decimal ticks)
    {
        if (ticks > MaxValue.Ticks)
            throw new ArgumentOutOfRangeException(nameof(ticks), $"The ticks value {ticks} is greater than the maximum allowed {MaxValue.Ticks}");

        if (ticks < MinValue.Ticks)
            throw new ArgumentOutOfRangeException(nameof(ticks), $"The ticks value {ticks} is smaller than the minimum allowed {MinValue.Ticks}");

        Ticks = ticks;
    }

    /// <mudoc category="Constructor">
    /// From a decimal number of days.
    /// </mudoc>
    public static Duration FromDays(decimal days) =>
        new(days * TicksPerDay);

    /// <mudoc category="Math">
    /// Total days, rounded to the tick.
    /// </mudoc>
    public decimal TotalDays() =>
        Ticks / TicksPerDay;

    /// <mudoc category="Constructor">
    /// From a decimal number of hours.
    /// </mudoc>
    public static Duration FromHours(decimal hours) =>
        new(hours * TicksPerHour);

    /// <mudoc category="Math">
    /// Total hours, rounded to the tick.
    /// </mudoc>
    public decimal TotalHours() =>
        Ticks / TicksPerHour;

    /// <mudoc category="Constructor">
    /// From a decimal number of minutes.
    /// </mudoc>
    public static Duration FromMinutes(decimal minutes) =>
        new(minutes * TicksPerMinute);

    /// <mudoc category="Math">
    /// Total minutes, rounded to the tick.
    /// </mudoc>
    public decimal TotalMinutes() =>
        Ticks / TicksPerMinute;

    /// <mudoc category="Constructor">
    /// From a decimal number of seconds.
    /// </mudoc>
    public static Duration FromSeconds(decimal seconds) =>
        new(seconds * TicksPerSecond);

    /// <mudoc category="Math">
    /// Total seconds, rounded to the tick.
    /// </mudoc>
    public decimal TotalSeconds() =>
        Ticks / TicksPerSecond;

    /// <mudoc category="Constructor">
    /// From a decimal number of milliseconds.
    /// </mudoc>
    public static Duration FromMilliseconds(decimal milliseconds) =>
        new(milliseconds * TicksPerMillisecond);

    /// <mudoc category="Math">
    /// Total milliseconds, rounded to the tick.
    /// </mudoc>
    public decimal TotalMilliseconds() =>
        Ticks / TicksPerMillisecond;

    /// <mudoc category="Constructor">
    /// From a decimal number of microseconds.
    /// </mudoc>
    public static Duration FromMicroseconds(decimal microseconds) =>
        new(microseconds * TicksPerMicrosecond);

    /// <mudoc category="Math">
    /// Total microseconds, rounded to the tick.
    /// </mudoc>
    public decimal TotalMicroseconds() =>
        Ticks / TicksPerMicrosecond;

    /// <mudoc category="Constructor">
    /// From a decimal number of nanoseconds.
    /// </mudoc>
    public static Duration FromNanoseconds(decimal nanoseconds) =>
        new(nanoseconds * TicksPerNanosecond);

    /// <mudoc category="Math">
    /// Total nanoseconds, rounded to the tick.
    /// </mudoc>
    public decimal TotalNanoseconds() =>
        Ticks / TicksPerNanosecond;

    /// <mudoc category="Constructor">
    /// From the parts.
    /// </mudoc>
    public static Duration FromParts(ulong days = 0, ulong hours = 0, ulong minutes = 0, ulong seconds = 0, ulong milliseconds = 0, ulong microseconds = 0, ulong nanoseconds = 0, bool isSignNegative = false) =>
        FromParts(new Parts(days, hours, minutes, seconds, milliseconds, microseconds, nanoseconds, isSignNegative));

    /// <summary>
    /// Combines integer components into a duration.
    /// </summary>
    /// <mudoc category="Constructor"></mudoc>
    public static Duration FromParts(Parts parts) =>
        new(parts.Ticks());

    /// <summary>
    /// Extracts the integer components from a duration. Requires a precision to specify when to stop extracting.
    /// </summary>
    /// <mudoc exclude="true" />
    public Parts ToParts(Precision precision = Precision.Nanosecond)
    {
        // The sign is split off so that every part is an unsigned magnitude and each unit is
        // truncated toward zero on the absolute value.
        decimal ticks = Ticks;
        bool isSignNegative = decimal.IsNegative(ticks);
        ticks = decimal.Abs(ticks);

        ulong days = 0, hours = 0, minutes = 0, seconds = 0, milliseconds = 0, microseconds = 0, nanoseconds = 0;

        // ToZero rounding truncates, so 1.5 days gives days = 1 and leaves half a day for the
        // hours.
        days = (ulong)decimal.Round((ticks / TicksPerDay), MidpointRounding.ToZero);
        // Returning early leaves the smaller units at zero, which truncates rather than rounds: 1d
        // 23h at Day precision gives 1d.
        if (precision == Precision.Day)
            return new Parts(days, hours, minutes, seconds, milliseconds, microseconds, nanoseconds, isSignNegative);
        // Only the remainder below a whole day goes on to the next, smaller unit.
        ticks -= days * TicksPerDay;

        hours = (ulong)decimal.Round((ticks / TicksPerHour), MidpointRounding.ToZero);
        if (precision == Precision.Hour)
            return new Parts(days, hours, minutes, seconds, milliseconds, microseconds, nanoseconds, isSignNegative);
        ticks -= hours * TicksPerHour;

        minutes = (ulong)decimal.Round((ticks / TicksPerMinute), MidpointRounding.ToZero);
        if (precision == Precision.Minute)
            return new Parts(days, hours, minutes, seconds, milliseconds, microseconds, nanoseconds, isSignNegative);
        ticks -= minutes * TicksPerMinute;

        seconds = (ulong)decimal.Round((ticks / TicksPerSecond), MidpointRounding.ToZero);
        if (precision == Precision.Second)
            return new Parts(days, hours, minutes, seconds, milliseconds, microseconds, nanoseconds, isSignNegative);
        ticks -= seconds * TicksPerSecond;

        milliseconds = (ulong)decimal.Round((ticks / TicksPerMillisecond), MidpointRounding.ToZero);
        if (precision == Precision.Millisecond)
            return new Parts(days, hours, minutes, seconds, milliseconds, microseconds, nanoseconds, isSignNegative);
        ticks -= milliseconds * TicksPerMillisecond;

        microseconds = (ulong)decimal.Round((ticks / TicksPerMicrosecond), MidpointRounding.ToZero);
        if (precision == Precision.Microsecond)
            return new Parts(days, hours, minutes, seconds, milliseconds, microseconds, nanoseconds, isSignNegative);
        ticks -= microseconds * TicksPerMicrosecond;

        // Any fraction below 0.01 ticks is dropped here, so FromNanoseconds(0.5) yields 0 ns.
        nanoseconds = (ulong)decimal.Round((ticks / TicksPerNanosecond), MidpointRounding.ToZero);
        // Tick precision is only applied after microseconds are taken out, so 3 us 456 ns becomes
        // 3 us 400 ns.
        if (precision == Precision.Tick)
        {
            // Truncate the last 2 digits of nanoseconds, leaving whole ticks of 100ns.
            ulong modulo = nanoseconds % 100;
            if (modulo != 0)
                nanoseconds -= modulo;
        }

        return new Parts(days, hours, minutes, seconds, milliseconds, microseconds, nanoseconds, isSignNegative);
    }

    /// <summary>
    /// Converts back to a .NET `TimeSpan`.
    /// </summary>
    /// <mudoc category="Conversion" />
    public TimeSpan ToTimeSpanLossy() =>
        new((long)Ticks);

    /// <summary>
    /// Tries to convert back to a .NET `TimeSpan`. Yields `null` if a `TimeSpan` can't hold the duration.
    /// </summary>
    /// <mudoc category="Conversion" />
    public bool TryToTimeSpan(
        [NotNullWhen(true)] out TimeSpan? timeSpan
    )
    {
        // A fractional tick, such as 0.5 ticks (50 ns), can't be held by a TimeSpan. Range needs
        // no check because the constructors already bound it.
        if (decimal.Round(Ticks) != Ticks)
        {
            timeSpan = null;
            return false;
        }

        // The cast in ToTimeSpanLossy is exact here because Ticks is whole.
        timeSpan = ToTimeSpanLossy();
        return true;
    }

    /// <summary>
    /// Computes the difference between two dates.
    /// </summary>
    /// <mudoc category="Constructor" />
    public static Duration FromDateRange(DateTime start, DateTime end) =>
        new Duration(end.Ticks) - new Duration(start.Ticks);

    /// <mudoc category="Constructor" />
    public static Duration FromTimeSpan(TimeSpan timeSpan) =>
        new Duration(timeSpan.Ticks);

    /// <summary>
    /// Converts a .NET TimeSpan to a Duration.
    /// </summary>
    /// <mudoc category="Conversion" />
    public static implicit operator Duration(TimeSpan timeSpan) =>
        FromTimeSpan(timeSpan);

    /// <mudoc category="Math" />
    public static Duration operator +(Duration left, Duration right) =>
        new(left.Ticks + right.Ticks);

    /// <mudoc category="Math" />
    public static Duration operator -(Duration left, Duration right) =>
        new(left.Ticks - right.Ticks);

    /// <mudoc exclude="true" />
    public bool Equals(Duration other) => Ticks == other.Ticks;
    /// <mudoc exclude="true" />
    public override int GetHashCode() => Ticks.GetHashCode();

    /// <mudoc exclude="true" />
    public int CompareTo(Duration other) =>
        Ticks.CompareTo(other.Ticks);

    /// <mudoc exclude="true" />
    public int CompareTo(object? obj)
    {
        // Following the IComparable convention, any Duration sorts after null.
        if (obj == null) return 1;
        if (obj is not Duration other)
            throw new ArgumentException("Object must be of type Duration");
        return CompareTo(other);
    }

    /// <mudoc exclude="true" />
    public static bool operator <(Duration left, Duration right) => left.CompareTo(right) < 0;
    /// <mudoc exclude="true" />
    public static bool operator >(Duration left, Duration right) => left.CompareTo(right) > 0;
    /// <mudoc exclude="true" />
    public static bool operator <=(Duration left, Duration right) => left.CompareTo(right) <= 0;
    /// <mudoc exclude="true" />
    public static bool operator >=(Duration left, Duration right) => left.CompareTo(right) >= 0;

    /// <mudoc exclude="true" />
    public string ToMoniker() =>
        ToParts().ToMoniker();

    /// <mudoc exclude="true" />
    public string ToMoniker(Precision precision) =>
        ToParts(precision).ToMoniker();

    /// <mudoc exclude="true" />
    public string ToString(Precision precision) =>
        ToParts(precision).ToString();

    /// <mudoc exclude="true" />
    public override string ToString() =>
        ToParts().ToString();

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Ticks = ");
        builder.Append(Ticks.ToString());
        return true;
    }

    /// <mudoc exclude="true" />
    public static bool operator !=(Duration left, Duration right) => !(left == right);
    /// <mudoc exclude="true" />
    public static bool operator ==(Duration left, Duration right) => left.Equals(right);
    /// <mudoc exclude="true" />
    public override bool Equals(object? obj) => obj is Duration duration && Equals(duration);

    /// <summary>
    /// Breaks a single duration into its whole components.
    /// </summary>
    public readonly record struct Parts(ulong Days = 0, ulong Hours = 0, ulong Minutes = 0, ulong Seconds = 0, ulong Milliseconds = 0, ulong Microseconds = 0, ulong Nanoseconds = 0, bool IsSignNegative = false)
    {
        /// <summary>
        /// Each part is cast to decimal before multiplying so that ulong arithmetic can't overflow.
        /// Very large parts can still overflow decimal and throw. Totals outside the TimeSpan range
        /// are rejected by the Duration constructor.
        /// </summary>
        public decimal Ticks()
        {
            decimal ticks = (decimal)Days * TicksPerDay;
            ticks += (decimal)Hours * TicksPerHour;
            ticks += (decimal)Minutes * TicksPerMinute;
            ticks += (decimal)Seconds * TicksPerSecond;
            ticks += (decimal)Milliseconds * TicksPerMillisecond;
            ticks += (decimal)Microseconds * TicksPerMicrosecond;
            ticks += (decimal)Nanoseconds * TicksPerNanosecond;
            // The sign is applied once, to the total, never to the individual parts.
            if (!IsSignNegative) return ticks;

            return -ticks;
        }

        /// <summary>
        /// This yields the sub-second parts as one nine-digit fraction: 1 ms 2 us 3 ns gives
        /// 1_002_003, printed as "001002003".
        /// </summary>
        public ulong FractionalNanoseconds() =>
            Nanoseconds + (Microseconds * 1000) + (Milliseconds * 1000 * 1000);

        /// <summary>
        /// The sign is ignored, so negative parts that are all zero also count as zero.
        /// </summary>
        public bool IsZero() =>
            Days == 0 &&
            Hours == 0 &&
            Minutes == 0 &&
            Seconds == 0 &&
            Milliseconds == 0 &&
            Microseconds == 0 &&
            Nanoseconds == 0;

        /// <summary>
        /// Compactly formats this instance into a string where the .NET TimeSpan delimiters are used.
        /// </summary>
        public override string ToString() =>
            $"{(IsSignNegative ? "-" : "")}{Days}.{Hours}:{Minutes}:{Seconds}.{FractionalNanoseconds():000000000}";

        /// <summary>
        /// Compactly formats this instance into the query moniker format.
        /// </summary>
        public string ToMoniker()
        {
            // An explicit unit keeps zero from printing as an empty string or a bare "-".
            if (IsZero())
                return "0s";

            StringBuilder builder = new StringBuilder();
            if (IsSignNegative)
                builder.Append('-');

            // Units equal to zero are left out: 1d 0h 30m prints "1d30m".
            if (Days != 0)
            {
                builder.Append(Days);
                builder.Append('d');
            }

            if (Hours != 0)
            {
                builder.Append(Hours);
                builder.Append('h');
            }

            if (Minutes != 0)
            {
                builder.Append(Minutes);
                builder.Append('m');
            }

            if (Seconds != 0)
            {
                builder.Append(Seconds);
                builder.Append('s');
            }

            if (Milliseconds != 0)
            {
                builder.Append(Milliseconds);
                builder.Append("ms");
            }

            if (Microseconds != 0)
            {
                builder.Append(Microseconds);
                builder.Append("us");
            }

            if (Nanoseconds != 0)
            {
                builder.Append(Nanoseconds);
                builder.Append("ns");
            }

            return builder.ToString();
        }
    }

    /// <summary>
    /// The values run from finest to coarsest, with Tick (100 ns) between nanosecond and
    /// microsecond. ToParts compares by equality only, never by order.
    /// </summary>
    public enum Precision
    {
        Nanosecond,
        Tick,
        Microsecond,
        Millisecond,
        Second,
        Minute,
        Hour,
        Day
    }

    /// <summary>
    /// One tick is represented by a decimal of 100 nanoseconds.
    /// </summary>
    public const decimal TicksPerNanosecond = 0.01m;
    /// <summary>
    /// All the factors are exact decimals, so conversions between units never lose digits to binary
    /// rounding.
    /// </summary>
    public const decimal TicksPerMicrosecond = 10m;
    public const decimal TicksPerMillisecond = TicksPerMicrosecond * 1_000;
    public const decimal TicksPerSecond = TicksPerMillisecond * 1_000;
    public const decimal TicksPerMinute = TicksPerSecond * 60;
    public const decimal TicksPerHour = TicksPerMinute * 60;
    /// <summary>
    /// 24 * 60 * 60 * 1000 * 1000 * 10 = 864_000_000_000 ticks per day.
    /// </summary>
    public const decimal TicksPerDay = TicksPerHour * 24;

    /// <summary>
    /// Constant representing zero duration.
    /// </summary>
    public static readonly Duration Zero = new(0L);

    /// <summary>
    /// The lowest possible duration.
    /// </summary>
    public static readonly Duration MinValue = new(TimeSpan.MinValue.Ticks);

    /// <summary>
    /// The highest possible duration.
    /// </summary>
    public static readonly Duration MaxValue = new(TimeSpan.MaxValue.Ticks);
}
