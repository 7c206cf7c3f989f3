namespace Seq.Engine.Time;

/// <summary>
/// A closed-open range of UTC times, [Start, End).
/// </summary>
public readonly struct DateTimeRange
{
    public DateTimeRange(DateTime start, DateTime end)
    {
        Start = start;
        End = end;
    }

    public DateTime Start { get; }
    public DateTime End { get; }
}
