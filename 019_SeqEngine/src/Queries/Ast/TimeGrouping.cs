/*
 * A group-by item that buckets rows by a required time interval, printed as `time(...)`, e.g.
 * `time(1h30m)`.
 */
using System;

namespace Seq.Engine.Queries.Ast;

public class TimeGrouping : Grouping
{
    public TimeGrouping(TimeValue interval)
    {
        Interval = interval ?? throw new ArgumentNullException(nameof(interval));
    }

    public override string DumpFormat => "time(" + Interval.DumpFormat + ")";

    public TimeValue Interval { get; }
}
