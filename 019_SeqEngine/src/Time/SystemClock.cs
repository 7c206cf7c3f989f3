/*
 * Supplies wall-clock UTC time, monotonic time and sleeping or delaying behind one interface, so
 * callers can swap in another clock. Monotonic readings are Instant values: a TimeSpan offset from
 * the moment SystemClock's single instance started its stopwatch. Comparing or subtracting two
 * Instants gives elapsed time that wall-clock changes cannot affect.
 */
using System.Diagnostics;

namespace Seq.Engine.Time;

public interface IClock
{
    public DateTime UtcNow { get; }
    public Instant MonotonicNow { get; }
    public void Sleep(TimeSpan duration);
    /// <summary>
    /// SystemClock declares its own public Sleep(int), which takes the place of this default when
    /// called through IClock.
    /// </summary>
    public void Sleep(int milliseconds) => Sleep(TimeSpan.FromMilliseconds(milliseconds));
    public Task DelayAsync(TimeSpan delay);
}

public readonly struct Instant : IEquatable<Instant>
{
    readonly TimeSpan _timeSpan;

    Instant(TimeSpan timeSpan)
    {
        _timeSpan = timeSpan;
    }

    /// <summary>
    /// Prints the raw tick count with invariant culture, so 1.5 seconds after the start prints
    /// "15000000".
    /// </summary>
    public override string ToString() => _timeSpan.Ticks.ToString(null, System.Globalization.CultureInfo.InvariantCulture);

    public static Instant FromTimeSinceEpoch(TimeSpan timeSpan)
    {
        return new Instant(timeSpan);
    }

    public TimeSpan AsTimeSinceEpoch()
    {
        return _timeSpan;
    }

    public Instant Add(TimeSpan timeSpan)
    {
        return new Instant(_timeSpan.Add(timeSpan));
    }

    public Instant Subtract(TimeSpan timeSpan)
    {
        return new Instant(_timeSpan.Subtract(timeSpan));
    }

    /// <summary>
    /// Gives the elapsed span between two readings. TimeSpan subtraction throws OverflowException
    /// if the result overflows.
    /// </summary>
    public TimeSpan Subtract(Instant instant)
    {
        return _timeSpan - instant._timeSpan;
    }

    public bool Equals(Instant other)
    {
        return _timeSpan.Equals(other._timeSpan);
    }

    public override bool Equals(object obj)
    {
        return obj is Instant other && Equals(other);
    }

    public override int GetHashCode()
    {
        return _timeSpan.GetHashCode();
    }

    public static bool operator <(Instant lhs, Instant rhs)
    {
        return lhs._timeSpan < rhs._timeSpan;
    }

    public static bool operator >(Instant lhs, Instant rhs)
    {
        return lhs._timeSpan > rhs._timeSpan;
    }

    public static bool operator <=(Instant lhs, Instant rhs)
    {
        return lhs._timeSpan <= rhs._timeSpan;
    }

    public static bool operator >=(Instant lhs, Instant rhs)
    {
        return lhs._timeSpan >= rhs._timeSpan;
    }

    public static bool operator ==(Instant lhs, Instant rhs)
    {
        return lhs._timeSpan == rhs._timeSpan;
    }

    public static bool operator !=(Instant lhs, Instant rhs)
    {
        return lhs._timeSpan != rhs._timeSpan;
    }
}

public class SystemClock : IClock
{
    public static SystemClock Instance { get; } = new SystemClock();

    /// <summary>
    /// Starts timing when the singleton is built, so MonotonicNow counts from then, not from system
    /// boot.
    /// </summary>
    readonly Stopwatch _monotonicTimeSource = Stopwatch.StartNew();

    /// <summary>
    /// Private so every caller shares Instance and its one stopwatch, keeping all Instants on the
    /// same time base.
    /// </summary>
    SystemClock() { }

    public DateTime UtcNow => DateTime.UtcNow;

    public Instant MonotonicNow => Instant.FromTimeSinceEpoch(_monotonicTimeSource.Elapsed);

    public void Sleep(TimeSpan duration)
    {
        Thread.Sleep(duration);
    }

    public void Sleep(int millisecondsTimeout)
    {
        Thread.Sleep(millisecondsTimeout);
    }

    public Task DelayAsync(TimeSpan delay)
    {
        return Task.Delay(delay);
    }
}
