namespace Seq.Engine.Time;

/// <summary>
/// A span of UTC time with an inclusive start and an exclusive end; either end may be open.
/// </summary>
public readonly struct DateTimeRangeBounds
{
    public static DateTimeRangeBounds Unbounded { get; } = new(null, null);

    public DateTimeRangeBounds(DateTime? from = null, DateTime? to = null)
    {
        if (!IsValid(from, to))
            throw new ArgumentException("The start of the range must not be later than its end.");

        Start = from;
        End = to;
    }

    public DateTime? Start { get; }
    public DateTime? End { get; }

    public static bool IsValid(DateTime? start, DateTime? end) => start == null || end == null || start.Value <= end.Value;

    public DateTimeRangeBounds WithEnd(DateTime end) => new(Start, end);

    /// <summary>
    /// The part of <paramref name="range"/> that falls within these bounds, or null when they
    /// share no time.
    /// </summary>
    public DateTimeRange? Overlap(DateTimeRange range)
    {
        var start = Start > range.Start ? Start.Value : range.Start;
        var end = End < range.End ? End.Value : range.End;
        return start < end ? new DateTimeRange(start, end) : null;
    }

    public override string ToString() => $"[{Start:o}, {End:o})";
}
