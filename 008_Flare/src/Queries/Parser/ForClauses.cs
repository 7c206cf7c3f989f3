/*
 * Models the trailing for clause as an array of options, each printing its own keyword form:
 * "refresh", or "window(interval)" with a required time value. The clause prints "for " followed
 * by the options joined with commas.
 */
using System;
using System.Linq;

namespace Flare.Queries.Parser
{
    internal class ForClause
    {
        public ForOption[] Options { get; }

        public ForClause(ForOption[] options)
        {
            Options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public override string ToString()
        {
            // An empty options array still prints "for " with nothing after it.
            return "for " + string.Join(", ", Options.Cast<object>());
        }
    }

    internal abstract class ForOption
    {
        protected ForOption() { }
    }

    internal class ForRefreshOption : ForOption
    {
        public override string ToString()
        {
            return "refresh";
        }
    }

    internal class ForWindowOption : ForOption
    {
        public TimeValue Interval { get; }

        public ForWindowOption(TimeValue interval)
        {
            Interval = interval ?? throw new ArgumentNullException(nameof(interval));
        }

        public override string ToString()
        {
            return $"window({Interval})";
        }
    }
}
