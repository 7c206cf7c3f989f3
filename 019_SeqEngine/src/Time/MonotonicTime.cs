/*
 * Wraps a TimeSpan measured from an epoch so that points in time can be compared, hashed and
 * shifted as plain values. LastMinuteCounter floors these ticks to whole seconds and minutes to
 * pick its buckets.
 */
namespace Seq.Engine.Time;

using System;

public readonly struct MonotonicTime : IEquatable<MonotonicTime>
{
    public const long TicksPerSecond = TimeSpan.TicksPerSecond;

    readonly TimeSpan _timeSpan;

    MonotonicTime(TimeSpan timeSpan) => _timeSpan = timeSpan;

    public static MonotonicTime FromTimeSinceEpoch(TimeSpan timeSpan) => new MonotonicTime(timeSpan);

    /// <summary>
    /// Ticks are 100 ns units, as for TimeSpan, and LastMinuteCounter builds its whole-second
    /// floors through this method.
    /// </summary>
    public static MonotonicTime FromTicksSinceEpoch(long ticks) => new MonotonicTime(TimeSpan.FromTicks(ticks));

    public long Ticks => _timeSpan.Ticks;

    public double TotalSeconds => _timeSpan.TotalSeconds;

    public TimeSpan AsTimeSinceEpoch() => _timeSpan;

    /// <summary>
    /// Returns a new value, because the struct itself never changes.
    /// </summary>
    public MonotonicTime Add(TimeSpan timeSpan) => new MonotonicTime(_timeSpan.Add(timeSpan));

    /// <summary>
    /// Equality and ordering compare the wrapped TimeSpan down to the tick, so two times within the
    /// same second can differ.
    /// </summary>
    public bool Equals(MonotonicTime other) => _timeSpan.Equals(other._timeSpan);

    public override bool Equals(object? obj) => obj is MonotonicTime time && Equals(time);

    public override int GetHashCode() => _timeSpan.GetHashCode();

    public static bool operator <(MonotonicTime lhs, MonotonicTime rhs) => lhs._timeSpan < rhs._timeSpan;

    public static bool operator >(MonotonicTime lhs, MonotonicTime rhs) => lhs._timeSpan > rhs._timeSpan;

    public static bool operator <=(MonotonicTime lhs, MonotonicTime rhs) => lhs._timeSpan <= rhs._timeSpan;

    public static bool operator >=(MonotonicTime lhs, MonotonicTime rhs) => lhs._timeSpan >= rhs._timeSpan;

    public static bool operator ==(MonotonicTime lhs, MonotonicTime rhs) => lhs._timeSpan == rhs._timeSpan;

    public static bool operator !=(MonotonicTime lhs, MonotonicTime rhs) => lhs._timeSpan != rhs._timeSpan;
}
