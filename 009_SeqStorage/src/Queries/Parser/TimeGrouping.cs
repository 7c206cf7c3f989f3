/*
 * Groups by fixed time intervals; ToString writes e.g. "time(5m)". The constructor rejects null,
 * but the settable Interval can later be set to anything.
 */
using System;

namespace Seq.Storage.Queries.Parser
{
    class TimeGrouping : Grouping
    {
        public TimeGrouping(TimeValue interval)
        {
            if (interval == null) throw new ArgumentNullException("interval");

            Interval = interval;
        }

        public TimeValue Interval { get; set; }

        public override string ToString()
        {
            return string.Format("time({0})", Interval);
        }
    }
}
