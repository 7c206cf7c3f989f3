/*
 * Groups a query by a time interval, which cannot be null, printed back as time(...) around the
 * interval's text.
 */
using System;

namespace Flare.Queries.Ast
{
    public class TimeGrouping: Grouping
    {
        public TimeValue Interval { get; }

        public TimeGrouping(TimeValue interval)
        {
            Interval = interval ?? throw new ArgumentNullException(nameof(interval));
        }

        public override string DumpFormat => "time(" + Interval.DumpFormat + ")";
    }
}
