/*
 * Three for-clause options derive from the abstract ForOption: refresh, serial, and a window that
 * requires a time interval. Each renders itself through DebugFormat, which ForClause joins into
 * its dump text.
 */
using System;

namespace Flare.Queries.Ast
{
    public abstract class ForOption
    {
        public abstract string DebugFormat { get; }
    }

    internal class ForRefreshOption : ForOption
    {
        public override string DebugFormat => "refresh";
    }

    internal class ForSerialOption : ForOption
    {
        public override string DebugFormat => "serial";
    }

    internal class ForWindowOption : ForOption
    {
        public ForWindowOption(TimeValue interval)
        {
            Interval = interval ?? throw new ArgumentNullException(nameof(interval));
        }

        public TimeValue Interval { get; }

        public override string DebugFormat
            => "window(" + Interval.DumpFormat + ")";
    }
}
