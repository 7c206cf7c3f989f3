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

    public override string ToString() => $"[{Start:o}, {End:o})";
}
